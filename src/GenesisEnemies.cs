/*
 * On the host and only on the Genesis moon, rewrites the dinosaurs' spawn rarities in the level's
 * outside and daytime lists just before the outside enemies are predicted. Afterwards it resets
 * the outside enemies' spawn bookkeeping. Every rarity edit is recorded in Changed, so that the
 * next run can restore the earlier values before applying the current config. Dinosaurs are found
 * in Dawn's registry, sorted into day or night lists and written by Fill. Disabled dinosaurs are
 * forced to 0 wherever the level lists them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Dawn;
using HarmonyLib;

namespace JPOGGenesis;

/// <summary>
/// Genesis's outside and daytime enemies. Just before the round predicts its outside enemies, the
/// host sets the dinosaurs' rarities from the config; the previous edits are put back first, so
/// every prediction starts from the level's own rarities.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PredictAllOutsideEnemies))]
internal static class GenesisEnemies
{
    /// <summary>
    /// Each entry reads its config through a delegate, so the values are read at every prediction
    /// rather than when this array is built.
    /// </summary>
    private static readonly Dinosaur[] Dinosaurs =
    [
        new("jpog_trex", "trex", "T-rex", () => GenesisConfig.TrexEnabled, () => GenesisConfig.TrexWeight),
        new("jpog_raptor", "raptor", "Raptor", () => GenesisConfig.RaptorEnabled, () => GenesisConfig.RaptorWeight),
        new("jpog_stego", "stegosaurus", "Stegosaurus", () => GenesisConfig.StegosaurusEnabled, () => GenesisConfig.StegosaurusWeight),
    ];

    /// <summary>
    /// Holds one record per rarity change, in the order the changes were made. Restore walks it
    /// backwards and then empties it.
    /// </summary>
    private static readonly List<(SpawnableEnemyWithRarity Entry, int Original, int Modified)> Changed = [];

    /// <summary>
    /// Keeps the missing-mods warning to its first occurrence, even though Apply runs before every
    /// prediction.
    /// </summary>
    private static bool warnedMissing;

    private sealed class Dinosaur(string @namespace, string key, string name, Func<ConfigEntry<bool>> enabled, Func<ConfigEntry<int>> weight)
    {
        internal readonly string Namespace = @namespace;
        internal readonly string Key = key;
        internal readonly string Name = name;
        internal readonly Func<ConfigEntry<bool>> Enabled = enabled;
        internal readonly Func<ConfigEntry<int>> Weight = weight;
    }

    [HarmonyPrefix]
    private static void BeforeOutsidePrediction(RoundManager __instance)
    {
        if (!__instance.IsServer) return;
        var level = __instance.currentLevel;
        if (level == null || level.sceneName != GenesisWeather.SceneName) return;

        try
        {
            // An exception is logged and swallowed, so the prediction still runs. Any edits made
            // before the failure stay in Changed and are undone on the next run.
            Apply(level, GenesisConfig.OutsideEnemies.Value);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Couldn't set Genesis's enemies: {e}");
        }
    }

    [HarmonyPostfix]
    private static void AfterOutsidePrediction(RoundManager __instance)
    {
        if (!__instance.IsServer) return;
        var level = __instance.currentLevel;
        if (level == null || level.sceneName != GenesisWeather.SceneName) return;

        // Bring the outside enemies' spawn counts back to what is actually alive, and clear their spawned flag.
        try
        {
            var enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
            foreach (var entry in level.OutsideEnemies)
            {
                var type = entry?.enemyType;
                if (type == null) continue;

                // Matched by EnemyType reference, so three living raptors set the raptor type's
                // numberSpawned to 3, whatever the prediction left there.
                type.numberSpawned = enemies.Count(e => e != null && e.enemyType == type);
                type.hasSpawnedAtLeastOne = false;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Couldn't reset Genesis's predicted enemy counts: {e}");
        }
    }

    private static void Apply(SelectableLevel level, OutsideEnemyMode mode)
    {
        // Restore runs even for Vanilla, so switching to it brings back the level's own
        // rarities.
        Restore();
        if (mode == OutsideEnemyMode.Vanilla) return;

        var night = new List<(EnemyType Type, int Weight)>();
        var day = new List<(EnemyType Type, int Weight)>();
        var keepZero = new List<(EnemyType Type, bool IsDaytime)>();
        // Becomes true once any dinosaur is registered with a prefab, whether it is enabled or
        // not.
        var found = false;

        foreach (var dinosaur in Dinosaurs)
        {
            var type = Find(dinosaur, out var isDaytime);
            if (type == null) continue;
            found = true;

            // Disabled dinosaurs are never added by Fill; they are only zeroed later, where the
            // level already lists them. Negative configured weights are clamped to 0.
            if (!dinosaur.Enabled().Value)
            {
                keepZero.Add((type, isDaytime));
                continue;
            }
            (isDaytime ? day : night).Add((type, Math.Max(0, dinosaur.Weight().Value)));
        }

        if (!found)
        {
            if (!warnedMissing)
            {
                warnedMissing = true;
                Plugin.Logger.LogWarning($"[Enemies] OutsideEnemies is {mode}, but none of the JPOG dinosaur mods " +
                    "(JPOGTrex, JPOGRaptor, JPOGStegosaurus) is installed. Genesis keeps its vanilla enemies.");
            }
            return;
        }

        // Only Dinosaurs mode zeroes the other enemies. Any other mode that isn't Vanilla just
        // adds or updates the dinosaurs alongside them.
        var addVanilla = mode == OutsideEnemyMode.Dinosaurs;
        Fill(level.OutsideEnemies, night, addVanilla);
        Fill(level.DaytimeEnemies, day, addVanilla);

        // Disabled dinosaurs don't spawn, even where the level lists them.
        foreach (var (type, isDaytime) in keepZero)
        {
            var entry = (isDaytime ? level.DaytimeEnemies : level.OutsideEnemies).FirstOrDefault(e => e?.enemyType == type);
            if (entry != null) Set(entry, 0);
        }

        Plugin.Logger.LogInfo($"Genesis enemies today ({mode}): " +
            $"{Describe(level.OutsideEnemies, "outside")}; {Describe(level.DaytimeEnemies, "daytime")}");
    }

    private static EnemyType Find(Dinosaur dinosaur, out bool isDaytime)
    {
        isDaytime = false;
        // The namespaced key is tried first. Only when it is missing is the first enemy whose
        // enemyName equals the dinosaur's name used.
        if (!LethalContent.Enemies.TryGetValue(NamespacedKey.From(dinosaur.Namespace, dinosaur.Key), out var content)
            // Friendlier to another naming: any registered enemy with this name.
            && (content = LethalContent.Enemies.Values.FirstOrDefault(e => e.EnemyType != null && e.EnemyType.enemyName == dinosaur.Name)) == null)
        {
            return null;
        }
        if (content?.EnemyType == null || content.EnemyType.enemyPrefab == null) return null;

        // Counted as daytime if Daytime is set, or if Outside is null and the EnemyType is flagged
        // isDaytimeEnemy. For example, Outside set and Daytime null gives night.
        isDaytime = content.Daytime != null || (content.Outside == null && content.EnemyType.isDaytimeEnemy);
        return content.EnemyType;
    }

    /// <summary>Sets the dinosaurs' rarities, adding them where missing; with replace, every other enemy but the livestock goes to 0.</summary>
    private static void Fill(List<SpawnableEnemyWithRarity> list, List<(EnemyType Type, int Weight)> dinosaurs, bool replace)
    {
        // An empty list leaves the level untouched even in replace mode, so the vanilla enemies
        // remain when no dinosaur for that time of day is enabled.
        if (dinosaurs.Count == 0) return;

        if (replace)
        {
            foreach (var entry in list)
            {
                // Entries already at 0 are skipped, so they add no record to Changed.
                if (entry?.enemyType == null || entry.rarity == 0) continue;
                if (dinosaurs.Any(d => d.Type == entry.enemyType)) continue;
                // The livestock keep their rarity.
                if (IsGenesisLivestock(entry.enemyType)) continue;
                Set(entry, 0);
            }
        }

        foreach (var (type, weight) in dinosaurs)
        {
            var entry = list.FirstOrDefault(e => e?.enemyType == type);
            if (entry == null)
            {
                // New entries start at 0, so Set records a change from 0. Restore later puts them
                // back to 0 but leaves them in the list.
                entry = new SpawnableEnemyWithRarity(type, 0);
                list.Add(entry);
            }
            Set(entry, weight);
        }
    }

    private static bool IsGenesisLivestock(EnemyType type) => type.enemyPrefab != null
        && type.enemyPrefab.GetComponent<LivestockAI>() != null;

    private static void Set(SpawnableEnemyWithRarity entry, int rarity)
    {
        // Skipping equal values keeps no-op edits out of Changed.
        if (entry.rarity == rarity) return;
        Changed.Add((entry, entry.rarity, rarity));
        entry.rarity = rarity;
    }

    private static void Restore()
    {
        // Back to front, so an entry edited more than once lands on its original weight.
        for (var i = Changed.Count - 1; i >= 0; i--)
        {
            var (entry, original, modified) = Changed[i];
            // Walking back to front, records (10→0) then (0→5) first return 5 to 0 and then 0 to
            // 10. An entry whose rarity no longer matches the recorded value has been changed
            // since, and is left as it is.
            if (entry.rarity == modified) entry.rarity = original;
        }
        Changed.Clear();
    }

    private static string Describe(List<SpawnableEnemyWithRarity> list, string label)
    {
        // Only entries with a rarity above 0 are listed; if none are left, the label is followed
        // by "none".
        var entries = list
            .Where(e => e?.enemyType != null && e.rarity > 0)
            .Select(e => $"{e.enemyType.enemyName} {e.rarity}")
            .ToArray();
        return $"{label} {(entries.Length > 0 ? string.Join(", ", entries) : "none")}";
    }
}
