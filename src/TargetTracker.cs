using GameNetcodeStuff;
using UnityEngine;

namespace JPOGGenesis;

// Turns a transform to face whatever it is told to watch: the nearest player or enemy in range,
// or a target picked by other code with SetTarget. With no target the head sweeps back and forth
// around its rest direction.
//
// The head moves by rotating the child named by Head Name on top of its rest pose.
// followAnimation adds the turn to the pose an Animator set for the frame instead of
// overwriting it with the rest pose.
public class TargetTracker : MonoBehaviour {
    [Tooltip("The part that turns. Leave empty to use the child named by Head Name.")]
    public Transform head;

    [Tooltip("The head's facing direction, in the head's own axes (the camera lens faces +Z).")]
    public Vector3 aimAxis = Vector3.forward;

    [Tooltip("Add the turn on top of the pose an Animator sets every frame, instead of the head's rest pose.")]
    public bool followAnimation;

    [Header("Tilt (optional)")]
    [Tooltip("A part that tilts up and down at the target, such as a gun. Leave empty for none.")]
    public Transform pitchPart;

    [Header("Power")]
    [Tooltip("Only moves while the park's power grid is on. Without power the head stops where it is.")]
    public bool needsPower;
    [Tooltip("Leave empty to use the grid named by Zone, or else the first grid in the scene.")]
    public PowerGrid grid;

    [Header("Targets")]
    public bool trackPlayers = true;
    public bool trackEnemies = true;
    // When a player and an enemy are both in range, which it follows.
    [Tooltip("When players and enemies are both eligible, follow the nearest player.")]
    public bool preferPlayers = true;

    [Tooltip("How far it sees, in metres.")]
    public float range = 25f;

    [Tooltip("Only targets it has a clear line to count as in range. Chain-link fences don't block the view.")]
    public bool requireLineOfSight = true;

    [Tooltip("Seconds a locked target must stay out of range (or out of sight) before it lets go.")]
    public float loseTargetSeconds = 3f;

    // Off: something else picks the target with SetTarget.
    [Tooltip("Off: something else picks the target with SetTarget (for example a turret on a non-host game).")]
    public bool decideTargets = true;

    [Header("Turning")]
    // 180 is all the way round; the head then turns the short way.
    [Tooltip("How far the head may turn either way from its rest direction, in degrees. 180: all the way round.")]
    public float maxTurn = 180f;
    [Tooltip("Turn speed while following a target, in degrees per second.")]
    public float trackSpeed = 120f;
    [Tooltip("How close to the target the aim must be to count as aimed, in degrees.")]
    public float aimTolerance = 5f;
    public float maxPitchUp = 30f;
    public float maxPitchDown = 45f;

    [Header("Idle sweep")]
    [Tooltip("How far the sweep goes either way from the rest direction, in degrees.")]
    public float sweepAngle = 60f;
    [Tooltip("Sweep speed, in degrees per second.")]
    public float sweepSpeed = 20f;
    [Tooltip("Seconds the head pauses at each end of the sweep.")]
    public float sweepPause = 1.5f;

    // Child to use as the head when none is assigned.
    [Tooltip("Child to use as the head when none is assigned.")]
    public string headName = "CameraHeadPivot";

    // Name of the power grid to use when none is assigned.
    public string zone = "";

    // Off: the head stops and lets go of its target.
    [System.NonSerialized]
    public bool active = true;

    public PlayerControllerB TargetPlayer { get; private set; }

    // Turn speed, in degrees per second, above which a looping AudioSource plays while the head
    // moves.
    [Tooltip("Turn speed, in degrees per second, above which the motor sound plays.")]
    public float motorThreshold = 4f;

    [Header("Audio (optional)")]
    [Tooltip("A looping AudioSource that plays while the head turns (the JPOG servo whirr). Its clip is set on the source.")]
    public AudioSource motorAudio;
    [Tooltip("For one-shot sounds, such as the lock-on click.")]
    public AudioSource audioSource;
    [Tooltip("Played when the head locks on to a target (the JPOG camera click).")]
    public AudioClip lockOnClip;

    // Seconds between target scans.
    private const float CheckInterval = 0.2f;

    // Metres up from a player's feet to aim at.
    private const float PlayerAim = 1.3f;

    public EnemyAI TargetEnemy { get; private set; }
    public bool HasTarget => TargetPlayer != null || TargetEnemy != null;

    public bool Working => active && head != null && (!needsPower || (listening != null && listening.Powered));
    public float TimeOnTarget => HasTarget ? Time.time - lockedAt : 0;
    public event System.Action<TargetTracker> TargetChanged;

    public bool TargetInRange { get; private set; }
    public bool AimedAtTarget { get; private set; }
    public Vector3 TargetPoint => AimPoint();

    public void SetTarget(PlayerControllerB player) => ChangeTarget(player, null);
    public void SetTarget(EnemyAI enemy) => ChangeTarget(null, enemy);
    public void ClearTarget() => ChangeTarget(null, null);

    private Quaternion restLocal;
    private Quaternion pitchRelative = Quaternion.identity;
    private float yaw; // degrees, relative to the rest direction
    private float pitch; // degrees, positive looks up
    private float sweepDirection = 1;
    private float pauseUntil;
    private float nextCheck;
    private float lockedAt;
    /// <summary>
    /// -1 means the target has not been lost.
    /// </summary>
    private float lostSince = -1;
    private PowerGrid listening;
    private float lastYaw, lastPitch;
    private float motorUntil;
    private readonly RaycastHit[] sightHits = new RaycastHit[16];

    private void Awake() {
        if (head == null && !string.IsNullOrEmpty(headName)) {
            foreach (var t in GetComponentsInChildren<Transform>(includeInactive: true)) {
                if (t.name == headName) { head = t; break; }
            }
        }
        if (head == null) {
            Plugin.Logger.LogWarning($"Target tracker '{name}' has no head to turn (no child named '{headName}').");
            enabled = false;
            return;
        }

        restLocal = head.localRotation;
        if (pitchPart != null) {
            // The tilt part's rest rotation relative to the head, so its base can be rebuilt from
            // the head's base each frame.
            pitchRelative = Quaternion.Inverse(head.rotation) * pitchPart.rotation;
        }

        // Start mid-sweep, so trackers don't all face the same way.
        yaw = Random.Range(-sweepAngle, sweepAngle);
        // Without this, the random start would count as movement on the first frame.
        lastYaw = yaw;
        if (motorAudio != null) {
            motorAudio.loop = true;
            motorAudio.playOnAwake = false;
        }
        sweepDirection = Random.value < 0.5f ? -1 : 1;
    }

    private void Start() {
        if (needsPower) {
            // If no grid is found, Working stays false, so the head never moves.
            listening = grid != null ? grid : PowerGrid.Find(zone);
            if (listening == null) {
                Plugin.Logger.LogWarning($"Target tracker '{name}' needs power but found no power grid in the scene.");
            }
        }
    }

    private void Update() {
        // Without power the target is kept and the head holds still. Only turning active off
        // clears the target.
        if (!Working) {
            if (!active && HasTarget) ClearTarget();
            return;
        }
        // nextCheck starts at 0, so the first scan runs on the first working frame.
        if (Time.time >= nextCheck) {
            nextCheck = Time.time + CheckInterval;
            UpdateTarget();
        }
    }

    // After the Animator has written its pose for this frame.
    private void LateUpdate() {
        if (head == null) return;

        // Rebuilding the base from the parent and rest pose each frame makes yaw an absolute
        // offset. Applying the turn to the head's current rotation instead would add it again
        // every frame.
        var baseRotation = followAnimation || head.parent == null ? head.rotation : head.parent.rotation * restLocal;
        var basePitch = pitchPart == null ? Quaternion.identity : followAnimation ? pitchPart.rotation : baseRotation * pitchRelative;

        var restYaw = HorizontalAngle(baseRotation * aimAxis);

        if (Working) {
            bool hasTarget = HasTarget && TargetAlive();
            float targetPitch = 0f;
            if (hasTarget) {
                var point = AimPoint();
                float desiredYaw = ClampTurn(Mathf.DeltaAngle(restYaw, HorizontalAngle(point - head.position)));
                // Within a turn limit the head may not pass through the back, so it turns the plain way.
                yaw = maxTurn >= 180 ? Mathf.MoveTowardsAngle(yaw, desiredYaw, trackSpeed * Time.deltaTime) : Mathf.MoveTowards(yaw, desiredYaw, trackSpeed * Time.deltaTime);

                if (pitchPart != null) {
                    // Relative to this tracker, so the root's own tilt doesn't count against the
                    // pitch range.
                    var local = transform.InverseTransformDirection(point - pitchPart.position);
                    float horizontal = new Vector2(local.x, local.z).magnitude;
                    // For a local direction (0, 1, 1) this gives 45 degrees, which is clamped to
                    // maxPitchUp (30).
                    targetPitch = Mathf.Clamp(Mathf.Atan2(local.y, horizontal) * Mathf.Rad2Deg, -maxPitchDown, maxPitchUp);
                }
                pitch = Mathf.MoveTowards(pitch, targetPitch, trackSpeed * Time.deltaTime);

                // desiredYaw is already clamped, so a target just past the turn limit counts as
                // aimed once the head reaches the limit.
                AimedAtTarget = Mathf.Abs(Mathf.DeltaAngle(yaw, desiredYaw)) <= aimTolerance
                    && (pitchPart == null || Mathf.Abs(pitch - targetPitch) <= aimTolerance);
            } else {
                AimedAtTarget = false;
                pitch = Mathf.MoveTowards(pitch, 0f, sweepSpeed * Time.deltaTime);
                Sweep();
            }
        } else {
            AimedAtTarget = false;
        }

        var turnUp = transform.up;
        // The turn is multiplied on the left, so it spins about the tracker's up axis rather than
        // the head's own axes.
        var turn = Quaternion.AngleAxis(yaw, turnUp);
        head.rotation = turn * baseRotation;
        if (pitchPart != null) {
            // Tilt about the gun's own sideways, its flat of the turn, so it doesn't lean to one side.
            var facing = Vector3.ProjectOnPlane(turn * (baseRotation * aimAxis), turnUp).normalized;
            var side = Vector3.Cross(turnUp, facing);
            // Cross(up, facing) points to the facing's right, so a negative angle tilts up,
            // matching positive pitch looking up.
            pitchPart.rotation = Quaternion.AngleAxis(-pitch, side) * (turn * basePitch);
        }
        UpdateMotorSound();
    }

    // The whirr while it's moving, and for a moment after, so it doesn't stop for a frame whenever
    // the turn pauses to meet the target on the way.
    private void UpdateMotorSound() {
        // DeltaAngle makes a wrap from 179 to -179 count as 2 degrees, not 358.
        float moved = Mathf.Abs(Mathf.DeltaAngle(lastYaw, yaw)) + Mathf.Abs(pitch - lastPitch);
        lastYaw = yaw;
        lastPitch = pitch;
        if (motorAudio == null || motorAudio.clip == null) return;
        // The deltaTime guard skips frames where no time passed. At 60 fps, 0.1 degrees a frame is
        // 6 degrees a second, which is above the default 4.
        if (Time.deltaTime > 0f && moved / Time.deltaTime > motorThreshold) motorUntil = Time.time + 0.15f;
        bool moving = Time.time < motorUntil;
        if (moving && !motorAudio.isPlaying) motorAudio.Play();
        else if (!moving && motorAudio.isPlaying) motorAudio.Stop();
    }

    private void UpdateTarget() {
        if (HasTarget) {
            // A dead target is dropped at once, with no loseTargetSeconds delay.
            if (!TargetAlive()) {
                TargetInRange = false;
                if (decideTargets) DropTarget();
                else return;
            } else {
                TargetInRange = InRange(AimPoint());
                if (TargetInRange) {
                    lostSince = -1;
                    return;
                }
                // With decideTargets off, only TargetInRange is kept up to date and the target is
                // never dropped here.
                if (!decideTargets) return;
                if (lostSince < 0) lostSince = Time.time;
                // The timer is checked only at each scan, so the drop lands on the first scan
                // after loseTargetSeconds.
                if (Time.time - lostSince < loseTargetSeconds) return;
                DropTarget();
            }
        }
        if (decideTargets) Acquire();
    }

    private void Acquire() {
        PlayerControllerB player = null;
        EnemyAI enemy = null;
        float playerDistance = float.MaxValue, enemyDistance = float.MaxValue;

        if (trackPlayers && StartOfRound.Instance != null) {
            foreach (var candidate in StartOfRound.Instance.allPlayerScripts) {
                if (!PlayerAlive(candidate)) continue;
                var point = PlayerPoint(candidate);
                float distance = (point - head.position).sqrMagnitude;
                // Squared distances are compared first, so the line-of-sight ray is only cast for
                // a closer candidate.
                if (distance < playerDistance && InRange(point)) { player = candidate; playerDistance = distance; }
            }
        }
        if (trackEnemies && RoundManager.Instance != null) {
            foreach (var candidate in RoundManager.Instance.SpawnedEnemies) {
                if (!EnemyAlive(candidate)) continue;
                var point = EnemyPoint(candidate);
                float distance = (point - head.position).sqrMagnitude;
                if (distance < enemyDistance && InRange(point)) { enemy = candidate; enemyDistance = distance; }
            }
        }

        // With preferPlayers, any eligible player beats a nearer enemy. Otherwise the nearer one
        // wins, and a tie goes to the player.
        if (player != null && (preferPlayers || enemy == null || playerDistance <= enemyDistance)) ChangeTarget(player, null);
        else if (enemy != null) ChangeTarget(null, enemy);
    }

    private void DropTarget() {
        ChangeTarget(null, null);
        pauseUntil = Time.time + sweepPause;
    }

    private void ChangeTarget(PlayerControllerB player, EnemyAI enemy) {
        // Setting the same target again keeps the lock time and sends no click or event.
        if (player == TargetPlayer && enemy == TargetEnemy) return;
        TargetPlayer = player;
        TargetEnemy = enemy;
        lockedAt = Time.time;
        lostSince = -1;
        // Worked out now rather than at the next scan.
        TargetInRange = HasTarget && TargetAlive() && InRange(AimPoint());
        AimedAtTarget = false;
        // The click plays only when a target is gained, never on clearing.
        if (HasTarget && audioSource != null && lockOnClip != null) audioSource.PlayOneShot(lockOnClip);
        TargetChanged?.Invoke(this);
    }

    /// <summary>
    /// With no target, EnemyAlive(null) makes this false.
    /// </summary>
    private bool TargetAlive() => TargetPlayer != null ? PlayerAlive(TargetPlayer) : EnemyAlive(TargetEnemy);

    // Players inside the facility are ignored.
    private static bool PlayerAlive(PlayerControllerB player) =>
        player != null && player.isPlayerControlled && !player.isPlayerDead && !player.isInsideFactory;

    // Only enemies outside count.
    private static bool EnemyAlive(EnemyAI enemy) => enemy != null && !enemy.isEnemyDead && enemy.isOutside;

    private Vector3 AimPoint() {
        if (TargetPlayer != null) return PlayerPoint(TargetPlayer);
        if (TargetEnemy != null) return EnemyPoint(TargetEnemy);
        // With no target this is the head itself. InRange rejects it through the 0.01 m check.
        return head != null ? head.position : transform.position;
    }

    // Aims at head height above the player's feet.
    private static Vector3 PlayerPoint(PlayerControllerB player) => player.transform.position + Vector3.up * PlayerAim;

    // Aims at the enemy's collision body, or a metre above its feet without one.
    private static Vector3 EnemyPoint(EnemyAI enemy) {
        var detect = enemy.GetComponentInChildren<EnemyAICollisionDetect>();
        var collider = detect != null ? detect.GetComponent<Collider>() : null;
        return collider != null ? collider.bounds.center : enemy.transform.position + Vector3.up;
    }

    private bool InRange(Vector3 point) {
        if (head == null) return false;
        var from = head.position;
        var to = point - from;
        float distance = to.magnitude;
        // The 0.01 m floor also keeps the later division by distance off zero.
        if (distance > range || distance < 0.01f) return false;

        // Within the head's turn range (five degrees of grace), measured against its rest direction.
        if (maxTurn < 180) {
            // Uses the rest direction, not the current yaw, the same base LateUpdate uses without
            // followAnimation.
            float restYaw = HorizontalAngle(head.parent != null ? head.parent.rotation * restLocal * aimAxis : head.rotation * aimAxis);
            // With maxTurn 90, targets up to 95 degrees off rest count, while the turn itself
            // stops at 90.
            if (Mathf.Abs(Mathf.DeltaAngle(restYaw, HorizontalAngle(to))) > maxTurn + 5) return false;
        }

        // Triggers and fences don't count as being in the way.
        if (!requireLineOfSight || StartOfRound.Instance == null) return true;
        var direction = to / distance;
        const float SkipStart = 0.6F; // start past the tracker's own body
        float travel = Mathf.Min(SkipStart, distance * 0.5f);
        // The ray starts past the tracker's own body and also stops 0.6 m short of the point, so
        // colliders right at the target are not hit. At 10 m it covers 0.6 to 9.4 m. At 1 m the
        // start is 0.5 m and the length is 0, so nothing can block.
        int count = Physics.RaycastNonAlloc(from + direction * travel, direction, sightHits, Mathf.Max(0, distance - travel - SkipStart), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++) {
            // Hits come in no set order. Any hit that isn't part of a fence blocks the view, and
            // only the first 16 hits are looked at.
            if (sightHits[i].collider.GetComponentInParent<ElectricFence>() != null || sightHits[i].collider.GetComponentInParent<FenceLights>() != null) continue;
            return false;
        }
        return true;
    }

    // Horizontal angle of a direction in this tracker's own axes, so the range limit means the
    // same on a tilted prop as on one standing up straight.
    private float HorizontalAngle(Vector3 direction) {
        var local = transform.InverseTransformDirection(direction);
        // Zero is the tracker's +Z and positive goes towards +X. (1, 0, 1) gives 45.
        return Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
    }

    private float ClampTurn(float turn) => maxTurn >= 180 ? turn : Mathf.Clamp(turn, -maxTurn, maxTurn);

    private void Sweep() {
        float limit = Mathf.Min(sweepAngle, maxTurn);
        // Tracking can leave yaw past 180. Wrapping first keeps the plain MoveTowards below from
        // going the long way round.
        yaw = Mathf.DeltaAngle(0, yaw); // wrap into -180..180
        if (Time.time < pauseUntil) return;
        float goal = sweepDirection * limit;
        yaw = Mathf.MoveTowards(yaw, goal, sweepSpeed * Time.deltaTime);
        // MoveTowards lands exactly on goal, so this catches the end of the sweep.
        if (Mathf.Approximately(yaw, goal)) {
            sweepDirection = -sweepDirection;
            pauseUntil = Time.time + sweepPause;
        }
    }

}
