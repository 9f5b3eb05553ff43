/*
 * Checks PowerGrid on its own: the main grid's starting state and fence arming, sub-circuits that
 * depend on a parent zone, the apparatus cut, zone lookup and which enemies the fence spares. The
 * base class resets every config entry to its default before each test. The tests change a setting
 * just before building the grid that should see it.
 */
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

public class PowerGridTests : SceneTest
{
    [Fact]
    public void MainGrid_StartsByConfig_ThenArmsAfterEachPowerUpBeforeGoingLive()
    {
        GenesisConfig.StartPowered.Value = true;
        // With 5 s arming, a grid powered by a toggle is still Arming at 4.9 s and Live by 5.1 s.
        // A grid that starts powered is Live at once.
        GenesisConfig.FenceArmingSeconds.Value = 5f;
        var grid = Grid();
        Assert.True(grid.Powered);
        Assert.True(grid.Live);

        // Cutting power drops both Powered and Live.
        grid.RequestSetPowered(false);
        Assert.False(grid.Powered);
        Assert.False(grid.Live);
        grid.RequestToggle();
        Assert.True(grid.Arming);
        Run(4.9f);
        Assert.True(grid.Arming);
        Run(0.2f);
        Assert.True(grid.Live);
        Assert.False(grid.Arming);

        GenesisConfig.StartPowered.Value = false;
        Assert.False(Grid("Other").Powered);
    }

    [Fact]
    public void SubCircuits_HavePowerOnlyWithTheirParent()
    {
        var park = Grid();
        // Hatchery follows the park's switch, while Safari is a lever sub-circuit. Neither has
        // power while the park is off, and the follower reads switched on but can't be switched.
        var follower = Grid("Hatchery", "Park", followsParent: true);
        var lever = Grid("Safari", "Park");
        Frame.Step();
        Assert.False(follower.Powered);
        Assert.True(follower.SwitchedOn);
        Assert.False(follower.CanSwitch);

        // A lever sub-circuit can't come on without its parent.
        lever.RequestSetPowered(true);
        Assert.False(lever.Powered);

        park.RequestSetPowered(true);
        Frame.Step();
        // A follower that regains power arms just like the main grid.
        Assert.True(follower.Powered);
        Assert.True(follower.Arming);
        lever.RequestSetPowered(true);
        Assert.True(lever.Powered);

        // Levers don't move a switch-following sub-circuit; its switch does.
        follower.RequestSetPowered(false);
        Assert.True(follower.Powered);
        follower.RequestSwitch(false);
        Frame.Step();
        Assert.False(follower.Powered);
        follower.RequestSwitch(true);
        Frame.Step();
        Assert.True(follower.Powered);

        // When the park comes back, the follower returns by itself. The lever circuit stays off
        // until it is pulled again.
        park.RequestSetPowered(false);
        Frame.Step();
        Assert.False(follower.Powered);
        Assert.False(lever.Powered);
        park.RequestSetPowered(true);
        Frame.Step();
        Assert.True(follower.Powered);
        Assert.False(lever.Powered);
    }

    [Fact]
    public void PullingTheApparatus_CutsTheMainGridOnce_AndAPermanentCutLocksItsSubCircuits()
    {
        GenesisConfig.StartPowered.Value = true;
        var park = Grid();
        var hatchery = Grid("Hatchery", "Park", followsParent: true);
        Frame.Step();
        Assert.True(hatchery.Powered);

        // The apparatus flag takes two frames to cut and lock the park and its follower. After
        // that, both power requests and switch requests are ignored.
        RoundManager.Instance.powerOffPermanently = true;
        Frame.Step();
        Frame.Step();
        Assert.False(park.Powered);
        Assert.False(hatchery.Powered);
        Assert.True(park.Locked);
        Assert.True(hatchery.Locked);
        Assert.False(hatchery.CanSwitch);
        park.RequestSetPowered(true);
        hatchery.RequestSwitch(false);
        Frame.Step();
        Assert.False(park.Powered);
        Assert.True(hatchery.SwitchedOn);

        // With a non-permanent cut, the flag is still set. A new grid refuses the first power
        // request, accepts the second and is never locked.
        GenesisConfig.ApparatusCutIsPermanent.Value = false;
        var other = Grid("Other");
        other.RequestSetPowered(true);
        Frame.Step();
        Assert.False(other.Powered);
        other.RequestSetPowered(true);
        Frame.Step();
        Assert.True(other.Powered);
        Assert.False(other.Locked);

        // With ApparatusCutsPower off, the flag has no effect on a new grid.
        GenesisConfig.ApparatusCutsPower.Value = false;
        var untouched = Grid("Untouched");
        untouched.RequestSetPowered(true);
        Frame.Step();
        Assert.True(untouched.Powered);
    }

    [Fact]
    public void Find_TakesTheZoneElseTheMainGrid_AndFencesSpareTheHostsImmuneEnemies()
    {
        var hatchery = Grid("Hatchery", "Park", followsParent: true);
        var park = Grid();
        // Find returns the named zone's grid. An unknown or omitted zone falls back to the main
        // grid.
        Assert.Same(hatchery, PowerGrid.Find("Hatchery"));
        Assert.Same(park, PowerGrid.Find("Nowhere"));
        Assert.Same(park, PowerGrid.Find());

        var rex = ScriptableObject.CreateInstance<EnemyType>();
        rex.enemyName = "t-REX";
        var stego = ScriptableObject.CreateInstance<EnemyType>();
        stego.name = "Stegosaurus";
        stego.enemyName = "Big lizard";
        var dog = ScriptableObject.CreateInstance<EnemyType>();
        dog.enemyName = "MouthDog";
        // The default list spares both dinosaurs, the stegosaurus even though its enemyName is
        // generic. It still affects the dog.
        Assert.False(park.FenceAffects(rex));
        Assert.False(park.FenceAffects(stego));
        Assert.True(park.FenceAffects(dog));

        // A list over the length cap is set aside with a logged message. So even the dog named at
        // its end is affected.
        GenesisConfig.FenceImmuneEnemies.Value = new string('x', 505) + ", MouthDog";
        var capped = Grid("Capped");
        Assert.True(capped.FenceAffects(dog));
        Assert.Contains(Logs, log => log.Text.Contains("ImmuneEnemies is too long"));
    }
}
