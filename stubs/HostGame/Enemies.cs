// Stand-in for the host game's enemies: EnemyAI's base loop (the stun counting down, the AI
// interval, steering the agent to its destination, behaviour states, hits, kills and the daytime
// leave), the enemy types, and the tree-climbing PumaAI that the plug-in patches.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum EnemySize
{
    Tiny,
    Medium,
    Giant,
}

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public bool canBeStunned = true;
    public bool canDie = true;
    public bool isDaytimeEnemy;
    public int numberSpawned;
    public bool hasSpawnedAtLeastOne;
    public int MaxCount = 1;
    public float stunTimeMultiplier = 1f;
    public float normalizedTimeInDayToLeave = 1f;
    public EnemySize EnemySize;
}

/// <summary>The collider the game tests enemy contact with.</summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
}

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public float AIIntervalTime = 0.2f;
    public float stunNormalizedTimer;
    public int currentBehaviourStateIndex;
    public bool moveTowardsDestination;
    public Vector3 destination;
    public bool daytimeEnemyLeaving;

    private float updateDestinationInterval;

    public virtual void Start()
    {
        if (agent == null)
        {
            agent = GetComponentInChildren<NavMeshAgent>();
        }
        // Below the map's surface is the facility.
        isOutside = transform.position.y > -80f;
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this))
        {
            RoundManager.Instance.SpawnedEnemies.Add(this);
        }
    }

    public virtual void Update()
    {
        if (isEnemyDead)
        {
            return;
        }
        if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer -= Time.deltaTime / enemyType.stunTimeMultiplier;
        }
        if (enemyType.isDaytimeEnemy && !daytimeEnemyLeaving && TimeOfDay.Instance != null
            && TimeOfDay.Instance.normalizedTimeOfDay > enemyType.normalizedTimeInDayToLeave)
        {
            daytimeEnemyLeaving = true;
            DaytimeEnemyLeave();
        }
        if (!IsOwner)
        {
            return;
        }
        if (updateDestinationInterval >= 0f)
        {
            updateDestinationInterval -= Time.deltaTime;
        }
        else
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    /// <summary>Runs every AIIntervalTime on the owner: steers the agent while it is told to move.</summary>
    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.enabled)
        {
            agent.SetDestination(destination);
        }
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath && (agent == null || !agent.CalculatePath(position, new NavMeshPath())))
        {
            return false;
        }
        moveTowardsDestination = true;
        destination = position;
        return true;
    }

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || !enemyType.canBeStunned)
        {
            return;
        }
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1) => HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    /// <summary>The base takes no health: each enemy counts its own hits.</summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && creatureSFX != null && creatureSFX.clip != null)
        {
            creatureSFX.PlayOneShot(creatureSFX.clip);
        }
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner && !isEnemyDead)
        {
            KillEnemy(overrideDestroy);
        }
    }

    /// <summary>Dead at once; with destroy, the server despawns it instead.</summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        stunNormalizedTimer = 0f;
        if (destroy && IsServer)
        {
            if (NetworkObject != null && NetworkObject.IsSpawned)
            {
                NetworkObject.Despawn();
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    /// <summary>A daytime enemy's time to go; the base only marks it leaving.</summary>
    public virtual void DaytimeEnemyLeave() => daytimeEnemyLeaving = true;

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public override void OnDestroy()
    {
        RoundManager.Instance?.SpawnedEnemies.Remove(this);
        base.OnDestroy();
    }
}

/// <summary>
/// The tree-climbing enemy. Its climb starts at the foot of its target tree on the side it faces
/// and ends a climb height up the trunk; its leap lands at the cling position on the trunk.
/// </summary>
public class PumaAI : EnemyAI
{
    public GameObject TargetTree;
    public Vector3 treeTopPosition;
    public Vector3 treeBottomPosition;
    public Vector3 clingIdlePosition;
    public Vector3 leapFromPosition;
    public float climbHeight = 8f;
    public float trunkOffset = 0.6f;

    private float treeClingRotation;
    private float leapDistance;

    public override void Start()
    {
        base.Start();
        Debug.Log("Puma: spawned", this);
        Debug.Log("Puma: looking for trees");
        Debug.Log($"Puma: target tree {(TargetTree != null ? TargetTree.name : "none")}", this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartTreeClimbOnLocalClient()
    {
        if (!FaceTree(out var side))
        {
            return false;
        }
        treeBottomPosition = TargetTree.transform.position + side * trunkOffset;
        treeTopPosition = treeBottomPosition + Vector3.up * climbHeight * transform.lossyScale.y;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartLeapToTree()
    {
        if (!FaceTree(out var side))
        {
            return false;
        }
        leapFromPosition = transform.position;
        clingIdlePosition = TargetTree.transform.position + side * trunkOffset + Vector3.up * climbHeight * 0.5f;
        leapDistance = Vector3.Distance(leapFromPosition, clingIdlePosition);
        return true;
    }

    // The side of the trunk towards the puma, and the cling rotation that faces the trunk from it.
    private bool FaceTree(out Vector3 side)
    {
        side = Vector3.zero;
        if (TargetTree == null || isEnemyDead)
        {
            return false;
        }
        side = transform.position - TargetTree.transform.position;
        side.y = 0f;
        side = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.back;
        // Vector3.back turned by the rotation points from the trunk to the puma's side.
        treeClingRotation = Mathf.Atan2(-side.x, -side.z) * Mathf.Rad2Deg;
        return true;
    }
}
