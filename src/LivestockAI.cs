using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Video;

namespace JPOGGenesis;

// One animal from the herd. It grazes, walks a few steps, and bolts from
// anything it decides isn't safe: players within its fear radius, or any other
// enemy out on the surface.

public class LivestockAI : EnemyAI
{
    [Header("Speeds (metres per second)")]
    [Tooltip("Wandering speed.")]
    public float walkSpeed = 1.8f;
    [Tooltip("Running speed when fleeing. Capped just below the player's top sprint speed, so an unburdened sprinting player can still catch up.")]
    public float fleeSpeed = 9.4f;

    [Header("Roaming")]
    [Tooltip("How far from its spawn point the animal wanders.")]
    public float roamRadius = 22f;
    [Tooltip("Shortest and longest pause to graze between walks, in seconds.")]
    public Vector2 grazeSeconds = new Vector2(4f, 11f);

    [Header("Fleeing")]
    [Tooltip("A player this close makes the animal run.")]
    public float playerFleeRadius = 9f;
    [Tooltip("Another enemy this close makes the animal run.")]
    public float enemyFleeRadius = 14f;
    [Tooltip("How far it tries to run in one go.")]
    public float fleeDistance = 28f;
    [Tooltip("Seconds without a threat in range before it calms down.")]
    public float calmSeconds = 4f;
    [Tooltip("Seconds it keeps running after being hit, whatever is near.")]
    public float panicSecondsWhenHit = 7f;
    [Tooltip("Herd members within this distance start running when this one does.")]
    public float herdAlarmRadius = 12f;

    private const int StateRoam = 0;
    private const int StateFlee = 1;
    // The player's top sprint speed.
    private const float PlayerSprintSpeed = 10.349999f;

    /// <summary>Plays in the terminal's bestiary entry, like the vanilla creature videos. BestiaryVideos hands it to the entry DawnLib makes.</summary>
    [Header("Terminal")]
    [Tooltip("Plays in the terminal's bestiary entry, like the vanilla creature videos. BestiaryVideos hands it to the entry DawnLib makes.")]
    public VideoClip bestiaryVideo;

    /// <summary>Tipped onto its side on death when the animal has no Animator Controller.</summary>
    [Header("Placeholder")]
    [Tooltip("Tipped onto its side on death when the animal has no Animator Controller.")]
    public Transform deathTiltRoot;

    // Shared so every animal knows who's nearby and can alarm the others.
    private static readonly List<LivestockAI> herd = new List<LivestockAI>();

    private Vector3 home;
    private float grazeUntil;
    private bool grazing;

    private Vector3 threatPosition;
    private float lastThreatTime;
    private float panicUntil;
    private float nextFleeRepath;

    private readonly HashSet<int> animatorParams = new HashSet<int>();
    private static readonly int SpeedParam = Animator.StringToHash("Speed");
    private static readonly int FleeingParam = Animator.StringToHash("Fleeing");
    private static readonly int GrazingParam = Animator.StringToHash("Grazing");
    private static readonly int DeadParam = Animator.StringToHash("Dead");
    private Vector3 lastPosition;
    private float smoothedSpeed;

    public override void Start()
    {
        base.Start();
        // Roaming always centres on the spawn point.
        home = transform.position;
        lastPosition = transform.position;
        // Keep the flee speed just under the player's top sprint speed.
        fleeSpeed = Mathf.Min(fleeSpeed, PlayerSprintSpeed * 0.97f);
        // Walking is never faster than fleeing.
        walkSpeed = Mathf.Min(walkSpeed, fleeSpeed);
        if (agent != null) agent.speed = walkSpeed;

        if (creatureAnimator != null && creatureAnimator.runtimeAnimatorController != null)
        {
            // Parameter hashes are cached so SetFloat and SetBool only touch parameters the
            // controller has. Unity logs a warning for missing ones.
            foreach (var parameter in creatureAnimator.parameters)
                animatorParams.Add(parameter.nameHash);
        }

        nextIdleSound = Time.time + UnityEngine.Random.Range(idleSoundSeconds.x, idleSoundSeconds.y);
        // The herd list is static and shared by every animal. OnDestroy removes each one so the
        // list never holds destroyed animals.
        herd.Add(this);
        StartGrazing();
    }

    public override void OnDestroy()
    {
        herd.Remove(this);
        base.OnDestroy();
    }

    public override void Update()
    {
        base.Update();
        UpdateAnimation();
        // Animation is fed before the dead check, so a dead animal still gets Dead set and its
        // speed zeroed.
        if (isEnemyDead)
            return;
        PlaySounds();

        // Stunned animals stand still.
        if (IsOwner && agent != null && agent.enabled)
        {
            // DoAIInterval also returns early while stunned, so a frozen animal keeps its state
            // until the stun ends.
            bool frozen = stunNormalizedTimer > 0f;
            agent.speed = frozen ? 0f : (currentBehaviourStateIndex == StateFlee ? fleeSpeed : walkSpeed);
        }
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();

        // Dead, stunned or leaving animals don't decide anything here.
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead || wanderingOff || stunNormalizedTimer > 0f)
            return;

        Vector3 threat;
        bool threatened = FindThreat(out threat);

        // Remember where a threat was so the animal keeps running a while after
        // it steps out of sight, rather than stopping the instant the player
        // ducks behind a bush.
        if (threatened)
        {
            threatPosition = threat;
            lastThreatTime = Time.time;
        }

        switch (currentBehaviourStateIndex)
        {
            case StateRoam:
                if (threatened)
                    StartFleeing(threat, true);
                else
                    Roam();
                break;

            case StateFlee:
                // All three must hold to calm down: no threat this interval, the hit panic has
                // expired, and calmSeconds have passed since the last sighting. Hit at t=0 with
                // panicSecondsWhenHit 7, it runs until at least t=7 even with nothing near.
                if (!threatened && Time.time > panicUntil &&
                    Time.time - lastThreatTime > calmSeconds)
                {
                    // Nothing nearby for a while: stop running and graze again,
                    // so an animal doesn't sprint forever away from nothing.
                    SwitchToBehaviourState(StateRoam);
                    StartGrazing();
                }
                else
                {
                    // Keep running away from where the threat was last seen.
                    if (Time.time >= nextFleeRepath || ReachedDestination())
                        PickFleeDestination(threatPosition);
                }
                break;
        }
    }

    // ------------------------------------------------------------- behaviour

    private void Roam()
    {
        if (grazing)
        {
            // Standing still until the graze timer runs out.
            if (Time.time < grazeUntil) return;
            grazing = false;

            Vector3 spot = RandomPointNear(home, roamRadius);
            // Vector3.zero means no navmesh point was found, so the animal stays put and grazes
            // again on a later interval.
            if (spot != Vector3.zero) SetDestinationToPosition(spot, true);
            return;
        }

        // This also starts grazing if movement was turned off elsewhere, not only on arrival.
        if (ReachedDestination() || !moveTowardsDestination)
            StartGrazing();
    }

    private void StartGrazing()
    {
        grazing = true;
        grazeUntil = Time.time + UnityEngine.Random.Range(grazeSeconds.x, grazeSeconds.y);
        moveTowardsDestination = false;
        if (IsOwner && agent != null && agent.enabled && agent.isOnNavMesh)
            agent.ResetPath();
    }

    /// <summary>
    /// The nearest thing that should scare an animal: any player who isn't
    /// inside, or any other enemy currently outside. Animals don't scare each
    /// other off.
    /// </summary>
    private bool FindThreat(out Vector3 threat)
    {
        threat = default(Vector3);
        float nearest = float.MaxValue;
        Vector3 here = transform.position;

        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (player.isInsideFactory) continue;

            float distance = Vector3.Distance(here, player.transform.position);
            // Players and enemies compete for "nearest", each within its own radius.
            if (distance < playerFleeRadius && distance < nearest)
            {
                nearest = distance;
                threat = player.transform.position;
            }
        }

        foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
        {
            if (enemy == null || enemy == this) continue;
            if (enemy.isEnemyDead || enemy is LivestockAI) continue;
            if (!enemy.isOutside) continue;

            float distance = Vector3.Distance(here, enemy.transform.position);
            if (distance < enemyFleeRadius && distance < nearest)
            {
                nearest = distance;
                threat = enemy.transform.position;
            }
        }

        return nearest < float.MaxValue;
    }

    private void StartFleeing(Vector3 from, bool alarmHerd)
    {
        threatPosition = from;
        lastThreatTime = Time.time;
        grazing = false;

        if (currentBehaviourStateIndex != StateFlee)
            SwitchToBehaviourState(StateFlee);

        PickFleeDestination(from);

        // One animal noticing is enough to spook the rest. Herd members that
        // only hear the alarm don't pass it on.
        if (!alarmHerd) return;

        foreach (var animal in herd)
        {
            // Only animals this client owns are alarmed, so each herd member is steered by its own
            // owner. Passing alarmHerd false stops the alarm from spreading any further.
            if (animal == this || animal == null || !animal.IsOwner) continue;
            if (animal.isEnemyDead || animal.wanderingOff || animal.currentBehaviourStateIndex == StateFlee) continue;
            if (Vector3.Distance(transform.position, animal.transform.position) >= herdAlarmRadius) continue;

            animal.StartFleeing(from, false);
        }
    }

    private void PickFleeDestination(Vector3 from)
    {
        // Repathing every 1.5 s lets the flight follow a threat that keeps moving.
        nextFleeRepath = Time.time + 1.5f;

        Vector3 away = transform.position - from;
        away.y = 0f;
        // If the threat stands on the animal (within 0.1 m), there is no away direction, so it
        // runs the way it faces.
        if (away.sqrMagnitude < 0.01f) away = transform.forward;
        away.Normalize();

        // Try straight away first, then fan out, so a cliff or the edge of the
        // map doesn't leave the animal standing still having panicked.
        float[] fan = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 125f, -125f };
        var path = new NavMeshPath();

        foreach (float angle in fan)
        {
            // At angle 0 with fleeDistance 28, the target is 28 m straight away. It is then
            // snapped to the navmesh within 5 m.
            Vector3 target = transform.position + Quaternion.Euler(0f, angle, 0f) * away * fleeDistance;
            if (!NavMesh.SamplePosition(target, out var hit, 5f, agent.areaMask)) continue;
            if (!agent.isOnNavMesh || !agent.CalculatePath(hit.position, path)) continue;
            // Partial paths are rejected, so the animal won't run toward a spot it can't reach.
            if (path.status != NavMeshPathStatus.PathComplete) continue;

            SetDestinationToPosition(hit.position, false);
            return;
        }

        // Cornered: run for whatever open ground there is rather than standing
        // still with the threat closing in.
        Vector3 fallback = RandomPointNear(transform.position, fleeDistance);
        if (fallback != Vector3.zero) SetDestinationToPosition(fallback, true);
    }

    /// <summary>A navmesh position somewhere around <paramref name="center"/>, or zero if there isn't one.</summary>
    private Vector3 RandomPointNear(Vector3 center, float radius)
    {
        // There are six tries, each snapping to the navmesh within 6 m, so a roam point can land
        // up to roamRadius + 6 m from the centre.
        for (int tries = 0; tries < 6; tries++)
        {
            Vector2 circle = UnityEngine.Random.insideUnitCircle * radius;
            Vector3 target = center + new Vector3(circle.x, 0f, circle.y);
            if (NavMesh.SamplePosition(target, out var hit, 6f, agent.areaMask))
                return hit.position;
        }
        return Vector3.zero;
    }

    private bool ReachedDestination()
    {
        Vector3 flat = destination - transform.position;
        flat.y = 0f;
        // Only horizontal distance counts, so slopes don't keep an arrival from registering.
        return flat.magnitude < 1.5f;
    }

    // --------------------------------------------------------------- damage

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;

        // HP drops and the hurt cry play on every client that receives the hit, but only the owner
        // kills the animal or makes it flee, so the death is decided once.
        enemyHP -= force;
        if (enemyHP > 0)
        {
            lastHurtSoundTime = Time.time;
            PlayRandom(hurtSounds);
        }
        if (!IsOwner) return;

        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient();
            return;
        }

        // An animal doesn't stand and take the next hit: getting shot or
        // struck sends it running for a while, whatever is near.
        panicUntil = Time.time + panicSecondsWhenHit;
        // With no player behind the hit, the threat is placed 3 m behind the animal, so it bolts
        // forward.
        StartFleeing(playerWhoHit != null ? playerWhoHit.transform.position : transform.position - transform.forward * 3f, true);
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // destroy is true on the despawn path used when leaving, so no death cry or tilt happens
        // then.
        if (destroy) return;

        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.ResetPath();
            agent.speed = 0f;
        }
        if (creatureVoice != null)
            creatureVoice.Stop();
        PlayRandom(deathSounds);

        // Without an animator that has a Dead parameter, tip the placeholder over instead.
        bool animatedDeath = creatureAnimator != null && creatureAnimator.runtimeAnimatorController != null && animatorParams.Contains(DeadParam);
        if (!animatedDeath && deathTiltRoot != null)
            deathTiltRoot.localRotation = Quaternion.Euler(0f, 0f, 90f) * deathTiltRoot.localRotation;
    }

    /// <summary>
    /// Animals don't hurt players on contact.
    /// </summary>
    public override void OnCollideWithPlayer(UnityEngine.Collider other)
    {
    }

    // ----------------------------------------------------------- leaving

    private bool wanderingOff;
    private Coroutine leaving;

    // Each animal picks its own clock time and sticks to it; the owner reads
    // TimeOfDay to decide when.
    [Header("Leaving")]
    [Tooltip("Each animal wanders off at a random clock time (24-hour) in this range. EnemyType.normalizedTimeInDayToLeave should match the start, so vanilla stops spawning them then too.")]
    public Vector2 leaveBetweenHours = new Vector2(16f, 18f);

    public override void DaytimeEnemyLeave()
    {
        base.DaytimeEnemyLeave();
        // The null check on leaving keeps repeated calls from starting a second leave routine.
        if (IsOwner && leaving == null && !isEnemyDead)
            leaving = StartCoroutine(LeaveWhenUnseen());
    }

    /// <summary>
    /// Stays until the chosen clock time, then runs off. It despawns once no
    /// player is near, or after a while if someone keeps watching.
    /// </summary>
    private IEnumerator LeaveWhenUnseen()
    {
        // With the default range and 18 game hours, hour 16 gives (16 - 6) / 18 ≈ 0.556 of the
        // day.
        float leaveAt = ClockHourToNormalized(UnityEngine.Random.Range(leaveBetweenHours.x, leaveBetweenHours.y));

        while (!isEnemyDead && TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay < leaveAt)
            yield return new WaitForSeconds(1f);

        if (isEnemyDead) yield break;

        wanderingOff = true;

        // Give up waiting to be unseen after a minute and a half.
        float giveUpAt = Time.time + 90f;
        while (!isEnemyDead)
        {
            Vector3 position;
            float distance;
            // "Seen" only means a living player outside within 30 m. Line of sight is not checked.
            bool seen = FindNearestPlayer(out position, out distance) && distance < 30f;

            if (!seen || Time.time > giveUpAt)
            {
                // Nobody near, or it's been too long: despawn.
                KillEnemyOnOwnerClient(true);
                yield break;
            }

            if (currentBehaviourStateIndex != StateFlee)
                SwitchToBehaviourState(StateFlee);
            if (ReachedDestination() || Time.time >= nextFleeRepath)
            {
                PickFleeDestination(position);
                // This overrides the 1.5 s set inside PickFleeDestination, so while leaving it
                // re-picks a route at most every 3 s.
                nextFleeRepath = Time.time + 3f;
            }

            yield return new WaitForSeconds(0.5f);
        }
    }

    // The day starts at 6:00 and lasts numberOfHours game hours, 18 by default.
    private static float ClockHourToNormalized(float hour)
    {
        float hours = TimeOfDay.Instance != null ? TimeOfDay.Instance.numberOfHours : 18f;
        // Hours before 6:00 clamp to 0 and hours past the day's end clamp to 1. Max(hours, 1)
        // keeps a zero hour count from dividing by zero.
        return Mathf.Clamp01((hour - 6f) / Mathf.Max(hours, 1f));
    }

    private bool FindNearestPlayer(out Vector3 position, out float distance)
    {
        position = default(Vector3);
        distance = float.MaxValue;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (player.isInsideFactory) continue;

            float d = Vector3.Distance(transform.position, player.transform.position);
            if (d < distance)
            {
                distance = d;
                position = player.transform.position;
            }
        }
        return distance < float.MaxValue;
    }

    /// <summary>Feeds the animator's speed and state parameters, where it has them.</summary>
    private void UpdateAnimation()
    {
        // This keeps a zero deltaTime, such as a paused frame, from dividing by zero.
        float delta = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 step = transform.position - lastPosition;
        step.y = 0f;
        lastPosition = transform.position;
        // The blend factor is frame-rate independent: at 60 fps, 1 - e^(-8 × 0.0167) ≈ 0.125 of
        // the gap is closed each frame.
        smoothedSpeed = Mathf.Lerp(smoothedSpeed, step.magnitude / delta,
            1f - Mathf.Exp(-8f * delta));

        // A dead animal doesn't move.
        if (isEnemyDead) smoothedSpeed = 0f;

        // Silent no-op until there's a controller to feed.
        if (creatureAnimator == null || animatorParams.Count == 0) return;

        SetFloat(SpeedParam, smoothedSpeed);
        SetBool(FleeingParam, !isEnemyDead && currentBehaviourStateIndex == StateFlee);
        // The grazing pose only shows once the animal is almost stationary, under 0.15 m/s.
        SetBool(GrazingParam, !isEnemyDead && currentBehaviourStateIndex == StateRoam && smoothedSpeed < 0.15f);
        SetBool(DeadParam, isEnemyDead);
    }

    private void SetFloat(int id, float value)
    {
        if (animatorParams.Contains(id)) creatureAnimator.SetFloat(id, value);
    }

    private void SetBool(int id, bool value)
    {
        if (animatorParams.Contains(id)) creatureAnimator.SetBool(id, value);
    }

    // ------------------------------------------------------------- sounds

    [Header("Sounds (optional)")]
    public AudioClip[] idleSounds = new AudioClip[0];
    public Vector2 idleSoundSeconds = new Vector2(10f, 28f);
    public AudioClip[] panicSounds = new AudioClip[0];
    public AudioClip[] hurtSounds = new AudioClip[0];
    public AudioClip[] deathSounds = new AudioClip[0];

    [Tooltip("Played on CreatureSFX as the animal walks or runs, one per stride.")]
    public AudioClip[] footstepSounds = new AudioClip[0];
    [Tooltip("Metres covered between two footsteps.")]
    public float strideLength = 1.2f;
    [Range(0f, 1f)] public float footstepVolume = 0.5f;

    private int lastSeenState = -1;
    private float lastHurtSoundTime = -10f;
    private float nextIdleSound;
    private float strideProgress;

    private void PlaySounds()
    {
        // A panic sound when the animal starts fleeing, unless a hurt sound
        // has just played.
        if (currentBehaviourStateIndex != lastSeenState)
        {
            // Skipping lastSeenState -1 means there is no panic cry for the first state read at
            // spawn. A hurt cry within 0.75 s also stands in for the panic cry.
            if (currentBehaviourStateIndex == StateFlee && lastSeenState != -1 &&
                Time.time - lastHurtSoundTime > 0.75f)
                PlayRandom(panicSounds);
            lastSeenState = currentBehaviourStateIndex;
        }

        PlayFootsteps();

        // Idle noises only while roaming.
        if (Time.time >= nextIdleSound)
        {
            // The timer is rescheduled even while fleeing, so idle sounds missed then are skipped
            // rather than queued.
            nextIdleSound = Time.time + UnityEngine.Random.Range(idleSoundSeconds.x, idleSoundSeconds.y);
            if (currentBehaviourStateIndex == StateRoam)
                PlayRandom(idleSounds);
        }
    }

    // ------------------------------------------------------------- footsteps

    /// <summary>
    /// Steps follow distance, so a fleeing animal patters at a run, a grazing
    /// one stops between strides, and nothing else needs to know when it's
    /// making a sound.
    /// </summary>
    private void PlayFootsteps()
    {
        // Below 0.3 m/s the stride is reset, so an animal that stops doesn't finish a half stride
        // later.
        if (creatureSFX == null || footstepSounds == null || footstepSounds.Length == 0 || smoothedSpeed < 0.3f)
        {
            strideProgress = 0f;
            return;
        }

        // At 9 m/s with a 1.2 m stride that is about 7.5 steps a second. Walking at 1.8 m/s it is
        // 1.5 steps a second.
        strideProgress += smoothedSpeed * Time.deltaTime;
        // The 0.1 m floor keeps a zero stride length from playing a step every frame.
        if (strideProgress < Mathf.Max(strideLength, 0.1f)) return;
        strideProgress = 0f;

        AudioClip clip = footstepSounds[UnityEngine.Random.Range(0, footstepSounds.Length)];
        if (clip == null) return;
        creatureSFX.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
        creatureSFX.PlayOneShot(clip, footstepVolume);
    }

    private void PlayRandom(AudioClip[] clips)
    {
        if (creatureVoice == null || clips == null || clips.Length == 0) return;
        AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        if (clip == null) return;
        creatureVoice.PlayOneShot(clip);
        // The cry is also sent through walkie-talkies.
        WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, 1f);
    }
}
