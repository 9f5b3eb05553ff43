/*
 * Drives LivestockAI through whole scenes. An animal grazes, roams, bleats, flees a nearby player,
 * calms down, takes hits and dies. A frightened animal alarms close herd members but not distant
 * ones, and a daytime animal leaves at its hour but despawns only when no player is near. Animal
 * wires a nav agent, audio sources, one clip per sound list and an optional animator before waking
 * the enemy. Cries reads the voice source's recorded one-shots by clip name, so a test can check
 * which sound played last.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace JPOGGenesis.Tests;

public class LivestockTests : SceneTest
{
    public LivestockTests()
    {
        // Starting 200 m from every animal keeps them calm until a test moves the player in.
        Player.transform.position = new Vector3(0f, 0f, 200f);
    }

    private LivestockAI Animal(Vector3 position, RuntimeAnimatorController controller = null)
    {
        var animal = Enemy<LivestockAI>("Goat", position);
        animal.agent = animal.gameObject.AddComponent<NavMeshAgent>();
        animal.creatureVoice = animal.gameObject.AddComponent<AudioSource>();
        animal.creatureSFX = animal.gameObject.AddComponent<AudioSource>();
        animal.idleSounds = new[] { Clip("bleat") };
        animal.panicSounds = new[] { Clip("panic") };
        animal.hurtSounds = new[] { Clip("hurt") };
        animal.deathSounds = new[] { Clip("death") };
        animal.footstepSounds = new[] { Clip("step", 0.2f) };
        animal.deathTiltRoot = Part<Transform>("Body", animal);
        animal.creatureAnimator = animal.gameObject.AddComponent<Animator>();
        // Only the first test passes a controller, holding the parameters it checks. The others
        // pass null.
        animal.creatureAnimator.runtimeAnimatorController = controller;
        return Wake(animal);
    }

    private static string[] Cries(LivestockAI animal) => animal.creatureVoice.OneShots.Select(shot => shot.Clip.name).ToArray();

    [Fact]
    public void AnAnimal_GrazesRoamsFleesFromPlayersCalmsDown_AndDiesOfItsHits()
    {
        NavMesh.AddArea(new Bounds(Vector3.zero, new Vector3(400f, 0f, 400f)));
        var controller = new RuntimeAnimatorController();
        foreach (var name in new[] { "Fleeing", "Grazing", "Dead" })
        {
            controller.AddParameter(name, AnimatorControllerParameterType.Bool);
        }
        controller.AddParameter("Speed", AnimatorControllerParameterType.Float);
        var goat = Animal(Vector3.zero, controller);
        Run(3f);
        Assert.True(goat.creatureAnimator.GetBool("Grazing"));
        Run(9f);
        Assert.True(goat.moveTowardsDestination);
        // The roam target must be at least 0.1 m and at most 22 + 6 = 28 m from the start point.
        Assert.InRange(goat.destination.magnitude, 0.1f, 22f + 6f);
        Run(20f);
        Assert.Contains("bleat", Cries(goat));
        Assert.NotEmpty(goat.creatureSFX.OneShots);

        // At 5 m the player frightens the goat within 0.3 s: state index 1, agent speed 9.4, the
        // Fleeing flag and a panic cry.
        Player.transform.position = goat.transform.position + new Vector3(0f, 0f, -5f);
        Run(0.3f);
        Assert.Equal(1, goat.currentBehaviourStateIndex);
        Assert.Equal(9.4f, goat.agent.speed);
        Assert.True(goat.creatureAnimator.GetBool("Fleeing"));
        Assert.Equal("panic", Cries(goat).Last());
        Player.transform.position = new Vector3(0f, 0f, 200f);
        // With the player gone, the flee still holds at 3.5 s and has ended by 4.5 s.
        Run(3.5f);
        Assert.Equal(1, goat.currentBehaviourStateIndex);
        Run(1f);
        Assert.Equal(0, goat.currentBehaviourStateIndex);

        goat.SetEnemyStunned(true, 1f);
        Frame.Step();
        Assert.Equal(0f, goat.agent.speed);
        // A hit of 1 leaves enemyHP at 2, so the goat starts with 3. The hit also forces the flee
        // state with a hurt cry, which still holds 6.8 s later.
        goat.HitEnemyOnLocalClient(1, Vector3.forward, Player);
        Run(0.3f);
        Assert.Equal(2, goat.enemyHP);
        Assert.Equal(1, goat.currentBehaviourStateIndex);
        Assert.Equal("hurt", Cries(goat).Last());
        Run(6.5f);
        Assert.Equal(1, goat.currentBehaviourStateIndex);
        // The remaining 2 HP are taken in one hit, so the goat dies on the next frame.
        goat.HitEnemyOnLocalClient(2);
        Frame.Step();
        Assert.True(goat.isEnemyDead);
        Assert.Equal("death", Cries(goat).Last());
        Assert.True(goat.creatureAnimator.GetBool("Dead"));
        // The goat's controller has a Dead parameter, and its tilt root stays unrotated. The sheep
        // below has no controller and dies from a single hit of 3, after which its tilt root's
        // right axis points up.
        Assert.Equal(Quaternion.identity, goat.deathTiltRoot.localRotation);

        var sheep = Animal(new Vector3(50f, 0f, 0f));
        Frame.Step();
        sheep.HitEnemyOnLocalClient(3);
        Near(Vector3.up, sheep.deathTiltRoot.right);
    }

    [Fact]
    public void AFrightenedAnimal_AlarmsItsHerd_AndFansOutWhenTheWayAwayIsBlocked()
    {
        // Three patches: a 12 m square at the origin, a strip from x 6 to 40 and z -3 to 3
        // touching the square's +x edge, and a 2 m patch around x = -20.
        NavMesh.AddArea(new Bounds(Vector3.zero, new Vector3(12f, 0f, 12f)));
        NavMesh.AddArea(new Bounds(new Vector3(23f, 0f, 0f), new Vector3(34f, 0f, 6f)));
        NavMesh.AddArea(new Bounds(new Vector3(-20f, 0f, 0f), new Vector3(2f, 0f, 2f)));
        var first = Animal(Vector3.zero);
        var near = Animal(new Vector3(5f, 0f, 5f));
        var far = Animal(new Vector3(-20f, 0f, 0f));
        first.fleeSpeed = 12f;
        Run(0.5f);
        // Animals don't scare each other.
        Assert.Equal(0, first.currentBehaviourStateIndex);
        // The player 4 m behind first, on -z, frightens it. Near, about 7 m from first, is alarmed
        // too, while far at x = -20 stays calm.
        Player.transform.position = new Vector3(0f, 0f, -4f);
        Run(0.25f);
        Assert.Equal(1, first.currentBehaviourStateIndex);
        Assert.Equal(1, near.currentBehaviourStateIndex);
        Assert.Equal(0, far.currentBehaviourStateIndex);
        Assert.Equal(10.0395f, first.agent.speed, 2);
        // Straight away (+z) and 30 or 60 degrees off is off the navmesh; 90 degrees along the strip is clear.
        Near(new Vector3(28f, 0f, 0f), first.destination, 0.5f);

        // A non-livestock enemy 13 m from far frightens it within 0.5 s, unlike the animals nearby
        // earlier.
        Wake(Enemy<TestEnemy>("Dog", new Vector3(-20f, 0f, 13f)));
        Run(0.5f);
        Assert.Equal(1, far.currentBehaviourStateIndex);
    }

    [Fact]
    public void ALeavingAnimal_GoesAtItsHour_AndDespawnsOnceNobodyIsNear()
    {
        NavMesh.AddArea(new Bounds(Vector3.zero, new Vector3(400f, 0f, 400f)));
        var goat = Animal(Vector3.zero);
        // Both animals share one enemy type, set to leave at normalized time 0.3 with leaving
        // hours pinned at 12 to 12.
        goat.enemyType.isDaytimeEnemy = true;
        goat.enemyType.normalizedTimeInDayToLeave = 0.3f;
        goat.leaveBetweenHours = new Vector2(12f, 12f);
        var watched = Animal(new Vector3(20f, 0f, 0f));
        watched.enemyType = goat.enemyType;
        watched.leaveBetweenHours = goat.leaveBetweenHours;
        // The player stands about 10 m from watched and about 22.4 m from goat.
        Player.transform.position = new Vector3(20f, 0f, 10f);
        TimeOfDay.Instance.normalizedTimeOfDay = 0.32f;
        Run(3f);
        // Unity's overloaded == makes a destroyed component equal null, which is how these checks
        // see a despawn. At 0.32 both animals are still present after 3 s.
        Assert.True(goat != null && watched != null);
        TimeOfDay.Instance.normalizedTimeOfDay = 0.34f;
        Run(1.5f);
        // At 0.34 the unwatched goat is destroyed within 1.5 s, while the watched one enters state
        // 1 instead.
        Assert.True(goat == null);
        Assert.True(watched != null);
        Assert.Equal(1, watched.currentBehaviourStateIndex);
        Run(90f);
        Assert.True(watched == null);
        // After 90 s more the watched animal is gone too, and no live entry remains in
        // RoundManager's spawned list.
        Assert.DoesNotContain(RoundManager.Instance.SpawnedEnemies, enemy => enemy != null);
    }
}
