/*
 * Loads the mod under BepInEx with a hard dependency on dawnlib and a soft one on WeatherRegistry.
 * Awake stores the logger, binds the config, runs the netcode initializers and then applies the
 * Harmony patches, so every setting is bound before an initializer or patched code can read it.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace JPOGGenesis;

[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(GenesisWeather.WeatherRegistryGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Hides the base class's instance Logger with a static one so other classes, such as the
    /// Barbasol can, can log. It stays null until Awake runs.
    /// </summary>
    internal static new BepInEx.Logging.ManualLogSource Logger;

    private void Awake()
    {
        Logger = base.Logger;

        GenesisConfig.Bind(base.Config);
        InitializeNetcode();

        var harmony = new Harmony(PluginInfo.PLUGIN_GUID);
        GenesisWeather.Patch(harmony);
        // PatchAll with a type applies only that class's patch attributes, so every patch class
        // has to be listed here.
        harmony.PatchAll(typeof(GenesisEnemies));
        harmony.PatchAll(typeof(FeioparTreeLogs));
        harmony.PatchAll(typeof(FeioparTreePerches));
        harmony.PatchAll(typeof(BestiaryVideos));

        Logger.LogInfo($"Plugin {PluginInfo.PLUGIN_NAME} {PluginInfo.PLUGIN_VERSION} is loaded!");
    }

    // Runs every parameterless static method in this assembly that is marked with
    // RuntimeInitializeOnLoadMethod, which registers the generated netcode handlers.
    private static void InitializeNetcode()
    {
        Type[] assemblyTypes;
        try
        {
            assemblyTypes = Assembly.GetExecutingAssembly().GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load come back as null entries; dropping them lets the rest
            // still be scanned.
            assemblyTypes = ex.Types.Where(type => type != null).ToArray();
        }

        foreach (var type in assemblyTypes)
        {
            if (type.ContainsGenericParameters)
            {
                continue;
            }

            foreach (var method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
            {
                // Invoke passes no target and no arguments, so only static, non-generic,
                // parameterless methods qualify.
                if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)
                    && !method.ContainsGenericParameters
                    && method.GetParameters().Length == 0)
                {
                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (Exception exception)
                    {
                        // A failing initializer is logged and the loop moves on to the remaining
                        // methods.
                        Logger.LogError(
                            $"Netcode initializer {type.FullName}.{method.Name} threw an exception: {exception}");
                    }
                }
            }
        }
    }
}
