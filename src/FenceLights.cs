using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace JPOGGenesis;

// Blue lights show while the fence is arming, orange ones while it is live.
// Each light keeps its own intensity as a ceiling and is only ever scaled.
public class FenceLights : MonoBehaviour
{
    public string zone = "";
    [Tooltip("Leave empty to use the grid named by Zone, or else the first grid in the scene.")]
    public PowerGrid grid;

    [Tooltip("Leave empty to use every light under a child named Warning Lights.")]
    public Light[] lights = new Light[0];

    [Tooltip("Pulse offset per metre along the fence, so the pulse travels down a fence run.")]
    public float chasePerMetre = 0.04f;
    public float flickerSeconds = 0.8f;

    private float[] baseIntensity = new float[0];
    private float[] phase = new float[0];
    private bool[] blue = new bool[0];
    private PowerGrid listening;
    private float blueLevel;
    private float orangeLevel;
    private float blueFlickerUntil;
    private float orangeFlickerUntil;
    private bool wasArming;
    private bool wasLive;
    private bool started;

    private void Awake()
    {
        if (lights.Length == 0)
        {
            // Includes inactive ones.
            var found = new System.Collections.Generic.List<Light>();
            foreach (var transform in GetComponentsInChildren<Transform>(true))
            {
                // Every child with exactly this name is used, not just the first.
                if (transform.name != "Warning Lights") continue;
                found.AddRange(transform.GetComponentsInChildren<Light>(true));
            }
            lights = found.ToArray();
        }

        // These arrays run parallel to lights, index for index.
        baseIntensity = new float[lights.Length];
        phase = new float[lights.Length];
        blue = new bool[lights.Length];
        for (var i = 0; i < lights.Length; i++)
        {
            var light = lights[i];
            if (light == null) continue;
            baseIntensity[i] = light.intensity;
            SetFadeDistance(light);
            var color = light.color;
            // A light joins the blue group when its colour has more blue than red. Otherwise it is
            // orange.
            blue[i] = color.b > color.r;
            var position = light.transform.position;
            // A full pulse cycle spans 1 / 0.04 = 25 m with the default, so lights 25 m apart
            // pulse in step.
            phase[i] = (position.x + position.z) * chasePerMetre;
        }

        // At rest before the first grid change, in case Update never runs.
        Apply();
    }

    private void Start()
    {
        listening = grid != null ? grid : PowerGrid.Find(zone);
        if (listening == null)
            Plugin.Logger.LogWarning($"Fence lights '{name}' found no power grid in the scene.");
    }

    private void Update()
    {
        if (listening == null) return;
        // The grid's state is only read once it is spawned on the network.
        if (!listening.IsSpawned) return;

        var arming = listening.Arming;
        var live = listening.Live;

        if (!started)
        {
            // Snap to the truth on the first frame rather than fading the
            // scene up from dark.
            started = true;
            blueLevel = arming ? 1f : 0f;
            orangeLevel = live ? 1f : 0f;
        }
        else
        {
            // Flicker when a state comes on.
            if (arming && !wasArming) blueFlickerUntil = Time.time + flickerSeconds;
            if (live && !wasLive) orangeFlickerUntil = Time.time + flickerSeconds;
        }
        wasArming = arming;
        wasLive = live;

        // Once both levels reach zero with the grid idle, Apply stops running. The lights stay at
        // their last zero, disabled.
        if (blueLevel <= 0f && orangeLevel <= 0f && !arming && !live) return;

        // Lights come on quickly and fade out over the configured time.
        var fade = Mathf.Max(0.05f, GenesisConfig.LightFadeSeconds.Value);
        // Lights rise in 0.3 s. They fall over the fade time, floored at 0.05 s so a zero setting
        // cannot divide by zero.
        blueLevel = Mathf.MoveTowards(blueLevel, arming ? 1f : 0f, Time.deltaTime / (arming ? 0.3f : fade));
        orangeLevel = Mathf.MoveTowards(orangeLevel, live ? 1f : 0f, Time.deltaTime / (live ? 0.3f : fade));

        Apply();
    }

    private void Apply()
    {
        // These defaults apply while the config entries are still null, since Apply also runs from
        // Awake.
        var speed = GenesisConfig.LightPulseSpeed?.Value ?? 0.5f;
        var min = Mathf.Clamp01(GenesisConfig.LightPulseMinimum?.Value ?? 0.2f);

        var wave = Time.time * speed;
        var blueNow = blueLevel * Flicker(blueFlickerUntil);
        var orangeNow = orangeLevel * Flicker(orangeFlickerUntil);

        for (var i = 0; i < lights.Length; i++)
        {
            var light = lights[i];
            if (light == null) continue;

            // The pulse swings between min and 1, for example 0.2 to 1 of the base intensity.
            var unit = Mathf.Lerp(min, 1f, 0.5f + 0.5f * Mathf.Sin((wave + phase[i]) * 2f * Mathf.PI));
            var value = baseIntensity[i] * (blue[i] ? blueNow : orangeNow) * unit;
            light.intensity = value;
            light.enabled = value > 0.001f;
        }
    }

    // Fade distances are baked into the prefab and may be short enough that
    // the fixtures pop out at the far end of a fence. Raise them to the
    // configured distance.
    private static void SetFadeDistance(Light light)
    {
        var distance = GenesisConfig.LightFadeDistance?.Value ?? 0f;
        if (distance <= 0f) return;
        var data = light.GetComponent<HDAdditionalLightData>();
        if (data != null && data.fadeDistance < distance) data.fadeDistance = distance;
    }

    /// <summary>
    /// During a flicker, each frame goes dark with a chance of 0.45.
    /// </summary>
    private static float Flicker(float until)
        => Time.time < until && Random.value < 0.45f ? 0f : 1f;
}
