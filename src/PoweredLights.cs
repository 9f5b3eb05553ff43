/*
 * Switches a set of lights and glow renderers with a power grid. Power loss and instant changes
 * switch everything at once, while power coming on gives each light a random delay of up to
 * stagger seconds, which Update then works through. Slot 0 also switches the glows, and with no
 * lights at all the glows switch immediately.
 */
using System;
using UnityEngine;

namespace JPOGGenesis;

/// Switches lights and glowing renderers with the power grid.
public class PoweredLights : MonoBehaviour
{
    [Tooltip("Leave empty to use the grid named by Zone, or else the park's main grid.")]
    public PowerGrid grid;
    public string zone = "";
    [Tooltip("Leave empty for every light under this object.")]
    public Light[] lights = new Light[0];
    [Tooltip("Longest delay, in seconds, before a light comes on after the power.")]
    public float stagger = 0.6f;

    [Tooltip("Renderers whose emission goes dark while the lights are off, such as a lamp's glowing glass.")]
    public Renderer[] glows = new Renderer[0];

    private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");

    /// <summary>
    /// Created the first time the glows go dark, then reused.
    /// </summary>
    private MaterialPropertyBlock dark;
    /// <summary>
    /// The time each light is due to switch on, one entry per light.
    /// </summary>
    private float[] onAt = new float[0];
    private PowerGrid listening;
    private bool powered;
    private bool waiting;

    private void Awake()
    {
        // Includes inactive children.
        if (lights.Length == 0)
            lights = GetComponentsInChildren<Light>(true);
        onAt = new float[lights.Length];
    }

    private void Start()
    {
        listening = grid != null ? grid : PowerGrid.Find(zone);
        if (listening == null)
        {
            Plugin.Logger.LogWarning($"Powered lights '{name}' found no power grid in the scene.");
            return;
        }
        listening.Listen(OnPower);
    }

    private void OnDestroy()
    {
        if (listening != null)
            listening.Unlisten(OnPower);
    }

    private void OnPower(bool on, bool instant)
    {
        powered = on;
        for (var i = 0; i < lights.Length; i++)
        {
            // With stagger 0.6, each light comes on somewhere between 0 and 0.6 s after the power.
            onAt[i] = instant ? 0f : Time.time + UnityEngine.Random.Range(0f, stagger);
            if (!on || instant)
                SetLight(i, on);
        }
        if (lights.Length == 0)
            SetGlow(on);
        waiting = on && !instant;
    }

    private void Update()
    {
        if (!waiting)
            return;

        // waiting is set again only while some light is still pending, so Update idles once every
        // light has switched. A blank slot 0 still drives the glows at its own delay.
        waiting = false;
        for (var i = 0; i < lights.Length; i++)
        {
            if (lights[i] == null ? i != 0 : lights[i].enabled == powered)
                continue;
            if (Time.time >= onAt[i])
                SetLight(i, powered);
            else
                waiting = true;
        }
    }

    private void SetLight(int i, bool on)
    {
        if (lights[i] != null)
            lights[i].enabled = on;
        if (i == 0)
            SetGlow(on);
    }

    private void SetGlow(bool on)
    {
        if (glows.Length == 0)
            return;
        if (!on && dark == null)
        {
            dark = new MaterialPropertyBlock();
            dark.SetColor(EmissiveColor, Color.black);
        }
        foreach (var glow in glows)
        {
            if (glow != null)
                glow.SetPropertyBlock(on ? null : dark);
        }
    }
}
