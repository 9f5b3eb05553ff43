// Stand-in for the Unity engine's player loop. Step runs one frame: the clock moves, Start runs
// once before a behaviour's first Update, then Update, the coroutines, the built-in components'
// own work (agents, animators, audio) and LateUpdate. Unity finds Awake, OnEnable, Start, Update,
// LateUpdate, OnDisable and OnDestroy by name, private or public, the most derived first; so does
// this. Reset destroys everything and sets the clock back to 0, for a fresh scene in each test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Frame
{
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<Component> components = new();
    private static readonly List<Coroutine> coroutines = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    /// <summary>Runs one frame of deltaTime seconds.</summary>
    public static void Step(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = deltaTime;
        Time.timeAsDouble += deltaTime;
        Time.unscaledTime += deltaTime;
        Time.frameCount++;

        foreach (var behaviour in Running())
        {
            if (!behaviour.started && Live(behaviour))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
        }
        foreach (var behaviour in Running())
        {
            if (behaviour.started && Live(behaviour))
            {
                Send(behaviour, "Update");
            }
        }
        RunCoroutines();
        foreach (var component in components.ToArray())
        {
            if (!component.destroyed && component.gameObject.activeInHierarchy && (component is not Behaviour b || b.enabled))
            {
                component.EngineTick();
            }
        }
        foreach (var behaviour in Running())
        {
            if (behaviour.started && Live(behaviour))
            {
                Send(behaviour, "LateUpdate");
            }
        }
    }

    /// <summary>Runs frames of deltaTime seconds until the given time has passed.</summary>
    public static void Run(float seconds, float deltaTime = 1f / 60f)
    {
        var end = Time.timeAsDouble + seconds - deltaTime * 0.5;
        while (Time.timeAsDouble < end)
        {
            Step(deltaTime);
        }
    }

    /// <summary>Destroys every object and sets the clock back to 0.</summary>
    public static void Reset()
    {
        foreach (var gameObject in objects.ToArray())
        {
            if (gameObject.transform.parent is null)
            {
                DestroyObject(gameObject);
            }
        }
        objects.Clear();
        components.Clear();
        coroutines.Clear();
        AI.NavMesh.Clear();
        Time.timeAsDouble = 0;
        Time.deltaTime = 0f;
        Time.unscaledTime = 0f;
        Time.frameCount = 0;
    }

    private static MonoBehaviour[] Running() => components.OfType<MonoBehaviour>().ToArray();

    private static bool Live(Behaviour behaviour) =>
        !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

    internal static IEnumerable<Transform> Subtree(Transform root)
    {
        yield return root;
        foreach (var child in root.children.ToArray())
        {
            foreach (var t in Subtree(child))
            {
                yield return t;
            }
        }
    }

    /// <summary>Awake once, then OnEnable while enabled, when the object is active.</summary>
    internal static void Wake(Component component)
    {
        if (component.destroyed)
        {
            return;
        }
        if (!component.awoken)
        {
            component.awoken = true;
            if (component is AudioSource source && source.playOnAwake && source.clip != null)
            {
                source.Play();
            }
            Send(component, "Awake");
        }
        if (component is not Behaviour behaviour || behaviour.enabled)
        {
            Enable(component);
        }
    }

    internal static void Enable(Component component)
    {
        if (!component.enableCalled && !component.destroyed)
        {
            component.enableCalled = true;
            Send(component, "OnEnable");
        }
    }

    internal static void Disable(Component component)
    {
        if (component.enableCalled)
        {
            component.enableCalled = false;
            Send(component, "OnDisable");
        }
    }

    internal static void DestroyObject(GameObject gameObject)
    {
        if (gameObject.destroyed)
        {
            return;
        }
        foreach (var t in Subtree(gameObject.transform).ToList())
        {
            foreach (var component in t.gameObject.components.ToArray())
            {
                DestroyComponent(component);
            }
            t.gameObject.destroyed = true;
            objects.Remove(t.gameObject);
        }
        gameObject.transform.parent?.children.Remove(gameObject.transform);
    }

    internal static void DestroyComponent(Component component)
    {
        if (component.destroyed)
        {
            return;
        }
        Disable(component);
        if (component.awoken)
        {
            Send(component, "OnDestroy");
        }
        component.destroyed = true;
        components.Remove(component);
        if (component is MonoBehaviour behaviour)
        {
            StopCoroutines(behaviour);
        }
    }

    /// <summary>
    /// Copies the object and its children: their components' fields are copied, and references to
    /// objects inside the copied tree point to the copies. The copy wakes when it is active.
    /// </summary>
    internal static GameObject Clone(GameObject original, Transform parent)
    {
        var map = new Dictionary<Object, Object>();
        var copy = CloneTree(original, map);
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = original.transform.localPosition;
        copy.transform.localRotation = original.transform.localRotation;
        copy.transform.localScale = original.transform.localScale;
        foreach (var (source, target) in map)
        {
            if (source is Component from && from is not Transform)
            {
                CopyFields(from, (Component)target, map);
            }
        }
        if (copy.activeInHierarchy)
        {
            foreach (var t in Subtree(copy.transform))
            {
                foreach (var component in t.gameObject.components.ToArray())
                {
                    Wake(component);
                }
            }
        }
        return copy;
    }

    private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
    {
        // The root copy keeps the original's name here, while Unity's Instantiate appends (Clone)
        // to it.
        var copy = new GameObject(original.name) { layer = original.layer };
        // Built inactive so nothing wakes before its fields are copied.
        copy.SetActive(false);
        map[original] = copy;
        map[original.transform] = copy.transform;
        foreach (var component in original.components)
        {
            if (component is Transform || component.destroyed)
            {
                continue;
            }
            var clone = (Component)Activator.CreateInstance(component.GetType());
            clone.owner = copy;
            copy.components.Add(clone);
            components.Add(clone);
            map[component] = clone;
        }
        foreach (var child in original.transform.children)
        {
            var childCopy = CloneTree(child.gameObject, map);
            childCopy.transform.SetParent(copy.transform, false);
            childCopy.transform.localPosition = child.localPosition;
            childCopy.transform.localRotation = child.localRotation;
            childCopy.transform.localScale = child.localScale;
            childCopy.SetActive(child.gameObject.activeSelf);
        }
        if (original.activeSelf)
        {
            // Activating the copy here would wake it; the caller wakes the whole tree instead.
            copy.active = true;
        }
        return copy;
    }

    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
        {
            // Every field, private or not, is copied here, and lists and arrays other than Object
            // arrays are shared by reference. Unity copies only serialized fields, gives the copy
            // its own serialized lists and arrays, and leaves other fields at their initial
            // values.
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.Name is "owner" or "awoken" or "enableCalled" or "started" || field.IsInitOnly && !field.FieldType.IsValueType && field.FieldType != typeof(string))
                {
                    continue;
                }
                var value = field.GetValue(from);
                if (value is Object reference && map.TryGetValue(reference, out var mapped))
                {
                    value = mapped;
                }
                else if (value is Object[] array)
                {
                    // Unity copies arrays, pointing their entries inside the tree to the copies.
                    var copy = (Object[])array.Clone();
                    for (var i = 0; i < copy.Length; i++)
                    {
                        if (copy[i] is not null && map.TryGetValue(copy[i], out var entry))
                        {
                            copy[i] = entry;
                        }
                    }
                    value = copy;
                }
                field.SetValue(to, value);
            }
        }
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        var coroutine = new Coroutine { owner = owner };
        coroutine.stack.Push(routine);
        coroutines.Add(coroutine);
        // Unity runs a new coroutine at once, up to its first yield.
        Advance(coroutine);
        return coroutine;
    }

    internal static void StopCoroutines(MonoBehaviour owner)
    {
        foreach (var coroutine in coroutines.Where(c => c.owner == (object)owner))
        {
            coroutine.done = true;
        }
    }

    internal static void StopCoroutines(GameObject gameObject)
    {
        foreach (var coroutine in coroutines.Where(c => c.owner.owner == gameObject))
        {
            coroutine.done = true;
        }
    }

    private static void RunCoroutines()
    {
        foreach (var coroutine in coroutines.ToArray())
        {
            if (coroutine.done)
            {
                continue;
            }
            if (Time.timeAsDouble >= coroutine.resumeAt && Time.frameCount >= coroutine.resumeFrame)
            {
                Advance(coroutine);
            }
        }
        coroutines.RemoveAll(c => c.done);
    }

    private static void Advance(Coroutine coroutine)
    {
        coroutine.resumeAt = 0;
        coroutine.resumeFrame = 0;
        while (!coroutine.done && coroutine.stack.Count > 0)
        {
            var top = coroutine.stack.Peek();
            if (!top.MoveNext())
            {
                coroutine.stack.Pop();
                continue;
            }
            switch (top.Current)
            {
                case IEnumerator nested:
                    coroutine.stack.Push(nested);
                    continue;
                case WaitForSeconds wait:
                    coroutine.resumeAt = Time.timeAsDouble + wait.seconds;
                    return;
                // A yielded Coroutine lands here too and waits just one frame, while Unity resumes
                // only once that coroutine has finished.
                default:
                    // null or anything else waits for the next frame.
                    coroutine.resumeFrame = Time.frameCount + 1;
                    return;
            }
        }
        coroutine.done = true;
    }

    /// <summary>Calls a message method the way Unity finds it: by name, the most derived first.</summary>
    private static void Send(Component component, string message)
    {
        // A Start written to return IEnumerator is called but its result is dropped, so its body
        // never runs. Unity runs such a Start as a coroutine.
        var method = Find(component.GetType(), message);
        // An exception from a message method escapes Step here and skips the rest of the frame.
        // Unity logs the exception and goes on with the other behaviours.
        method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    private static MethodInfo Find(Type type, string message)
    {
        if (messages.TryGetValue((type, message), out var cached))
        {
            return cached;
        }
        MethodInfo found = null;
        for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
        {
            found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (found != null)
            {
                break;
            }
        }
        messages[(type, message)] = found;
        return found;
    }
}
