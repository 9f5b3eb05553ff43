// Stand-in for the Unity engine's colliders and ray casts. A collider's bounds are its shape's
// world-space box; Physics.RaycastNonAlloc tests a ray against those boxes on enabled colliders
// of active objects, skipping triggers when asked to.
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide,
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    /// <summary>The world-space box that holds the collider.</summary>
    public Bounds bounds => WorldBox(LocalCenter(), LocalSize());

    /// <summary>The shape's centre and size in its own axes; a plain collider is a point.</summary>
    internal virtual Vector3 LocalCenter() => Vector3.zero;

    internal virtual Vector3 LocalSize() => Vector3.zero;

    private Bounds WorldBox(Vector3 center, Vector3 size)
    {
        var half = size * 0.5f;
        var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
        for (var i = 0; i < 8; i++)
        {
            box.Encapsulate(transform.TransformPoint(center + new Vector3(
                (i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)));
        }
        return box;
    }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override Vector3 LocalCenter() => center;

    internal override Vector3 LocalSize() => size;
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;

    /// <summary>The axis the capsule runs along: 0 for X, 1 for Y, 2 for Z.</summary>
    public int direction { get; set; } = 1;

    internal override Vector3 LocalCenter() => center;

    internal override Vector3 LocalSize()
    {
        var length = Mathf.Max(height, radius * 2f);
        var width = radius * 2f;
        return new Vector3(direction == 0 ? length : width, direction == 1 ? length : width, direction == 2 ? length : width);
    }
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
}

public static class Physics
{
    /// <summary>Fills results with the colliders the ray meets within maxDistance, in no set order.</summary>
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        direction = direction.normalized;
        var count = 0;
        foreach (var collider in Frame.components.OfType<Collider>().ToArray())
        {
            if (count >= results.Length)
            {
                break;
            }
            if (collider.destroyed || !collider.enabled || !collider.gameObject.activeInHierarchy
                || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                || (layerMask & (1 << collider.gameObject.layer)) == 0)
            {
                continue;
            }
            if (Enter(collider.bounds, origin, direction, out var distance) && distance <= maxDistance)
            {
                results[count++] = new RaycastHit { collider = collider };
            }
        }
        return count;
    }

    // The slab test: where the ray enters the box, if it does.
    private static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float distance)
    {
        float near = 0f, far = float.MaxValue;
        float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
        float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
        for (var axis = 0; axis < 3; axis++)
        {
            if (Mathf.Abs(d[axis]) < 1e-8f)
            {
                if (o[axis] < lo[axis] || o[axis] > hi[axis])
                {
                    distance = 0f;
                    return false;
                }
                continue;
            }
            var t1 = (lo[axis] - o[axis]) / d[axis];
            var t2 = (hi[axis] - o[axis]) / d[axis];
            near = Mathf.Max(near, Mathf.Min(t1, t2));
            far = Mathf.Min(far, Mathf.Max(t1, t2));
        }
        distance = near;
        return near <= far;
    }
}
