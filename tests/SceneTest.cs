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

    protected static PowerGrid Grid(string zone = "Park", string parentZone = "", bool followsParent = false)
    {
        var grid = Build(zone, networked: true).AddComponent<PowerGrid>();
        grid.zone = zone;
        grid.parentZone = parentZone;
        grid.followsParent = followsParent;
        return Wake(grid);
    }

    protected static AudioClip Clip(string name, float seconds = 1f) =>
        AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);

    protected static Material Material(string name) => new(Shader.Find(name)) { name = name };

    protected static void Run(float seconds) => Frame.Run(seconds);
}
