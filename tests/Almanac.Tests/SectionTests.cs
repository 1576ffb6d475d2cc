/*
 * Tests that drive the Almanac's sections (storages, notes, zombies, graveyard, quests,
 * achievements, tips) through the same controls a player uses, then read back the rendered rows,
 * cards, tooltips, waypoint and save file. Each test first builds its world through a Play, which
 * starts a game on its own slot with a fresh GameBalance and adds definitions, zones, objects,
 * texts, resources and carried items. The test then opens a section by key, by a hub tab, by a
 * link string, by the pause window or by the pad, and inspects it with the UI helpers. Those
 * helpers find objects by name among active children, click buttons, send pointer enter and exit,
 * and press pad buttons, stepping the engine so the page updates. All setup comes before the
 * section is first opened. Play's Dispose puts back the shared static state (balance, waypoint,
 * input flags, Steam flags, section modes) so one test does not leak into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using MelviRix;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Almanac.Data;
using Almanac.UI;
using Xunit;

namespace Almanac.Tests
{
    /// <summary>
    /// Holds the section tests and the rules tests behind them; they share static game state, which
    /// Play resets, and xUnit runs the tests of one class one after another.
    /// </summary>
    public class SectionJobs
    {
        /// <summary>A game started on a slot with a balance of its own: the data a test puts in the stand-in,
        /// and, when it ends, the hub closed, the waypoint off, the pad let go, Steam off and the earlier balance back.</summary>
        private sealed class Play : IDisposable
        {
            /// <summary>
            /// Captured by the field initialiser before the constructor body replaces
            /// GameBalance.Me, so Dispose can restore the balance that was in place before the
            /// test.
            /// </summary>
            private readonly GameBalance old = GameBalance.Me;
            internal readonly MainGame Game;
            internal readonly GameBalance B;
            internal readonly GameSceneData Scene;

            /// <summary>
            /// The game is made first, then a new empty balance is installed, then the "main" scene
            /// is read from MainGame.WorldData, so every helper below adds to that scene and
            /// balance.
            /// </summary>
            internal Play(string slot)
            {
                Game = Host.NewGame(slot);
                B = GameBalance.Me = new GameBalance();
                Scene = MainGame.WorldData.Scene("main");
            }

            /// <summary>
            /// Zone adds visited zone ids through this, so visited state lives in the new game's
            /// save.
            /// </summary>
            internal KnowledgeSystem Knowledge => Game.GameSave.knowledgeSystem;

            /// <summary>
            /// Takes key, value, key, value...; e.g. Text("mill", "Mill", "zmb_bob", "Bob") sets
            /// two entries. A key given again overwrites the earlier text, and an odd count throws
            /// on the missing value.
            /// </summary>
            internal static void Text(params string[] pairs)
            {
                for (int i = 0; i < pairs.Length; i += 2) LLBase.Texts[pairs[i]] = pairs[i + 1];
            }

            /// <summary>
            /// Every zone spans -100 to 100 on both axes, so the small positions Put uses (0 to 5)
            /// fall inside it. The name is stored under "wz_" plus the id; visited is true unless a
            /// test asks otherwise, as the attic does.
            /// </summary>
            internal WorldZoneData Zone(string id, string name = null, bool visited = true, bool container = false)
            {
                var zone = new WorldZoneData { id = id, IsContainer = container, wholeZoneRect = new Rect(-100, -100, 200, 200) };
                Scene.worldZones.Add(zone);
                if (name != null) Text("wz_" + id, name);
                if (visited) Knowledge.visitedWorldZones.Add(id);
                return zone;
            }

            /// <summary>
            /// A null quality leaves the definition without a quality expression; otherwise the
            /// string, such as "1" for a grave or "3" for the bench, becomes a LazyExpression.
            /// group sets wgoGroup, e.g. "graves".
            /// </summary>
            internal WGODef Def(string id, string quality = null, string group = null)
            {
                var def = new WGODef { id = id, wgoGroup = group, quality = quality == null ? null : new LazyExpression(quality) };
                B.wgoDefs.Add(def);
                return def;
            }

            /// <summary>
            /// The optional callback runs before the definition is added, so type, quality, skulls
            /// or group ids are already set; a null name adds no text, as for the heart.
            /// </summary>
            internal ItemDef Item(string id, string name, Action<ItemDef> set = null)
            {
                var def = new ItemDef { id = id };
                set?.Invoke(def);
                B.itemDefs.Add(def);
                if (name != null) Text(id, name);
                return def;
            }

            /// <summary>
            /// Links object and zone both ways: the object's WorldZoneData and the zone's list of
            /// unique ids, then places it at (x, 0, z). Objects not passed through here, like the
            /// cellar chests, are in no scene list.
            /// </summary>
            internal T Put<T>(T wgo, WorldZoneData zone, float x = 0, float z = 0) where T : WgoData
            {
                Scene.Add(wgo);
                wgo.WorldZoneData = zone;
                wgo.Position = new Vector3(x, 0, z);
                zone.wgoDataList.Add(wgo.UniqueId);
                return wgo;
            }

            /// <summary>
            /// Reaches the player's private "res" field through Harmony's Traverse and appends an
            /// atom; nothing removes an earlier atom of the same type.
            /// </summary>
            internal static void Res(string name, float value) =>
                Traverse.Create(MainGame.PlayerData).Field("res").GetValue<GameRes>().List.Add(new GameResAtom { type = name, value = value });

            /// <summary>
            /// Adds straight to the player's inventory; the carried counts feed "have" columns and
            /// need counts such as "1/2" and "2/5".
            /// </summary>
            internal static Item Carry(string id, int count)
            {
                var item = new Item(id, count);
                MainGame.PlayerData.inventory.Data.AddItem(item);
                return item;
            }

            /// <summary>
            /// Closes the hub only when it exists and is shown, then clears the "test" waypoint,
            /// turns off pad and Steam flags, and releases keyboard and pad buttons before one
            /// engine step.
            /// </summary>
            public void Dispose()
            {
                if (UI.Hub != null && UI.Hub.IsShown) HubHost.RequestClose(false);
                Hud.Waypoint.Clear("test");
                LazyInput.IsGamepadActive = false;
                SteamManager.Initialized = false;
                SteamUtils.BigPicture = false;
                Input.ReleaseAll();
                UI.Pad.ReleaseAll();
                Engine.Step();
                // The sections keep their lay-out for the session: each test starts on the first.
                Traverse.Create(typeof(GraveyardView)).Field("mode").SetValue(0);
                // Both views keep their mode in a static field, so without this the next test
                // would open on whatever mode the last one left.
                Traverse.Create(typeof(ZombiesView)).Field("mode").SetValue(0);
                // Restored last, after the hub has closed while the test's balance was still in
                // place.
                GameBalance.Me = old;
            }
        }

        /// <summary>The hub and the Almanac page as the player sees them.</summary>
        private static class UI
        {
            /// <summary>
            /// Player 0 of Rewired, the pad whose buttons and axes the tests press.
            /// </summary>
            internal static Rewired.Player Pad => Rewired.ReInput.players.GetPlayer(0);
            /// <summary>
            /// Includes inactive windows and picks the hub by its window name; it is null when no
            /// hub has been built yet, which Dispose checks.
            /// </summary>
            internal static GK2HubWindow Hub => UnityEngine.Object.FindObjectsOfType<GK2HubWindow>(true).FirstOrDefault(w => w.name == HubHost.WindowName);

            /// <summary>
            /// Depth-first, parent before children; inactive children and everything under them are
            /// skipped, while the root itself is always included.
            /// </summary>
            internal static IEnumerable<Transform> All(Transform root) =>
                new[] { root }.Concat(root.Cast<Transform>().Where(c => c != null && c.gameObject.activeSelf).SelectMany(All));

            /// <summary>
            /// First match in All's order under the hub by default; when nothing matches it returns
            /// null, so Text and Click would throw.
            /// </summary>
            internal static Transform Find(string name, Transform root = null) => All(root ?? Hub.transform).FirstOrDefault(t => t.name == name);

            /// <summary>
            /// Every TMP text under the root, in the same parent-first order, which lets tests
            /// check a card for a string without knowing where it sits.
            /// </summary>
            internal static List<string> Texts(Transform root) =>
                All(root).Select(t => t.GetComponent<TMP_Text>()).Where(t => t != null).Select(t => t.text).ToList();

            /// <summary>
            /// Throws if the named object is missing or has no TMP_Text.
            /// </summary>
            internal static string Text(string name, Transform root = null) => Find(name, root).GetComponent<TMP_Text>().text;

            /// <summary>Each shown table row's cells, by column id.</summary>
            internal static List<Dictionary<string, string>> Rows(string table) =>
                Find("AlmanacTable_" + table).GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("AlmanacTableRow") && t.gameObject.activeInHierarchy)
                    .Select(r => All(r).Where(c => c.name.StartsWith("Cell_")).ToDictionary(c => c.name.Substring(5), c => c.GetComponent<TMP_Text>().text)).ToList();

            /// <summary>
            /// Clicks the first LazyButton in the named object or below it, with no pointer event
            /// data.
            /// </summary>
            internal static void Click(string name, Transform root = null) => Find(name, root).GetComponentInChildren<LazyButton>().OnPointerClick(null);

            /// <summary>
            /// Rows are counted from zero, e.g. AlmanacTableRow0 is the first; the row's "Back"
            /// button is what a click on the row reaches, and one step follows so the card can
            /// appear.
            /// </summary>
            internal static void ClickRow(int n, Transform root = null)
            {
                Find("Back", Find("AlmanacTableRow" + n, root)).GetComponent<Button>().onClick.Invoke();
                Engine.Step();
            }

            /// <summary>
            /// Moves a section's mode or filter switch one place, e.g. Step("GraveMode") clicks
            /// ToRight inside Almanac_GraveMode; ToLeft moves it back.
            /// </summary>
            internal static void Step(string switchName, string arrow = "ToRight")
            {
                Click(arrow, Find("Almanac_" + switchName));
                Engine.Step();
            }

            /// <summary>J, the Almanac's tab of the hub, then the section's pill.</summary>
            internal static void OpenByKey(string view)
            {
                Host.Press(KeyCode.J);
                Transform tabs = Find(HubWindowBuilder.TabRowName);
                // The Almanac's tab is found by its text matching Strings.Get("tab"), not by its
                // place in the tab row.
                All(tabs).First(t => t.name.StartsWith("GK2Hub_Tab_") && Texts(t).Contains(Strings.Get("tab"))).GetComponentInChildren<LazyButton>().OnPointerClick(null);
                Click("Almanac_Tab_" + view);
                Engine.Step();
            }

            /// <summary>The game's tooltip: (header, text) while it is shown, else null.</summary>
            internal static (string Header, string Text, Transform At)? Tooltip()
            {
                // Single fails the test unless exactly one tooltip exists, shown or hidden; an
                // inactive tooltip counts as no tip, and At is read from its private "target"
                // field.
                UITooltip tip = UnityEngine.Object.FindObjectsOfType<UITooltip>(true).Single();
                if (!tip.gameObject.activeSelf) return null;
                return (Text("Header", tip.transform), Text("Text", tip.transform), Traverse.Create(tip).Field("target").GetValue<Transform>());
            }

            /// <summary>A link to the Almanac, the way the game's windows and the HUD open it.</summary>
            internal static void Link(string arg) => Almanac.Patches.EntryPoints.Open(arg, "test");

            /// <summary>The other sections' hits for what is typed in the Almanac's search.</summary>
            internal static List<SearchHit> AlmanacHits(string query) =>
                AlmanacPage.SearchOthers(query).SelectMany(g => g.Hits).ToList();

            internal static void Enter(Transform t)
            {
                // Calls every enter handler on that transform itself, not on its children, with no
                // event data.
                foreach (UnityEngine.EventSystems.IPointerEnterHandler h in t.GetComponents<UnityEngine.EventSystems.IPointerEnterHandler>()) h.OnPointerEnter(null);
            }

            internal static void Exit(Transform t)
            {
                // Like Enter, but for exit handlers; a test uses it to leave a control other than
                // the one with the tip.
                foreach (UnityEngine.EventSystems.IPointerExitHandler h in t.GetComponents<UnityEngine.EventSystems.IPointerExitHandler>()) h.OnPointerExit(null);
            }

            /// <summary>Down the pad until the focus rests on the target.</summary>
            internal static void PadTo(Transform target)
            {
                // Presses down at most 60 times; when the focus never reaches the target's
                // navigation item, Assert.Same fails the test.
                var nav = Hub.GetComponentInChildren<GamepadNavigationController>();
                GamepadNavigationItem stop = target.GetComponentInChildren<GamepadNavigationItem>();
                for (int i = 0; i < 60 && nav.FocusedItem != stop; i++) PadPress(GameKey.DpadDown);
                Assert.Same(stop, nav.FocusedItem);
            }

            /// <summary>
            /// Down, step, up, step: the press and the release each get their own step, so each
            /// call is one full button press.
            /// </summary>
            internal static void PadPress(GameKey key)
            {
                Pad.SetButton(key.value, true);
                Engine.Step();
                Pad.SetButton(key.value, false);
                Engine.Step();
            }
        }

        // ------------------------------------------------------------------ 8. chests

        [Fact]
        public void ChestsListYourStoragesWhatTheyHoldAndFindOne()
        {
            using var play = new Play("chests");
            play.Item("wood", "Wood"); play.Item("stone", "Stone");
            Play.Text("chest_t", "Trunk");
            WorldZoneData yard = play.Zone("yard", "Yard");
            // The player stands in the yard, so the area column reads "t_here" with Yard rather
            // than the plain zone name.
            MainGame.PlayerData.CurrentWorldZoneData = yard;
            // A ten-slot chest holding two stacks gives fill "2/10" and kinds "2"; the top column
            // lists the larger stack first, Wood 12 then Stone 3.
            var chest = play.Put(new WgoData(new WGODef { id = "chest_t", inventorySize = 10, OpenInMultiInventory = true }) { Inventory = new Inventory(10) }, yard);
            chest.Inventory.Data.AddItem(new Item("wood", 12));
            chest.Inventory.Data.AddItem(new Item("stone", 3));

            UI.OpenByKey("ChestsView");
            Assert.Equal(new Dictionary<string, string> { ["name"] = "Trunk", ["area"] = BrowseText.Format("t_here", "Yard"), ["kinds"] = "2", ["fill"] = "2/10", ["top"] = "Wood 12 · Stone 3" },
                UI.Rows("chests").Single());
            UI.ClickRow(0);
            Assert.Equal("Trunk", UI.Text("ChestName"));
            Assert.Equal(new[] { ("Wood", "12"), ("Stone", "3") }, UI.Rows("chestitems").Select(r => (r["item"], r["count"])));

            // Find puts the waypoint on this chest, closes the hub and writes the debug line with
            // the chest's name.
            UI.Click("Almanac_ChestFind");
            Assert.True(Hud.Waypoint.IsTarget(chest.UniqueId));
            Assert.False(UI.Hub.IsShown);
            Assert.Contains("Debug: Almanac waypoint set: Trunk.", Host.Log);
        }

        // ------------------------------------------------------------------ 9. notes

        [Fact]
        public void ANoteIsWrittenKeptWithItsSaveAndRemoved()
        {
            // Opened through Escape, the pause window's Almanac button and then the notes pill.
            using (var play = new Play("notes"))
            {
                Host.Press(KeyCode.Escape);
                UI.Click(HubHost.PauseButtonName, LazyUI.GetWindow<UIGamePauseWindow>().transform);
                UI.Click("Almanac_Tab_NotesView");
                // Before the slot has been saved once, the status says the notes are not saved
                // yet.
                Assert.Contains(Strings.Get("notes_unsaved"), UI.Text("NotesStatus"));
                UI.Find("Almanac_Field_Notes").GetComponent<TMP_InputField>().text = "Dig by the old oak";
                // "Dig by the old oak" is 18 characters (3+1+2+1+3+1+3+1+3) against the 20000
                // limit.
                Assert.Equal("18 / 20000", UI.Text("NotesCount"));
                // The hub is closed and the game saved, so the note is written to the slot's notes
                // file before the pause window closes.
                HubHost.RequestClose(false);
                play.Game.SaveGame();
                LazyUI.GetWindow<UIGamePauseWindow>().Close();
            }
            // The notes live in a file of their own beside the save, found by the slot name; one
            // line per field, key and text split by a tab.
            string file = Directory.GetFiles(SaveSystem.SaveFolder, "notes.*.dat").Single();
            Assert.Contains("note\tDig by the old oak", File.ReadAllLines(file));

            // Another playthrough has its own notes; the first comes back with its save.
            using (new Play("notes2"))
            {
                // A second slot starts with an empty field, so notes are kept per save rather than
                // shared.
                UI.Link("section:notes");
                Assert.Equal("", UI.Find("Almanac_Field_Notes").GetComponent<TMP_InputField>().text);
            }
            // Loading the first slot again brings its note back; two frames pass before the
            // Almanac is opened.
            MainGame.Instance.ContinueGame(new SaveSlotData { slotName = "notes" }, SaveSystem.Load(new SaveSlotData { slotName = "notes" }));
            Engine.Frames(2);
            UI.Link("section:notes");
            var field = UI.Find("Almanac_Field_Notes").GetComponent<TMP_InputField>();
            Assert.Equal("Dig by the old oak", field.text);
            // Clearing the field and saving removes the note line from the file altogether.
            field.text = "";
            HubHost.RequestClose(false);
            MainGame.Instance.SaveGame();
            Assert.DoesNotContain(File.ReadAllLines(file), l => l.StartsWith("note"));
        }

        // ------------------------------------------------------------------ 10. zombies

        /// <summary>Bob works the mill (nothing queued), Ann lies on the ground; the limit zone and a resurrection table.</summary>
        private static void Zombies(Play play)
        {
            // Besides the names, nothing else gets a text here, so other names show as their raw
            // ids.
            Play.Text("mill", "Mill", "zmb_bob", "Bob");
            WorldZoneData yard = play.Zone("yard", "Yard");
            MainGame.PlayerData.CurrentWorldZoneData = yard;
            WgoData mill = play.Put(new WgoData(play.Def("mill")), yard);
            var bob = play.Put(new ZombieWgoData { Name = "zmb_bob", ZombieType = ZombieType.Crafter, ZombieItem = new Item("zombie", 1) }, yard);
            // Bob's private attached id points at the mill, which is where his job column gets
            // "Mill".
            Traverse.Create(bob).Field("attachedWgoDataUniqueId").SetValue(mill.UniqueId);
            // Only ids in this list count as zombies on the scene; Ann below is in the drops
            // instead.
            play.Game.GameSave.zombieSystemData.zombieOnSceneWgoIds.Add(bob.UniqueId);
            var ann = new ZombieWgoData { Name = "Ann", ZombieType = ZombieType.Crafter, ZombieItem = new Item("zombie", 1) };
            // Ann is found on the ground because a dropped zombie item carries her UniqueId.
            play.Game.GameSave.zombieSystemData.zombieDrops.Add(ann);
            play.Scene.droppedItems.Add(new DropData { Item = new Item("zombie", 1) { UniqueId = ann.UniqueId }, WorldId = "main" });
            // The limit mechanic is on with two zombies counted; with the resurrection zone's
            // quality 3 below, the overview reads "2 / 3".
            Play.Res("zombies_limit_mechanic", 1); Play.Res("cur_zombies_count", 2);
            play.Scene.worldZones.Add(new WorldZoneData { id = "resurrection", additionalQuality = 3 });
            play.Put(new WgoData(play.Def("resurrection_table_1")), yard);
        }

        [Fact]
        public void ZombiesShowTheirStatusTheirCardsTheLimitAndRaising()
        {
            using var play = new Play("zombies");
            Zombies(play);
            // A collar the player carries, so the raise card can name it.
            play.Item("collar_1", "Iron collar", d => { d.type = ItemType.Collar; d.redSkullsMaxCollar = 5; });
            play.Item("corpse", "Body", d => d.itemGroupIds.Add("corpse"));
            play.Item("water", "Water");
            // The raise needs 2 water while the player carries 1, which the card shows as "1/2".
            play.B.craftDefs.Add(new CraftDef { id = "corpse_zombie_transition", needItems = { new NeedItemData { id = "water", count = new LazyExpression("2") } } });
            Play.Carry("collar_1", 1); Play.Carry("water", 1);
            play.Scene.droppedItems.Add(new DropData { Item = new Item("corpse", 1), WorldId = "main" });

            // The controller wheel's book row (the stick up), then the pill.
            UI.Pad.SetButton(20, true);
            // The button is held for 25 frames before the stick is pushed up, then released with
            // two frames to follow.
            Engine.Frames(25);
            UI.Pad.SetAxis(1, 1f);
            Engine.Step();
            UI.Pad.SetButton(20, false);
            Engine.Frames(2);
            UI.Click("Almanac_Tab_ZombiesView");
            Engine.Step();
            // Bob, on the scene, comes before Ann, lying in the yard; his job is the mill and he
            // has nothing queued, so he is idle.
            List<Dictionary<string, string>> rows = UI.Rows("zombies");
            Assert.Equal(new[] { ("Bob", "Mill", "Yard", ZombieText.Get("t_idle")), ("Ann", "-", "Yard", ZombieText.Get("t_lying")) },
                rows.Select(r => (r["name"], r["job"], r["area"], r["status"])));

            UI.ClickRow(0);
            Assert.Equal("Bob", UI.Text("CardName"));
            Assert.Contains(ZombieText.Get("s_idle"), UI.Texts(UI.Find("AlmanacZombieCard")));
            UI.Click("Almanac_Back");
            // One step of the mode switch moves from the table to the overview with the limit
            // line.
            UI.Step("ZMode");
            List<string> overview = UI.Texts(UI.Find("AlmanacZombiesOverview"));
            Assert.Contains(overview, t => t.EndsWith(": 2 / 3"));

            UI.Click("Almanac_ZRaise");
            Engine.Step();
            List<string> raise = UI.Texts(UI.Find("AlmanacZombieCard"));
            Assert.Equal(ZombieText.Get("r_button"), UI.Text("CardName"));
            Assert.Contains("1/2", raise);            // water: one of two
            Assert.Contains("Iron collar", raise);
            // No text is set for this key, so the card shows it as it stands.
            Assert.Contains("ui_resurrection_no_liquid", raise);
        }

        // ------------------------------------------------------------------ 11. graveyard

        /// <summary>A filled grave (top 3, fence 2, a body of one red and four white skulls) and an unburied one,
        /// in a yard whose church has a pulpit and a bench.</summary>
        private static (WgoData Filled, WgoData Open) Graveyard(Play play)
        {
            // Ties the church's pulpit to the graveyard zone, which is what the prayers mode
            // reads.
            play.B.sermonConfigDefs.Add(new SermonConfigDef { id = "church_pulpit", curWorldZoneId = "church", attachedWorldZoneId = "graveyard" });
            play.B.worldZoneDefs.Add(new WorldZoneDef { id = "graveyard", builderId = "graveyard_desk" });
            play.Item("grave_top_stone", "Stone cross", d => { d.quality = 3; d.itemGroupIds.Add("gravetop"); });
            play.Item("grave_fence_wood", "Wooden fence", d => { d.quality = 2; d.itemGroupIds.Add("gravebot"); });
            play.Item("body", "Body", d => d.itemGroupIds.Add("body"));
            play.Item("heart", null, d => { d.redSkulls = 1; d.whiteSkulls = 4; });
            // Both zones are containers, so their objects are placed with Put rather than listed
            // as multi-inventory storages.
            WorldZoneData yard = play.Zone("graveyard", "Graveyard", container: true), church = play.Zone("church", "Church", container: true);
            play.Put(new WgoData(play.Def("church_pulpit")), church);
            // The bench's quality "3" is the church figure the prayers mode uses.
            play.Put(new WgoData(play.Def("church_bench", "3")), church);
            // The grave's own quality is 1; at (1,1) it is Grave 1 and the open grave at (3,1) is
            // Grave 2.
            WgoData filled = play.Put(new WgoData(play.Def("grave_ground", "1", "graves")) { Inventory = new Inventory(5) }, yard, 1, 1);
            filled.Inventory.Data.AddItem(new Item("grave_top_stone", 1));
            filled.Inventory.Data.AddItem(new Item("grave_fence_wood", 1));
            var body = new Item("body", 1);
            body.Inventory.Add(new Item("heart", 1));
            filled.Inventory.Data.AddItem(body);
            WgoData open = play.Put(new WgoData(play.Def("grave_body", null, "graves")), yard, 3, 1);
            // Only graves in this list are counted as inside the graveyard; the rules test takes
            // one out to get an "outside" grave.
            yard.customQualityWgoDataList.AddRange(new[] { filled.UniqueId, open.UniqueId });
            return (filled, open);
        }

        [Fact]
        public void TheGraveyardShowsItsGravesQualityDecorationsAndSermons()
        {
            using var play = new Play("graveyard");
            Graveyard(play);
            play.Item("dna_1", "Prayer for rain", d => d.type = ItemType.DNA);
            // Needs two parishioners to start and has difficulty 10.
            play.B.sermonDefs.Add(new SermonDef { id = "dna_1", minParishioners = 2, sermonDifficulty = 10 });
            Play.Carry("dna_1", 1); Play.Carry("grave_top_stone", 2);
            // Four happiness, the approval the prayer's chance starts from.
            Play.Res("happiness", 4);

            UI.Link("section:graveyard");
            // 1 from the grave, plus decorations 3 + 2, minus the one red skull, is 5; that meets
            // the cap of 1 + 4 white skulls, so the limit column reads lim_white.
            Assert.Equal("5", UI.Text("GraveHeadValue"));
            UI.Step("GraveMode");
            List<Dictionary<string, string>> graves = UI.Rows("graves");
            // The filled grave shows its body and decorations; the unburied one its state.
            Assert.Equal(("Grave 1", "<sprite name=\"skull\">4 <sprite name=\"rskull\">1", "5", "5", GraveText.Get("lim_white")),
                (graves[0]["grave"], graves[0]["body"], graves[0]["decor"], graves[0]["total"], graves[0]["limit"]));
            // The open grave has no body or decorations, so it shows dashes and its unburied
            // state.
            Assert.Equal(("-", "-", GraveText.Get("st_unburied")), (graves[1]["body"], graves[1]["decor"], graves[1]["limit"]));
            UI.ClickRow(0);
            List<string> card = UI.Texts(UI.Find("AlmanacGraveCard"));
            Assert.Contains(GraveText.Get("r_top") + ": Stone cross", card);
            Assert.Contains(GraveText.Get("r_fence") + ": Wooden fence", card);
            // The red skull's share on the card.
            Assert.Contains("-1", card);
            // Each row's stripe lies behind its label.
            foreach (Transform row in UI.Find("AlmanacGraveCard").GetComponentsInChildren<Transform>().Where(t => t.name == "GraveRow"))
                Assert.Equal("GraveLabel", row.parent.GetChild(row.GetSiblingIndex() + 1).name);

            UI.Click("Almanac_Back");
            UI.Step("GraveMode");
            // The decoration mode lists what can go on graves with the count carried: two stone
            // crosses.
            Assert.Equal(("Stone cross", "2"), UI.Rows("decor").Select(r => (r["name"], r["have"])).Single());
            UI.Step("GraveMode");
            // In the prayers mode the head value is the church figure, 3.
            Assert.Equal("3", UI.Text("GraveHeadValue"));
            Dictionary<string, string> prayer = UI.Rows("prayers").Single();
            // Four approval, but the church (3) seats three: 3 of difficulty 10.
            Assert.Equal(("Prayer for rain", "2", "10", "30%"), (prayer["prayer"], prayer["start"], prayer["sure"], prayer["chance"]));
        }

        // ------------------------------------------------------------------ 12. quests

        [Fact]
        public void QuestsShowTheListByStateTheStepsHintsAndAFindOnTheTarget()
        {
            using var play = new Play("quests");
            Play.Text("q_bury", "Bury the dead", "quest_open_q_bury_d", "Bring nails to the bishop.", "q_old", "The old quest", "npc_bishop", "Bishop", "q_talk", "A word", "q_crypt", "Open the crypt");
            play.Item("nails", "Nails");
            // Five nails must be held when the player sleeps; two are carried, so the step reads
            // "2/5" and the sleep hint shows.
            var bury = new QuestDef { id = "q_bury", wgoNpcId = "npc_bishop", finishCheck = new QuestFinishCheck { phrase = "q_bury_done", triggerType = QuestFinishCheck.TriggerType.Sleep,
                phraseReqs = { new QuestPhraseRequirement { entity = QuestPhraseRequirement.Entity.ItemCount, itemCount = new QuestPhraseRequirement.ItemCount { itemId = "nails", count = 5 } } } } };
            var talk = new QuestDef { id = "q_talk", wgoNpcId = "npc_bishop", TreePos = new Vector2(1, 0), finishCheck = new QuestFinishCheck { phrase = "q_talk_done" } };
            // The crypt is a second step of the burial, merged into its card.
            bury.brotherIds.Add("q_crypt");
            // The cache and brotherIds tie the crypt to the burial both ways, so the crypt shows
            // on the burial's card instead of as its own row.
            play.B.questBrothersCache["q_crypt"] = new List<string> { "q_bury" };
            play.B.questDefs.AddRange(new[] { bury, talk, new QuestDef { id = "q_old", wgoNpcId = "npc_bishop", TreePos = new Vector2(2, 0) },
                new QuestDef { id = "q_crypt", wgoNpcId = "npc_bishop", brotherIds = { "q_bury" }, finishCheck = new QuestFinishCheck() } });
            play.B.questDefByFinishPhrase["q_talk_done"] = talk;
            // Registers the talk quest's finish phrase with the bishop through the parser's
            // private field.
            Traverse.Create(typeof(FinishPhrasesByWgoParser)).Field("phrasesByWgoData").GetValue<FinishPhrasesByWgoData>()
                .finishPhrasesByWgo.Add(new PhrasesByWgo { wgoId = "npc_bishop", phrases = { "q_talk_done" } });
            List<QuestData> journal = play.Game.GameSave.questSystemData.questCollection.quests;
            journal.Add(new QuestData { id = "q_bury", status = QuestStatus.Active, ViewStatus = QuestViewStatus.Active });
            journal.Add(new QuestData { id = "q_talk", status = QuestStatus.Active, ViewStatus = QuestViewStatus.Active });
            // The only finished quest; the done filter shows it alone under its NPC.
            journal.Add(new QuestData { id = "q_old", status = QuestStatus.Completed, ViewStatus = QuestViewStatus.Finished });
            journal.Add(new QuestData { id = "q_crypt", status = QuestStatus.Active, ViewStatus = QuestViewStatus.Active });
            Play.Carry("nails", 2);
            WorldZoneData church = play.Zone("church", "Church");
            WgoData bishop = play.Put(new WgoData(play.Def("npc_bishop")), church);

            UI.Link("section:quests");
            // Active quests grouped under their NPC: the header, then the burial and the talk,
            // with the crypt merged away.
            Assert.Equal(new[] { "Bishop", "Bury the dead", "A word" }, UI.All(UI.Find("AlmanacGroupList_quests")).Where(t => t.name == "Text").Select(t => t.GetComponent<TMP_Text>().text));
            // One step of the counts switch moves to the finished quests.
            UI.Step("QuestsCounts");
            Assert.Equal(new[] { "Bishop", "The old quest" }, UI.All(UI.Find("AlmanacGroupList_quests")).Where(t => t.name == "Text").Select(t => t.GetComponent<TMP_Text>().text));
            UI.Step("QuestsCounts", "ToLeft");

            // The quest list's "more" link opens a quest's card.
            UI.Link("section:quests:quest:q_bury");
            List<string> card = UI.Texts(UI.Find("AlmanacQuestCard"));
            Assert.Contains("Bring nails to the bishop.", card);
            Assert.Contains("2/5", card);
            Assert.Contains(HintText.Format("talk_now", "Bishop", "Church"), card);
            Assert.Contains(HintText.Get("trig_sleep"), card);
            Assert.Contains("Open the crypt · " + QuestText.Get("st_active"), card);

            UI.Link("section:quests:quest:q_talk");
            // Find puts the waypoint on the quest's NPC and closes the hub.
            UI.Click("Almanac_QuestFind");
            Assert.True(Hud.Waypoint.IsTarget(bishop.UniqueId));
            Assert.False(UI.Hub.IsShown);
        }

        // ------------------------------------------------------------------ 13. achievements

        [Fact]
        public void AchievementsShowWhatIsEarnedAndInProgressFromTheSaveAndSteam()
        {
            using var play = new Play("achievements");
            Achievements(play);
            UI.OpenByKey("AchievementsView");
            // Four achievements, two earned: the wine one from the save (3 of 3) and the old one
            // from Steam.
            Assert.Equal(AchText.Format("c_all", 4, 2), UI.Text("Value", UI.Find("Almanac_AchievementsCounts")));
            List<string> Column(string name) => UI.All(UI.Find("AlmanacAchievements")).Where(t => t.name == name).Select(t => t.GetComponent<TMP_Text>().text).ToList();
            // The ghost one has neither progress nor an earned mark, and shows as "???".
            Assert.Equal(new[] { "Undertaker", "Sommelier", "???", "Old" }, Column("AchName"));
            Assert.Equal(new[] { "4 / 10", AchText.Get("st_earned"), AchText.Get("st_not"), AchText.Get("st_steam") }, Column("AchStatus"));
            // While Steam is up there is no footer.
            Assert.Null(UI.Find("AchFooter"));
            // Show all tells the secret one.
            UI.Click("Almanac_AchShowAll");
            Assert.Contains(Column("AchName"), n => n.StartsWith("Ghost "));
            UI.Click("Almanac_AchShowAll");
        }

        private static void Achievements(Play play)
        {
            Play.Text("ach_bury", "Undertaker", "ach_bury_d", "Bury 10 bodies.", "ach_wine", "Sommelier", "ach_wine_d", "Make wine.",
                "ach_ghost", "Ghost", "ach_ghost_d", "Meet the ghost.", "ach_old", "Old", "ach_old_d", "First.");
            // A counted achievement; with 4 saved it shows "4 / 10".
            play.B.achievementDefs.Add(new AchievementDefinition { id = "ach_bury", AchievementType = AchievementType.Count, counter = 10 });
            play.B.achievementDefs.Add(new AchievementDefinition { id = "ach_wine", AchievementType = AchievementType.Count, counter = 3 });
            play.B.achievementDefs.Add(new AchievementDefinition { id = "ach_ghost" });
            play.B.achievementDefs.Add(new AchievementDefinition { id = "ach_old" });
            // The save's private list of achievement progress, filled directly.
            List<AchievementData> saved = Traverse.Create(play.Game.GameSave.achievementsSystem).Field("achievementDatas").GetValue<List<AchievementData>>();
            saved.Add(new AchievementData { id = "ach_bury", countProgress = 4 });
            saved.Add(new AchievementData { id = "ach_wine", countProgress = 3 });
            // Earned only on Steam, so it needs Initialized true to count; the rules test turns
            // that off.
            SteamUserStats.Achievements["ach_old"] = true;
            SteamManager.Initialized = true;
        }

        // ------------------------------------------------------------------ 14. hover tips, the on-screen keyboard

        [Fact]
        public void TipsShowOnRowsAndCardsByMouseAndPadAndFieldsTakeSteamsKeyboard()
        {
            using var play = new Play("tips");
            Zombies(play);
            UI.OpenByKey("ZombiesView");
            Transform row = UI.Find("Back", UI.Find("AlmanacTableRow0"));
            // The row tip joins the job and status labels with Bob's values.
            string rowTip = ZombieText.Format("tip_row", ZombieText.Get("c_job"), "Mill", ZombieText.Get("c_status"), ZombieText.Get("s_idle"));
            UI.Enter(row);
            // Row tips have an empty header and target the row's Back button.
            Assert.Equal(("", rowTip, row), UI.Tooltip());
            UI.Exit(row);
            Assert.Null(UI.Tooltip());

            // The pad: the zone switch into the table's head, again onto its first row.
            LazyInput.IsGamepadActive = true;
            UI.PadPress(GameKey.CraftWindowZoneSwitch);
            UI.PadPress(GameKey.CraftWindowZoneSwitch);
            // Reaching the row by pad shows the same tip as hovering it.
            Assert.Equal(("", rowTip, row), UI.Tooltip());
            UI.PadPress(GameKey.Select);
            UI.PadTo(UI.Find("Almanac_ZFind"));
            // The zombie card's Find button uses the storages' tip text.
            Assert.Equal(ChestText.Get("tip_find"), UI.Tooltip()?.Text);
            UI.Enter(UI.Find("Almanac_ZFind"));
            Assert.Equal(ChestText.Get("tip_find"), UI.Tooltip()?.Text);
            UI.Click("Almanac_Back");

            // The notes field in Big Picture: Select opens Steam's keyboard, the submitted text lands in the notes.
            SteamManager.Initialized = true;
            SteamUtils.BigPicture = true;
            // Saved once, so the notes status speaks of Steam's keyboard rather than of unsaved
            // notes.
            play.Game.SaveGame();
            UI.Click("Almanac_Tab_NotesView");
            Assert.Equal(PadText.Get("notes_steam"), UI.Text("NotesStatus"));
            Transform field = UI.Find("Almanac_Field_Notes");
            UI.PadTo(field);
            UI.PadPress(GameKey.Select);
            // Steam's keyboard is asked for with the notes title, an empty start text and the
            // 20000 limit, the same as the field.
            Assert.Equal((Strings.Get("sec_notes"), "", 20000u), SteamUtils.GamepadTextShown);
            SteamUtils.DismissGamepadText("Buy rope");
            Engine.Step();
            Assert.Equal("Buy rope", field.GetComponent<TMP_InputField>().text);
            // Submitted text goes both to the field and to the notes store.
            Assert.Equal("Buy rope", Store.Notes);
        }

        // ------------------------------------------------------------------ the rules the jobs rest on

        [Fact]
        public void StoragesAreNumberedByPlaceCountBagsAndComeFromBuiltZonesYouVisited()
        {
            using var play = new Play("chestrules");
            play.Item("nails", "Nails");
            play.Item("bag", "Bag", d => d.type = ItemType.Bag);
            Play.Text("chest_t", "Trunk");
            // Four slots, so each storage holding one stack reads "1/4".
            var def = new WGODef { id = "chest_t", inventorySize = 4, OpenInMultiInventory = true };
            // The cellar is a visited container, the attic an unvisited one; only visited zones'
            // storages are listed.
            WorldZoneData yard = play.Zone("yard", "Yard"), cellar = play.Zone("cellar", "Cellar", container: true), attic = play.Zone("attic", "Attic", false, true);
            MainGame.PlayerData.CurrentWorldZoneData = yard;
            // Container zones take part only when a world zone definition with a builder exists
            // for them.
            play.B.worldZoneDefs.Add(new WorldZoneDef { id = "cellar", builderId = "cellar_desk" });
            play.B.worldZoneDefs.Add(new WorldZoneDef { id = "attic", builderId = "attic_desk" });
            WgoData Chest(Item held) { var c = new WgoData(def) { Inventory = new Inventory(4) }; c.Inventory.Data.AddItem(held); return c; }
            var bag = new Item("bag", 1);
            // The bag takes one slot but its seven nails count, so its storage's top reads "Nails
            // 7 · Bag 1".
            bag.Inventory.Add(new Item("nails", 7));
            // Two trunks in the yard: this one at z 1 becomes "Trunk 2", the one at z 5 "Trunk 1";
            // the cellar's lone trunk keeps no number.
            WgoData low = play.Put(Chest(bag), yard, 0, 1);
            play.Put(Chest(new Item("nails", 2)), yard, 0, 5);
            // Cellar storages are only in the zone's multi-inventory list, not placed in the
            // scene.
            cellar.MultiInventoryWgoDatas.Add(Chest(new Item("nails", 1)));
            attic.MultiInventoryWgoDatas.Add(Chest(new Item("nails", 1)));   // never visited

            UI.Link("section:chests");
            string here = BrowseText.Format("t_here", "Yard");
            // Named alike in one area, the higher one first; a bag takes one slot and its contents count.
            Assert.Equal(new[] { ("Trunk", "Cellar", "1/4", "Nails 1"), ("Trunk 1", here, "1/4", "Nails 2"), ("Trunk 2", here, "1/4", "Nails 7 · Bag 1") },
                UI.Rows("chests").Select(r => (r["name"], r["area"], r["fill"], r["top"])));
            // Two steps along the counts switch reach a filter that keeps only the cellar's
            // storage.
            UI.Step("ChestsCounts");
            UI.Step("ChestsCounts");
            Assert.Equal("Cellar", UI.Rows("chests").Single()["area"]);

            // A search hit by item opens the storage holding most; Find again there takes the waypoint off.
            SearchHit hit = UI.AlmanacHits("nails").First(h => h.SectionId == "chests");
            Assert.Equal(ChestText.Format("hit_item", "Trunk 2", "Nails", "7"), hit.Label);
            AlmanacPage.Reveal(hit);
            Assert.Equal("Trunk 2", UI.Text("ChestName"));
            Hud.Waypoint.SetWgo(low.UniqueId, "Trunk 2");
            UI.Link("section:chests:" + hit.Target);
            // The waypoint already points at this storage, so the button offers to clear it.
            Assert.Equal(ChestText.Get("clear_wp"), UI.Text("Label", UI.Find("Almanac_ChestFind")));
            LazyInput.IsGamepadActive = true;
            // Fold on the pad works the same button: the waypoint goes off and the label goes back
            // to Find.
            UI.PadPress(GameKey.Fold);
            Assert.False(Hud.Waypoint.Active);
            Assert.Equal(ChestText.Get("find"), UI.Text("Label", UI.Find("Almanac_ChestFind")));
        }

        [Fact]
        public void ZombieStatusesComeFromWhereTheyAreAndTheAttentionCounterFiltersThem()
        {
            using var play = new Play("zombierules");
            Zombies(play);
            Play.Text("embalm_table_1", "Embalming table", "zmb_eve", "Eve", "zmb_kim", "Kim", "zmb_lou", "Lou");
            WorldZoneData yard = MainGame.PlayerData.CurrentWorldZoneData;
            ZombieSystemData zs = play.Game.GameSave.zombieSystemData;
            // Eve stands in a squad slot without weapon and armour.
            WgoData slot = play.Put(new WgoData(play.Def("squad_slot")), yard);
            // The slot is the first fighter container, so its squad is numbered 1.
            play.Game.GameSave.militaryBaseData.fighterContainers.Add(slot.UniqueId);
            // Eve is docked in the slot by its unique id and has no weapon or armour, so she will
            // not fight.
            var eve = play.Put(new ZombieWgoData { Name = "zmb_eve", ZombieType = ZombieType.FIGHTER_FEMALE, takenDockPointsParentSGuid = slot.UniqueId }, yard);
            zs.zombieOnSceneWgoIds.Add(eve.UniqueId);
            // Kim is carried; Lou lies on an embalming table; a body on the quest's table is the quest's.
            var kim = new ZombieWgoData { Name = "zmb_kim" };
            var lou = new ZombieWgoData { Name = "zmb_lou" };
            var quest = new ZombieWgoData { Name = "zmb_quest" };
            zs.zombieDrops.AddRange(new[] { kim, lou, quest });
            // Kim is carried because an overhead item has her UniqueId.
            MainGame.PlayerData.OverheadItems.Add(new Item("zombie", 1) { UniqueId = kim.UniqueId });
            // Places a one-slot object holding a zombie item with that zombie's UniqueId.
            WgoData Table(string id, ZombieWgoData z) { WgoData t = play.Put(new WgoData(play.Def(id)) { Inventory = new Inventory(1) }, yard); t.Inventory.Data.AddItem(new Item("zombie", 1) { UniqueId = z.UniqueId }); return t; }
            Table("embalm_table_1", lou);
            // A zombie on the quest's autopsy table is left out of the list entirely.
            Table("autopsy_table_quest", quest);

            UI.Link("section:zombies");
            var rows = UI.Rows("zombies").ToDictionary(r => r["name"], r => (r["job"], r["status"]));
            // Five names in all; the quest's zombie is not among them.
            Assert.Equal(new[] { "Ann", "Bob", "Eve", "Kim", "Lou" }, rows.Keys.OrderBy(k => k));
            // Squads are numbered from 1, as the overview numbers them.
            Assert.Equal((ZombieText.Format("j_squad", 1), ZombieText.Get("s_wontfight")), rows["Eve"]);
            Assert.Equal(("-", ZombieText.Get("t_carried")), rows["Kim"]);
            // A zombie lying on a table takes the table's name as its job.
            Assert.Equal(("Embalming table", ZombieText.Get("t_lying")), rows["Lou"]);

            UI.Step("ZombiesCounts");
            // The attention filter keeps two: Eve, who won't fight, and Bob, idle.
            Assert.Equal(ZombieText.Format("attention_n", 2), UI.Text("Value", UI.Find("Almanac_ZombiesCounts")));
            Assert.Equal(new[] { "Eve", "Bob" }, UI.Rows("zombies").Select(r => r["name"]));
            UI.Step("ZombiesCounts", "ToLeft");

            // A tip goes only when its own control is left, or when the control goes away.
            Transform first = UI.Find("Back", UI.Find("AlmanacTableRow0")), second = UI.Find("Back", UI.Find("AlmanacTableRow1"));
            UI.Enter(first);
            // Leaving the second row does not hide the tip on the first.
            UI.Exit(second);
            Assert.Same(first, UI.Tooltip()?.At);
            // Switching to the notes removes the rows, and their tip goes with them.
            UI.Click("Almanac_Tab_NotesView");
            Assert.Null(UI.Tooltip());

            // A soldier's card names its squad the same way.
            eve.ZombieType = ZombieType.Soldier;
            // Clears Almanac.Data.Zombies before the next link, so the changed type is read.
            Almanac.Data.Zombies.Reset();
            UI.Link("section:zombies");
            UI.ClickRow(UI.Rows("zombies").FindIndex(r => r["name"] == "Eve"));
            // The squad is given as the string "1" here and the number 1 above, and both must
            // render the same.
            Assert.Contains(ZombieText.Format("j_squad", "1"), UI.Texts(UI.Find("AlmanacZombieCard")));
        }

        [Fact]
        public void AGravesQualityIsCappedByWhiteSkullsLoweredByRedOnesAndCountedOnlyInside()
        {
            using var play = new Play("graverules");
            (WgoData filled, WgoData open) = Graveyard(play);
            WorldZoneData yard = filled.WorldZoneData;
            // A body part with five red skulls and no white ones.
            play.Item("heart_red", null, d => d.redSkulls = 5);
            // Decorations 5 against two white skulls: 1 + 2, three held back.
            ItemDef heart = play.B.itemDefs.Find(d => d.id == "heart");
            heart.whiteSkulls = 2;
            heart.redSkulls = 0;
            // A fence (2) over a body of five red skulls: 1 + 2 - 5.
            WgoData poor = play.Put(new WgoData(filled.Definition) { Inventory = new Inventory(5) }, yard, 5, 1);
            poor.Inventory.Data.AddItem(new Item("grave_fence_wood", 1));
            var red = new Item("body", 1);
            red.Inventory.Add(new Item("heart_red", 1));
            poor.Inventory.Data.AddItem(red);
            // The open grave leaves the inside list and the poor one joins it, so one grave is now
            // outside.
            yard.customQualityWgoDataList.Remove(open.UniqueId);
            yard.customQualityWgoDataList.Add(poor.UniqueId);

            UI.Link("section:graveyard");
            UI.Step("GraveMode");
            var graves = UI.Rows("graves").ToDictionary(r => r["grave"], r => (r["total"], r["limit"]));
            Assert.Equal(("3", GraveText.Get("lim_white")), graves["Grave 1"]);
            Assert.Equal(GraveText.Get("st_unburied"), graves["Grave 2"].Item2);
            // Without a top, 1 + 2 - 5 gives -2 and the limit reads lim_no_top.
            Assert.Equal(("-2", GraveText.Get("lim_no_top")), graves["Grave 3"]);
            UI.ClickRow(0);
            // 1 + 5 = 6 against a cap of 3 holds three back, which the card states.
            Assert.Contains(GraveText.Format("c_over", "3"), UI.Texts(UI.Find("AlmanacGraveCard")));
            UI.Click("Almanac_Back");
            List<string> chips = new List<string>();
            // Six steps read every chip of the counts switch in turn.
            for (int i = 0; i < 6; i++) { chips.Add(UI.Text("Value", UI.Find("Almanac_GravesCounts"))); UI.Step("GravesCounts"); }
            Assert.Contains(GraveText.Format("a_capped", "1"), chips);
            Assert.Contains(GraveText.Format("a_outside", "1"), chips);
            Assert.Contains(GraveText.Format("a_no_top", "1"), chips);
            Assert.Contains(GraveText.Format("a_below", "1"), chips);
        }

        [Fact]
        public void ADoneQuestGivesWayToItsActiveBrotherHintsCanBeOffAndStoredItemsAreNamed()
        {
            using var play = new Play("questrules");
            Play.Text("q_a", "First try", "q_b", "Second try", "npc_smith", "Smith", "chest_t", "Trunk");
            play.Item("iron", "Iron");
            var b = new QuestDef { id = "q_b", wgoNpcId = "npc_smith", finishCheck = new QuestFinishCheck { phrase = "q_b_done", triggerType = QuestFinishCheck.TriggerType.Sleep,
                phraseReqs = { new QuestPhraseRequirement { entity = QuestPhraseRequirement.Entity.ItemCount, itemCount = new QuestPhraseRequirement.ItemCount { itemId = "iron", count = 3 } } } } };
            // The first try is finished and names the second as its brother.
            play.B.questDefs.AddRange(new[] { new QuestDef { id = "q_a", wgoNpcId = "npc_smith", brotherIds = { "q_b" } }, b });
            play.B.questBrothersCache["q_a"] = new List<string> { "q_b" };
            List<QuestData> journal = play.Game.GameSave.questSystemData.questCollection.quests;
            journal.Add(new QuestData { id = "q_a", status = QuestStatus.Completed, ViewStatus = QuestViewStatus.Finished });
            journal.Add(new QuestData { id = "q_b", status = QuestStatus.Active, ViewStatus = QuestViewStatus.Active });
            WorldZoneData yard = play.Zone("yard", "Yard");
            MainGame.PlayerData.CurrentWorldZoneData = yard;
            play.Put(new WgoData(play.Def("npc_smith")), yard);
            WgoData chest = play.Put(new WgoData(new WGODef { id = "chest_t", inventorySize = 4, OpenInMultiInventory = true }) { Inventory = new Inventory(4) }, yard);
            chest.Inventory.Data.AddItem(new Item("iron", 4));

            UI.Link("section:quests");
            // Only the active second try is listed under its NPC.
            Assert.Equal(new[] { "Smith", "Second try" }, UI.All(UI.Find("AlmanacGroupList_quests")).Where(t => t.name == "Text").Select(t => t.GetComponent<TMP_Text>().text));
            Assert.Equal(QuestText.Format("counts", "1", "0"), UI.Text("Right", UI.Find("AlmanacGroupRow0")));   // the first try is not counted done
            UI.Link("section:quests:quest:q_b");
            List<string> card = UI.Texts(UI.Find("AlmanacQuestCard"));
            // Four iron sit in the yard's trunk, enough for the three needed, and the card says
            // where most are.
            Assert.Contains(card, t => t.Contains(QuestText.Format("most_in", GapText.Format("in_area", "Trunk", "Yard"))));
            Assert.Contains(HintText.Get("trig_sleep"), card);
            Assert.Contains(HintText.Format("talk_now", "Smith", "Yard"), card);

            // A static config setting; the finally block turns it back on so later tests keep
            // hints.
            Plugin.QuestHints.Value = false;
            try
            {
                // The hub is closed first, and the link then reopens it with hints off.
                HubHost.RequestClose(false);
                UI.Link("section:quests:quest:q_b");
                card = UI.Texts(UI.Find("AlmanacQuestCard"));
                Assert.DoesNotContain(HintText.Get("trig_sleep"), card);
                Assert.DoesNotContain(HintText.Format("talk_now", "Smith", "Yard"), card);
            }
            finally { Plugin.QuestHints.Value = true; }
        }

        [Fact]
        public void WithoutSteamAchievementsRestOnTheSaveAndTheCountersFilterThem()
        {
            using var play = new Play("achrules");
            Achievements(play);
            // Steam is off after the helper turned it on, so the old achievement is not earned: 4
            // in all, 1 earned.
            SteamManager.Initialized = false;
            UI.OpenByKey("AchievementsView");
            Assert.Equal(AchText.Get("steam_none"), UI.Text("AchFooter"));
            Assert.Equal(AchText.Format("c_all", 4, 1), UI.Text("Value", UI.Find("Almanac_AchievementsCounts")));
            // Three steps reach the in-progress filter, which keeps only the Undertaker at 4 of
            // 10; the wine one is complete.
            UI.Step("AchievementsCounts");
            UI.Step("AchievementsCounts");
            UI.Step("AchievementsCounts");
            Assert.Equal(AchText.Format("c_progress", 1), UI.Text("Value", UI.Find("Almanac_AchievementsCounts")));
            Assert.Equal(new[] { "Undertaker" }, UI.All(UI.Find("AlmanacAchievements")).Where(t => t.name == "AchName").Select(t => t.GetComponent<TMP_Text>().text));
        }

        [Fact]
        public void ANotesSearchHitLandsOnItsLineAndWithoutBigPictureTheFieldSaysSo()
        {
            using var play = new Play("notesrules");
            // Saved once, so the status is about the keyboard and not about unsaved notes.
            play.Game.SaveGame();
            LazyInput.IsGamepadActive = true;
            UI.Link("section:notes");
            var field = UI.Find("Almanac_Field_Notes").GetComponent<TMP_InputField>();
            // Two lines; the hit on "rope" should land on the second.
            field.text = "Dig\nBuy rope";
            SearchHit hit = UI.AlmanacHits("rope").Single(h => h.SectionId == "notes");
            AlmanacPage.Reveal(hit);
            Assert.True(field.isFocused);
            // "Dig\n" is four characters, so the second line starts at caret 4.
            Assert.Equal(4, field.caretPosition);
            field.DeactivateInputField();

            // Without Big Picture the pad has no on-screen keyboard, and the status says so.
            Assert.Equal(Strings.Get("notes_keyboard"), UI.Text("NotesStatus"));
            UI.PadTo(field.transform);
            Assert.Equal(PadText.Get("kb_none"), UI.Tooltip()?.Text);
            // Select on the field changes nothing: the tip stays and the text is unchanged.
            UI.PadPress(GameKey.Select);
            Assert.Equal(PadText.Get("kb_none"), UI.Tooltip()?.Text);
            Assert.Equal("Dig\nBuy rope", field.text);
        }
    }
}
