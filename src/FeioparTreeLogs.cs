/*
 * Rewrites PumaAI.Start so that its Debug.Log(message, context) calls go through TreeLog instead.
 * TreeLog drops the message while the current level's scene is the Genesis moon and otherwise logs
 * it as before. Other Debug.Log overloads are left alone.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JPOGGenesis;

/// <summary>
/// Silences the Debug.Log(message, context) calls in PumaAI.Start while the Genesis moon is loaded.
/// </summary>
[HarmonyPatch(typeof(PumaAI), nameof(PumaAI.Start))]
internal static class FeioparTreeLogs
{
    /// <summary>
    /// Matched by its exact parameter types, so only the two-argument overload is redirected.
    /// TreeLog takes the same arguments, so the values already on the stack fit it unchanged.
    /// </summary>
    private static readonly MethodInfo DebugLog = AccessTools.Method(typeof(Debug), nameof(Debug.Log),
        [typeof(object), typeof(Object)]);

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> StripTreeLogs(IEnumerable<CodeInstruction> instructions)
    {
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(DebugLog))
            {
                instruction.operand = AccessTools.Method(typeof(FeioparTreeLogs), nameof(TreeLog));
                replaced++;
            }
            yield return instruction;
        }

        if (replaced == 0)
        {
            Plugin.Logger.LogWarning("PumaAI.Start has no Debug.Log(message, context) calls any more; the Feiopar tree log patch did nothing.");
        }
    }

    private static void TreeLog(object message, Object context)
    {
        if (RoundManager.Instance?.currentLevel?.sceneName == GenesisWeather.SceneName) return;
        Debug.Log(message, context);
    }
}
