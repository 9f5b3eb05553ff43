/*
 * Before the terminal loads a node that has no display video, fills one in from the bestiary video
 * on a livestock enemy's prefab. Collect gathers these videos from Dawn's registered enemies into
 * two lookups, one by bestiary node and one by enemy name, and AddVideo tries the node lookup
 * first.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine.Video;

namespace JPOGGenesis;

/// <summary>
/// Hands each livestock creature's bestiary video to its bestiary node when the node has no video of its own.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNode))]
internal static class BestiaryVideos
{
    private static readonly Dictionary<TerminalNode, VideoClip> byNode = [];
    private static readonly Dictionary<string, VideoClip> byName = [];
    /// <summary>
    /// Set only once a video has been stored, so until then every node load scans the registered
    /// enemies again; after that, enemies registered later are not picked up.
    /// </summary>
    private static bool collected;

    [HarmonyPrefix]
    private static void AddVideo(TerminalNode node)
    {
        if (node == null || node.displayVideo != null) return;

        Collect();
        // The name lookup is only a fallback, and only for nodes with a creature file ID of 0 or
        // above.
        if (byNode.TryGetValue(node, out var video)
            || (node.creatureFileID >= 0 && node.creatureName != null && byName.TryGetValue(node.creatureName, out video)))
        {
            node.displayVideo = video;
        }
    }

    private static void Collect()
    {
        if (collected) return;

        foreach (var dawnEnemy in Dawn.LethalContent.Enemies.Values)
        {
            var type = dawnEnemy.EnemyType;
            var ai = type?.enemyPrefab != null ? type.enemyPrefab.GetComponent<LivestockAI>() : null;
            if (ai == null || ai.bestiaryVideo == null) continue;

            if (dawnEnemy.BestiaryNode != null) byNode[dawnEnemy.BestiaryNode] = ai.bestiaryVideo;
            byName[type.enemyName] = ai.bestiaryVideo;
            collected = true;
        }
    }
}
