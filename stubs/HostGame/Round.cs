// Stand-in for the host game's round: StartOfRound, RoundManager, TimeOfDay, GameNetworkManager
// and HUDManager with the fields the plug-in reads, the weather roll and the outside enemy
// prediction the plug-in patches, and the levels they work on. Round.Begin is the host's part of
// landing on a moon: the singletons, the players and the level's scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum LevelWeatherType
{
    None = -1,
    DustClouds = 0,
    Rainy = 1,
    Stormy = 2,
    Foggy = 3,
    Flooded = 4,
    Eclipsed = 5,
}

public enum ScreenShakeType
{
    Small,
    Big,
    Long,
    VeryStrong,
}

[Serializable]
public class RandomWeatherWithVariables
{
    public LevelWeatherType weatherType;
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;

    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity)
    {
        this.enemyType = enemyType;
        this.rarity = rarity;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName = "";
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool overrideWeather;
    public LevelWeatherType overrideWeatherType = LevelWeatherType.None;
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new();
    public int maxOutsideEnemyPowerCount = 8;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    /// <summary>Each connected client's seat in allPlayerScripts.</summary>
    public Dictionary<ulong, int> ClientPlayerList = new();

    public SelectableLevel[] levels = new SelectableLevel[0];
    public int randomMapSeed;
    public AudioListener audioListener;
    public bool hangarDoorsClosed = true;
    public bool allPlayersDead;
    public int collidersAndRoomMaskAndDefault = ~0;

    private void Awake() => Instance = this;

    /// <summary>
    /// The day's weather: each level without an override gets one of its random weathers on about
    /// a third of the days, else none; the same map seed gives the same weather.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather(int connectedPlayersOnServer = 0)
    {
        var random = new System.Random(randomMapSeed + 31);
        foreach (var level in levels)
        {
            level.currentWeather = LevelWeatherType.None;
            if (level.overrideWeather)
            {
                level.currentWeather = level.overrideWeatherType;
            }
            else if (level.randomWeathers.Length > 0 && random.NextDouble() < 0.35)
            {
                level.currentWeather = level.randomWeathers[random.Next(level.randomWeathers.Length)].weatherType;
            }
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new();
    public bool powerOffPermanently;
    public float scrapValueMultiplier = 1f;
    public float totalScrapValueInLevel;

    private void Awake() => Instance = this;

    /// <summary>
    /// Picks the day's outside enemies ahead of time: up to the level's power count of picks,
    /// each by rarity among the outside entries, counting them on their types.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PredictAllOutsideEnemies()
    {
        var seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed + 41 : 41;
        var random = new System.Random(seed);
        foreach (var entry in currentLevel.OutsideEnemies)
        {
            entry.enemyType.numberSpawned = 0;
        }
        for (var pick = 0; pick < currentLevel.maxOutsideEnemyPowerCount; pick++)
        {
            var choices = currentLevel.OutsideEnemies
                .Where(e => e.rarity > 0 && e.enemyType.numberSpawned < e.enemyType.MaxCount).ToList();
            var total = choices.Sum(e => e.rarity);
            if (total <= 0)
            {
                return;
            }
            var roll = random.Next(total);
            var chosen = choices.First(e => (roll -= e.rarity) < 0);
            chosen.enemyType.numberSpawned++;
            chosen.enemyType.hasSpawnedAtLeastOne = true;
        }
    }

    /// <summary>A sound enemies can hear: every enemy within range is told of it.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip)
        {
            noiseRange /= 2f;
        }
        foreach (var enemy in SpawnedEnemies.ToArray())
        {
            if (enemy != null && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
            {
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
            }
        }
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    /// <summary>How far the day has gone, from 0 at the landing to 1 at midnight.</summary>
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    /// <summary>The player this game controls.</summary>
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    /// <summary>The shakes the local player's camera was given, oldest first.</summary>
    public List<ScreenShakeType> cameraShakes = new();

    private void Awake() => Instance = this;

    public void ShakeCamera(ScreenShakeType shakeType) => cameraShakes.Add(shakeType);
}

/// <summary>The host's part of a landing.</summary>
public static class Round
{
    /// <summary>
    /// Lands on the level with the given number of players: loads its scene, sets up the round's
    /// singletons on the host (started already), seats the players (player 0 is this game's and
    /// hears through its camera) and sets the day's map seed. The players stand at the origin.
    /// </summary>
    public static StartOfRound Begin(SelectableLevel level, int players, int mapSeed, params SelectableLevel[] otherLevels)
    {
        SceneManager.LoadScene(level.sceneName);
        var systems = new GameObject("Systems");
        systems.SetActive(false);
        systems.AddComponent<NetworkObject>();
        var start = systems.AddComponent<StartOfRound>();
        var round = systems.AddComponent<RoundManager>();
        systems.AddComponent<TimeOfDay>().currentLevelWeather = level.currentWeather;
        var local = systems.AddComponent<GameNetworkManager>();
        systems.AddComponent<HUDManager>();
        start.levels = new[] { level }.Concat(otherLevels).ToArray();
        start.randomMapSeed = mapSeed;
        round.currentLevel = level;
        start.allPlayerScripts = new PlayerControllerB[players];
        for (var seat = 0; seat < players; seat++)
        {
            var body = new GameObject($"Player ({seat})");
            body.SetActive(false);
            body.AddComponent<NetworkObject>();
            var player = body.AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)seat;
            player.isPlayerControlled = true;
            var eyes = new GameObject("Camera");
            eyes.transform.SetParent(body.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = eyes.AddComponent<Camera>();
            if (seat == 0)
            {
                start.audioListener = eyes.AddComponent<AudioListener>();
                local.localPlayerController = player;
            }
            body.SetActive(true);
            body.GetComponent<NetworkObject>().Spawn();
            start.allPlayerScripts[seat] = player;
            start.ClientPlayerList[(ulong)seat] = seat;
        }
        systems.SetActive(true);
        systems.GetComponent<NetworkObject>().Spawn();
        return start;
    }
}
