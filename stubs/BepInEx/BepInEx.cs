// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its Logger and
// Config, the log source and the Chainloader's list of loaded plug-ins. LoadPlugin does what the
// loader does at start: it adds the plug-in's component to a manager object, which binds its config
// file and wakes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder, here the working folder.</summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Installed plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads a plug-in as the loader does: its component on the loader's manager object.</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin, new()
        {
            var manager = new GameObject("BepInEx_Manager");
            var plugin = manager.AddComponent<T>();
            var metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32,
    }

    public sealed class LogEventArgs(object data, LogLevel level) : EventArgs
    {
        public object Data { get; } = data;
        public LogLevel Level { get; } = level;
    }

    /// <summary>Writes to the console as BepInEx does, and raises LogEvent for every message.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
