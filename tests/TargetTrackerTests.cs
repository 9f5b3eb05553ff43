/*
 * Tests TargetTracker in a shared scene. Tracker builds the component with a head pivot 2 m up, a
 * source for the lock click and a motor source with a whirr clip. Each test sets fields before
 * Wake, moves the player or an enemy, and advances time. It then checks the chosen target, the
 * head's yaw or the pitch part's tilt, the sounds and the TargetChanged events. Yaw and At use the
 * same heading convention, so angles and positions can be compared directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

public class TargetTrackerTests : SceneTest
{
    private TargetTracker Tracker()
    {
        var tracker = Build("Camera").AddComponent<TargetTracker>();
        // The pivot sits 2 m above the base, which the pitch expectations in the last test depend
        // on.
        Part<Transform>("CameraHeadPivot", tracker, new Vector3(0f, 2f, 0f));
        tracker.audioSource = tracker.gameObject.AddComponent<AudioSource>();
        tracker.lockOnClip = Clip("click");
        tracker.motorAudio = Part<AudioSource>("Motor", tracker);
        tracker.motorAudio.clip = Clip("whirr");
        return tracker;
    }

    /// <summary>
    /// Atan2(x, z) reads 0 along +z and 90 along +x, so a head facing (10, 0, 10) reads 45.
    /// </summary>
    private static float Yaw(Transform part) => Mathf.Atan2(part.forward.x, part.forward.z) * Mathf.Rad2Deg;

    /// <summary>
    /// The inverse of Yaw: At(90, 10) is (10, 0, 0).
    /// </summary>
    private static Vector3 At(float angle, float distance) =>
        new(Mathf.Sin(angle * Mathf.Deg2Rad) * distance, 0f, Mathf.Cos(angle * Mathf.Deg2Rad) * distance);

    [Fact]
    public void TheHead_TurnsToTheNearestPlayer_ClicksOnLockAndLetsGoOutOfRangeOrWhenTheTargetDies()
    {
        var tracker = Wake(Tracker());
        var changes = new List<TargetTracker>();
        // TargetChanged fires on the lock, on the loss out of range, on the relock and on the loss
        // at death, which gives the four checked at the end.
        tracker.TargetChanged += changes.Add;
        Player.transform.position = new Vector3(10f, 0f, 10f);
        Frame.Step();
        Assert.Same(Player, tracker.TargetPlayer);
        Assert.Single(tracker.audioSource.OneShots);
        Assert.Single(changes);
        Run(0.2f);
        Assert.True(tracker.motorAudio.isPlaying);
        // After 1.7 s the head has reached 45° and stopped, and the motor loop stops with it.
        Run(1.5f);
        Assert.Equal(45f, Yaw(tracker.head), 0);
        Assert.True(tracker.AimedAtTarget);
        Assert.False(tracker.motorAudio.isPlaying);

        // At (30, 0, 30), about 42 m away, the lock outlasts 2.5 s but not 3.5 s. Losing a target
        // out of range therefore waits somewhere between the two.
        Player.transform.position = new Vector3(30f, 0f, 30f);
        Run(2.5f);
        Assert.Same(Player, tracker.TargetPlayer);
        Run(1f);
        Assert.Null(tracker.TargetPlayer);

        Player.transform.position = new Vector3(-5f, 0f, 5f);
        Run(0.3f);
        Assert.Same(Player, tracker.TargetPlayer);
        Assert.Equal(2, tracker.audioSource.OneShots.Count);
        // After 100 damage the target is dropped within 0.3 s.
        Player.DamagePlayer(100);
        Run(0.3f);
        Assert.False(tracker.HasTarget);
        Assert.Equal(4, changes.Count);
    }

    [Fact]
    public void Targets_MustBeWithinTheTurnLimitAndInSight_ExceptThroughFences_AndPlayersComeFirstWhenPreferred()
    {
        var tracker = Tracker();
        // With maxTurn 90 a player at 101° is never taken, while one at 93° is. The head then
        // stops at 90, and for -93° it stays within ±90.
        tracker.maxTurn = 90f;
        Wake(tracker);
        Player.transform.position = At(101f, 10f);
        Run(0.5f);
        Assert.False(tracker.HasTarget);
        Player.transform.position = At(93f, 10f);
        Run(2f);
        Assert.Same(Player, tracker.TargetPlayer);
        Assert.Equal(90f, Yaw(tracker.head), 1);
        Player.transform.position = At(-93f, 10f);
        Run(0.75f);
        Assert.InRange(Yaw(tracker.head), -90f, 90f);

        // A 40 m wide, 6 m tall wall at z = 6 hides a player at z = 12. Adding ElectricFence to
        // the wall's parent lets the tracker see through it.
        var wall = Part<BoxCollider>("Wall", Build("Bunker").transform, new Vector3(0f, 2f, 6f));
        wall.size = new Vector3(40f, 6f, 0.5f);
        wall.transform.parent.gameObject.SetActive(true);
        Player.transform.position = new Vector3(0f, 0f, 12f);
        Run(3.5f);
        Assert.False(tracker.HasTarget);
        wall.transform.parent.gameObject.AddComponent<ElectricFence>();
        Run(0.3f);
        Assert.True(tracker.HasTarget);

        // The dog at (3, 0, 3) is about 4.2 m away against the player's 12 m. Only with
        // preferPlayers off does the nearer dog win.
        var dog = Wake(Enemy<TestEnemy>("MouthDog", new Vector3(3f, 0f, 3f)));
        tracker.ClearTarget();
        Run(0.3f);
        Assert.Same(Player, tracker.TargetPlayer);
        tracker.preferPlayers = false;
        tracker.ClearTarget();
        Run(0.3f);
        Assert.Same(dog, tracker.TargetEnemy);
    }

    [Fact]
    public void WithNoTarget_TheHeadSweepsAndPausesAtEachEnd_AndHoldsStillWithoutPower()
    {
        var grid = Grid();
        var tracker = Tracker();
        // With needsPower set and the grid unpowered, the head holds still.
        tracker.needsPower = true;
        tracker.grid = grid;
        Player.isInsideFactory = true;
        Wake(tracker);
        Run(0.5f);
        var still = Yaw(tracker.head);
        Run(2f);
        Assert.Equal(still, Yaw(tracker.head));

        grid.RequestSetPowered(true);
        // 960 steps follow power-on. The sweep reaches ±60°, and about 90 of those steps sit above
        // 59.99, which is the pause at that end.
        var yaws = Enumerable.Range(0, 60 * 16).Select(_ => { Frame.Step(); return Yaw(tracker.head); }).ToList();
        Assert.Equal(60f, yaws.Max(), 1);
        Assert.Equal(-60f, yaws.Min(), 1);
        Assert.InRange(yaws.Count(yaw => yaw > 59.99f), 85, 95);
    }

    [Fact]
    public void ThePitchPart_TiltsWithinItsLimits_AndATargetSetFromOutsideIsKept()
    {
        var tracker = Tracker();
        tracker.pitchPart = Part<Transform>("Gun", tracker.transform.Find("CameraHeadPivot"));
        // With decideTargets off, the tracker picks nothing itself but keeps a target given
        // through SetTarget, even one out of range.
        tracker.decideTargets = false;
        Wake(tracker);
        Player.transform.position = new Vector3(0f, 40f, 10f);
        Run(0.5f);
        Assert.False(tracker.HasTarget);
        tracker.SetTarget(Player);
        Run(2f);
        // The player is 38 m above the pivot and 10 m ahead, about 75°, so the tilt is held at 30.
        // At (0, -20, 10) the drop is 22 m, about -65.6°, so the tilt is held at -45.
        Assert.Equal(30f, System.MathF.Asin(tracker.pitchPart.forward.y) * Mathf.Rad2Deg, 1);
        Assert.False(tracker.TargetInRange);
        Assert.Same(Player, tracker.TargetPlayer);
        Player.transform.position = new Vector3(0f, -20f, 10f);
        Run(2f);
        Assert.Equal(-45f, System.MathF.Asin(tracker.pitchPart.forward.y) * Mathf.Rad2Deg, 1);
        tracker.ClearTarget();
        Assert.False(tracker.HasTarget);
    }
}
