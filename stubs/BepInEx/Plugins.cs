// Small working replacement of BepInEx 5's plugin side: the attributes, BaseUnityPlugin (Info, Logger and
// Config set before Awake), Paths under a game root, and a Chainloader that loads plugin assemblies,
// fills PluginInfos and puts each [BepInPlugin] class on its own GameObject so that Awake runs.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class Paths
    {
        /// <summary>Points every BepInEx folder under a game root (the stand-in's own call; default: the
        /// working directory).</summary>
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        static Paths() => SetGameRoot(Environment.CurrentDirectory);

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string ExecutablePath => Path.Combine(GameRootPath, "Game");
        /// <summary>
        /// This is a fixed name. BepInEx takes ProcessName and ExecutablePath from the running
        /// game's executable.
        /// </summary>
        public static string ProcessName => "Game";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo known) && known.Instance == null
                ? known
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, TypeName = GetType().FullName };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(p => p.Instance).Where(p => p != null).ToList();
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Loads each plugin assembly's [BepInPlugin] classes, each on its own GameObject.</summary>
        public static void LoadPlugins(IEnumerable<string> assemblyPaths)
        {
            // Plugins load in file and type order, with no dependency sort and no check of
            // BepInDependency or BepInProcess. BepInEx's chainloader sorts plugins by dependency
            // and skips those whose hard dependencies or process filters fail.
            var found = new List<(Type Type, BepInPlugin Meta, string Location)>();
            foreach (string path in assemblyPaths)
            {
                Assembly asm = Assembly.LoadFrom(path);
                foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta != null) found.Add((t, meta, path));
                }
            }
            Log.LogInfo($"{found.Count} plugins to load");
            foreach (var p in found)
                PluginInfos[p.Meta.GUID] = new PluginInfo { Metadata = p.Meta, Location = Path.GetFullPath(p.Location), TypeName = p.Type.FullName };
            foreach (var p in found)
            {
                Log.LogInfo($"Loading [{p.Meta.Name} {p.Meta.Version}]");
                try
                {
                    // Each plugin gets its own GameObject named by its GUID. BepInEx adds every
                    // plugin as a component of one shared manager object.
                    new GameObject(p.Meta.GUID).AddComponent(p.Type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(p.Meta.GUID);
                    Log.LogError($"Error loading [{p.Meta.Name}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Every plugin assembly in a folder (BepInEx's plugins folder by default).</summary>
        public static void LoadFolder(string folder = null) =>
            LoadPlugins(Directory.GetFiles(folder ?? Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal));
    }
}
