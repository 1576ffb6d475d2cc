/*
 * Start-up tests for the Almanac plugin, run inside a hosted game. Yard builds a small balance,
 * resets the plugin's static recipe index through reflection, starts a game on a named slot and
 * can seed zones, a pulpit, a quest and a vendor. Start checks loading, the config file, hub
 * registration, patches, the Driver's ticking, the page, the store's save round trip, a language
 * change and the caches cleared on reload. StartRules checks the one-time settings step and what
 * happens to sidecar files of another playthrough or damaged ones. The tests share static state:
 * GameBalance.Me, Store, the config file and Host.Log. Each test notes the log's count first, so
 * assertions only look at lines logged after that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LazyBearTechnology;
using MelviRix;
using TMPro;
using UnityEngine;
using Xunit;

namespace Almanac.Tests
{
    /// <summary>A little world for start-up: a plank recipe its technology unlocks, a quest in progress, a church
    /// with its pulpit beside the graveyard, a trader.</summary>
    internal static class Yard
    {
        /// <summary>
        /// Builds a fresh balance on every call. It has one recipe turning 2 logs into 1 plank at
        /// the crafting workbench, which is why the recipe index later reports 1 recipe, 1 item
        /// used and 1 item made.
        /// </summary>
        internal static GameBalance Balance()
        {
            var gb = new GameBalance();
            gb.itemDefs.Add(new ItemDef { id = "log" });
            gb.itemDefs.Add(new ItemDef { id = "plank" });
            gb.wgoDefs.Add(new WGODef { id = "workbench", interactionType = WGODef.InteractionType.CRAFTING });
            gb.wgoDefs.Add(new WGODef { id = "pulpit" });
            gb.wgoDefs.Add(new WGODef { id = "pulpit_east" });
            var plank = new CraftDef { id = "plank_craft" };
            plank.craftsIn.Add("workbench");
            plank.needItems.Add(new NeedItemData { id = "log", count = new LazyExpression("2") });
            plank.outputItems.chanceOutputItems.Add(new ChanceOutputItem { id = "plank", count = new LazyExpression("1") });
            gb.craftDefs.Add(plank);
            var tech = new TechDef { id = "carpentry" };
            tech.craftsAfterUnlock.Add("plank_craft");
            gb.techDefs.Add(tech);
            gb.questDefs.Add(new QuestDef { id = "q_bury" });
            // Both sermon configs attach to the graveyard and differ only in the zone they stand
            // in. Graveyard.Config tells them apart by where the placed pulpit is, as the reload
            // test shows.
            gb.sermonConfigDefs.Add(new SermonConfigDef { id = "pulpit", curWorldZoneId = "church", attachedWorldZoneId = "graveyard" });
            gb.sermonConfigDefs.Add(new SermonConfigDef { id = "pulpit_east", curWorldZoneId = "chapel", attachedWorldZoneId = "graveyard" });
            return gb;
        }

        /// <summary>A new game on the slot with this balance (the recipe index made from it again); with world, the
        /// zones, the pulpit standing in that church, the quest in the journal and the trader.</summary>
        internal static MainGame Start(string slot, GameBalance gb, string pulpit = null)
        {
            // GameBalance.Me is static and set before the game starts, so every test keeps the
            // previous value and restores it in its finally block.
            GameBalance.Me = gb;
            LLBase.Texts["q_bury"] = "Bury the dead";
            LLBase.Texts["plank"] = "Plank";
            // Recipes is reached by name through reflection. Every static non-public field is
            // reset: bools to false, dictionaries and lists emptied. Without this, the index built
            // by an earlier test would be reused instead of being made from this balance. Fields
            // of any other type are left as they are.
            Type recipes = typeof(Almanac.Plugin).Assembly.GetType("Almanac.Data.Recipes");
            foreach (FieldInfo f in recipes.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (f.FieldType == typeof(bool)) f.SetValue(null, false);
                else if (f.GetValue(null) is System.Collections.IDictionary d) d.Clear();
                else if (f.GetValue(null) is System.Collections.IList l) l.Clear();
            }
            // Without a pulpit the bare new game is returned, as in the first test with an empty
            // balance.
            MainGame game = Host.NewGame(slot);
            if (pulpit == null) return game;
            GameSceneData scene = game.GameSave.worldData.Scene("main");
            // Each call adds the three zones to the "main" scene of the game just started.
            foreach (string zone in new[] { "church", "chapel", "graveyard" }) scene.worldZones.Add(new WorldZoneData { id = zone });
            // "pulpit" goes into the church and any other id into the chapel, so "pulpit_east"
            // lands in the chapel.
            WorldZoneData church = scene.worldZones.Find(z => z.id == (pulpit == "pulpit" ? "church" : "chapel"));
            // scene.Add returns the object whose UniqueId is listed in the zone. That listing is
            // how the pulpit is found standing in that zone.
            church.wgoDataList.Add(scene.Add(new WgoData(gb.GetDataOrNull<WGODef>(pulpit)) { WorldZoneData = church }).UniqueId);
            // One active quest is what the overlay later counts as "1 open".
            game.GameSave.questSystemData.questCollection.quests.Add(new QuestData { id = "q_bury", status = QuestStatus.Active, ViewStatus = QuestViewStatus.Active });
            // The "merchant" vendor is the one the store test trades with, to record it as met.
            game.GameSave.vendorSystem.vendors.Add(new Vendor { id = "merchant" });
            return game;
        }

        /// <summary>
        /// Searches inactive objects too, matching the hub window by its name. The result is null
        /// if there is none.
        /// </summary>
        internal static GK2HubWindow Hub => UnityEngine.Object.FindObjectsOfType<GK2HubWindow>(true).FirstOrDefault(w => w.name == HubHost.WindowName);

        /// <summary>
        /// Walks depth first, root before children. Inactive children and everything below them are
        /// skipped, but the root itself is always yielded.
        /// </summary>
        internal static IEnumerable<Transform> All(Transform root) =>
            new[] { root }.Concat(root.Cast<Transform>().Where(c => c != null && c.gameObject.activeSelf).SelectMany(All));

        /// <summary>
        /// First throws if no active transform under the root (the HUD by default) has that name.
        /// The texts come in walk order from it and its active descendants.
        /// </summary>
        internal static List<string> Texts(string name, Transform root = null) =>
            All(All(root ?? UnityEngine.Object.FindFirstObjectByType<HUD>(FindObjectsInactive.Include).transform).First(t => t.name == name))
                .Select(t => t.GetComponent<TMP_Text>()).Where(t => t != null).Select(t => t.text).ToList();

        /// <summary>Opens the hub with J and shows every section of the Almanac's page; returns the page's texts.</summary>
        internal static List<string> OpenEverySection()
        {
            // J toggles the hub, so a second press at the end leaves it shut for the next call.
            Host.Press(KeyCode.J);
            Assert.True(Hub.IsShown);
            // The tabs are copied to a list before clicking, because each click rebuilds part of
            // the hierarchy being walked. Two frames per tab let the section build.
            foreach (Transform tab in All(Hub.transform).Where(t => t.name.StartsWith("Almanac_Tab_")).ToList())
            {
                tab.GetComponentInChildren<LazyButton>().OnPointerClick(null);
                Engine.Frames(2);
            }
            List<string> texts = Texts("GK2Hub_Page_" + Host.Guid + "/almanac", Hub.transform);
            Host.Press(KeyCode.J);
            Assert.False(Hub.IsShown);
            return texts;
        }

        /// <summary>The Error lines logged since, and the exceptions thrown out of a frame.</summary>
        internal static void NoErrors(int from)
        {
            // Only lines after 'from' are checked for an "Error" prefix or an "Exception"
            // anywhere. Exceptions thrown out of frames are checked regardless of 'from'.
            Assert.DoesNotContain(Host.Log.Skip(from), l => l.StartsWith("Error") || l.Contains("Exception"));
            Assert.Empty(Engine.Exceptions);
        }
    }

    public class Start
    {
        [Fact]
        public void LoadsBindsListsRegistersAndTicks()
        {
            GameBalance kept = GameBalance.Me;
            try
            {
                int from = Host.Log.Count;
                // An empty balance with no pulpit gives the start-up as the game boots it.
                Yard.Start("start", new GameBalance());
                // Loaded as BepInEx loads it, its settings in its file with the one-time default change made.
                Assert.IsType<Plugin>(Chainloader.PluginInfos[Host.Guid].Instance);
                // Single also proves the plugin was loaded only once.
                Assert.Single(Host.Log, l => l.StartsWith("Info: Almanac 1.2.1 loaded (kit 27) from "));
                Assert.Single(Host.Log, "Info: QuestOverlay: switched on once, its new default (the quest list on the screen).");
                string cfg = File.ReadAllText(Host.ConfigFile);
                Assert.Contains("[Features]", cfg);
                Assert.Contains("QuestOverlay = true", cfg);
                Assert.Contains("SettingsVersion = 1", cfg);
                Assert.Contains("[Sections]", cfg);
                // Started on the game's balance as the game boots it: its indexes were made, empty.
                Assert.DoesNotContain(Host.Log, l => l.Contains("Indexing the "));

                // In the hub: its switches, the nine section switches under one heading, its page, wheel rows, keys.
                HubModView me = MelviRix.Hub.All().Single(m => m.Guid == Host.Guid);
                // 19 switches: the first ten carry no section and begin with General/Enabled, and
                // the last nine are the section switches.
                Assert.Equal(19, me.Switches.Count);
                Assert.Equal("General/Enabled", me.Switches[0].Key);
                Assert.All(me.Switches.Take(10), s => Assert.Equal("", s.Section()));
                Assert.All(me.Switches.Skip(10), s => { Assert.StartsWith("Sections/", s.Key); Assert.Equal("Almanac sections", s.Section()); });
                Assert.Equal("Quest overview on the screen", me.Switches.Single(s => s.Key == "Features/QuestOverlay").Label(""));
                Assert.Contains(HubTabs.All(), t => t.Key == Host.Guid + "/almanac" && t.Title() == "Almanac");
                // The keys are compared in this order, taking the part after the first '/'.
                Assert.Equal(new[] { "almanac", "autowalk", "pinsquests", "waypoint" }, Wheel.All().Select(w => w.Key.Split('/')[1]));
                Assert.Contains(Keys.All, k => k.Name == "AutoWalk (game action 10005)" && k.Label == "G");
                Assert.Contains(Keys.All, k => k.Name == "Almanac look-up (game action 10001)" && k.Label == "J");
                // Its patches are on, the save hooks of its store among them.
                Assert.Equal(0, Patching.FailedCount);
                // The vendor-window patch is what records met vendors, and the Save patch is what
                // writes the store beside the save.
                Assert.Contains(Host.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Trading), nameof(Trading.FillVendorWindowData))).Owners);
                Assert.Contains(Host.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(SaveSystem), nameof(SaveSystem.Save))).Owners);

                // The Driver ticks: a note is written a second later, before the first save to the pending file.
                Assert.NotNull(Chainloader.PluginInfos[Host.Guid].Instance.GetComponent<Driver>());
                // Seventy frames cover the one-second delay, and the note lands in the slot's
                // pending file before any save.
                Store.SetNotes("ticks");
                Engine.Frames(70);
                Assert.Contains("note\tticks", File.ReadAllText(Path.Combine(Kit.DataFolder, "start.pending.dat")));

                // The page builds every section with the empty stand-in.
                List<string> page = Yard.OpenEverySection();
                // The first ten texts of the page are the section headings in order.
                Assert.Equal(new[] { "Recipes", "Alchemy", "Week", "Orders", "Chests", "Zombies", "Graveyard", "Quests", "Achievements", "Notes" }, page.Take(10));
                Assert.Contains(Host.Log.Skip(from), l => l == "Debug: Almanac page built: 614x338, 10 sections.");
                Yard.NoErrors(from);
            }
            finally { GameBalance.Me = kept; }
        }

        [Fact]
        public void ThePageBuildsEverySectionWithALittleData()
        {
            GameBalance kept = GameBalance.Me;
            try
            {
                int from = Host.Log.Count;
                Yard.Start("little", Yard.Balance(), "pulpit");
                Yard.OpenEverySection();
                List<string> log = Host.Log.Skip(from).ToList();
                // Traced from Balance: plank_craft is the 1 recipe, the log is the 1 item used and
                // the plank the 1 item made.
                Assert.Contains(log, l => l.StartsWith("Debug: Recipe index: 1 entries (1 recipes, 0 blueprints, 0 town projects, 0 formulas), 1 items used, 1 items made"));
                Assert.Contains(log, l => l.StartsWith("Debug: Almanac graveyard read in "));
                Assert.DoesNotContain(log, l => l.Contains("No sermon config"));
                // The pulpit stands in the church, so the church's config is chosen.
                Assert.Equal("pulpit", Almanac.Data.Graveyard.Config().id);
                Yard.NoErrors(from);
            }
            finally { GameBalance.Me = kept; }
        }

        [Fact]
        public void TheStoreFollowsTheSaves()
        {
            GameBalance kept = GameBalance.Me;
            try
            {
                MainGame game = Yard.Start("keep", Yard.Balance(), "pulpit");
                // The tab inside the note is written escaped as a backslash and t, because a tab
                // separates the fields of a line.
                Store.SetNotes("Dig\tdeep");
                Store.PinEntry("craft:plank_craft", 3);
                Store.SetOverviewOpen("q_bury", true);
                Store.SetOverviewFolded(true);
                // Going through the patched method marks the merchant as met.
                Trading.FillVendorWindowData(new UIVendorWindowData(), "merchant");
                game.SaveGame();
                // The store is written beside the save, named after the slot, and every line ends
                // with a newline.
                string text = File.ReadAllText(Path.Combine(SaveSystem.SaveFolder, "keep.Almanac.dat"));
                foreach (string line in new[] { "note\tDig\\tdeep", "pin\tcraft:plank_craft\t3\t-", "qopen\tq_bury", "qfold\t1", "met\tmerchant" })
                    Assert.Contains(line + "\n", text);

                // A new game starts empty; continuing the saved one reads it back.
                SaveSlotData slot = game.SaveSlotData;
                // A new game on another slot must clear every part of the store.
                Host.NewGame("keep2");
                Assert.Equal("", Store.Notes);
                Assert.Empty(Store.Pins);
                Assert.Empty(Store.OverviewOpen);
                Assert.False(Store.OverviewFolded || Store.HasMet("merchant"));
                // Continuing the saved slot with its loaded save reads the file back, and two
                // frames let that finish.
                game.ContinueGame(slot, SaveSystem.Load(slot));
                Engine.Frames(2);
                Assert.Equal("Dig\tdeep", Store.Notes);
                Assert.Equal(3, Store.FindPin("craft:plank_craft").Amount);
                Assert.Contains("q_bury", Store.OverviewOpen);
                Assert.True(Store.OverviewFolded && Store.HasMet("merchant"));
            }
            finally { GameBalance.Me = kept; }
        }

        [Fact]
        public void ALanguageChangeRewordsTheListsAndThePage()
        {
            GameBalance kept = GameBalance.Me;
            try
            {
                Yard.Start("words", Yard.Balance(), "pulpit");
                Store.PinEntry("craft:plank_craft", 1);
                Engine.Frames(2);
                Assert.Equal("Pinned", Yard.Texts("AlmanacPinList")[0]);
                Assert.Equal(new[] { "Quests", "1 open" }, Yard.Texts("AlmanacQuestOverview").Take(2));
                Assert.Equal("Recipes", Yard.OpenEverySection()[0]);
                // The pin list, the overview and the page must all reword themselves after a
                // couple of frames. The finally block puts English back for the other tests.
                GameSettings.SetLanguage("de");
                Engine.Frames(2);
                Assert.Equal("Angeheftet", Yard.Texts("AlmanacPinList")[0]);
                Assert.Equal(new[] { "Aufgaben", "1 offen" }, Yard.Texts("AlmanacQuestOverview").Take(2));
                Assert.Equal("Rezepte", Yard.OpenEverySection()[0]);
            }
            finally
            {
                GameSettings.SetLanguage("en");
                GameBalance.Me = kept;
            }
        }

        [Fact]
        public void AReloadClearsTheCachesOfTheFinishedRun()
        {
            GameBalance kept = GameBalance.Me;
            try
            {
                GameBalance gb = Yard.Balance();
                // East is saved with its pulpit in the chapel. West then starts with the same
                // balance, which resets the recipe index and puts the pulpit in the church.
                MainGame game = Yard.Start("east", gb, "pulpit_east");
                game.SaveGame();
                SaveSlotData east = game.SaveSlotData;
                game = Yard.Start("west", gb, "pulpit");
                // Caches of this run: the config found by its pulpit, a waypoint, the graveyard's model.
                Assert.Equal("pulpit", Almanac.Data.Graveyard.Config().id);
                Assert.True(Almanac.Hud.Waypoint.SetPosition(new Vector3(3, 4, 0), "grave"));
                Yard.OpenEverySection();
                int from = Host.Log.Count;
                // Continuing east must drop the waypoint, the cached config and the graveyard
                // model of the west run.
                game.ContinueGame(east, SaveSystem.Load(east));
                Engine.Frames(2);
                Assert.False(Almanac.Hud.Waypoint.Active);
                Assert.Contains("Debug: Almanac waypoint cleared: load.", Host.Log.Skip(from));
                Assert.Equal("pulpit_east", Almanac.Data.Graveyard.Config().id);
                // Current is the graveyard model, rebuilt for the loaded run.
                Assert.Equal("pulpit_east", Almanac.Data.Graveyard.Current.ConfigId);
                Yard.NoErrors(from);
            }
            finally { GameBalance.Me = kept; }
        }
    }

    public class StartRules
    {
        [Fact]
        public void TheSettingsVersionStepRunsOnce()
        {
            // Calling ApplyDefaultChanges a second time exercises the step after SettingsVersion
            // is already 1.
            Plugin plugin = (Plugin)Chainloader.PluginInfos[Host.Guid].Instance;
            try
            {
                // A player who switched the quest list off keeps it off on a later start.
                Plugin.QuestOverlay.Value = false;
                int from = Host.Log.Count;
                // The method is private, so it is invoked through reflection. The player's false
                // must survive it, and the one-time message must not repeat. The finally block
                // restores true for the other tests.
                AccessTools.Method(typeof(Plugin), "ApplyDefaultChanges").Invoke(plugin, null);
                Assert.False(Plugin.QuestOverlay.Value);
                Assert.DoesNotContain(Host.Log.Skip(from), l => l.Contains("switched on once"));
                Assert.Contains("SettingsVersion = 1", File.ReadAllText(Host.ConfigFile));
            }
            finally { Plugin.QuestOverlay.Value = true; }
        }

        [Fact]
        public void AFileOfAnotherPlaythroughIsNotUsedAndADamagedOneIsArchived()
        {
            MainGame game = Host.NewGame("shelf");
            Store.SetNotes("mine");
            game.SaveGame();
            SaveSlotData slot = game.SaveSlotData;
            string file = Path.Combine(SaveSystem.SaveFolder, "shelf.Almanac.dat");
            string archive = Path.Combine(Kit.DataFolder, "archive");

            // The slot's file belongs to another playthrough: not read; archived when this game saves there.
            var other = new GameSave();
            int from = Host.Log.Count;
            // A fresh GameSave does not match the playthrough that wrote the file, so the notes
            // stay empty and a warning is logged.
            game.ContinueGame(slot, other);
            Assert.Equal("", Store.Notes);
            Assert.Contains(Host.Log.Skip(from), l => l.StartsWith("Warning: shelf.Almanac.dat belongs to another playthrough"));
            Store.SetNotes("theirs");
            // Ticking alone leaves the slot's file holding "mine". Only saving the game replaces
            // it and moves the old one to the archive.
            Engine.Frames(70);
            Assert.Contains("note\tmine", File.ReadAllText(file));
            game.SaveGame();
            Assert.Contains("note\ttheirs", File.ReadAllText(file));
            Assert.Single(Directory.GetFiles(archive, "*shelf_other-playthrough*"));

            // A damaged file: archived at load, the game goes on without it.
            File.WriteAllText(file, "#MelviRix sidecar 1\n#MelviRix mod " + Host.Guid + "\nnote\tha");
            // This file has the sidecar headers and a note line but is reported damaged. It is
            // archived as unreadable and removed, and the store starts empty.
            from = Host.Log.Count;
            game.ContinueGame(slot, other);
            Assert.Equal("", Store.Notes);
            Assert.Contains(Host.Log.Skip(from), l => l.StartsWith("Warning: shelf.Almanac.dat for save slot 'shelf' is damaged"));
            Assert.Single(Directory.GetFiles(archive, "*shelf_unreadable*"));
            Assert.False(File.Exists(file));
        }
    }
}
