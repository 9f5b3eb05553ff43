// Stand-in for the Unity engine's navigation (UnityEngine.AI and Unity.AI.Navigation). The navmesh
// is the set of walkable boxes the scene registers with NavMesh.AddArea; a path is complete when
// the straight line to its end stays on them. An agent walks straight to its destination, and
// one that reaches an enabled link's start, with its destination past the link's far end, enters
// the link: with autoTraverseOffMeshLink it crosses at once on its next move, else it waits on the
// link until CompleteOffMeshLink.
using System.Collections.Generic;
using System.Linq;
using Unity.AI.Navigation;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid,
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
        internal bool hit;
    }

    public struct OffMeshLinkData
    {
        public Vector3 startPos { get; internal set; }
        public Vector3 endPos { get; internal set; }
    }

    public static class NavMesh
    {
        private const float OnMesh = 0.05f;
        private static readonly List<Bounds> areas = new();

        /// <summary>Registers a walkable box; the scene's baked navmesh is made of these.</summary>
        public static void AddArea(Bounds area) => areas.Add(area);

        internal static void Clear() => areas.Clear();

        /// <summary>
        /// areaMask is ignored in this stub, unlike Unity, which samples only areas whose bit is
        /// set in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            var best = float.MaxValue;
            foreach (var area in areas)
            {
                var point = area.ClosestPoint(sourcePosition);
                var distance = Vector3.Distance(point, sourcePosition);
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hit = new NavMeshHit { position = point, hit = true };
                }
            }
            return hit.hit;
        }

        internal static bool OnNavMesh(Vector3 point) => areas.Any(area => area.SqrDistance(point) <= OnMesh * OnMesh);

        /// <summary>
        /// areaMask is ignored here as well; Unity searches for a route around corners and across
        /// links, so a route that Unity finds complete comes out partial here whenever the straight
        /// line leaves the boxes.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (!OnNavMesh(sourcePosition) || !OnNavMesh(targetPosition))
            {
                path.status = NavMeshPathStatus.PathInvalid;
                return false;
            }
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(sourcePosition, targetPosition) / 0.25f));
            var clear = Enumerable.Range(0, steps + 1)
                .All(i => OnNavMesh(Vector3.Lerp(sourcePosition, targetPosition, (float)i / steps)));
            path.status = clear ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float radius { get; set; } = 0.5f;
        public float baseOffset { get; set; }
        public int areaMask { get; set; } = -1;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public Vector3 destination { get; private set; }
        private bool hasPath;
        public bool isOnOffMeshLink { get; private set; }
        public OffMeshLinkData currentOffMeshLinkData { get; private set; }

        private Vector3 Feet => transform.position - Vector3.up * baseOffset;

        public bool isOnNavMesh => enabled && (isOnOffMeshLink || NavMesh.OnNavMesh(Feet));

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                return false;
            }
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.CalculatePath(Feet, targetPosition, areaMask, path);

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition + Vector3.up * baseOffset;
            isOnOffMeshLink = false;
            hasPath = false;
            return NavMesh.OnNavMesh(newPosition);
        }

        public void CompleteOffMeshLink()
        {
            if (isOnOffMeshLink)
            {
                isOnOffMeshLink = false;
                transform.position = currentOffMeshLinkData.endPos + Vector3.up * baseOffset;
            }
        }

        internal override void EngineTick()
        {
            // An agent that entered a link last frame crosses it now, unless something took over.
            if (isOnOffMeshLink && autoTraverseOffMeshLink)
            {
                CompleteOffMeshLink();
            }
            if (isOnOffMeshLink || !hasPath)
            {
                return;
            }
            // Unity accelerates up to speed and follows the path's corners; this stub moves at
            // full speed in a straight line, even where that line leaves the boxes.
            transform.position = Vector3.MoveTowards(Feet, destination, speed * Time.deltaTime) + Vector3.up * baseOffset;
            EnterLink();
        }

        private void EnterLink()
        {
            var reach = Mathf.Max(radius, 0.5f);
            foreach (var link in Object.FindObjectsOfType<NavMeshLink>())
            {
                if (!link.enabled)
                {
                    continue;
                }
                var start = link.transform.TransformPoint(link.startPoint);
                var end = link.transform.TransformPoint(link.endPoint);
                if (!TryEnter(link, start, end, reach) && link.bidirectional)
                {
                    TryEnter(link, end, start, reach);
                }
                if (isOnOffMeshLink)
                {
                    return;
                }
            }
        }

        private bool TryEnter(NavMeshLink link, Vector3 from, Vector3 to, float reach)
        {
            var flat = Feet - from;
            flat.y = 0f;
            if (flat.magnitude > reach + link.width * 0.5f || Mathf.Abs(Feet.y - from.y) > 1f
                || Vector3.Distance(destination, to) >= Vector3.Distance(destination, from))
            {
                return false;
            }
            currentOffMeshLinkData = new OffMeshLinkData { startPos = from, endPos = to };
            isOnOffMeshLink = true;
            return true;
        }
    }
}

namespace Unity.AI.Navigation
{
    public sealed class NavMeshLink : UnityEngine.Behaviour
    {
        public UnityEngine.Vector3 startPoint { get; set; }
        public UnityEngine.Vector3 endPoint { get; set; }
        public float width { get; set; }
        public bool bidirectional { get; set; } = true;
    }
}
