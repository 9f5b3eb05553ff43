using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JPOGGenesis.Tests;

/// <summary>
/// The host's part around each test: the plug-in is loaded once per run, as the mod loader loads
/// it; each test then gets a fresh scene, the config's defaults, a started host and one player on
/// Genesis.
/// </summary>
public abstract class SceneTest : IDisposable
{
    private static readonly Lazy<Plugin> Loaded = new(() => Chainloader.LoadPlugin<Plugin>());

    protected readonly SelectableLevel Genesis;
    protected readonly StartOfRound Start;
    protected readonly List<(LogLevel Level, string Text)> Logs = new();

    protected SceneTest()
    {
        _ = Loaded.Value;
        Frame.Reset();
        UnityEngine.Random.InitState(7);
        foreach (var field in typeof(GenesisConfig).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
        {
            if (field.GetValue(null) is ConfigEntryBase entry)
            {
                entry.BoxedValue = entry.DefaultValue;
            }
        }
        Plugin.Logger.LogEvent += Record;
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        Genesis = ScriptableObject.CreateInstance<SelectableLevel>();
        Genesis.sceneName = "JPOGGenesisScene";
        Start = Round.Begin(Genesis, players: 1, mapSeed: 1234);
    }

    protected PlayerControllerB Player => Start.allPlayerScripts[0];

    public void Dispose() => Plugin.Logger.LogEvent -= Record;

    private void Record(object sender, LogEventArgs e) => Logs.Add((e.Level, e.Data.ToString()));

    /// <summary>An inactive object, so its fields can be set before it wakes.</summary>
    protected static GameObject Build(string name, bool networked = false, Transform parent = null)
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(false);
        if (parent != null)
        {
            gameObject.transform.SetParent(parent, false);
        }
        if (networked)
        {
            gameObject.AddComponent<NetworkObject>();
        }
        return gameObject;
    }

    /// <summary>Wakes the object and spawns it when it is a network object.</summary>
    protected static T Wake<T>(T component) where T : Component
    {
        component.gameObject.SetActive(true);
        var networkObject = component.GetComponent<NetworkObject>();
        if (networkObject != null && !networkObject.IsSpawned)
        {
            networkObject.Spawn();
        }
        return component;
    }

    protected static PowerGrid Grid(string zone = "Park", string parentZone = "", bool followsParent = false, bool wake = true)
    {
        var grid = Build(zone, networked: true).AddComponent<PowerGrid>();
        grid.zone = zone;
        grid.parentZone = parentZone;
        grid.followsParent = followsParent;
        return wake ? Wake(grid) : grid;
    }

    /// <summary>A child object of parent (active, so it wakes with the parent).</summary>
    protected static T Part<T>(string name, Component parent, Vector3 localPosition = default) where T : Component, new()
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = localPosition;
        return part.transform as T ?? part.AddComponent<T>();
    }

    protected static MeshRenderer Renderer(string name, Component parent, params Material[] materials)
    {
        var renderer = Part<MeshRenderer>(name, parent);
        renderer.sharedMaterials = materials;
        return renderer;
    }

    /// <summary>A player's use of the trigger: the game calls Interact with the player's transform.</summary>
    protected void Use(InteractTrigger trigger) => trigger.Interact(Player.transform);

    protected static T Enemy<T>(string name, Vector3 position, bool canBeStunned = true, bool canDie = true) where T : EnemyAI, new()
    {
        var enemy = Build(name, networked: true).AddComponent<T>();
        enemy.transform.position = position;
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemy.enemyType.enemyName = name;
        enemy.enemyType.canBeStunned = canBeStunned;
        enemy.enemyType.canDie = canDie;
        return enemy;
    }

    protected static AudioClip Clip(string name, float seconds = 1f) =>
        AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);

    protected static Material Material(string name) => new(Shader.Find(name)) { name = name };

    protected static void Run(float seconds) => Frame.Run(seconds);

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"Expected {expected}, got {actual}");
}

/// <summary>The lens and pilot lamp materials of the breaker cabinet and panel.</summary>
public abstract class LensTest : SceneTest
{
    protected readonly Material black = Material("black"), red = Material("red"), white = Material("white"),
        amber = Material("amber"), amberOff = Material("amberOff"), green = Material("green"), greenOff = Material("greenOff");
}

/// <summary>An enemy that counts what the game's EnemyAI leaves to each enemy: the hits it takes and the noises it hears.</summary>
public class TestEnemy : EnemyAI
{
    public int hits;
    public int noises;

    public override void HitEnemy(int force = 1, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => hits += force;

    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) => noises++;
}
