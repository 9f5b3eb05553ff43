// The start: does what the host game and the mod loader do around the plug-in. It loads the
// plug-in, starts the host, lands one player on Genesis, builds a small park (the main grid, a
// breaker cabinet and a fence with one wire box), cranks the cabinet's primer three times, stands
// the player against the fence and runs the frames until the fence is live.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using JPOGGenesis;
using Unity.Netcode;
using UnityEngine;

Chainloader.LoadPlugin<Plugin>();
Console.WriteLine("Patched: " + string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType.Name}.{m.Name}")));
new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();

var genesis = ScriptableObject.CreateInstance<SelectableLevel>();
genesis.sceneName = "JPOGGenesisScene";
genesis.randomWeathers = new[] { LevelWeatherType.Rainy, LevelWeatherType.Stormy, LevelWeatherType.Flooded, LevelWeatherType.Foggy }
    .Select(weather => new RandomWeatherWithVariables { weatherType = weather }).ToArray();
var start = Round.Begin(genesis, players: 1, mapSeed: 1234);
start.SetPlanetsWeather();
RoundManager.Instance.PredictAllOutsideEnemies();
Console.WriteLine($"Weather on Genesis today: {genesis.currentWeather}");

// The park: each object is built inactive, given its fields, then woken and spawned.
var gridObject = Build("Park grid");
var grid = gridObject.AddComponent<PowerGrid>();
Wake(gridObject);

var cabinetObject = Build("Breaker cabinet");
var cabinet = cabinetObject.AddComponent<PowerCabinet>();
var crankObject = new GameObject("Primer crank");
crankObject.transform.SetParent(cabinetObject.transform, false);
cabinet.crankTrigger = crankObject.AddComponent<InteractTrigger>();
Wake(cabinetObject);

var fenceObject = new GameObject("Fence");
fenceObject.SetActive(false);
var wire = new GameObject("Wires");
wire.transform.SetParent(fenceObject.transform, false);
wire.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 0.1f);
fenceObject.AddComponent<ElectricFence>();
fenceObject.transform.position = new Vector3(0f, 0f, 10f);
fenceObject.SetActive(true);

grid.Listen((powered, instant) => Console.WriteLine($"[{Time.time,5:F2} s] Park power {(powered ? "on" : "off")}{(instant ? " (at spawn)" : "")}"));
Frame.Step();

var player = start.allPlayerScripts[0];
for (var stroke = 1; stroke <= 3; stroke++)
{
    cabinet.crankTrigger.Interact(player.transform);
    Console.WriteLine($"[{Time.time,5:F2} s] Crank stroke {stroke}");
    Frame.Run(0.8f);
}
Frame.Run(0.5f);
Console.WriteLine($"[{Time.time,5:F2} s] The fences are {(grid.Arming ? "arming" : grid.Live ? "live" : "dead")}.");

player.transform.position = new Vector3(1f, 0f, 10.3f);
Console.WriteLine($"[{Time.time,5:F2} s] The player stands against the fence, health {player.health}.");
while (player.health == 100 && Time.time < 60f)
{
    Frame.Step();
}
Console.WriteLine($"[{Time.time,5:F2} s] The fence is {(grid.Live ? "live" : "not live")} and zaps the player: health {player.health}.");

static GameObject Build(string name)
{
    var gameObject = new GameObject(name);
    gameObject.SetActive(false);
    gameObject.AddComponent<NetworkObject>();
    return gameObject;
}

static void Wake(GameObject gameObject)
{
    gameObject.SetActive(true);
    gameObject.GetComponent<NetworkObject>().Spawn();
}
