using BepInEx;
using BepInEx.Configuration;
using MelviRix;
using HarmonyLib;

namespace Almanac
{
    /// <summary>
    /// The same id is given to the Harmony instance below.
    /// </summary>
    [BepInPlugin("fenvera.Almanac", "Almanac", "1.2.1")]
    public class Plugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled, PinList, WeekHover, PerkLines, ItemMenu, HoverKeyOn,
            AutoWalkOn, QuestHints, QuestOverlay, PanelsHome;

        /// <summary>
        /// Public read-only view of Enabled, which is itself internal.
        /// </summary>
        public static ConfigEntry<bool> EnabledSetting => Enabled;

        // Where the two screen lists were last put ("" = the default place), and whether they sit there again
        // (switched off by itself when one of them was moved or sized; see Frame.Home)
        internal static ConfigEntry<string> PinsPlace, QuestsPlace;

        // What is in the Almanac's window
        internal static ConfigEntry<bool> SectionAlchemy, SectionWeek, SectionOrders, SectionChests, SectionNotes,
            SectionZombies, SectionGraveyard, SectionQuests, SectionAchievements;

        // Set from outside the mod's own settings; the master gate needs it as well
        public static bool ExternallyEnabled { get; set; } = true;

        private void Awake()
        {
            Log = Logger;
            Kit.Init(this, Logger, Config);

            Enabled = Config.Bind("General", "Enabled", true, "Master switch. Off = no Almanac page, pin list or tooltip lines.");
            PinList = Config.Bind("Features", "PinList", true, "Show your pinned recipes as a list on the screen, under the '?' button.");
            WeekHover = Config.Bind("Features", "WeekHover", true, "Pointing at a day icon of the time wheel shows that day's entries (mouse only).");
            PerkLines = Config.Bind("Features", "PerkLines", true, "Perk tooltips show what the perk changes, with exact numbers.");
            ItemMenu = Config.Bind("Features", "ItemMenu", true,
                "Look up and Pin recipe in the item menu of your inventory.");
            HoverKeyOn = Config.Bind("Shortcuts", "HoverKey", true,
                "The hub key (J, rebindable in the game's Controls) over a hovered item in a game window, or on the item a controller has " +
                "selected, opens that item's Almanac card. Off: the key does nothing there (the Almanac stays reachable through the hub and the controller wheel).");
            AutoWalkOn = Config.Bind("Features", "AutoWalk", true,
                "Walk to the waypoint by yourself: G (rebindable in the game's Controls), a click on the corner hint or the controller wheel. " +
                "Moving, G again, a window, a cutscene or a fight stops it.");
            QuestHints = Config.Bind("Features", "QuestHints", true,
                "Quest cards show how to progress: where to go, who to talk to, where needed things come from, with Find. This can tell you what comes next. " +
                "A note about a known game bug the save is in stays on.");
            QuestOverlay = Config.Bind("Features", "QuestOverlay", true,
                "The quests in progress as a list at the right side of the screen (switched on and off in the Almanac's Quests section).");
            // Must stay after QuestOverlay is bound and before PanelsHome: ApplyDefaultChanges
            // reads QuestOverlay.Value, which would be null above its Bind.
            ApplyDefaultChanges();
            PanelsHome = Config.Bind("Screen", "ListsAtDefaultPlace", true,
                "The pin list and the quest list sit at their default place (switched off by itself when you move or size one; switch it on to put both back).");
            PinsPlace = Config.Bind("Screen", "PinListPlace", "",
                "Where you put the pin list: L or R, T or B (the corner it keeps), the distances from it and the most height it may use " +
                "(0 = as tall as it needs). Empty = its default place.");
            QuestsPlace = Config.Bind("Screen", "QuestListPlace", "", "Where you put the quest list (as PinListPlace). Empty = its default place.");
            // Fires only when the value changes. Only a switch to true moves the lists; a switch
            // to false leaves them where they are.
            PanelsHome.SettingChanged += (_, _) => Safety.Guard("Almanac lists' place", () =>
            {
                if (PanelsHome.Value) { Hud.PinList.Frame.Home(); Hud.QuestOverlay.Frame.Home(); }
            });
            SectionAlchemy = Config.Bind("Sections", "Alchemy", true, "Show the Alchemy section in the Almanac.");
            SectionWeek = Config.Bind("Sections", "Week", true, "Show the Week section in the Almanac.");
            SectionOrders = Config.Bind("Sections", "Orders", true, "Show the Orders section in the Almanac.");
            SectionChests = Config.Bind("Sections", "Chests", true, "Show the Chests section in the Almanac.");
            SectionNotes = Config.Bind("Sections", "Notes", true, "Show the Notes section in the Almanac.");
            SectionZombies = Config.Bind("Sections", "Zombies", true, "Show the Zombies section in the Almanac.");
            SectionGraveyard = Config.Bind("Sections", "Graveyard", true, "Show the Graveyard section in the Almanac.");
            SectionQuests = Config.Bind("Sections", "Quests", true, "Show the Quests section in the Almanac.");
            SectionAchievements = Config.Bind("Sections", "Achievements", true, "Show the Achievements section in the Almanac.");

            // Both must hold: the mod's own Enabled and the flag set from outside. Either one
            // false suspends everything gated on it.
            Safety.MasterGate = () => Enabled.Value && ExternallyEnabled;
            Safety.SuspendedEffect = "the Almanac page, pin list and tooltip lines are off";

            Hub.Describe(() => Strings.Get("hub_desc"));
            Hub.AddSwitch(Enabled);
            Hub.AddSwitch(PinList, () => Strings.Get("sw_pins"));
            Hub.AddSwitch(WeekHover, () => Strings.Get("sw_hover"));
            Hub.AddSwitch(PerkLines, () => Strings.Get("sw_perks"));
            Hub.AddSwitch(ItemMenu, () => PageText.Get("sw_item_menu"));
            // A lambda, so the key name is read each time the label is asked for and follows a
            // rebinding.
            Hub.AddSwitch(HoverKeyOn, () => string.Format(PageText.Get("sw_hoverkey"), Patches.HoverKey.KeyText()));
            Hub.AddSwitch(AutoWalkOn, () => WalkText.Format("sw", Hud.AutoWalk.KeyText()));
            Hub.AddSwitch(QuestHints, () => HintText.Get("sw_hints"));
            Hub.AddSwitch(QuestOverlay, () => HintText.Get("sw_overlay"));
            Hub.AddSwitch(PanelsHome, () => HintText.Get("sw_lists_home"));
            // The third argument puts every section switch under the same sw_sections heading.
            Hub.AddSwitch(SectionAlchemy, () => Strings.Get("f_alchemy"), () => PageText.Get("sw_sections"));
            Hub.AddSwitch(SectionWeek, () => Strings.Get("sec_week"), () => PageText.Get("sw_sections"));
            Hub.AddSwitch(SectionOrders, () => Strings.Get("sec_orders"), () => PageText.Get("sw_sections"));
            Hub.AddSwitch(SectionChests, () => ChestText.Get("sec_chests"), () => PageText.Get("sw_sections"));
            Hub.AddSwitch(SectionZombies, () => ZombieText.Get("sec_zombies"), () => PageText.Get("sw_sections"));
            Hub.AddSwitch(SectionGraveyard, () => GraveText.Get("sec"), () => PageText.Get("sw_sections"));
            Hub.AddSwitch(SectionQuests, Almanac.UI.QuestsView.SectionTitle, () => PageText.Get("sw_sections"));
            Hub.AddSwitch(SectionAchievements, () => AchText.Get("sec"), () => PageText.Get("sw_sections"));
            Hub.AddSwitch(SectionNotes, () => Strings.Get("sec_notes"), () => PageText.Get("sw_sections"));

            Store.Init();
            // Subscribed after Store.Init, so OnReloaded is not wired to a store that is not yet
            // set up.
            Store.Reloaded += OnReloaded;
            // The pin list redraws in the language the page has now
            GameSettings.OnLanguageChanged += () => Safety.Guard("Almanac language", Hud.PinList.Reset);
            // The page words come into the quest list too
            GameSettings.OnLanguageChanged += () => Safety.Guard("Almanac language", Hud.QuestOverlay.Reset);
            // And the page words come into the mode word on the waypoint line
            GameSettings.OnLanguageChanged += () => Safety.Guard("Almanac language", Hud.OverlayMode.Reset);
            // A named creature caches the first name its button gives; a new language must ask again
            GameSettings.OnLanguageChanged += () => Safety.Guard("Almanac language", Almanac.Data.Names.ClearNameCache);
            // A cached recipe card caches its words in one language; a new language builds it again
            GameSettings.OnLanguageChanged += () => Safety.Guard("Almanac language", Almanac.UI.RecipesView.ClearTitleCache);
            Almanac.UI.AlmanacPage.Register();
            Safety.Guard("Almanac AutoWalk", Hud.AutoWalk.Init);
            Safety.Guard("Almanac Pins / Quests", Hud.OverlayMode.Init);
            Patches.EntryPoints.Init();
            Safety.Guard("Waypoint", Hud.Waypoint.Init);

            // What a quest hint reads: where a needed thing can be found (Data layer resolvers)
            Data.Quests.MostIn = QuestMostIn;
            Data.Quests.AreaQuality = QuestAreaQuality;

            // Patches go in last, once every ConfigEntry field above is bound (each is null before
            // its Bind) and the HUD parts have run Init.
            Patching.ApplyAll(new Harmony("fenvera.Almanac"), typeof(Plugin).Assembly);
            // Added after Store.Init, so the first Store.Tick in Driver.Update finds the store set
            // up.
            gameObject.AddComponent<Driver>();
        }

        // Which changed defaults of this version the file already has (a small counter of its own, its own key)
        private void ApplyDefaultChanges()
        {
            // A new file starts at 0 too, so it passes the step once and is stamped 1 like an
            // older file.
            var level = Config.Bind("General", "SettingsVersion", 0,
                "Which changed defaults of newer versions this file has received. Set by the mod; don't change it.");
            // Runs once per file. After the level is stored as 1, a player who switches the quest
            // list off keeps it off on later starts.
            if (level.Value < 1)
            {
                if (!QuestOverlay.Value) { QuestOverlay.Value = true; Log.LogInfo("QuestOverlay: switched on once, its new default (the quest list on the screen)."); }
                level.Value = 1;
            }
        }

        // The quest card's "in <area>" link: where a needed thing lies. Quests.MostIn hands back any text.
        private static string QuestMostIn(string itemId)
        {
            // MostOf may return null, and its first element names the chest.
            var best = Data.Chests.Current.MostOf(itemId);
            var c = best?.Item1;
            // Null when no chest holds the item. An empty Area gives the chest name alone, with no
            // "in" wording.
            return c == null ? null : c.Area.Length > 0 ? GapText.Format("in_area", c.Name, c.Area) : c.Name;
        }

        // An area card's graveyard line: the current best heap the zone itself has in store
        private static float? QuestAreaQuality(string zoneId)
        {
            var g = Data.Graveyard.Current;
            // If YardZone and ChurchZone are the same id, the yard wins because it is tested
            // first.
            var who = zoneId == g.YardZone ? g.Yard : zoneId == g.ChurchZone ? g.Church : null;
            // Null for a zone that is neither the yard nor the church, and for an approximate
            // total, so only exact numbers are shown.
            return who == null || who.Approx ? null : who.Total;
        }

        // After a defeat the save is offered again: the caches of the finished run step off in one piece.
        private static void OnReloaded()
        {
            // Every cache of the finished run is cleared in this one block, data first and then
            // the views and HUD parts built from it.
            Safety.Guard("Almanac", () =>
            {
                Data.Gates.Reset(); Data.Recipes.ResetSaveCaches(); Data.Sources.Reset(); Data.Chests.Reset();
                Data.Week.Reset(); Data.Zombies.Reset(); Data.Graveyard.Reset(); Almanac.UI.GraveyardView.ResetModel();
                Data.Quests.Reset(); Data.QuestHints.Reset(); Almanac.UI.QuestsView.ResetModel();
                UI.RecipesView.ResetModel(); UI.AlchemyView.ResetModel(); UI.ChestsView.ResetModel(); UI.ZombiesView.ResetModel(); UI.OrdersView.ResetModel();
                Hud.PinList.Reset(); Hud.QuestOverlay.NewSession(); Hud.OverlayMode.Reset(); Hud.WeekHover.Reset(); Hud.Waypoint.Reset(); Hud.AutoWalk.Reset(); Data.Achievements.Reset();
                Almanac.UI.AchievementsView.ResetModel();
            });
        }
    }

    // Entry points drive themselves from Update: pages to open, markers to scan, hover to watch.
    internal sealed class Driver : UnityEngine.MonoBehaviour
    {
        private void Update()
        {
            Safety.Guard("Store", Store.Tick);
            Hud.PinList.Tick();
            Hud.QuestOverlay.Tick();
            Hud.WeekHover.Tick();
            Hud.Waypoint.Tick();
            Hud.AutoWalk.Tick();
            Safety.Guard("Almanac", UI.AlmanacPage.Tick);
        }

        // The waypoint's second pass, after the frame's updates
        private void LateUpdate() => Hud.Waypoint.LateTick();

        private void OnApplicationQuit() => Safety.Guard("Store", Store.Flush);
    }
}
