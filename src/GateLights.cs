/*
 * Lights the gate's lamps each frame from the gate's position and the grid's power. Awake fills
 * any empty light or renderer list by searching this object's children, then turns everything off,
 * so nothing shows lit before the first Update. Start finds the grid. Update works out whether
 * there is power, whether the gate is open or closed, and the blink phase. It passes these to Set
 * and SetGlow, which write only when a value differs from what is already shown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JPOGGenesis {
    /// <summary>
    /// The entrance gate's indicator lamps, driven by where the gate is (<see cref="PoweredDoor"/>):
    /// the 'green' lights while it is fully open, the 'red' ones while it is shut, blinking while it moves.
    /// Lights left empty are found among this object's children by name on Awake, and the lamps run
    /// while the park has power (see <see cref="PowerGrid"/>) with their emission going dark with it.
    /// </summary>
    public class GateLights : MonoBehaviour {
        [Tooltip("The gate. Leave empty to use the PoweredDoor on this object or its parents.")]
        public PoweredDoor door;

        [Tooltip("The power the lights run on. Leave empty to use the park's main grid.")]
        public PowerGrid grid;

        [Tooltip("Lit while the gate is open. Leave empty to use every light with \"green\" in its name.")]
        public Light[] openLights = [];

        [Tooltip("Lit while the gate is closed or moving. Leave empty to use every light with \"red\" in its name.")]
        public Light[] closedLights = [];

        [Tooltip("Blinks per second of the red lights while the gate moves.")]
        public float blinkSpeed = 2f;

        [Tooltip("Renderers whose emission goes dark while the gate has no power. Leave empty to use every renderer under this object with a glowing material.")]
        public Renderer[] glows = [];

        /// <summary>
        /// The ID is looked up once and used for two jobs: spotting glowing materials in Glowing
        /// and blacking them out in SetGlow.
        /// </summary>
        private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");

        private MaterialPropertyBlock dark;
        /// <summary>
        /// Null until the first SetGlow call, so that call always applies, whichever state it asks
        /// for.
        /// </summary>
        private bool? glowing;

        private void Awake() {
            if (door == null)
                door = GetComponentInParent<PoweredDoor>();

            if (openLights.Length == 0)
                openLights = Named("green");

            if (closedLights.Length == 0)
                closedLights = Named("red");

            // Only logs; the lamps simply stay empty and Update has nothing to switch.
            if (openLights.Length == 0 && closedLights.Length == 0)
                Plugin.Logger.LogDebug($"Gate lights '{name}': no lights named green or red yet.");

            if (glows.Length == 0)
                glows = Glowing();

            Set(openLights, false);
            Set(closedLights, false);
            SetGlow(false);
        }

        private void Start() {
            if (grid == null)
                grid = PowerGrid.Find(null);
        }

        private Light[] Named(string word) {
            List<Light> found = [];

            // Passing true includes inactive children, so lamps under disabled objects are found
            // too.
            foreach (Light light in GetComponentsInChildren<Light>(true)) {
                // A lowercase substring match, so a light named "Lamp_Green_2" matches "green".
                if (!light.name.ToLowerInvariant().Contains(word))
                    continue;
                // Lights nested under a "Warning Lights" node are left out of both sets.
                if (UnderWarningLights(light.transform))
                    continue;
                found.Add(light);
            }

            return [.. found];
        }

        private Renderer[] Glowing() {
            List<Renderer> found = [];

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) {
                foreach (Material material in renderer.sharedMaterials) {
                    if (material == null || !material.HasProperty(EmissiveColor))
                        continue;
                    // A material counts as glowing if its emissive color has any channel above
                    // zero, or if it uses an emissive color map. Black emission with no map is
                    // skipped.
                    if (material.GetColor(EmissiveColor).maxColorComponent <= 0f && !material.IsKeywordEnabled("_EMISSIVE_COLOR_MAP"))
                        continue;
                    found.Add(renderer);
                    // Stops at the first glowing material, so a renderer with several of them is
                    // added only once.
                    break;
                }
            }

            return [.. found];
        }

        private void SetGlow(bool on) {
            if (glowing == on)
                return;

            glowing = on;
            // The dark block is made on the first switch-off and reused after that.
            if (!on && dark == null) {
                dark = new MaterialPropertyBlock();
                dark.SetColor(EmissiveColor, Color.black);
            }

            // A null block clears the override, so the materials' own emission returns. The dark
            // block forces the emissive color to black.
            foreach (Renderer renderer in glows) {
                if (renderer != null)
                    renderer.SetPropertyBlock(on ? null : dark);
            }
        }

        private bool UnderWarningLights(Transform light) {
            // Walks from the light up to this object, but not including it. The match is exact and
            // case-sensitive.
            for (Transform cursor = light; cursor != null && cursor != transform; cursor = cursor.parent) {
                if (cursor.name == "Warning Lights")
                    return true;
            }

            return false;
        }

        private void Update() {
            // A grid that is missing or not yet spawned counts as unpowered, so every lamp stays
            // dark.
            bool powered = grid != null && grid.IsSpawned && grid.Powered;
            bool open = door != null && door.FullyOpen;
            // With no door, the gate counts as closed, so the red lights burn steadily while
            // powered.
            bool closed = door == null || door.FullyClosed;
            // Repeat gives a phase in [0, 1), and the lower half is "on". At blinkSpeed 2 a cycle
            // lasts 0.5 s: 0.25 s on, then 0.25 s off. A blinkSpeed of 0 keeps the phase at 0, so
            // the lights stay on.
            bool blinkOn = Mathf.Repeat(Time.time * blinkSpeed, 1f) < 0.5f;

            Set(openLights, powered && open);
            // Red is off while the gate is fully open, steady while it is closed, and blinking
            // while it is in between.
            Set(closedLights, powered && (!open && (closed || blinkOn)));
            SetGlow(powered);
        }

        private static void Set(Light[] lights, bool on) {
            foreach (Light light in lights) {
                // Writes only when the state differs, so lamps that are already right are left
                // alone.
                if (light != null && light.enabled != on)
                    light.enabled = on;
            }
        }
    }
}
