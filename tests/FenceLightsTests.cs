/*
 * Checks how FenceLights drives its beacons through the grid's stages. All lights are off before
 * power. Blue beacons flicker on and then pulse while the fence arms, orange ones light once it is
 * armed, and everything fades out after power is cut. Beacon puts every light under one Warning
 * Lights child, and the test steps frames or runs fixed spans to sample enabled and intensity.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace JPOGGenesis.Tests;

public class FenceLightsTests : SceneTest
{
    private static Light Beacon(FenceLights lights, Color color, float x)
    {
        // Reuses the group made by an earlier call, so all beacons share one parent. The
        // floodlight sits outside it and is left out, which is why three lights are found, not
        // four.
        var group = lights.transform.Find("Warning Lights") ?? Part<Transform>("Warning Lights", lights);
        var light = Part<Light>("Beacon", group, new Vector3(x, 0f, 0f));
        light.color = color;
        light.intensity = 2f;
        // Starting at 24 lets the later check of 200 show that the component rewrote the fade
        // distance.
        light.gameObject.AddComponent<HDAdditionalLightData>().fadeDistance = 24f;
        return light;
    }

    [Fact]
    public void BlueLightsPulseWhileArming_OrangeWhileLive_ThenFadeOut()
    {
        GenesisConfig.FenceArmingSeconds.Value = 5f;
        var grid = Grid();
        var lights = Build("Fence lights").AddComponent<FenceLights>();
        lights.grid = grid;
        var blue = Beacon(lights, new Color(0.2f, 0.4f, 1f), 0f);
        var farBlue = Beacon(lights, new Color(0.2f, 0.4f, 1f), 12.5f);
        var orange = Beacon(lights, new Color(1f, 0.5f, 0f), 0f);
        Part<Light>("Floodlight", lights);
        Wake(lights);
        Frame.Step();
        Assert.Equal(3, lights.lights.Length);
        Assert.Equal(200f, blue.GetComponent<HDAdditionalLightData>().fadeDistance);
        Assert.All(lights.lights, light => Assert.False(light.enabled));

        grid.RequestSetPowered(true);
        Run(0.3f);
        // The flicker as the state comes on.
        var flicker = Enumerable.Range(0, 20).Select(_ => { Frame.Step(); return blue.enabled; }).ToList();
        Assert.Contains(true, flicker);
        Assert.Contains(false, flicker);
        Run(0.4f);
        var samples = Enumerable.Range(0, 40).Select(_ => { Run(0.05f); return (blue.intensity, farBlue.intensity); }).ToList();
        // Base intensity 2 times a 0.2 floor gives the 0.4 lower bound, with 0.01 of slack. The
        // next check demands a swing of more than 1 across the samples.
        Assert.All(samples, s => Assert.InRange(s.Item1, 0.2f * 2f - 0.01f, 2f));
        Assert.True(samples.Max(s => s.Item1) - samples.Min(s => s.Item1) > 1f);
        // 12.5 m along the fence is half a pulse behind.
        Assert.All(samples, s => Assert.Equal(2.4f, s.Item1 + s.Item2, 1));
        Assert.False(orange.enabled);

        // About 6.2 s plus 20 frames have passed since power-on, which is beyond the 5 s arming
        // time set above, so orange must be lit.
        Run(3.5f);
        Assert.True(orange.enabled);
        Run(0.5f);
        Assert.False(blue.enabled);

        grid.RequestSetPowered(false);
        // At 0.75 s into the fade, orange is still on but at no more than about half its intensity
        // of 2. By 1.55 s it is off.
        Run(0.75f);
        Assert.True(orange.enabled && orange.intensity <= 1.01f);
        Run(0.8f);
        Assert.False(orange.enabled);
    }
}
