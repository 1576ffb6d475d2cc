/*
 * Registers the plugin, binds its settings, applies every Harmony patch in the assembly, and
 * supplies the shared checks the patches call. Awake runs once at load: it stores the instance and
 * logger, binds the config entries, and only then calls PatchAll. IsCrematorium and
 * IsConveyorStation decide whether a station is excluded from ground drops. TryAutoFinishStation
 * combines those checks with status, auto-craft and worker checks before moving a station on to
 * its next auto craft.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FENVERA_AutoDropProducts
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class AutoDropProductsPlugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "com.elbezo.fenvera.autodropproducts";
        public const string PLUGIN_NAME = "FENVERA Auto Drop Products";
        public const string PLUGIN_VERSION = "1.3.0";
        public const string PLUGIN_AUTHOR = "ElbeZo";

        /// <summary>
        /// The settings are static so the patch classes can read them without an instance. Each is
        /// read through Value on every call rather than cached, so a changed value applies at the
        /// next check.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<bool> DropOutputOnGround;
        public static ConfigEntry<bool> EmptyExistingOutputSlots;
        public static ConfigEntry<bool> ExcludeCrematoriums;
        public static ConfigEntry<bool> ExcludeConveyorStations;
        public static ConfigEntry<bool> LimitDropRadius;
        /// <summary>
        /// Only the tech point spawn patch reads this, and it raises any value below 0.2 to 0.2.
        /// </summary>
        public static ConfigEntry<float> MaxDropRadius;

        public static AutoDropProductsPlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // Instance and Log are set first so that everything below, including the patches
            // applied at the end, can use them.
            Instance = this;
            Log = Logger;

            ModEnabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Master switch to enable or disable the auto-drop products mod.");

            DropOutputOnGround = Config.Bind(
                "General",
                "DropOutputOnGround",
                true,
                "Automatically finish and drop products on the ground for autonomous stations (Furnace, Kiln, Oven, Compost, Barrels, etc.) without waiting for player interaction.");

            EmptyExistingOutputSlots = Config.Bind(
                "General",
                "EmptyExistingOutputSlots",
                true,
                "Automatically drop any leftover products currently sitting in the station's internal output slot to keep processing unblocked.");

            ExcludeCrematoriums = Config.Bind(
                "General",
                "ExcludeCrematoriums",
                true,
                "Exclude crematorium pyres from auto-dropping products on the ground so the player can collect ash, salt, and burial certificates manually via 'Take All' [F].");

            ExcludeConveyorStations = Config.Bind(
                "General",
                "ExcludeConveyorStations",
                true,
                "Exclude factory and conveyor network stations (Bioreactor, Conveyor Furnaces, Conveyor Kitchen, Assembly Benches, etc.) from auto-dropping products/power on the ground so they output cleanly onto conveyor belts.");

            LimitDropRadius = Config.Bind(
                "Physics",
                "LimitDropRadius",
                true,
                "Prevents tech point beads from flying or bouncing far away, keeping them clustered closely around the station while preserving 100% vanilla magnet speed.");

            MaxDropRadius = Config.Bind(
                "Physics",
                "MaxDropRadius",
                1.0f,
                "Maximum cluster radius in meters around the producing station for tech beads (default 1.0m).");

            // Patching comes after every Bind call because the patched methods read these entries
            // and would find them null if they ran earlier.
            Harmony harmony = new Harmony(PLUGIN_GUID);
            harmony.PatchAll();

            Log.LogInfo($"FENVERA Auto Drop Products v{PLUGIN_VERSION} by {PLUGIN_AUTHOR} loaded successfully! (Smooth cluster & full vanilla magnet speed)");
        }

        /// <summary>
        /// Returns true only when crematorium exclusion is on and the station matches; with the
        /// setting off, every station reports false. A passed craftElement takes priority over the
        /// component's current one. A match is any of these: an element def id containing
        /// "cremator" in any case, an object definition with the Crematoriumgenerator interaction
        /// type, or an object id containing "cremator".
        /// </summary>
        public static bool IsCrematorium(CraftComponent craftComponent, CraftElementBase craftElement = null)
        {
            if (craftComponent == null) return false;
            if (!ExcludeCrematoriums.Value) return false;

            CraftElementBase elem = craftElement ?? craftComponent.CurrentCraftElement;
            if (elem != null && elem.Def != null && !string.IsNullOrEmpty(elem.Def.id))
            {
                if (elem.Def.id.IndexOf("cremator", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (craftComponent.CraftableObject is WgoData wgoData)
            {
                if (wgoData.Definition != null && wgoData.Definition.interactionType == WGODef.InteractionType.Crematoriumgenerator)
                {
                    return true;
                }
                if (!string.IsNullOrEmpty(wgoData.id) && wgoData.id.IndexOf("cremator", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Like IsCrematorium, this returns false whenever its setting is off. A ConveyorWgoData
        /// matches outright. A WgoData matches on a conveyorType other than None, on one of three
        /// interaction types, or on an id containing "conveyor" or "bioreactor". The element def id
        /// is tested last with the same substrings, so an ordinary station running such a recipe is
        /// excluded too.
        /// </summary>
        public static bool IsConveyorStation(CraftComponent craftComponent, CraftElementBase craftElement = null)
        {
            if (craftComponent == null) return false;
            if (!ExcludeConveyorStations.Value) return false;

            if (craftComponent.CraftableObject is ConveyorWgoData)
            {
                return true;
            }

            if (craftComponent.CraftableObject is WgoData wgoData)
            {
                if (wgoData.Definition != null)
                {
                    if (wgoData.Definition.conveyorType != ConveyorElementType.None)
                    {
                        return true;
                    }

                    if (wgoData.Definition.interactionType == WGODef.InteractionType.BioReactor ||
                        wgoData.Definition.interactionType == WGODef.InteractionType.CrafterConveyor ||
                        wgoData.Definition.interactionType == WGODef.InteractionType.ConveyorElementsCrafter)
                    {
                        return true;
                    }
                }
                if (!string.IsNullOrEmpty(wgoData.id))
                {
                    if (wgoData.id.IndexOf("conveyor", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        wgoData.id.IndexOf("bioreactor", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            CraftElementBase elem = craftElement ?? craftComponent.CurrentCraftElement;
            if (elem != null && elem.Def != null && !string.IsNullOrEmpty(elem.Def.id))
            {
                if (elem.Def.id.IndexOf("conveyor", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    elem.Def.id.IndexOf("bioreactor", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only after calling ContinueAutoCraft; every false return leaves the
        /// component untouched. The Update prefix uses a true result to skip the game's own Update,
        /// so each check below is a condition for replacing the vanilla flow.
        /// </summary>
        public static bool TryAutoFinishStation(CraftComponent craftComponent)
        {
            if (!ModEnabled.Value || !DropOutputOnGround.Value) return false;
            if (craftComponent == null) return false;

            if (IsCrematorium(craftComponent)) return false;
            if (IsConveyorStation(craftComponent)) return false;

            CraftComponentStatus status = craftComponent.Status;
            // Only Production and ProductionFinished qualify; any other status returns false
            // before the element is read.
            if (status != CraftComponentStatus.ProductionFinished && status != CraftComponentStatus.Production)
            {
                return false;
            }

            if (craftComponent.IsDestroyingCraftActive) return false;

            CraftElementBase elem = craftComponent.CurrentCraftElement;
            if (elem == null || elem.Def == null || !elem.Def.isAuto) return false;

            CraftDef craftDef = elem.Def as CraftDef;
            // The as-cast yields null for defs that are not CraftDef, and those skip this check
            // rather than fail it.
            if (craftDef != null && craftDef.isObjDestroyCraft) return false;

            ICraftable craftable = craftComponent.CraftableObject;
            if (craftable != null)
            {
                IWorker worker = craftable.CraftableAttachedWorker;
                // A station with a ZombieWgoData worker keeps its vanilla flow, the same rule the
                // CanFinishCraft and HandleOutput patches apply.
                if (worker is ZombieWgoData)
                {
                    return false;
                }

                if (craftable is WgoData wgoData)
                {
                    // Stored tech points are dropped before the craft continues; a craftable that
                    // is not a WgoData skips this step but still continues.
                    wgoData.DropStoredTechPoints();
                }
            }

            craftComponent.ContinueAutoCraft();
            return true;
        }
    }
}
