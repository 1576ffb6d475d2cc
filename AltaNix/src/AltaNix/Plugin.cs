using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MelviRix;
using HarmonyLib;

namespace AltaNix;

/// <summary>
/// The same id is given to the Harmony instance below, and it names the wheel entry's key
/// "fenvera.AltaNix/continue".
/// </summary>
[BepInPlugin("fenvera.AltaNix", "AltaNix", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public static ManualLogSource Log;

    /// <summary>Master switch - off lets the clock run past 23:30 as in vanilla.</summary>
    internal static ConfigEntry<bool> Enabled;

    public static ConfigEntry<bool> EnabledSetting => Enabled;
    /// <summary>
    /// Defaults to true. Setting it false releases the hold just as the config switch does.
    /// </summary>
    public static bool ExternallyEnabled { get; set; } = true;

    private void Awake()
    {
        Log = Logger;
        Kit.Init(this, Logger, Config);
        Enabled = Config.Bind("General", "Enabled", true,
            "Master switch. Off = the clock runs past 23:30 as in vanilla and the pause symbol stays hidden.");
        PauseColor.Bind(Config);
        // Both switches must be on. Otherwise the hold is released and the clock runs vanilla.
        Safety.MasterGate = () => Enabled.Value && ExternallyEnabled;
        Safety.SuspendedEffect = "the clock is not held and runs vanilla";
        Hub.Describe(() => Strings.Get("hub_desc"));
        Hub.AddSwitch(Enabled);
        Hub.AddColor(PauseColor.Entry, PauseColor.Default, PauseColor.Preview, () => Strings.Get("sw_color"));
        // Offered only while the hold has the clock stopped, like the symbol on the time wheel.
        Wheel.Add("continue", () => Strings.Get("wheel"), ContinueDayButton.WheelIcon,
            () => ClockHoldPatch.ContinueDay(), ClockHoldPatch.IsHeldNow);
        // Patches go in last, once every ConfigEntry above is bound.
        Patching.ApplyAll(new Harmony("fenvera.AltaNix"), typeof(Plugin).Assembly);
    }
}
