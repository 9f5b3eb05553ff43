// Stand-in for the Unity engine's animation: the Animator with its parameters and states, and the
// legacy Animation with clips sampled onto transforms. A controller here holds its parameters and
// the bool conditions that move the Animator from state to state over a transition time, which is
// what the moon's controllers do with the bools the project sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum AnimatorControllerParameterType
{
    Float = 1,
    Bool = 4,
}

public sealed class AnimatorControllerParameter
{
    public string name { get; internal set; }
    public int nameHash => Animator.StringToHash(name);
}

public sealed class RuntimeAnimatorController : Object
{
    internal readonly List<AnimatorControllerParameter> parameters = new();
    internal readonly List<(int Parameter, bool Value, string State, float Duration)> transitions = new();

    /// <summary>The state an Animator starts in.</summary>
    public string defaultState { get; set; } = "";

    public void AddParameter(string name, AnimatorControllerParameterType type) =>
        parameters.Add(new AnimatorControllerParameter { name = name });

    /// <summary>While the bool has this value, the Animator moves to the state over duration seconds.</summary>
    public void AddTransition(string boolParameter, bool value, string state, float duration) =>
        transitions.Add((Animator.StringToHash(boolParameter), value, state, duration));
}

public struct AnimatorStateInfo
{
    internal string state;

    public bool IsName(string name) => state == name;
}

public sealed class Animator : Behaviour
{
    private readonly Dictionary<int, bool> bools = new();
    private readonly Dictionary<int, float> floats = new();
    private RuntimeAnimatorController controller;
    private string state = "";
    private string target;
    private float transitionLeft;

    public RuntimeAnimatorController runtimeAnimatorController
    {
        get => controller;
        set
        {
            controller = value;
            state = value?.defaultState ?? "";
            target = null;
        }
    }

    public AnimatorControllerParameter[] parameters => controller?.parameters.ToArray() ?? new AnimatorControllerParameter[0];

    /// <summary>A stable hash of the name (FNV-1a), the same on every run.</summary>
    public static int StringToHash(string name)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }

    public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);

    public void SetBool(int id, bool value) => bools[id] = value;

    public bool GetBool(string name) => bools.TryGetValue(StringToHash(name), out var value) && value;

    public void SetFloat(int id, float value) => floats[id] = value;

    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
    {
        state = stateName;
        target = null;
    }

    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new() { state = state };

    public bool IsInTransition(int layerIndex) => target != null;

    internal override void EngineTick()
    {
        if (controller == null)
        {
            return;
        }
        if (target == null)
        {
            foreach (var (parameter, value, toState, duration) in controller.transitions)
            {
                if (toState != state && (bools.TryGetValue(parameter, out var current) && current) == value)
                {
                    target = toState;
                    transitionLeft = duration;
                    break;
                }
            }
        }
        if (target != null)
        {
            transitionLeft -= Time.deltaTime;
            if (transitionLeft <= 0f)
            {
                state = target;
                target = null;
            }
        }
    }
}

public struct Keyframe
{
    public float time;
    public float value;

    public Keyframe(float time, float value)
    {
        this.time = time;
        this.value = value;
    }
}

/// <summary>A curve through its keys, straight between them and flat past the ends.</summary>
public sealed class AnimationCurve
{
    public Keyframe[] keys { get; }

    public AnimationCurve(params Keyframe[] keys)
    {
        this.keys = keys.OrderBy(k => k.time).ToArray();
    }

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

    public float Evaluate(float time)
    {
        if (keys.Length == 0)
        {
            return 0f;
        }
        if (time <= keys[0].time)
        {
            return keys[0].value;
        }
        for (var i = 1; i < keys.Length; i++)
        {
            if (time <= keys[i].time)
            {
                var span = keys[i].time - keys[i - 1].time;
                var t = span > 0f ? (time - keys[i - 1].time) / span : 1f;
                return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * t;
            }
        }
        return keys[^1].value;
    }
}

public sealed class AnimationClip : Object
{
    private readonly List<(string Path, string Property, AnimationCurve Curve)> curves = new();

    /// <summary>The time of the clip's last key.</summary>
    public float length => curves.Count == 0 ? 0f : curves.Max(c => c.Curve.keys.Length == 0 ? 0f : c.Curve.keys[^1].time);

    /// <summary>Animates a transform's localPosition.x, .y or .z at the path below the sampled object.</summary>
    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) =>
        curves.Add((relativePath, propertyName, curve));

    public void SampleAnimation(GameObject go, float time)
    {
        foreach (var (path, property, curve) in curves)
        {
            var target = string.IsNullOrEmpty(path) ? go.transform : go.transform.Find(path);
            if (target is null)
            {
                continue;
            }
            var value = curve.Evaluate(time);
            var p = target.localPosition;
            target.localPosition = property switch
            {
                "localPosition.x" => new Vector3(value, p.y, p.z),
                "localPosition.y" => new Vector3(p.x, value, p.z),
                "localPosition.z" => new Vector3(p.x, p.y, value),
                _ => p,
            };
        }
    }
}

public sealed class AnimationState
{
    internal AnimationClip clip;

    public bool enabled { get; set; }
    public float weight { get; set; }
    public float speed { get; set; } = 1f;
    public float time { get; set; }
    public float length => clip.length;
}

/// <summary>The legacy Animation: named clips whose states are sampled onto the object.</summary>
public sealed class Animation : Behaviour
{
    private readonly Dictionary<string, AnimationState> states = new();

    public bool playAutomatically { get; set; } = true;

    public AnimationState this[string name] => states.TryGetValue(name, out var state) ? state : null;

    public void AddClip(AnimationClip clip, string newName) => states[newName] = new AnimationState { clip = clip };

    /// <summary>Applies every enabled state at its time.</summary>
    public void Sample()
    {
        foreach (var state in states.Values)
        {
            if (state.enabled && state.weight > 0f)
            {
                state.clip.SampleAnimation(gameObject, state.time);
            }
        }
    }
}
