/*
 * Finds the boxes that carry current, watches a power grid, and zaps players and enemies that come
 * close to those boxes while the grid is live. Awake gathers the boxes and a padded bounding box,
 * Start resolves the grid, and Update uses both: it checks for the arming-to-live change every
 * frame, then polls nearby targets every 0.05 s. A per-target cooldown table spaces out repeat
 * zaps. Sparks and sound play on every client, but only the local player's own client damages
 * them, and only the server damages enemies.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace JPOGGenesis;

public class ElectricFence : MonoBehaviour
{
    public string zone = "";
    [Tooltip("Leave empty to use the grid named by Zone, or else the first grid in the scene.")]
    public PowerGrid grid;
    [Header("Effects")]
    public AudioSource audioSource;
    public ParticleSystem sparks;
    [Tooltip("Played when the fence goes from arming to live (JPOG's Avoidance warning). Not when a round starts with power.")]
    public AudioClip liveClip;
    [Tooltip("Plays the live sound, so it can carry further than the zaps. Leave empty to use the zap Audio Source.")]
    public AudioSource liveAudioSource;

    [Tooltip("The boxes that carry current. Leave empty to use every non-trigger BoxCollider under this fence.")]
    public BoxCollider[] zones = new BoxCollider[0];
    [Tooltip("How far from a box a player or enemy still gets zapped, in metres.")]
    public float margin = 0.25f;

    public AudioClip[] zapClips = new AudioClip[0];
    public int sparkCount = 25;

    /// <summary>
    /// Added to margin and squared for the player test: with the defaults, (0.4 + 0.25)² = 0.4225,
    /// so a sample point within 0.65 m of a box counts as touching.
    /// </summary>
    private const float PlayerRadius = 0.4f;
    private const float CheckInterval = 0.05f;
    /// <summary>
    /// Points tested above the player's feet, in metres; one point within reach is enough.
    /// </summary>
    private static readonly float[] PlayerHeights = { 0.3f, 1f, 1.7f };

    /// <summary>
    /// Time of each target's next allowed zap, keyed by client id for players and by -1 minus the
    /// instance ID for enemies.
    /// </summary>
    private readonly Dictionary<int, float> nextZap = new Dictionary<int, float>();
    /// <summary>
    /// Caches the collider lookup per enemy, including a null result, so GetComponentInChildren
    /// runs once per enemy.
    /// </summary>
    private readonly Dictionary<EnemyAI, Collider> enemyColliders = new Dictionary<EnemyAI, Collider>();
    private PowerGrid listening;
    /// <summary>
    /// Union of all box bounds, grown by 3 m on every side by Expand(6f); a cheap first test before
    /// the per-box distance math.
    /// </summary>
    private Bounds reach;
    /// <summary>
    /// Earliest time the next proximity check may run.
    /// </summary>
    private float nextCheck;
    private bool wasArming;

    /// <summary>
    /// Null until Start has resolved the grid.
    /// </summary>
    public PowerGrid Grid => listening;

    private void Awake()
    {
        if (zones.Length == 0)
        {
            var found = new List<BoxCollider>();
            foreach (var box in GetComponentsInChildren<BoxCollider>(true))
            {
                // Boxes under a FenceClimb belong to the climb, not the wires, so they never carry
                // current. Inactive children and climbs are included.
                if (!box.isTrigger && box.GetComponentInParent<FenceClimb>(true) == null)
                    found.Add(box);
            }
            zones = found.ToArray();
        }

        // Seeds reach from the first non-null box. Encapsulating into default bounds would also
        // pull in the world origin.
        var first = true;
        foreach (var box in zones)
        {
            if (box == null) continue;
            var bounds = WorldBounds(box);
            if (first)
            {
                reach = bounds;
                first = false;
            }
            else
            {
                reach.Encapsulate(bounds);
            }
        }

        // Skips players and enemies nowhere near the fence.
        reach.Expand(6f);
    }

    private void Start()
    {
        // An assigned grid wins; otherwise the lookup by zone is used.
        listening = grid != null ? grid : PowerGrid.Find(zone);
        if (listening == null)
            Plugin.Logger.LogWarning($"Electric fence '{name}' found no power grid in the scene.");
    }

    private void Update()
    {
        if (listening != null)
        {
            // The fence goes live a few seconds after the warning, not at the
            // same moment the round starts. The sound therefore comes from the
            // round changing state, never from a fresh round turning it on.
            var arming = listening.Arming;
            // Fires only on the frame the grid leaves arming while live, so a round that starts
            // already live stays silent.
            if (wasArming && !arming && listening.Live)
                PlayLiveSound();
            wasArming = arming;
        }

        // Runs after the edge check so the live sound is never skipped by the throttle; checks
        // then happen at most about 20 times a second.
        if (listening == null || !listening.Live || zones.Length == 0 || Time.time < nextCheck) return;
        nextCheck = Time.time + CheckInterval;

        var round = StartOfRound.Instance;
        if (round == null) return;

        foreach (var player in round.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            var feet = player.transform.position;
            if (!reach.Contains(feet) || !TouchingPlayer(feet, out var contact)) continue;

            var playerId = (int)player.playerClientId;
            // The cooldown is stamped before any effect, so a player pressed against the wire is
            // hit once per FenceCooldown, not once per check.
            if (Time.time < Next(playerId)) continue;
            nextZap[playerId] = Time.time + GenesisConfig.FenceCooldown.Value;

            // Everyone who is near sees the spark; only the victim feels it.
            PlayEffects(contact);
            // Every client runs this loop and shows the sparks, but only the owning client applies
            // damage; DamagePlayer's RPC carries it to the others.
            if (player == GameNetworkManager.Instance?.localPlayerController)
                ZapLocalPlayer(player, contact);
        }

        if (!GenesisConfig.FenceZapsEnemies.Value || RoundManager.Instance == null) return;
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            if (!reach.Contains(enemy.transform.position)) continue;
            if (!TouchingEnemy(enemy, out var contact)) continue;
            // An enemy the grid does not shock gets no sparks or zap sound either.
            if (enemy.enemyType == null || !listening.FenceAffects(enemy.enemyType)) continue;

            // Keeps enemy keys apart from the non-negative player client ids.
            var enemyId = -1 - enemy.GetInstanceID();
            if (Time.time < Next(enemyId)) continue;
            nextZap[enemyId] = Time.time + GenesisConfig.FenceEnemyCooldown.Value;

            PlayEffects(contact);
            ZapEnemy(enemy, contact);
        }
    }

    /// <summary>
    /// Returns 0 for an unseen key, so a first contact zaps at once.
    /// </summary>
    private float Next(int key) => nextZap.TryGetValue(key, out var next) ? next : 0f;

    private bool TouchingPlayer(Vector3 feet, out Vector3 contact)
    {
        var grace = (PlayerRadius + margin) * (PlayerRadius + margin);
        foreach (var height in PlayerHeights)
        {
            var point = feet + Vector3.up * height;
            if (ClosestOnZones(point, out contact) <= grace) return true;
        }

        contact = default;
        return false;
    }

    private bool TouchingEnemy(EnemyAI enemy, out Vector3 contact)
    {
        if (!enemyColliders.TryGetValue(enemy, out var body))
        {
            var detect = enemy.GetComponentInChildren<EnemyAICollisionDetect>();
            body = detect != null ? detect.GetComponent<Collider>() : null;
            enemyColliders[enemy] = body;
        }

        // Without a detect collider, a 1.5 m cube centred 1 m above the enemy's position stands in
        // for the body.
        var bounds = body != null
            ? body.bounds
            : new Bounds(enemy.transform.position + Vector3.up, Vector3.one * 1.5f);
        // Contact is the nearest box point to the body's centre. SqrDistance is 0 when that point
        // lies inside the body bounds, so an overlap always counts.
        ClosestOnZones(bounds.center, out contact);
        return bounds.SqrDistance(contact) <= margin * margin;
    }

    // The nearest point on any current-carrying box.
    private float ClosestOnZones(Vector3 point, out Vector3 closest)
    {
        var best = float.MaxValue;
        closest = point;

        foreach (var box in zones)
        {
            if (box == null) continue;
            var tr = box.transform;
            var local = tr.InverseTransformPoint(point) - box.center;

            var half = box.size * 0.5f;
            local = new Vector3(
                Mathf.Clamp(local.x, -half.x, half.x),
                Mathf.Clamp(local.y, -half.y, half.y),
                Mathf.Clamp(local.z, -half.z, half.z));

            var world = tr.TransformPoint(local + box.center);
            var sqr = (world - point).sqrMagnitude;
            if (sqr < best)
            {
                best = sqr;
                closest = world;
            }
        }

        return best;
    }

    private static Bounds WorldBounds(BoxCollider box)
    {
        var tr = box.transform;
        var h = box.size * 0.5f;
        var bounds = new Bounds(tr.TransformPoint(box.center), Vector3.zero);
        for (var i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 (binary 101)
            // gives (+x, -y, +z); all eight values cover every corner.
            var corner = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            bounds.Encapsulate(tr.TransformPoint(box.center + corner));
        }
        return bounds;
    }

    // Which way the victim is pushed: away from where the charge touched.
    private static Vector3 AwayFrom(Vector3 contact, Vector3 position, Transform fence)
    {
        // Flattened so the push is horizontal; the upward part is added by the caller.
        var direction = position - contact;
        direction.y = 0f;
        // Contact almost straight above or below the victim leaves no horizontal direction, so it
        // pushes along the fence's forward axis, toward the side the victim is on.
        if (direction.sqrMagnitude < 0.0001f)
        {
            direction = fence.forward * Mathf.Sign(Vector3.Dot(position - fence.position, fence.forward) + 0.0001f);
            direction.y = 0f;
        }
        return direction.normalized;
    }

    private void ZapLocalPlayer(PlayerControllerB player, Vector3 contact)
    {
        // Cancel BEFORE the knock so the climb's own end handler cannot erase it.
        var trigger = player.currentTriggerInAnimationWith;
        if (trigger != null && trigger.isLadder) trigger.CancelAnimationExternally();

        // Horizontal knockback away from the contact plus a fixed upward lift, both from config.
        var shove = AwayFrom(contact, player.transform.position, transform) * GenesisConfig.FenceKnockback.Value
                    + Vector3.up * GenesisConfig.FenceKnockbackUp.Value;

        // The same vector is also passed as the damage force below.
        player.externalForceAutoFade += shove;
        HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);

        player.DamagePlayer(
            GenesisConfig.FenceDamage.Value,
            hasDamageSFX: true,
            callRPC: true,
            causeOfDeath: CauseOfDeath.Electrocution,
            deathAnimation: 3,
            fallDamage: false,
            force: shove);
    }

    private void ZapEnemy(EnemyAI enemy, Vector3 contact)
    {
        // With no grid, every enemy type with a type is affected.
        if (enemy.enemyType == null || (listening != null && !listening.FenceAffects(enemy.enemyType))) return;

        if (enemy.enemyType.canBeStunned)
            enemy.SetEnemyStunned(true, GenesisConfig.FenceEnemyStun.Value);

        // Every client stuns locally, but damage is applied only on the server instance.
        if (RoundManager.Instance.IsServer && enemy.enemyType.canDie)
        {
            enemy.HitEnemyOnLocalClient(
                GenesisConfig.FenceEnemyDamage.Value,
                AwayFrom(contact, enemy.transform.position, transform),
                playHitSFX: true);
        }
    }

    private void PlayLiveSound()
    {
        // Falls back to the zap source when no separate live source is set.
        var source = liveAudioSource != null ? liveAudioSource : audioSource;
        if (source != null && liveClip != null) source.PlayOneShot(liveClip);
    }

    private void PlayEffects(Vector3 contact)
    {
        if (sparks != null)
        {
            // One particle system is reused and moved to each contact before emitting.
            sparks.transform.position = contact;
            sparks.Emit(sparkCount);
        }

        if (audioSource == null || zapClips.Length == 0) return;
        // The integer Range excludes the upper bound, so three clips give indices 0 to 2.
        var clip = zapClips[Random.Range(0, zapClips.Length)];
        if (clip == null) return;

        // The shared source is moved to the contact point so the zap sounds from where it
        // happened.
        audioSource.transform.position = contact;
        audioSource.PlayOneShot(clip);
        // Carries the zap over a walkie talkie, so someone on the other end
        // hears it too.
        WalkieTalkie.TransmitOneShotAudio(audioSource, clip);
    }
}
