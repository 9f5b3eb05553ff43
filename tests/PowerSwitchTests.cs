/*
 * Checks the lever. A helper builds a PowerSwitch with its own animator, trigger and audio and
 * wires the trigger to Pull. The tests pull levers in each mode and check the grid's power, each
 * lever's leverUp flag and its pull sounds. They then check that a lever on a dead sub-circuit
 * can't be used.
 */
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

public class PowerSwitchTests : SceneTest
{
    private PowerSwitch Lever(PowerGrid grid, PowerSwitch.SwitchMode mode)
    {
        var lever = Build("Lever").AddComponent<PowerSwitch>();
        lever.grid = grid;
        lever.mode = mode;
        lever.leverAnimator = lever.gameObject.AddComponent<Animator>();
        lever.trigger = lever.gameObject.AddComponent<InteractTrigger>();
        // The scene wires the trigger to the lever.
        lever.trigger.onInteract.AddListener(lever.Pull);
        lever.audioSource = lever.gameObject.AddComponent<AudioSource>();
        lever.pullClips = new[] { Clip("pull") };
        return Wake(lever);
    }

    [Fact]
    public void PullingTheLever_SwitchesTheGridByItsMode_AndTheLeverShowsThePower()
    {
        var grid = Grid();
        var toggle = Lever(grid, PowerSwitch.SwitchMode.Toggle);
        var on = Lever(grid, PowerSwitch.SwitchMode.TurnOn);
        var off = Lever(grid, PowerSwitch.SwitchMode.TurnOff);
        Frame.Step();
        // Waking alone plays no sound.
        Assert.Empty(toggle.audioSource.OneShots);

        Use(toggle.trigger);
        Assert.True(grid.Powered);
        Use(on.trigger);
        Assert.True(grid.Powered);
        // Every lever on the grid shows the power: the TurnOff lever has never been pulled, yet it
        // reads up.
        Assert.True(off.leverAnimator.GetBool("leverUp"));
        // One sound on the untouched lever, matching the single change of power so far.
        Assert.Single(off.audioSource.OneShots);

        Use(toggle.trigger);
        Assert.False(grid.Powered);
        Use(off.trigger);
        Assert.False(grid.Powered);
        Use(on.trigger);
        Assert.True(grid.Powered);
        Use(off.trigger);
        Assert.False(grid.Powered);
        Assert.False(toggle.leverAnimator.GetBool("leverUp"));
        // Four sounds after six pulls, matching the four times the grid's power changed.
        Assert.Equal(4, toggle.audioSource.OneShots.Count);
    }

    [Fact]
    public void TheLeverCantBeUsed_WhileItsGridCantBeSwitched()
    {
        var park = Grid();
        var safari = Grid("Safari", "Park");
        var lever = Lever(safari, PowerSwitch.SwitchMode.Toggle);
        // While the parent park is off, lockedTip is shown as the trigger's disabled tip and a use
        // does nothing.
        lever.lockedTip = "Dead";
        Frame.Step();
        Assert.False(lever.trigger.interactable);
        Assert.Equal("Dead", lever.trigger.disabledHoverTip);
        Use(lever.trigger);
        Assert.False(safari.Powered);

        park.RequestSetPowered(true);
        Frame.Step();
        Assert.True(lever.trigger.interactable);
        Use(lever.trigger);
        Assert.True(safari.Powered);

        // The apparatus cut locks the sub-circuit, and with it the lever, after two frames.
        RoundManager.Instance.powerOffPermanently = true;
        Frame.Step();
        Frame.Step();
        Assert.False(lever.trigger.interactable);
    }
}
