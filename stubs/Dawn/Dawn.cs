// Stand-in for the content-registry mod the plug-in depends on: registries of enemies and moons by
// namespaced key, which the dinosaur mods and the moon fill by registering, and the moon info's
// weather change, which on this host sets the level's weather for everyone.
using System;
using System.Collections.Generic;

namespace Dawn;

/// <summary>A namespace and a key, equal when both are.</summary>
public sealed record NamespacedKey(string Namespace, string Key)
{
    public static NamespacedKey From(string @namespace, string key) => new(@namespace, key);

    public override string ToString() => $"{Namespace}:{Key}";
}

public sealed class Registry<T>
{
    private readonly Dictionary<NamespacedKey, T> entries = new();

    public IEnumerable<T> Values => entries.Values;

    public bool TryGetValue(NamespacedKey key, out T value) => entries.TryGetValue(key, out value);

    public void Register(NamespacedKey key, T value)
    {
        if (!entries.TryAdd(key, value))
        {
            throw new InvalidOperationException($"{key} is already registered.");
        }
    }

    /// <summary>Empties the registry, as a fresh game start does.</summary>
    public void Clear() => entries.Clear();
}

public static class LethalContent
{
    public static Registry<DawnEnemyInfo> Enemies { get; } = new();
    public static Registry<DawnMoonInfo> Moons { get; } = new();
}

/// <summary>Where an enemy is registered to spawn.</summary>
public sealed class DawnEnemyLocationInfo
{
}

public sealed class DawnEnemyInfo
{
    public EnemyType EnemyType { get; init; }

    /// <summary>Null unless the enemy is registered to spawn outside.</summary>
    public DawnEnemyLocationInfo Outside { get; init; }

    /// <summary>Null unless the enemy is registered to spawn in the daytime.</summary>
    public DawnEnemyLocationInfo Daytime { get; init; }

    public TerminalNode BestiaryNode { get; init; }
}

public sealed class DawnMoonInfo
{
    public SelectableLevel Level { get; init; }

    /// <summary>Sets the level's weather on every player's game; here the host is every game.</summary>
    public void ChangeWeatherTo(LevelWeatherType weather)
    {
        Level.currentWeather = weather;
        if (TimeOfDay.Instance != null && RoundManager.Instance != null && RoundManager.Instance.currentLevel == Level)
        {
            TimeOfDay.Instance.currentLevelWeather = weather;
        }
    }
}
