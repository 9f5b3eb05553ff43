// Stand-in for the Unity engine's object model: Object, ScriptableObject, GameObject, Component,
// Behaviour and MonoBehaviour. Objects compare equal to null once destroyed, components wake when
// their object is active, and destroying an object runs OnDisable and OnDestroy on its components
// and children. The frame that drives them is in Frame.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object
{
    private static int nextInstanceId;

    private readonly int instanceId = ++nextInstanceId;
    private string objectName = "";
    internal bool destroyed;

    public virtual string name
    {
        get => objectName;
        set => objectName = value;
    }

    public int GetInstanceID() => instanceId;

    private static bool IsNull(Object o) => o is null || o.destroyed;

    // Unity's null check: a destroyed object equals null, though the reference is still there.
    public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => !IsNull(o);

    public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

    public override int GetHashCode() => instanceId;

    public override string ToString() => $"{name} ({GetType().Name})";

    /// <summary>
    /// Destruction happens at once here, so the object equals null right after the call; Unity
    /// waits until the end of the current frame. A Transform, or any other Object such as a
    /// ScriptableObject, is silently left alone. Unity logs an error for a Transform and does
    /// destroy a ScriptableObject.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject gameObject)
        {
            Frame.DestroyObject(gameObject);
        }
        else if (obj is Component component and not Transform)
        {
            Frame.DestroyComponent(component);
        }
    }

    public static GameObject Instantiate(GameObject original, Transform parent) => Frame.Clone(original, parent);

    /// <summary>Every component of type T on an active object, in creation order.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        Frame.components.Where(c => !c.destroyed && c.gameObject.activeInHierarchy).OfType<T>().ToArray();
}

public class ScriptableObject : Object
{
    /// <summary>
    /// No Awake or OnEnable runs for the new instance here, while Unity calls both when
    /// CreateInstance makes a ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool active = true;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        transform.owner = this;
        components.Add(transform);
        Frame.objects.Add(this);
    }

    public Transform transform { get; }

    public int layer { get; set; }

    public bool activeSelf => active;

    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Every object reports the active scene here. Unity gives the scene the object belongs to,
    /// which can differ when several scenes are loaded.
    /// </summary>
    public Scene scene => SceneManager.GetActiveScene();

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T();
        component.owner = this;
        components.Add(component);
        Frame.components.Add(component);
        if (activeInHierarchy)
        {
            Frame.Wake(component);
        }
        return component;
    }

    public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

    public void SetActive(bool value)
    {
        if (active == value)
        {
            return;
        }
        var before = Frame.Subtree(transform).Where(t => t.gameObject.activeInHierarchy).ToList();
        active = value;
        if (value)
        {
            foreach (var t in Frame.Subtree(transform).Where(t => t.gameObject.activeInHierarchy))
            {
                foreach (var component in t.gameObject.components.ToArray())
                {
                    Frame.Wake(component);
                }
            }
        }
        else
        {
            foreach (var t in before)
            {
                foreach (var component in t.gameObject.components.ToArray())
                {
                    Frame.Disable(component);
                }
                Frame.StopCoroutines(t.gameObject);
            }
        }
    }
}

public class Component : Object
{
    internal GameObject owner;
    internal bool awoken;
    internal bool enableCalled;
    internal bool started;

    public GameObject gameObject => owner;

    public Transform transform => owner.transform;

    public override string name
    {
        get => owner.name;
        set => owner.name = value;
    }

    public T GetComponent<T>() => owner.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) =>
        GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Frame.Subtree(transform)
            .Where(t => includeInactive || t.gameObject.activeInHierarchy)
            .SelectMany(t => t.gameObject.components.Where(c => !c.destroyed).OfType<T>())
            .ToArray();

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t is not null; t = t.parent)
        {
            if (includeInactive || t.gameObject.activeInHierarchy)
            {
                var found = t.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
        }
        return default;
    }

    /// <summary>Work the engine does for a built-in component each frame, after the coroutines.</summary>
    internal virtual void EngineTick()
    {
    }
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value)
            {
                return;
            }
            isEnabled = value;
            if (awoken && gameObject.activeInHierarchy)
            {
                if (value)
                {
                    Frame.Enable(this);
                }
                else
                {
                    Frame.Disable(this);
                }
            }
        }
    }
}

public class MonoBehaviour : Behaviour
{
    /// <summary>
    /// The coroutine starts even when the object is inactive. Unity refuses to start it and logs an
    /// error.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine) => Frame.StartCoroutine(this, routine);

    public void StopCoroutine(Coroutine routine)
    {
        if (routine != null)
        {
            routine.done = true;
        }
    }
}

public sealed class Coroutine
{
    internal readonly Stack<IEnumerator> stack = new();
    internal MonoBehaviour owner;
    internal double resumeAt;
    internal int resumeFrame;
    internal bool done;
}

public sealed class WaitForSeconds
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds)
    {
        this.seconds = seconds;
    }
}

public static class Time
{
    public static float time => (float)timeAsDouble;
    public static double timeAsDouble { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);

    public static void Log(object message, Object context) => Console.WriteLine($"{message} ({context?.name})");
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public sealed class TooltipAttribute(string tooltip) : Attribute
{
    public readonly string tooltip = tooltip;
}

[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public sealed class HeaderAttribute(string header) : Attribute
{
    public readonly string header = header;
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class RangeAttribute(float min, float max) : Attribute
{
    public readonly float min = min;
    public readonly float max = max;
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class HideInInspector : Attribute
{
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    // Only marks the classes in src; nothing reads the type, so the stand-in keeps none.
    public RequireComponent(Type requiredComponent)
    {
    }
}
