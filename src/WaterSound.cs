/*
 * Awake rebuilds the painted water cells from runs, picks out the cells on the edge of the water,
 * and files them into 16-cell buckets. It also turns voice into a pool of copies. Every Tick,
 * Update moves the looping shore sound's target to the nearest water point to the audio listener.
 * It also tracks players and outside enemies, playing entry splashes, wading, and head under or
 * head up clips from the pool. Each tracked body has a Mover record in movers, and records that
 * were not seen on a tick are dropped. If there are no cells, the component turns itself off.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace JPOGGenesis;

/// <summary>
/// A lake, river or waterfall: a shore sound that comes from the bank nearest whoever is listening,
/// and splashes when something goes into the water.
/// </summary>
public class WaterSound : MonoBehaviour
{
    /// <summary>
    /// Awake raises this to at least 0.25.
    /// </summary>
    [Header("Water")]
    [Tooltip("Size of a painted cell, in metres. Cells count from this object's position; its height is the water level.")]
    public float cellSize = 1f;

    [Tooltip("How deep the water is, in metres.")]
    public float depth = 20f;

    /// <summary>
    /// Triples of (row, first column, last column), read by Decode. The row is the cell's z index.
    /// For example, {3, -2, 1} paints cells -2 to 1 on row 3. A trailing triple that is not
    /// complete is ignored.
    /// </summary>
    [HideInInspector]
    public int[] runs = new int[0];

    [Header("Shore")]
    [Tooltip("Looping source that moves to the water nearest the listener. Its max distance is how far the water is heard.")]
    public AudioSource shore;

    [Tooltip("How fast the shore sound slides along the water, in metres per second, so it never jumps.")]
    public float followSpeed = 15f;

    [Header("Splashes")]
    [Tooltip("Source for splashes and wading. Copies are made of it at runtime, so several can play at once.")]
    public AudioSource voice;

    /// <summary>
    /// Awake keeps at least one, and voice itself is the first.
    /// </summary>
    [Tooltip("How many splash and wading sounds can play at once for this water.")]
    public int voices = 6;

    public AudioClip[] smallSplashes = new AudioClip[0];

    [Tooltip("For enemies of Medium and Giant size.")]
    public AudioClip[] bigSplashes = new AudioClip[0];
    public AudioClip[] wading = new AudioClip[0];
    public AudioClip[] headUnder = new AudioClip[0];
    public AudioClip[] headUp = new AudioClip[0];

    [Tooltip("Speed, in metres per second, above which someone in the water makes wading sounds.")]
    public float wadeSpeed = 0.8f;

    [Tooltip("Volume of your own wading, which vanilla's water sound already covers a little.")]
    [Range(0f, 1f)]
    public float ownWadingVolume = 0.6f;

    public bool players = true;
    public bool enemies = true;

    /// <summary>
    /// The x of each entry is the column and its y is the z row.
    /// </summary>
    private readonly HashSet<Vector2Int> cells = new HashSet<Vector2Int>();
    /// <summary>
    /// Keys are bucket coordinates from FloorDiv(cell, Bucket), and values are the shore cells
    /// inside that bucket.
    /// </summary>
    private readonly Dictionary<Vector2Int, List<Vector2Int>> shoreCells = new Dictionary<Vector2Int, List<Vector2Int>>();
    private readonly Dictionary<Component, Mover> movers = new Dictionary<Component, Mover>();
    /// <summary>
    /// The keys to drop are gathered here first, because movers can't be changed while it is being
    /// iterated.
    /// </summary>
    private readonly List<Component> gone = new List<Component>();
    private AudioSource[] pool = new AudioSource[0];
    /// <summary>
    /// The pool index where the next search for a free source begins.
    /// </summary>
    private int nextVoice;

    // -- Shore ----------------------------------------------------------------------------

    // Shores are remembered in buckets of this many cells a side, so finding the nearest one
    // means looking at a few buckets near you, not every shore cell in the map.
    private const int Bucket = 16;

    private float Level => transform.position.y;

    private void Awake()
    {
        cellSize = Mathf.Max(0.25f, cellSize);
        cells.UnionWith(Decode(runs));

        foreach (Vector2Int cell in cells)
        {
            // A cell counts as shore when any of its four side neighbours is unpainted. Diagonal
            // neighbours are not checked.
            bool shore =
                !cells.Contains(cell + Vector2Int.right) ||
                !cells.Contains(cell + Vector2Int.left) ||
                !cells.Contains(cell + Vector2Int.up) ||
                !cells.Contains(cell + Vector2Int.down);
            if (!shore)
                continue;

            // FloorDiv puts negative cells in the right bucket. Cell -1 goes to bucket -1, whereas
            // C# division would give 0.
            Vector2Int bucket = new Vector2Int(FloorDiv(cell.x, Bucket), FloorDiv(cell.y, Bucket));
            if (!shoreCells.TryGetValue(bucket, out List<Vector2Int> list))
                shoreCells[bucket] = list = new List<Vector2Int>();
            list.Add(cell);
        }

        if (shore != null)
        {
            shore.playOnAwake = false;
            shore.loop = true;
            shore.Stop();
            // Start part-way in, so lakes don't all lap in time.
            if (shore.clip != null)
                shore.time = UnityEngine.Random.Range(0f, shore.clip.length);
        }

        if (voice != null)
        {
            voice.playOnAwake = false;
            voice.loop = false;
            voice.Stop();
            pool = new AudioSource[Mathf.Max(1, voices)];
            pool[0] = voice;
            for (int i = 1; i < pool.Length; i++)
            {
                // The copies are made under the same parent, with the same settings as voice.
                pool[i] = Instantiate(voice.gameObject, voice.transform.parent).GetComponent<AudioSource>();
                pool[i].name = voice.name + " " + (i + 1);
            }
        }

        if (cells.Count == 0)
            enabled = false;
    }

    private const float Tick = 0.1f;

    private float nextTick;

    private void Update()
    {
        Transform listener = Listener();

        if (Time.time >= nextTick)
        {
            // Shore aiming and splash checks run once per Tick, so Check's speed is measured over
            // that interval.
            nextTick = Time.time + Tick;
            if (shore != null)
                AimShore(listener);
            // Splashes need a listener position to decide whether they are near enough to hear.
            if (pool.Length > 0 && listener != null)
                CheckMovers(listener.position);
        }

        // This is what stops it feeling like a switch: the shore sound glides towards
        // the point on the water that is nearest now.
        if (shore != null && shoreHeard)
            shore.transform.position = Vector3.MoveTowards(shore.transform.position, shoreTarget, followSpeed * Time.deltaTime);
    }

    private static Transform Listener()
    {
        StartOfRound round = StartOfRound.Instance;
        return round != null && round.audioListener != null ? round.audioListener.transform : null;
    }

    private bool shoreHeard;
    private Vector3 shoreTarget;

    private void AimShore(Transform listener)
    {
        bool heard = listener != null
            // Far below the surface is the interior, where no lake is heard.
            && listener.position.y > -80f
            && Nearest(listener.position, shore.maxDistance, out shoreTarget);

        if (heard && !shoreHeard)
            shore.transform.position = shoreTarget;   // entering range starts where it is already heard from
        shoreHeard = heard;

        // Pause, unlike Stop, keeps the playback position, so the sound picks up where it left off
        // when it is heard again.
        if (heard && !shore.isPlaying && shore.clip != null)
            shore.Play();
        else if (!heard && shore.isPlaying)
            shore.Pause();
    }

    /// <summary>The nearest point on the water to <paramref name="point"/>, or none if there is none within <paramref name="reach"/>.</summary>
    private bool Nearest(Vector3 point, float reach, out Vector3 nearest)
    {
        Vector3 local = point - transform.position;
        nearest = new Vector3(point.x, Level, point.z);

        // Standing in the water itself: the sound is wherever you are, not at the nearer bank behind you.
        if (cells.Contains(CellAt(local)))
            return Mathf.Abs(local.y) <= reach;

        // Distances are compared squared to avoid a square root. Only cells closer than reach can
        // win.
        float best = reach * reach;
        bool found = false;

        Vector2Int center = CellAt(local);
        // This is the number of buckets to scan on each side. For example, a reach of 50 with a
        // cell size of 1 gives ceil(50 / 16) = 4, which is a 9 by 9 block of buckets.
        int spread = Mathf.CeilToInt(reach / (cellSize * Bucket));
        int bx = FloorDiv(center.x, Bucket);
        int bz = FloorDiv(center.y, Bucket);

        for (int x = bx - spread; x <= bx + spread; x++)
        for (int z = bz - spread; z <= bz + spread; z++)
        {
            if (!shoreCells.TryGetValue(new Vector2Int(x, z), out List<Vector2Int> list))
                continue;

            foreach (Vector2Int cell in list)
            {
                // Clamping into the cell gives its nearest point, exact for any cell size.
                float cx = Mathf.Clamp(local.x, cell.x * cellSize, (cell.x + 1) * cellSize);
                float cz = Mathf.Clamp(local.z, cell.y * cellSize, (cell.y + 1) * cellSize);
                // The vertical offset is included, so height above or below the water counts
                // towards the distance.
                float distance = (cx - local.x) * (cx - local.x) + (cz - local.z) * (cz - local.z) + local.y * local.y;
                if (distance >= best)
                    continue;

                best = distance;
                found = true;
                // This point is at water level, because its local y is zero.
                nearest = transform.position + new Vector3(cx, 0f, cz);
            }
        }

        return found;
    }

    // -- Splashes -------------------------------------------------------------------------

    // How close to the water something has to be to count as being on it.
    private const float FeetAbove = 0.15f;

    private void CheckMovers(Vector3 listener)
    {
        // Splashes use the voice source's max distance as their hearing range.
        float reach = voice.maxDistance;

        if (players && StartOfRound.Instance != null)
        {
            // Your own wading plays at its own volume.
            PlayerControllerB mine = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;

            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                // Dead players, players not being controlled, and players inside the facility are
                // skipped.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory)
                    continue;

                // Falling fast into the water makes no entry splash.
                bool jumping = (player.isFallingFromJump || player.isFallingNoJump) && player.fallValue < -4f;

                Check(player, player.transform.position, player.gameplayCamera != null ? player.gameplayCamera.transform : null, false, jumping,
                    player == mine ? ownWadingVolume : 1f, listener, reach);
            }
        }

        if (enemies && RoundManager.Instance != null)
        {
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                // Enemies inside the facility are skipped, like players.
                if (enemy == null || enemy.isEnemyDead || !enemy.isOutside)
                    continue;

                // Medium and Giant enemies make the big splash.
                bool big = enemy.enemyType != null && enemy.enemyType.EnemySize != EnemySize.Tiny;

                Check(enemy, enemy.transform.position, null, big, false, 1f, listener, reach);
            }
        }

        // Forget anyone who has gone, so the dictionary does not grow with the map.
        foreach (KeyValuePair<Component, Mover> record in movers)
        {
            // A record not seen this tick, or whose object has been destroyed, is removed. Records
            // that remain are reset so the next tick has to see them again.
            if (record.Key == null || !record.Value.seen)
                gone.Add(record.Key);
            record.Value.seen = false;
        }
        foreach (Component key in gone)
            movers.Remove(key);
        gone.Clear();
    }

    private void Check(Component who, Vector3 feet, Transform head, bool big, bool quietEntry, float wadeVolume, Vector3 listener, float reach)
    {
        // A new record takes its inWater value from where the body is now, so something first seen
        // already in the water makes no entry splash.
        if (!movers.TryGetValue(who, out Mover state))
            movers[who] = state = new Mover { last = feet, inWater = InWater(feet) };
        state.seen = true;

        Vector3 moved = feet - state.last;
        moved.y = 0;
        // The speed is horizontal only and assumes one Tick between samples. For example, moving
        // 0.2 m gives 2 m/s.
        float speed = moved.magnitude / Tick;
        state.last = feet;

        bool wet = InWater(feet);

        // Faster than anyone walks: carried or teleported there, not stepping in.
        bool carried = speed > 40f;

        bool near = (feet - listener).sqrMagnitude <= reach * reach;
        Vector3 surface = new Vector3(feet.x, Level, feet.z);

        if (wet && !state.inWater && !carried && near && !quietEntry)
        {
            Play(big && bigSplashes.Length > 0 ? bigSplashes : smallSplashes, surface, 1f);
            // Wading is held back for 0.5 s, so it doesn't play over the entry splash.
            state.nextWade = Time.time + 0.5f;
        }
        state.inWater = wet;

        if (wet && near && speed > wadeSpeed && Time.time >= state.nextWade)
        {
            // The volume rises from 0.5 to 1 times wadeVolume as speed goes up to 6 m/s. For
            // example, 3 m/s gives 0.75.
            AudioClip clip = Play(wading, surface, wadeVolume * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(speed / 6f)));
            // The next wade comes after 0.9 down to 0.5 of the clip's length as speed rises. A 1 s
            // clip at 3 m/s waits 0.7 s, and with no clip the wait is 1 s.
            state.nextWade = Time.time + (clip != null ? clip.length * Mathf.Lerp(0.9f, 0.5f, Mathf.Clamp01(speed / 6f)) : 1f);
        }

        if (head != null)
        {
            // The head counts as under only when the feet are in the water, the head is below the
            // surface, and the head is over a painted cell.
            bool under = wet && head.position.y < Level && InWater(head.position);
            // A sound plays only when the under state changes, so staying under or staying up is
            // silent.
            if (under != state.headUnder && near && !carried)
                Play(under ? headUnder : headUp, surface, 1f);
            state.headUnder = under;
        }
    }

    /// <summary>Whether a point is over a painted cell, between the water's depth and just above its surface.</summary>
    private bool InWater(Vector3 point)
    {
        Vector3 local = point - transform.position;
        // The point must be below FeetAbove over the surface and above the water's depth below it.
        if (local.y >= FeetAbove || local.y <= -depth)
            return false;

        return cells.Contains(CellAt(local));
    }

    private AudioClip Play(AudioClip[] clips, Vector3 at, float volume)
    {
        if (clips.Length == 0 || pool.Length == 0)
            return null;

        AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        if (clip == null)
            return null;

        // If every source is busy, the one at nextVoice is used again and its sound is cut off.
        AudioSource source = pool[nextVoice];
        for (int i = 0; i < pool.Length; i++)
        {
            AudioSource candidate = pool[(nextVoice + i) % pool.Length];
            if (!candidate.isPlaying)
            {
                source = candidate;
                break;
            }
        }
        // The next search starts just after the source that was used.
        nextVoice = (Array.IndexOf(pool, source) + 1) % pool.Length;

        source.transform.position = at;
        source.clip = clip;
        source.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
        source.volume = Mathf.Clamp01(volume);
        source.Play();
        return clip;
    }

    // -- Shared ----------------------------------------------------------------------------

    private Vector2Int CellAt(Vector3 local) =>
        new Vector2Int(Mathf.FloorToInt(local.x / cellSize), Mathf.FloorToInt(local.z / cellSize));

    private static HashSet<Vector2Int> Decode(int[] runs)
    {
        var result = new HashSet<Vector2Int>();
        // The i + 2 bound skips a trailing triple that is not complete. A triple whose last column
        // is below its first adds nothing.
        for (int i = 0; i + 2 < runs.Length; i += 3)
            for (int x = runs[i + 1]; x <= runs[i + 2]; x++)
                result.Add(new Vector2Int(x, runs[i]));
        return result;
    }

    private static int FloorDiv(int a, int b)
    {
        // For example, -1 with a bucket of 16 gives -((1 + 15) / 16) = -1, and -17 gives -((17 +
        // 15) / 16) = -2.
        return a >= 0 ? a / b : -((-a + b - 1) / b);
    }

    /// <summary>
    /// The state of one tracked player or enemy, kept between ticks to spot changes in water,
    /// wading and head position.
    /// </summary>
    private sealed class Mover
    {
        public Vector3 last;
        public bool inWater;
        public bool headUnder;
        public float nextWade;
        public bool seen;
    }
}
