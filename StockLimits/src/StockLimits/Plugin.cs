/*
 * Sets up the mod when BepInEx loads it. It hands the shared helper kit this plugin's logger and
 * config, then binds the master Enabled setting and registers it with the hub. It also loads the
 * stored limits and applies every Harmony patch in this assembly. Finally it attaches the two
 * runtime components to the plugin's game object.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MelviRix;
using HarmonyLib;
using UnityEngine;

namespace StockLimits
{
    [BepInPlugin("fenvera.StockLimits", "Stock Limits", "1.3.11")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log = null;

        /// <summary>Master switch - off makes every workplace behave as in
        /// vanilla.</summary>
        internal static ConfigEntry<bool> Enabled = null;

        public static ConfigEntry<bool> EnabledSetting => Enabled;
        public static bool ExternallyEnabled { get; set; } = true;

        private void Awake()
        {
            Log = Logger;
            Kit.Init(this, Logger, Config);
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. Off = every workplace runs as in vanilla; your limits stay stored and apply again when switched on.");
            // The gate is a delegate, so it reads Enabled.Value and ExternallyEnabled each time it
            // is asked. Changing either one later takes effect without running Awake again.
            Safety.MasterGate = () => Enabled.Value && ExternallyEnabled;
            Safety.SuspendedEffect = "limits are suspended and every workplace runs vanilla";
            MelviRix.Hub.Describe(() => Strings.Get("hub_desc"));
            MelviRix.Hub.AddSwitch(Enabled);
            LimitStore.Init();
            MelviRix.Patching.ApplyAll(new HarmonyLib.Harmony("fenvera.StockLimits"), typeof(Plugin).Assembly);
            gameObject.AddComponent<PauseIconTracker>();
            gameObject.AddComponent<StockKeeper>();
        }
    }
}
