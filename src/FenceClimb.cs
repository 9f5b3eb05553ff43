using System.Collections;
using System.Collections.Generic;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace JPOGGenesis;

/// <summary>
/// This keeps the local player's climb nodes level with them along the fence. It enables the enemy
/// navmesh link only while unpowered, and carries owned enemies over by hand.
/// </summary>
public class FenceClimb : MonoBehaviour
{
    public InteractTrigger front;
    public InteractTrigger back;
    [Tooltip("Local Z of the outer wire face on the front (negative) and back (positive) side.")]
    public float frontFace = -0.1f;
    public float backFace = 0.1f;
    [Tooltip("Local Y of the top of the highest wire. The top platform's surface is PlatformThickness above it.")]
    public float top = 6f;
    [Tooltip("Height of the surface a climb starts from (the fence base or the ground), next to the wires.")]
    public float[] frontStand = new float[0];
    public float[] backStand = new float[0];
    [Tooltip("Half the climbable width along the fence, in metres.")]
    public float halfWidth = 1f;

    public const float NodeOffset = 0.42f;
    public const float PlatformThickness = 0.1f;
    private const float BottomHeight = 0.3f;

    private NavMeshLink link;
    private ElectricFence electricFence;
    private float placedX = float.NaN;
    private readonly HashSet<EnemyAI> climbers = new HashSet<EnemyAI>();

    private void Start()
    {
        link = GetComponent<NavMeshLink>();
        electricFence = GetComponentInParent<ElectricFence>();
        // This places the nodes at the centre at once, so they are valid before any player comes
        // near.
        Place(0f);
    }

    private void Update()
    {
        UpdateLink();
        UpdateEnemies();

        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Nodes never move during either side's climb or any special animation, because that would
        // shift the player mid-animation.
        if (player == null || Climbing(front) || Climbing(back) || player.inSpecialInteractAnimation) return;

        // Only move the nodes once the player has moved far enough along the
        // fence, not every frame.
        var local = transform.InverseTransformPoint(player.transform.position);
        var x = Mathf.Clamp(local.x, -halfWidth, halfWidth);
        if (float.IsNaN(placedX) || Mathf.Abs(x - placedX) > 0.05f) Place(x);
    }

    private static bool Climbing(InteractTrigger trigger) => trigger != null && trigger.usingLadder;

    private void Place(float x)
    {
        placedX = x;
        PlaceSide(front, x, -1f);
        PlaceSide(back, x, 1f);
    }

    // side is -1 on the front (negative Z) and 1 on the back; the nodes face
    // the fence.
    private void PlaceSide(InteractTrigger trigger, float x, float side)
    {
        if (trigger == null) return;
        var stand = Height(side < 0f ? frontStand : backStand, x);
        // With the defaults, this is -0.1 - 0.42 = -0.52 on the front and 0.52 on the back.
        var face = (side < 0f ? frontFace : backFace) + side * NodeOffset;
        // Front nodes look along +Z and back nodes along -Z, both toward the wires.
        var rotation = transform.rotation * Quaternion.LookRotation(new Vector3(0f, 0f, -side));

        // The player node sits 0.6 m above the stand and the bottom node 0.3 m. The top node is
        // centred between the faces at top + 0.15, which is 6.15 with the defaults.
        Set(trigger.ladderPlayerPositionNode, new Vector3(x, stand + BottomHeight + BottomHeight, face), rotation);
        Set(trigger.ladderHorizontalPosition, new Vector3(x, stand + BottomHeight + BottomHeight, face), rotation);
        Set(trigger.bottomOfLadderPosition, new Vector3(x, stand + BottomHeight, face), rotation);
        Set(trigger.topOfLadderPosition, new Vector3(x, top + PlatformThickness + 0.05f, (frontFace + backFace) * 0.5f), rotation);
    }

    private void Set(Transform target, Vector3 local, Quaternion rotation)
    {
        if (target != null) target.SetPositionAndRotation(transform.TransformPoint(local), rotation);
    }

    // Enemies may only climb over while the fence has no power.
    private void UpdateLink()
    {
        var grid = electricFence != null ? electricFence.Grid : null;
        if (link == null || grid == null) return;

        var wanted = !grid.Powered;
        if (link.enabled == wanted) return;

        // Do not pull the link out from under someone already using it.
        if (!wanted && climbers.Count > 0) return;
        // Enabling always goes through at once. Disabling waits, re-checked every frame, until no
        // enemy is climbing.
        link.enabled = wanted;
    }

    // Each client moves the enemies it owns across the link itself.
    private void UpdateEnemies()
    {
        if (link == null || RoundManager.Instance == null) return;

        foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
        {
            if (enemy == null || enemy.isEnemyDead) continue;
            // This allows one climb coroutine per enemy, run only by the owning client.
            if (!enemy.IsOwner || climbers.Contains(enemy)) continue;

            var navAgent = enemy.agent;
            if (navAgent == null || !navAgent.enabled) continue;
            // ClimbEnemy turns auto traversal off, so an enemy being climbed by any fence is
            // skipped here.
            if (!navAgent.isOnOffMeshLink || !navAgent.autoTraverseOffMeshLink) continue;
            if (!OnThisLink(navAgent.currentOffMeshLinkData)) continue;

            StartCoroutine(ClimbEnemy(enemy, navAgent));
        }
    }

    // Checks the agent's link ends against this fence's own link, so each
    // fence only moves the enemies crossing it.
    private bool OnThisLink(OffMeshLinkData data)
    {
        var fromLocal = transform.InverseTransformPoint(data.startPos);
        var toLocal = transform.InverseTransformPoint(data.endPos);

        // The sideways slack is half the link width plus 0.5 m; a 2 m link accepts |x| up to 1.5
        // m. Either end may be the start, within 1 m.
        var reach = link.width * 0.5f + 0.5f;
        if (Mathf.Abs(fromLocal.x) > reach || Mathf.Abs(toLocal.x) > reach) return false;

        float a = link.startPoint.z, b = link.endPoint.z;
        return (Mathf.Abs(fromLocal.z - a) < 1f && Mathf.Abs(toLocal.z - b) < 1f)
               || (Mathf.Abs(fromLocal.z - b) < 1f && Mathf.Abs(toLocal.z - a) < 1f);
    }

    private IEnumerator ClimbEnemy(EnemyAI enemy, NavMeshAgent agent)
    {
        climbers.Add(enemy);
        agent.autoTraverseOffMeshLink = false;

        var data = agent.currentOffMeshLinkData;
        // Route points are lifted by baseOffset so the transform sits where the agent itself would
        // put it.
        var lift = Vector3.up * agent.baseOffset;

        // Climbs from whichever side of the fence the enemy stands on.
        var local = transform.InverseTransformPoint(enemy.transform.position);
        // An enemy exactly on the fence plane climbs from the back.
        var side = local.z < 0f ? -1f : 1f;
        var x = Mathf.Clamp(local.x, -halfWidth, halfWidth);

        var near = side < 0f ? frontFace : backFace;
        var far = side < 0f ? backFace : frontFace;

        // Far enough from the faces for the whole enemy, fat ones included,
        // to clear them. For example, an agent radius of 0.5 keeps the body 0.6 m off each wire face.
        var standoff = agent.radius + PlatformThickness;

        // Where their feet stand at each face: next to the wires on the
        // fence's base or the ground.
        var nearStand = Height(side < 0f ? frontStand : backStand, x);
        var farStand = Height(side < 0f ? backStand : frontStand, x);

        // Just above the top of the highest wire.
        var crossing = top + 0.2f;

        // Up the near side, across the top, down the far side, then on to the
        // link's end.
        var route = new[]
        {
            enemy.transform.position,
            transform.TransformPoint(new Vector3(x, nearStand, near + side * standoff)) + lift,
            transform.TransformPoint(new Vector3(x, crossing, near + side * standoff)) + lift,
            transform.TransformPoint(new Vector3(x, crossing, far - side * standoff)) + lift,
            transform.TransformPoint(new Vector3(x, farStand, far - side * standoff)) + lift,
            data.endPos + lift,
        };

        // On leg 1 (up) the enemy faces the wires from the near side. On leg 3 (down) it faces
        // them from the far side, as on a ladder.
        var faceFromNear = transform.rotation * Quaternion.LookRotation(new Vector3(0f, 0f, -side));
        var faceFromFar = transform.rotation * Quaternion.LookRotation(new Vector3(0f, 0f, side));

        for (var leg = 0; leg < route.Length - 1; leg++)
        {
            var from = route[leg];
            var to = route[leg + 1];
            var along = Vector3.ProjectOnPlane(to - from, Vector3.up);

            // Legs 0, 2 and 4 face their horizontal travel. A purely vertical leg keeps the
            // current rotation.
            var facing = leg == 1 ? faceFromNear
                : leg == 3 ? faceFromFar
                : along.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(along) : enemy.transform.rotation;

            float length = Vector3.Distance(from, to);
            var done = 0f;

            while (done < length)
            {
                // Dead, no longer owned, or off the link: hand the agent back
                // and let normal pathing take over from wherever it now is.
                if (!StillClimbing(enemy, agent))
                {
                    EndClimb(enemy, agent, false);
                    yield break;
                }

                // A stunned enemy falls off while it is on the fence.
                if (enemy.stunNormalizedTimer > 0f && leg >= 1 && leg <= 3)
                {
                    // Legs 1 and 2 drop back to the link's start, and leg 3 drops to its end.
                    yield return Drop(enemy, agent, leg == 3 ? data.endPos : data.startPos);
                    yield break;
                }

                // Progress is in metres, floored at 0.5 m/s. A 6 m leg at 2 m/s takes 3 s.
                done += Mathf.Max(0.5f, GenesisConfig.EnemyClimbSpeed.Value) * Time.deltaTime;
                enemy.transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(done / Mathf.Max(length, 0.001f)));
                enemy.transform.rotation = Quaternion.RotateTowards(enemy.transform.rotation, facing, 360f * Time.deltaTime);
                yield return null;
            }
        }

        EndClimb(enemy, agent, true);
    }

    private static bool StillClimbing(EnemyAI enemy, NavMeshAgent agent)
        => enemy != null && !enemy.isEnemyDead && enemy.IsOwner && agent != null && agent.enabled && agent.isOnOffMeshLink;

    private IEnumerator Drop(EnemyAI enemy, NavMeshAgent agent, Vector3 ground)
    {
        var from = enemy.transform.position;
        // Only the height changes; the enemy falls straight down to the chosen link end's level.
        var below = new Vector3(from.x, ground.y + agent.baseOffset, from.z);
        var speed = 0f;
        // The fall also ends if the enemy is destroyed.
        while (enemy != null && enemy.transform.position.y > below.y + 0.01f)
        {
            // Accelerates as it falls.
            speed += 15f * Time.deltaTime;
            enemy.transform.position = Vector3.MoveTowards(enemy.transform.position, below, speed * Time.deltaTime);
            yield return null;
        }

        if (enemy != null && agent != null && agent.enabled)
        {
            // Settle on the nearest navigable point rather than the raw
            // landing spot.
            var settled = ground;
            // If no navmesh lies within 3 m, the agent warps to the raw link end.
            if (NavMesh.SamplePosition(below, out var hit, 3f, agent.areaMask)) settled = hit.position;

            // Warp rather than nudging transform.position, so the agent is
            // re-seated on its navmesh.
            agent.Warp(settled);
        }
        // A drop never completes the link; pathing resumes from the landing spot.
        EndClimb(enemy, agent, false);
    }

    private void EndClimb(EnemyAI enemy, NavMeshAgent agent, bool completed)
    {
        if (agent != null)
        {
            // Finish the link only after a full climb, then hand traversal
            // back to the agent.
            if (completed && agent.enabled && agent.isOnOffMeshLink) agent.CompleteOffMeshLink();
            agent.autoTraverseOffMeshLink = true;
        }
        if (enemy != null) climbers.Remove(enemy);
        // This prunes destroyed enemies whose climbs never reached EndClimb with a reference.
        climbers.RemoveWhere(climber => climber == null);
    }

    // Hands traversal back to every enemy still climbing.
    private void OnDisable()
    {
        foreach (var climber in climbers)
        {
            if (climber != null && climber.agent != null) climber.agent.autoTraverseOffMeshLink = true;
        }
        climbers.Clear();
    }

    // Height at a position along the fence: one sample per node, spread
    // evenly across the width. An empty array reads as 0.
    private float Height(float[] samples, float x)
    {
        if (samples == null || samples.Length == 0) return 0f;
        // A zero or negative width would divide by zero below.
        if (samples.Length == 1 || halfWidth <= 0f) return samples[0];

        // With 3 samples and halfWidth 1, x = 0.5 gives t = 1.5, halfway between samples 1 and 2.
        // x = 1 gives t = 2, i is held at 1, and the result is the last sample.
        var t = Mathf.Clamp01((x + halfWidth) / (2f * halfWidth)) * (samples.Length - 1);
        var i = Mathf.Min((int)t, samples.Length - 2);
        return Mathf.Lerp(samples[i], samples[i + 1], t - i);
    }
}
