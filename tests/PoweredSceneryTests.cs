/*
 * Checks scenery driven by a grid: doors animated through a two-state controller, lamp groups with
 * emissive glows, gate lights that follow their parent door, and sirens that sound while fences
 * arm. Helpers build each part unwoken, set its fields and then wake it. The tests switch power on
 * and off and read animator state, light enables, property blocks and the clips each audio source
 * played.
 */
using System.Linq;
using Unity.AI.Navigation;
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

/// <summary>Doors, lights, gate lights and sirens on a grid.</summary>
public class PoweredSceneryTests : SceneTest
{
    /// <summary>
    /// whenPowerLost defaults to UseConfig, which leaves the choice to DoorsCloseOnPowerLoss.
    /// </summary>
    private PoweredDoor Door(PowerGrid grid, PoweredDoor.PowerLossBehaviour whenPowerLost = PoweredDoor.PowerLossBehaviour.UseConfig)
    {
        var door = Build("Gate").AddComponent<PoweredDoor>();
        door.grid = grid;
        door.whenPowerLost = whenPowerLost;
        door.animator = door.gameObject.AddComponent<Animator>();
        // Each transition takes 1 s. So 0.5 s after power the door is open but not fully open, and
        // by 1.1 s it is fully open.
        var controller = new RuntimeAnimatorController { defaultState = "Closed" };
        controller.AddParameter("isOpen", AnimatorControllerParameterType.Bool);
        controller.AddTransition("isOpen", true, "Open", 1f);
        controller.AddTransition("isOpen", false, "Closed", 1f);
        door.animator.runtimeAnimatorController = controller;
        door.audioSource = door.gameObject.AddComponent<AudioSource>();
        (door.openClip, door.closeClip, door.closedClip) = (Clip("open"), Clip("close"), Clip("slam"));
        door.moveClips = new[] { Clip("grind") };
        // The tests expect this NavMesh link to be enabled only while the door is fully open.
        door.enemyLink = Part<NavMeshLink>("Enemy link", door);
        return Wake(door);
    }

    /// <summary>
    /// Names of the clips the source played, in order.
    /// </summary>
    private static string[] Heard(AudioSource source) => source.OneShots.Select(shot => shot.Clip.name).ToArray();

    [Fact]
    public void ADoor_OpensWithPower_ClosesByItsSetting_AndLetsEnemiesThroughOnlyWhenFullyOpen()
    {
        var grid = Grid();
        var stays = Door(grid);
        var closes = Door(grid, PoweredDoor.PowerLossBehaviour.Close);
        Frame.Step();
        // An unpowered door wakes closed and makes no sound.
        Assert.True(stays.FullyClosed);
        Assert.Empty(stays.audioSource.OneShots);

        grid.RequestSetPowered(true);
        Run(0.5f);
        Assert.True(stays.IsOpen);
        Assert.False(stays.FullyOpen);
        Assert.False(stays.enemyLink.enabled);
        Run(0.6f);
        Assert.True(stays.FullyOpen);
        Assert.True(stays.enemyLink.enabled);
        // Opening plays the open clip, then one of moveClips.
        Assert.Equal(new[] { "open", "grind" }, Heard(stays.audioSource));

        // After power is lost, the Close door plays close, grind and slam and the other door stays
        // open. A second later no sound has repeated.
        grid.RequestSetPowered(false);
        Run(1.2f);
        Assert.True(stays.FullyOpen);
        Assert.True(closes.FullyClosed);
        Assert.False(closes.enemyLink.enabled);
        Assert.Equal(new[] { "open", "grind", "close", "grind", "slam" }, Heard(closes.audioSource));
        Run(1f);
        Assert.Equal(5, closes.audioSource.OneShots.Count);

        // A door that wakes in a park that once had power stays open; the config closes UseConfig doors.
        var late = Door(grid);
        Frame.Step();
        Assert.True(late.FullyOpen);
        GenesisConfig.DoorsCloseOnPowerLoss.Value = true;
        var configured = Door(Grid("Other"));
        var other = configured.grid;
        // 1.1 s each way covers the one-second transitions.
        other.RequestSetPowered(true);
        Run(1.1f);
        other.RequestSetPowered(false);
        Run(1.1f);
        Assert.True(configured.FullyClosed);
    }

    [Fact]
    public void Lights_GoOffAtOnce_AndComeOnEachAfterItsOwnDelay()
    {
        var grid = Grid();
        var lamps = Build("Lamps").AddComponent<PoweredLights>();
        lamps.grid = grid;
        // The lights field is left unset here, yet the test expects these eight children to be
        // switched.
        var lights = Enumerable.Range(0, 8).Select(i => Part<Light>($"Light {i}", lamps)).ToArray();
        lamps.glows = new Renderer[] { Renderer("Glass", lamps) };
        Wake(lamps);
        // Lights set by hand with slot 0 left blank: that slot still drives the glows.
        var lamp = Build("Lamp").AddComponent<PoweredLights>();
        lamp.grid = grid;
        lamp.lights = new[] { null, Part<Light>("Bulb", lamp) };
        lamp.glows = new Renderer[] { Renderer("Glass", lamp) };
        Wake(lamp);
        Frame.Step();
        Assert.All(lights, light => Assert.False(light.enabled));
        // While unpowered, each glow carries a property block, and power clears it.
        Assert.True(lamps.glows[0].HasPropertyBlock());
        Assert.True(lamp.glows[0].HasPropertyBlock());

        grid.RequestSetPowered(true);
        // At 0.3 s some lights are on and some still off. By 0.65 s all are on.
        Run(0.3f);
        Assert.Contains(lights, light => light.enabled);
        Assert.Contains(lights, light => !light.enabled);
        Run(0.35f);
        Assert.All(lights, light => Assert.True(light.enabled));
        Assert.False(lamps.glows[0].HasPropertyBlock());
        Assert.False(lamp.glows[0].HasPropertyBlock());

        // Losing power switches every light off in the same call. The glow's block then sets
        // _EmissiveColor to black.
        grid.RequestSetPowered(false);
        Assert.All(lights, light => Assert.False(light.enabled));
        var dark = new MaterialPropertyBlock();
        lamps.glows[0].GetPropertyBlock(dark);
        Assert.Equal(Color.black, dark.GetColor(Shader.PropertyToID("_EmissiveColor")));
    }

    [Fact]
    public void GateLights_ShowGreenOpen_RedShut_BlinkingRedMoving_AndNothingWithoutPower()
    {
        var grid = Grid();
        var door = Door(grid);
        // The panel sits under the door, and the tests expect its lamps to follow that door.
        var panel = Build("Gate lights", parent: door.transform).AddComponent<GateLights>();
        var green = Part<Light>("Lamp Green", panel);
        var red = Part<Light>("RED lamp", panel);
        // Lamps are sorted by name: "Lamp Green" counts as open and "RED lamp" as closed. The
        // beacon under "Warning Lights" is in neither list.
        Part<Light>("Red beacon", Part<Transform>("Warning Lights", panel));
        var glowing = Material("glow");
        glowing.SetColor(Shader.PropertyToID("_EmissiveColor"), Color.white);
        var glass = Renderer("Glass", panel, Material("metal"), glowing);
        var plain = Renderer("Frame", panel, Material("metal"));
        // A black emissive colour still glows through an emissive colour map.
        var mapped = Material("mapped");
        mapped.SetColor(Shader.PropertyToID("_EmissiveColor"), Color.black);
        mapped.EnableKeyword("_EMISSIVE_COLOR_MAP");
        var sign = Renderer("Sign", panel, mapped);
        panel.gameObject.SetActive(true);
        Run(0.1f);
        Assert.Equal(new[] { green }, panel.openLights);
        Assert.Equal(new[] { red }, panel.closedLights);
        // Only renderers with a glowing material count as glows: the glass through its second
        // material and the colour-mapped sign, but not the plain frame.
        Assert.Equal(new Renderer[] { glass, sign }, panel.glows);
        Assert.False(red.enabled);
        Assert.True(glass.HasPropertyBlock());
        Assert.False(plain.HasPropertyBlock());

        grid.RequestSetPowered(true);
        // Six samples 0.125 s apart, while the door is moving, catch the red lamp both on and off.
        var states = Enumerable.Range(0, 6).Select(_ => { Run(0.125f); return red.enabled; }).ToArray();
        Assert.Contains(true, states);
        Assert.Contains(false, states);
        Assert.False(green.enabled);
        // Once the door is fully open, green is on, red is off and the glass block is cleared.
        Run(0.5f);
        Assert.True(green.enabled);
        Assert.False(red.enabled);
        Assert.False(glass.HasPropertyBlock());

        var shutDoor = Door(grid);
        // This door stays shut on power, so its red lamp holds steady at both 0.5 s and 0.8 s.
        shutDoor.openWhenPowered = false;
        var shut = Build("Shut lights", parent: shutDoor.transform).AddComponent<GateLights>();
        var shutRed = Part<Light>("red", shut);
        shut.gameObject.SetActive(true);
        Run(0.5f);
        Assert.True(shutRed.enabled);
        Run(0.3f);
        Assert.True(shutRed.enabled);
        // Without power every gate lamp goes off and the glass gets its dark block back.
        grid.RequestSetPowered(false);
        Frame.Step();
        Assert.False(green.enabled);
        Assert.False(shutRed.enabled);
        Assert.True(glass.HasPropertyBlock());
    }

    private PowerSiren Siren(PowerGrid grid)
    {
        var siren = Build("Siren").AddComponent<PowerSiren>();
        siren.grid = grid;
        siren.audioSource = siren.gameObject.AddComponent<AudioSource>();
        // The siren lasts 2 s and the announcement 3 s. Within 20 s the park plays a siren, the
        // announcement, then four more sirens, and the sub-circuit plays five sirens.
        siren.sirenClip = Clip("siren", 2f);
        siren.announcementClip = Clip("announcement", 3f);
        return Wake(siren);
    }

    [Fact]
    public void TheSiren_SoundsWhileTheFencesArm_AndTheAnnouncementPlaysOncePerRound()
    {
        var park = Grid();
        var hatchery = Grid("Hatchery", "Park", followsParent: true);
        var siren = Siren(park);
        var hatcherySiren = Siren(hatchery);
        Frame.Step();
        park.RequestSetPowered(true);
        Run(20f);
        var heard = siren.audioSource.OneShots.Select(shot => shot.Clip.name).ToList();
        Assert.Equal(new[] { "siren", "announcement", "siren", "siren", "siren", "siren" }, heard);
        Assert.Equal(5, hatcherySiren.audioSource.OneShots.Count(shot => shot.Clip.name == "siren"));

        // A second power-up in the same round sounds five more sirens but no second announcement.
        park.RequestSetPowered(false);
        park.RequestSetPowered(true);
        Run(20f);
        Assert.Equal(5, siren.audioSource.OneShots.Count(shot => shot.Clip.name == "siren") - 5);
        Assert.Single(siren.audioSource.OneShots, shot => shot.Clip.name == "announcement");

        // A short arming ends the repeats; the settings turn each sound off.
        GenesisConfig.FenceArmingSeconds.Value = 4f;
        GenesisConfig.PowerUpAnnouncement.Value = false;
        var other = Grid("Other");
        var otherSiren = Siren(other);
        Frame.Step();
        other.RequestSetPowered(true);
        Run(20f);
        // With 4 s of arming, only two 2 s sirens fit.
        Assert.Equal(new[] { "siren", "siren" }, otherSiren.audioSource.OneShots.Select(shot => shot.Clip.name));
        // With the siren also off, a new power-up adds no sound.
        GenesisConfig.PowerUpSiren.Value = false;
        other.RequestSetPowered(false);
        other.RequestSetPowered(true);
        Run(20f);
        Assert.Equal(2, otherSiren.audioSource.OneShots.Count);
    }
}
