// Stand-in for the BepInEx mod loader's plug-in API: the plug-in attributes, BaseUnityPlugin with
// its Logger and Config, Paths, and the Harmony build's UnpatchSelf.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; private set; }
        public DependencyFlags Flags { get; private set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder, the folder of the running program.</summary>
        public static string ConfigPath { get { return Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null) throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; private set; }

        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; private set; }

        public void LogInfo(object data) { Write("Info", data); }

        public void LogWarning(object data) { Write("Warning", data); }

        public void LogError(object data) { Write("Error", data); }

        public void LogDebug(object data) { Write("Debug", data); }

        /// <summary>
        /// Writes straight to standard output with no filtering by level, while BepInEx hands each
        /// message to its registered log listeners.
        /// </summary>
        private void Write(string level, object data) { Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>The loader's Harmony build has UnpatchSelf; Lib.Harmony 2.4.3 has UnpatchAll(id).</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
