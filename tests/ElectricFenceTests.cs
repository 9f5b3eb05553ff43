/*
 * Checks a fence whose wire box, once its power grid is on, zaps players and enemies that come
 * close. Fence builds it with one wire box plus a trigger sensor and two climb steps, one switched
 * off, so the tests can see that only the wires count. The tests then place players and enemies
 * near it, switch power and config values, and step time with Run to check arming delays,
 * cooldowns, damage, push, sounds and sparks.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

public class ElectricFenceTests : SceneTest
{
    /// <summary>A fence at z = 10 with a 6 m long, 3 m high wire box, its effects and a climb spot.</summary>
    private ElectricFence Fence(PowerGrid grid, float yaw = 0f)
    {
        var fence = Build("Fence").AddComponent<ElectricFence>();
        fence.grid = grid;
        fence.transform.SetPositionAndRotation(new Vector3(0f, 0f, 10f), Quaternion.Euler(0f, yaw, 0f));
        var wires = Part<BoxCollider>("Wires", fence, new Vector3(0f, 1.5f, 0f));
        wires.size = new Vector3(6f, 3f, 0.1f);
        Part<BoxCollider>("Sensor", fence).isTrigger = true;
        Part<BoxCollider>("Step", Part<FenceClimb>("Climb", fence));
        // A climb spot switched off in the scene: its step is no wire either.
        var switchedOff = Part<FenceClimb>("Switched-off climb", fence);
        Part<BoxCollider>("Step", switchedOff);
        switchedOff.gameObject.SetActive(false);
        fence.audioSource = Part<AudioSource>("Zap source", fence);
        fence.zapClips = new[] { Clip("zap") };
        fence.liveClip = Clip("live");
        fence.sparks = Part<ParticleSystem>("Sparks", fence);
        return Wake(fence);
    }

    [Fact]
    public void ALiveFence_ZapsAPlayerOncePerCooldown_PushingThemAwayAndKillingByElectrocution()
    {
        GenesisConfig.FenceArmingSeconds.Value = 2f;
        var grid = Grid();
        var fence = Fence(grid);
        var ladder = Part<InteractTrigger>("Ladder", fence);
        ladder.isLadder = true;
        Player.transform.position = new Vector3(1f, 0f, 9.6f);
        Run(0.5f);
        // Of the four boxes only the wires become a zone: the trigger sensor and both climb steps,
        // even the switched-off one, are left out.
        Assert.Single(fence.zones);
        Assert.Equal(100, Player.health);

        // The player stands 0.4 m from the wires' centre plane; using the ladder first lets the
        // test check that a zap knocks them off it.
        grid.RequestSetPowered(true);
        Use(ladder);
        // Arming takes 2 s from power-on, so nothing happens at 1.9 s and the zap lands by 2.1 s.
        Run(1.9f);
        Assert.Equal(100, Player.health);
        Assert.Empty(fence.audioSource.OneShots);
        Run(0.2f);
        // One zap takes 60 of the 100 health.
        Assert.Equal(40, Player.health);
        Assert.Null(Player.currentTriggerInAnimationWith);
        Assert.False(ladder.usingLadder);
        // The push points away from the fence, toward negative z since the player is on that side,
        // and upward.
        Assert.True(Player.externalForceAutoFade.z < -10f && Player.externalForceAutoFade.y > 0f);
        Assert.Equal(new[] { ScreenShakeType.Big }, HUDManager.Instance.cameraShakes);
        Assert.Equal(25, fence.sparks.particleCount);
        Assert.Equal(new[] { "live", "zap" }, fence.audioSource.OneShots.Select(shot => shot.Clip.name));
        // The zap sound plays at the wires' near face: centre z 10 minus half of the 0.1 m depth
        // gives 9.95.
        Assert.Equal(9.95f, fence.audioSource.transform.position.z, 3);

        Run(0.8f);
        Assert.Equal(40, Player.health);
        // No second zap within 0.8 s; by 1.1 s a second 60 damage kills the player left at 40
        // health.
        Run(0.3f);
        Assert.True(Player.isPlayerDead);
        Assert.Equal(CauseOfDeath.Electrocution, Player.causeOfDeath);
    }

    [Fact]
    public void AFenceLiveFromTheStart_PlaysNoLiveSound_AndTheContactFollowsARotatedBox()
    {
        GenesisConfig.StartPowered.Value = true;
        var fence = Fence(Grid(), yaw: 45f);
        // Inside the rotated box's world bounds but 1.4 m from its wires.
        Player.transform.position = new Vector3(1f, 0f, 11f);
        Run(1f);
        Assert.Equal(100, Player.health);
        // With the 45° yaw this point lies about 1.2 m along the wires and 0.21 m out from their
        // centre plane, well inside the 3 m half-length, so it is zapped within 0.2 s.
        Player.transform.position = new Vector3(1f, 0f, 9.3f);
        Run(0.2f);
        Assert.Equal(40, Player.health);
        Assert.DoesNotContain(fence.audioSource.OneShots, shot => shot.Clip.name == "live");
    }

    [Fact]
    public void EnemiesAreZappedOncePerEnemyCooldown_StunnedAndHit_UnlessImmune()
    {
        GenesisConfig.StartPowered.Value = true;
        var fence = Fence(Grid());
        var dog = Wake(Enemy<TestEnemy>("MouthDog", new Vector3(-1f, 0f, 10.5f)));
        var rex = Wake(Enemy<TestEnemy>("T-rex", new Vector3(1f, 0f, 10.5f)));
        var giant = Wake(Enemy<TestEnemy>("ForestGiant", new Vector3(2f, 0f, 10.5f), canBeStunned: false, canDie: false));
        Run(0.1f);
        Assert.Equal(1, dog.hits);
        Assert.True(dog.stunNormalizedTimer > 1.3f);
        Assert.Equal(0, rex.hits);
        Assert.Equal(0f, rex.stunNormalizedTimer);
        Assert.Equal(0, giant.hits);
        Assert.Equal(0f, giant.stunNormalizedTimer);
        // Sparks reach 50, twice the 25 of the single player zap in the first test.
        Assert.Equal(50, fence.sparks.particleCount);

        // The dog's own cooldown: no second hit 1.9 s after the first zap, but one by 2.2 s.
        Run(1.8f);
        Assert.Equal(1, dog.hits);
        Run(0.3f);
        Assert.Equal(2, dog.hits);

        // With enemy zaps turned off in config, 2.1 s, longer than the gap just seen, passes
        // without another hit.
        GenesisConfig.FenceZapsEnemies.Value = false;
        Run(2.1f);
        Assert.Equal(2, dog.hits);
    }
}
