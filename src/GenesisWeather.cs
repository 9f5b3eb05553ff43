/*
 * Replaces the weather that the game rolls for the Genesis level with a weighted pick from the
 * config, when that option is on. Patch has to be called before the postfix does anything, and it
 * does nothing when WeatherRegistry is loaded. The postfix seeds its roll from the map seed and
 * the level ID, so a given seed and level always give the same pick. Pick builds the list of
 * allowed weathers through Add and then walks the cumulative weights. On a host with other players
 * connected, SendToClients passes the result to DawnLib.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Dawn;
using HarmonyLib;
using Unity.Netcode;

namespace JPOGGenesis;

/// <summary>
/// Genesis's own chances of each weather, rolled after the game's and sent to the other players.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetPlanetsWeather))]
internal static class GenesisWeather
{
    /// <summary>
    /// A level's sceneName has to equal this exactly for the postfix to change its weather.
    /// </summary>
    internal const string SceneName = "JPOGGenesisScene";

    // With WeatherRegistry installed, it picks the weather instead.
    internal const string WeatherRegistryGuid = "mrov.WeatherRegistry";

    /// <summary>
    /// This is added to the map seed along with the level ID, so changing it changes which weather
    /// each seed gives.
    /// </summary>
    private const int SeedOffset = 7919;

    /// <summary>
    /// Until this runs, the HarmonyPatch attribute on the class has no effect, because the postfix
    /// is only applied through PatchAll.
    /// </summary>
    internal static void Patch(Harmony harmony)
    {
        if (Chainloader.PluginInfos.ContainsKey(WeatherRegistryGuid))
        {
            Plugin.Logger.LogInfo("WeatherRegistry is installed, so it picks Genesis's weather. Set Genesis's weather weights in its config.");
            return;
        }

        harmony.PatchAll(typeof(GenesisWeather));
    }

    [HarmonyPostfix]
    private static void AfterVanillaRoll(StartOfRound __instance)
    {
        if (!GenesisConfig.WeatherCustomOdds.Value || __instance.levels == null)
            return;

        foreach (SelectableLevel level in __instance.levels)
        {
            // Levels with overrideWeather set keep the weather they already have.
            if (level == null || level.sceneName != SceneName || level.overrideWeather)
                continue;

            // For example, map seed 100 and level ID 12 give new Random(100 + 7919 + 12), which is
            // new Random(8031).
            var random = new Random(__instance.randomMapSeed + SeedOffset + level.levelID);
            LevelWeatherType picked = Pick(level, random);

            // This overwrites the value that SetPlanetsWeather has just rolled.
            level.currentWeather = picked;
            Plugin.Logger.LogDebug($"Genesis weather today: {picked}");

            SendToClients(level, picked);
        }
    }

    private static LevelWeatherType Pick(SelectableLevel level, Random random)
    {
        // Clear goes in without any checks, so the list is never empty, even when Clear's weight
        // is zero.
        var choices = new List<(LevelWeatherType weather, float weight)>
        {
            (LevelWeatherType.None, GenesisConfig.WeightClear.Value),
        };

        // Each weather below is left out unless its weight is above zero and the level lists it in
        // randomWeathers.
        Add(choices, level, LevelWeatherType.Rainy,   GenesisConfig.WeightRainy.Value);
        Add(choices, level, LevelWeatherType.Stormy,  GenesisConfig.WeightStormy.Value);
        Add(choices, level, LevelWeatherType.Flooded, GenesisConfig.WeightFlooded.Value);
        Add(choices, level, LevelWeatherType.Foggy,   GenesisConfig.WeightFoggy.Value);
        Add(choices, level, LevelWeatherType.Eclipsed, GenesisConfig.WeightEclipsed.Value);

        // A negative weight counts as zero. Only Clear can get here with a weight of zero or less,
        // because Add turns those away.
        float total = 0f;
        foreach ((LevelWeatherType _, float weight) in choices)
            total += Math.Max(0f, weight);

        if (total <= 0f)
            return LevelWeatherType.None;

        // For example, with Clear 2, Rainy 1 and Foggy 1 the total is 4. A roll of 2.5 is not
        // below 2, so it drops to 0.5, which is below 1, and Rainy is picked.
        float roll = (float)random.NextDouble() * total;
        foreach ((LevelWeatherType weather, float raw) in choices)
        {
            float weight = Math.Max(0f, raw);
            if (roll < weight)
                return weather;
            roll -= weight;
        }

        // This is reached only if float rounding leaves the roll at or above every weight. The
        // last choice in the list is used then.
        return choices[choices.Count - 1].weather;
    }

    /// <summary>
    /// Adds a weather to the choices only if its weight is above zero and the level can have it.
    /// </summary>
    private static void Add(List<(LevelWeatherType, float)> choices, SelectableLevel level, LevelWeatherType weather, float weight)
    {
        if (weight <= 0f || level.randomWeathers == null)
            return;

        foreach (RandomWeatherWithVariables variables in level.randomWeathers)
        {
            if (variables != null && variables.weatherType == weather)
            {
                choices.Add((weather, weight));
                return;
            }
        }
    }

    /// <summary>
    /// On a host with other players connected, sends the weather through the level's moon in DawnLib.
    /// </summary>
    private static void SendToClients(SelectableLevel level, LevelWeatherType weather)
    {
        NetworkManager network = NetworkManager.Singleton;
        // ConnectedClientsIds includes the host, so a count below 2 means nobody else is connected
        // to receive the weather.
        if (network == null || !network.IsServer || network.ConnectedClientsIds.Count < 2)
            return;

        try
        {
            // If no DawnMoonInfo has this level, nothing is sent and the weather stays local.
            foreach (DawnMoonInfo moon in LethalContent.Moons.Values)
            {
                if (moon.Level == level)
                {
                    moon.ChangeWeatherTo(weather);
                    return;
                }
            }
        }
        catch (Exception e)
        {
            // A failure here is only logged. The host has already set currentWeather, so the host
            // keeps the new weather either way.
            Plugin.Logger.LogWarning($"Couldn't send Genesis's weather to the other players: {e.Message}");
        }
    }
}
