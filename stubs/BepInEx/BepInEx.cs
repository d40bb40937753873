// Stand-in for BepInEx 5: the plugin base class, its attributes, logging and plugin info, as the
// plugins call them. Not BepInEx's code.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Made before Awake, as the chainloader does, so Awake can log and read its location.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// ConfigFile is an empty class here. BepInEx's ConfigFile binds settings and keeps them in a
    /// .cfg file named by the plugin's GUID, but nothing here is bound, read or saved.
    /// </summary>
    public class ConfigFile { }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    // Prints each line in BepInEx's console form: [Level  :    Source] message.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// This writes straight to the console. BepInEx's log source instead raises an event, and
        /// its console and disk listeners write the line out.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace HarmonyLib
{
    // HarmonyX's instance calls that Lib.Harmony lacks, handed on to Lib.Harmony.
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
