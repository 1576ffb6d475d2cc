/*
 * Holds the plugin-wide context that the other code reads through static properties: the plugin,
 * its metadata, config file and log. Init must run once, with the plugin's log source and config,
 * before anything uses Config or Plugin. It fills the metadata from the plugin's BepInEx info,
 * logs the load, then starts the hub; a hub failure is logged and the rest of the mod carries on.
 * WarnOnce and InfoOnce share one key set, so a key logged by either is not logged again by the
 * other.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace MelviRix;

internal static class Kit
{
    /// <summary>
    /// Null until Init runs.
    /// </summary>
    internal static BaseUnityPlugin Plugin { get; private set; } = null!;
    internal static string Guid { get; private set; } = "";
    internal static string Name { get; private set; } = "";
    internal static string Version { get; private set; } = "";
    internal static string ModId { get; private set; } = "";
    internal static string Location { get; private set; } = "";
    internal static bool IsInitialized { get; private set; }
    internal static ConfigFile Config { get; private set; } = null!;

    private static ManualLogSource? log;
    /// <summary>
    /// Before Init this lazily creates a "MelviRix" source. Init replaces it with the plugin's own
    /// source.
    /// </summary>
    internal static ManualLogSource Log => log ?? (log = BepInEx.Logging.Logger.CreateLogSource("MelviRix"));

    /// <summary>
    /// A folder under BepInEx's config path named after the plugin guid, so it is only meaningful
    /// after Init.
    /// </summary>
    internal static string DataFolder => Path.Combine(Paths.ConfigPath, Guid);


    internal static void Init(BaseUnityPlugin plugin, ManualLogSource logSource, ConfigFile config)
    {
        Plugin = plugin;
        IsInitialized = true;
        log = logSource;
        Config = config;

        PluginInfo info = plugin.Info;
        Guid = info.Metadata.GUID;
        Name = info.Metadata.Name;
        Version = info.Metadata.Version.ToString();
        Location = info.Location ?? "";
        // ModId is the assembly name, which ObjectName uses as a prefix, e.g. part "Panel" becomes
        // "<ModId>_Panel".
        ModId = plugin.GetType().Assembly.GetName().Name;

        log.LogInfo($"{Name} {Version} loaded (kit 27) from {Location}");

        StartModules();
    }

    private static void StartModules()
    {
        // Hub errors are caught here, so Init still completes.
        try
        {
            Hub.Register();
            HubHost.Join();
        }
        catch (Exception ex)
        {
            Log.LogError($"The mod hub could not start in {Name} - it takes no part in the hub this session; the mod itself is unaffected. {ex}");
        }
    }

    internal static string ObjectName(string part) => ModId + "_" + part;

    private static readonly HashSet<string> loggedOnce = new();

    internal static void WarnOnce(string key, string message)
    {
        // HashSet.Add returns false for a key seen before, which suppresses the repeat.
        if (loggedOnce.Add(key)) Log.LogWarning(message);
    }

    internal static void InfoOnce(string key, string message)
    {
        if (loggedOnce.Add(key)) Log.LogInfo(message);
    }
}
