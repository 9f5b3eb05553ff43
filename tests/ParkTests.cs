/*
 * Runs the power chain end to end. Three crank strokes on a PowerCabinet power the grid, and the
 * grid then arms. Once it is live, an ElectricFence whose wire box is 6 by 3 m damages a player
 * standing 0.3 m in front of it, once per cooldown.
 */
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

/// <summary>The example's park: a main grid, a breaker cabinet's primer and a fence.</summary>
public class ParkTests : SceneTest
{
    [Fact]
    public void ThreeStrokesPowerThePark_TheFenceArmsGoesLiveAndZapsOncePerCooldown()
    {
        GenesisConfig.FenceDamage.Value = 10;
        var grid = Grid();
        var cabinet = Build("Cabinet", networked: true).AddComponent<PowerCabinet>();
        cabinet.crankTrigger = new GameObject("Crank").AddComponent<InteractTrigger>();
        cabinet.crankTrigger.transform.SetParent(cabinet.transform, false);
        Wake(cabinet);
        var fence = Build("Fence");
        fence.transform.position = new Vector3(0f, 0f, 10f);
        var wires = new GameObject("Wires").AddComponent<BoxCollider>();
        wires.transform.SetParent(fence.transform, false);
        wires.size = new Vector3(6f, 3f, 0.1f);
        fence.AddComponent<ElectricFence>();
        fence.SetActive(true);
        Player.transform.position = new Vector3(1f, 0f, 10.3f);
        Frame.Step();

        // Each stroke gets 0.8 s to finish, and the grid must still be unpowered before every
        // stroke, so only the third one powers it.
        for (var stroke = 0; stroke < 3; stroke++)
        {
            Assert.False(grid.Powered);
            cabinet.crankTrigger.Interact(Player.transform);
            Run(0.8f);
        }
        Assert.True(grid.Powered);
        Assert.True(grid.Arming);
        Assert.Equal(100, Player.health);

        // After 20 s the grid is live and one zap of 10 has landed. None follows in the next 0.5
        // s, and a second lands by 1.1 s, so the cooldown lies between those bounds.
        Run(20f);
        Assert.True(grid.Live);
        Assert.Equal(90, Player.health);
        Run(0.5f);
        Assert.Equal(90, Player.health);
        Run(0.6f);
        Assert.Equal(80, Player.health);
    }
}
