using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MelviRix;

// PatchState: asks the Unofficial Patch, by its GUID (fenvera.UnofficialPatch), its ExternallyEnabled
// flag and its config entries, whether a fix is active. This uses plain reflection and no hard
// reference, because the patch is optional.
//
//   FixOn(section, key) -- is this fix active? The patch must be loaded, its General/Enabled switch
//   must be on, ExternallyEnabled must not be false, and the entry itself must exist and be on.
//   Coop -- the existing LazyNetwork check.

namespace Almanac.Data {
    static class PatchState {
        internal const string Guid = "fenvera.UnofficialPatch";

        internal static bool Loaded => Instance() != null;

        internal static bool FixOn(string section, string key) {
            try {
                var up = Instance();
                if (up == null) return false;
                var cfg = up.Config;
                // A missing master switch, or one stored as a type other than bool, counts as off.
                if (!cfg.TryGetEntry("General", "Enabled", out ConfigEntry<bool> en) || !en.Value) return false;
                // ExternallyEnabled is read by convention, without an assembly binding. When it is
                // absent, nothing is gated.
                var ext = up.GetType().GetProperty("ExternallyEnabled", BindingFlags.Public | BindingFlags.Static);
                // Only a bool false blocks here. A missing property or a non-bool value leaves the
                // fix to its own entry.
                if (ext != null && ext.GetValue(null) is bool externallyEnabled && !externallyEnabled) return false;
                // Likewise, an absent or non-bool fix entry reads as off.
                return cfg.TryGetEntry(section, key, out ConfigEntry<bool> on) && on.Value;
            } catch (Exception e) {
                Kit.WarnOnce("Almanac.patchstate", "Reading the Unofficial Patch's switches failed; it counts as not loaded: " + e.Message);
                return false;
            }
        }

        // Reads false when not connected, or when the network read fails.
        internal static bool Coop {
            get {
                try {
                    // IsInitialized is checked first so NetworkManager is only touched once
                    // initialized.
                    return LazyNetwork.IsInitialized && LazyNetwork.NetworkManager != null && LazyNetwork.NetworkManager.IsCoopGame;
                } catch {
                    return false;
                }
            }
        }

        // Looks the plugin up by its GUID. A failed lookup answers null.
        static BepInEx.BaseUnityPlugin Instance() {
            try {
                // A registered plugin whose Instance is still null also counts as not loaded.
                return Chainloader.PluginInfos.TryGetValue(Guid, out var info) ? info?.Instance : null;
            } catch { return null; }
        }
    }
}
