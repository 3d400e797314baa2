// Stand-in for BepInEx (the mod loader): a working replacement of the plug-in base class, its
// attributes, its logger and the chain loader that loads plug-ins in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// BepInEx also has a constructor that takes a minimum version of the dependency. This stub
        /// has only this one and checks no version.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Where the config files go: a setting, BepInEx/config under the working folder by default.</summary>
    public static class Paths
    {
        /// <summary>
        /// Settable here. In BepInEx it has a private setter and is set from the game's folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        private static readonly ManualLogSource Log = new("BepInEx");

        private static BepInPlugin Meta(Type t) => t.GetCustomAttribute<BepInPlugin>();
        private static IEnumerable<BepInDependency> Dependencies(Type t) => t.GetCustomAttributes<BepInDependency>();

        /// <summary>Stand-in only: one start of the game's plug-ins. Each loads after those it depends on;
        /// one whose hard dependency isn't loaded is skipped.</summary>
        public static void Load(params Type[] plugins)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var left = plugins.ToList();
            while (left.Count > 0)
            {
                var next = left.FirstOrDefault(t => Dependencies(t).All(d => left.All(o => Meta(o).GUID != d.DependencyGUID))) ?? left[0];
                left.Remove(next);
                var meta = Meta(next);
                var missing = Dependencies(next)
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Every line logged, oldest first (stand-in only).</summary>
        public static readonly List<string> Lines = new();
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,15}] {data}";
            lock (Logger.Lines) Logger.Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
