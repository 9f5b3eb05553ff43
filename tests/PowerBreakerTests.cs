/*
 * Tests the breaker box and its panel against a PowerGrid. Every box switch must be on for the
 * grid to be powered. The panel's buttons and indicators follow each switch until set by hand. The
 * panel's crank lights three primer lamps, one per stroke, for a player within reach. Box and
 * Panel assemble these from vanilla switches, renderers and the lens materials LensTest supplies
 * and then wake them. Flip presses a switch through its own trigger.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

public class PowerBreakerTests : LensTest
{
    /// <summary>A breaker box whose switches are the vanilla switches, each used through its own trigger.</summary>
    private PowerBreakerBox Box(PowerGrid grid, int switches)
    {
        var box = Build("Breaker box").AddComponent<PowerBreakerBox>();
        box.grid = grid;
        box.switches = Enumerable.Range(0, switches).Select(i =>
        {
            var breaker = Part<AnimatedObjectTrigger>($"Switch {i}", box);
            breaker.triggerAnimator = breaker.gameObject.AddComponent<Animator>();
            breaker.animationString = "on";
            var trigger = breaker.gameObject.AddComponent<InteractTrigger>();
            // The trigger calls TriggerAnimation, so Flip changes a switch the same way a player's
            // press does.
            trigger.onInteract.AddListener(breaker.TriggerAnimation);
            return breaker;
        }).ToArray();
        box.hum = Part<AudioSource>("hum", box);
        box.hum.clip = Clip("hum", 5f);
        box.audioSource = box.gameObject.AddComponent<AudioSource>();
        box.powerClip = Clip("breaker");
        return Wake(box);
    }

    private void Flip(AnimatedObjectTrigger breaker) => Use(breaker.GetComponent<InteractTrigger>());

    [Fact]
    public void TheBoxSwitches_TurnThePowerOnWhenAllAreOn_AndOffWhenOneGoesOff()
    {
        var grid = Grid();
        var box = Box(grid, 5);
        Frame.Step();
        var off = box.switches.Where(s => !s.boolValue).ToArray();
        // Of five switches, two or three start off, so the check allows either count. Each
        // animator's on bool must match its switch.
        Assert.InRange(off.Length, 2, 3);
        Assert.All(box.switches, s => Assert.Equal(s.boolValue, s.triggerAnimator.GetBool("on")));
        Assert.False(box.hum.isPlaying);

        // The grid stays unpowered until the last off switch is flipped. Then the hum starts and
        // exactly one breaker one-shot plays.
        foreach (var breaker in off)
        {
            Assert.False(grid.Powered);
            Flip(breaker);
        }
        Assert.True(grid.Powered);
        Assert.True(box.hum.isPlaying);
        Assert.Single(box.audioSource.OneShots);

        // Turning any one switch off cuts the power and the hum, and turning it back on restores
        // them.
        Flip(box.switches[3]);
        Assert.False(grid.Powered);
        Assert.False(box.hum.isPlaying);
        Flip(box.switches[3]);
        Assert.True(grid.Powered);

        // Power lost with every switch on drops the first; power back puts it on again.
        grid.RequestSetPowered(false);
        Assert.False(box.switches[0].boolValue);
        Assert.True(box.switches.Skip(1).All(s => s.boolValue));
        grid.RequestSetPowered(true);
        Assert.True(box.switches.All(s => s.boolValue));

        // With power off permanently, the switch triggers are disabled after one frame and show No
        // power.
        RoundManager.Instance.powerOffPermanently = true;
        Frame.Step();
        var trigger = box.switches[1].GetComponent<InteractTrigger>();
        Assert.False(trigger.interactable);
        Assert.Equal("No power", trigger.disabledHoverTip);
    }

    [Fact]
    public void ABoxOnAPoweredPark_StartsWithEverySwitchOn()
    {
        // When the park starts powered, every switch starts on, the hum plays, and no breaker
        // one-shot is heard.
        GenesisConfig.StartPowered.Value = true;
        var box = Box(Grid(), 4);
        Frame.Step();
        Assert.True(box.switches.All(s => s.boolValue));
        Assert.True(box.hum.isPlaying);
        Assert.Empty(box.audioSource.OneShots);
    }

    private PowerBreakerPanel Panel(PowerBreakerBox box)
    {
        var panel = Build("Panel", networked: true).AddComponent<PowerBreakerPanel>();
        panel.box = box;
        // Only sector 0 sets redUsesAmber, which the override check below relies on.
        panel.sectors = box.switches.Select((_, i) => new PowerBreakerPanel.Sector
        {
            button = Renderer($"Button {i}", panel, Material("body"), black),
            amberIndicator = Renderer($"Amber {i}", panel),
            greenIndicator = Renderer($"Green {i}", panel),
            label = Part<TMP_Text>($"Label {i}", panel),
            redUsesAmber = i == 0,
        }).ToArray();
        (panel.blackLens, panel.redLens, panel.warmWhiteLens) = (black, red, white);
        (panel.amberPilot, panel.amberPilotOff, panel.greenPilot, panel.greenPilotOff) = (amber, amberOff, green, greenOff);
        panel.model = panel.gameObject;
        var lever = Part<Transform>("Lever", panel);
        panel.crankClip = new AnimationClip();
        // The lever curve lasts 1.26 s. In the crank fact the trigger comes back between 0.7 and
        // 1.3 s after a press, which brackets that length.
        panel.crankClip.SetCurve("Lever", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0f, 0f, 1.26f, 1f));
        panel.crankTrigger = Part<InteractTrigger>("Crank", panel);
        panel.crankTrigger.onInteract.AddListener(panel.RequestCrank);
        panel.primerLamps = new[] { Renderer("lamp 1", panel), Renderer("lamp 2", panel), Renderer("lamp 3", panel) };
        return Wake(panel);
    }

    [Fact]
    public void ThePanelsButtons_FollowTheBoxSwitches_UntilOverridden()
    {
        var box = Box(Grid(), 3);
        var panel = Panel(box);
        Frame.Step();
        for (var i = 0; i < 3; i++)
        {
            var sector = panel.sectors[i];
            var on = box.switches[i].boolValue;
            // The button's second material slot is its lens: warm white when the switch is on and
            // black when it is off. The green indicator is lit and the amber one dark when on, and
            // the reverse when off.
            Assert.Equal(on ? white : black, sector.button.sharedMaterials[1]);
            Assert.Equal(on ? green : greenOff, sector.greenIndicator.sharedMaterial);
            Assert.Equal(on ? amberOff : amber, sector.amberIndicator.sharedMaterial);
            Assert.Equal(on ? new Color32(41, 30, 16, 255) : new Color32(0xB2, 0xB4, 0xB1, 255), (Color32)sector.label.color);
        }

        // Sectors 0 and 1 are forced to Red, so flipping switch 0 no longer changes its button.
        // Sector 0, which uses amber for red, shows amber. FollowCircuitState then hands sector 0
        // back to its switch.
        panel.SetButtonState(0, PowerBreakerPanel.ButtonState.Red);
        panel.SetButtonState(1, PowerBreakerPanel.ButtonState.Red);
        Flip(box.switches[0]);
        Frame.Step();
        Assert.Equal(red, panel.sectors[0].button.sharedMaterials[1]);
        Assert.Equal(amber, panel.sectors[0].amberIndicator.sharedMaterial);
        Assert.Equal(green, panel.sectors[1].greenIndicator.sharedMaterial);
        panel.FollowCircuitState(0);
        Assert.Equal(box.switches[0].boolValue ? white : black, panel.sectors[0].button.sharedMaterials[1]);

        // A label also sets the switch's hover tip, such as Press Hatchery. A blank label falls
        // back to Press breaker.
        panel.SetButtonText(2, "Hatchery");
        Assert.Equal("Hatchery", panel.sectors[2].label.text);
        Assert.Equal("Press Hatchery", box.switches[2].GetComponent<InteractTrigger>().hoverTip);
        panel.SetButtonText(2, " ");
        Assert.Equal("Press breaker", box.switches[2].GetComponent<InteractTrigger>().hoverTip);
    }

    [Fact]
    public void TheCrank_CountsToThreeForALivePlayerNearby_OnePerCrank()
    {
        var park = Grid();
        var panel = Panel(Box(Grid("Hatchery", "Park"), 3));
        Frame.Step();
        // A sub-circuit can't be switched while its park has no power, so nor can its primer be cranked.
        Player.transform.position = new Vector3(0f, 0f, 4f);
        // At 4 m with park unpowered, the crank lights nothing and shows Cannot crank.
        Use(panel.crankTrigger);
        Run(1.4f);
        Assert.Equal(black, panel.primerLamps[0].sharedMaterial);
        Assert.Equal("Cannot crank", panel.crankTrigger.disabledHoverTip);
        park.RequestSetPowered(true);

        Player.transform.position = new Vector3(0f, 0f, 6f);
        // At 6 m the press lights nothing, so the reach lies between 4 and 6 m.
        Use(panel.crankTrigger);
        Run(1.4f);
        Assert.Equal(black, panel.primerLamps[0].sharedMaterial);

        Player.transform.position = new Vector3(0f, 0f, 4f);
        Use(panel.crankTrigger);
        // Back at 4 m the first lamp turns amber between 0.5 and 0.7 s after the press, and the
        // crank stays locked until the stroke ends.
        Run(0.5f);
        Assert.Equal(black, panel.primerLamps[0].sharedMaterial);
        Run(0.2f);
        Assert.Equal(amber, panel.primerLamps[0].sharedMaterial);
        Assert.False(panel.crankTrigger.interactable);
        Run(0.6f);
        Assert.True(panel.crankTrigger.interactable);
        Use(panel.crankTrigger);
        Run(1.4f);
        Use(panel.crankTrigger);
        Run(1.4f);
        // This fourth press comes after the primer is charged, so four presses leave amber, amber,
        // green with the crank disabled as Primer charged.
        Use(panel.crankTrigger);
        Run(1.4f);
        Assert.Equal(new[] { amber, amber, green }, panel.primerLamps.Select(l => l.sharedMaterial));
        Assert.False(panel.crankTrigger.interactable);
        Assert.Equal("Primer charged", panel.crankTrigger.disabledHoverTip);
    }
}
