// Stand-in for UnityEngine.Transform: a parent, children and a local position, rotation and
// scale, with the world values worked out through the parents (real TRS math).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Transform : Component, IEnumerable
{
    private Transform parentTransform;
    internal readonly List<Transform> children = new();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    /// <summary>Setting the parent keeps the world position and rotation, as in Unity.</summary>
    public Transform parent
    {
        get => parentTransform;
        set => SetParent(value, true);
    }

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        var worldPosition = position;
        var worldRotation = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        // When worldPositionStays is true, this stub restores only the world position and rotation
        // and leaves localScale untouched, unlike Unity, which also adjusts the local scale so the
        // world scale stays the same.
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
    }

    /// <summary>A child by name, or by a path of names separated by '/'.</summary>
    public Transform Find(string path)
    {
        var current = this;
        foreach (var part in path.Split('/'))
        {
            current = current.children.Find(child => !child.destroyed && child.name == part);
            if (current is null)
            {
                return null;
            }
        }
        return current;
    }

    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
    {
        position = newPosition;
        rotation = newRotation;
    }

    public Vector3 TransformPoint(Vector3 point)
    {
        var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentTransform is null ? inParent : parentTransform.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var inParent = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
        return Unscale(Quaternion.Inverse(localRotation) * (inParent - localPosition));
    }

    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public Vector3 TransformVector(Vector3 vector)
    {
        var inParent = localRotation * Vector3.Scale(localScale, vector);
        return parentTransform is null ? inParent : parentTransform.TransformVector(inParent);
    }

    public Vector3 InverseTransformVector(Vector3 vector)
    {
        var inParent = parentTransform is null ? vector : parentTransform.InverseTransformVector(vector);
        return Unscale(Quaternion.Inverse(localRotation) * inParent);
    }

    private Vector3 Unscale(Vector3 v) => new(
        localScale.x == 0f ? 0f : v.x / localScale.x,
        localScale.y == 0f ? 0f : v.y / localScale.y,
        localScale.z == 0f ? 0f : v.z / localScale.z);
}
