/*
 * Exercises the plugin's HUD parts in a running game: the pin list, the quest overview, the week
 * tooltip on the time wheel, the waypoint with its route and marker, auto-walk, and the look-up
 * entry points in the game's windows. Every test first calls HudWorld.Start, which shuts windows,
 * releases input, reinstalls one shared balance, starts a new game under the test's own slot, and
 * makes sure a camera, pathfinder and ground exist. After that, Quest, Workshop or Storeroom add
 * what a test needs, Engine frames and steps move the game on, and results are read from rendered
 * texts, the Store, Waypoint and Host.Log. Plugin settings and objects that outlive a game, such
 * as the ground and key bindings, are shared by all tests, so any test that changes them puts them
 * back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almanac.Data;
using Almanac.Hud;
using HarmonyLib;
using LazyBearTechnology;
using MelviRix;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Almanac.Tests
{
    /// <summary>
    /// A small world for the screen parts: planks made at a workbench from two pieces of wood (a perk
    /// saves one), a six-day week on the HUD's time wheel, a yard the keeper has visited with the
    /// workbench in it, and the player in the yard, with the game's camera, ground and path finder.
    /// </summary>
    internal static class HudWorld
    {
        /// <summary>
        /// The key under which the plank recipe is pinned and looked up; the log lines show it as
        /// entry:craft:plank_craft.
        /// </summary>
        internal const string Plank = "craft:plank_craft";
        /// <summary>
        /// Replaced at every Start; tests queue crafts on it and open the craft window for it.
        /// </summary>
        internal static WgoData Bench;
        /// <summary>
        /// Built once by Fill and reinstalled by every Start, so all tests share the same def
        /// objects, including defs a test adds later with Def.
        /// </summary>
        private static GameBalance balance;

        internal static void Start(string slot)
        {
            _ = Host.Log;
            // Windows an earlier test may have left open are closed first, so checks such as
            // AlmanacShown and the menu texts start from nothing shown; Shut skips windows that
            // are already closed.
            if (Hub != null && Hub.IsShown) HubHost.RequestClose(false);
            Shut(LazyUI.GetWindow<UIContextMenuWindow>());
            Shut(LazyUI.GetWindow<CharacterWindow>());
            Shut(LazyUI.GetWindow<UICraftWindow>());
            Shut(LazyUI.GetWindow<UITechTreeElementWindow>());
            Shut(LazyUI.GetWindow<UIGamePauseWindow>());
            // Keys, pad buttons, the mouse position and the pad flag are put back at rest, because
            // tests hold buttons and move the mouse, and a test that failed halfway would leave
            // them set.
            Input.ReleaseAll();
            Pad.ReleaseAll();
            Input.SetMousePosition(Vector3.zero);
            LazyInput.IsGamepadActive = false;
            // Balance runs before NewGame and Week, because Week adds its day consts to the
            // balance that Balance installs.
            Balance();
            Host.NewGame(slot);
            Week();
            // The yard is marked visited; its zone is a square from -200 to 200 on both axes, so
            // the bench at (5, 0, 30) and the keeper at the origin lie inside it.
            MainGame.Instance.GameSave.knowledgeSystem.visitedWorldZones.Add("yard");
            var yard = new WorldZoneData { id = "yard", wholeZoneRect = new Rect(-200, -200, 400, 400) };
            MainGame.WorldData.Scene("main").worldZones.Add(yard);
            // Put reuses the workbench def already in the balance, so repeated Starts don't pile
            // up duplicate defs.
            Bench = Put("workbench", new Vector3(5, 0, 30));
            Bench.WorldZoneData = yard;
            // Workshop adds a scene config of its own, so configs from earlier tests are dropped
            // here and their indoor areas don't carry over.
            MainGame.Instance.gameSceneConfigs.Clear();
            // The scene outlives each game, so every object view left by earlier tests is
            // destroyed here, inactive ones included; Workshop and View make new ones.
            foreach (Wgo view in UnityEngine.Object.FindObjectsOfType<Wgo>(true)) UnityEngine.Object.DestroyImmediate(view.gameObject);
            // The camera, pathfinder and ground are made only when missing and are then kept for
            // later tests, so none of them is ever doubled.
            if (CameraSystem.Instance == null)
            {
                var camera = new GameObject("GameCamera", typeof(Camera));
                camera.GetComponent<Camera>().orthographicSize = 200f;
                camera.AddComponent<CameraSystem>();
            }
            if (Pathfinding.AstarPath.active == null) new GameObject("Pathfinder").AddComponent<Pathfinding.AstarPath>();
            if (GameObject.Find("HudGround") == null)
            {
                // The ground the keeper walks on, on the game's ground layer.
                var ground = new GameObject("HudGround", typeof(BoxCollider)) { layer = 11 };
                // The box is 400 by 400 around x 50, with its top face at height 0 (centre -0.5,
                // height 1); it reaches from x -150 to 250, under both the yard and the workshop
                // rooms at x 90 to 130.
                ground.GetComponent<BoxCollider>().center = new Vector3(50, -0.5f, 0);
                ground.GetComponent<BoxCollider>().size = new Vector3(400, 1, 400);
            }
            // The keeper starts at the origin on every run, and two frames let the game settle
            // before the test acts.
            MainGame.PlayerController.Teleport(Vector3.zero);
            Engine.Frames(2);
        }

        /// <summary>
        /// Closes the window only if it is shown, so Start can call this for every window it
        /// resets.
        /// </summary>
        private static void Shut<T>(LazyWindow<T> window) where T : LazyWidgetDataBase
        {
            if (window.IsShown) window.Close();
        }

        /// <summary>The balance of this world, filled once; the plugin's indexes of the game's balance are
        /// built again from it, as other tests install balances of their own.</summary>
        private static void Balance()
        {
            // Fill runs only on the first call; later calls reinstall the same object as
            // GameBalance.Me.
            if (balance == null) Fill(balance = new GameBalance());
            GameBalance.Me = balance;
            // These texts are written on every call, not only when the balance is first built, so
            // a text changed by a test is back at the next Start.
            foreach (var (id, text) in new[] { ("wood", "Wood"), ("plank", "Plank"), ("perk_saver", "Saver"), ("perk_saver_desc", "Wastes less wood."),
                ("q_wood", "Wood for the carpenter"), ("carpenter", "Carpenter"), ("basement_blockage_store", "Rubble") })
                LLBase.Texts[id] = text;
            // Recipes and Perks have their static collections emptied and their built flag
            // cleared, while WaypointGates and Quests have the named fields set to null; in both
            // cases nothing cached from an earlier balance is kept.
            Fresh(typeof(Recipes), "built");
            Fresh(typeof(Perks), "built");
            Drop(typeof(WaypointGates), "blockers", "toolMakers");
            Drop(typeof(Quests), "index");
        }

        private static void Fill(GameBalance b)
        {
            // Item and object defs that the recipe, the quests and the routes below refer to by
            // id.
            b.itemDefs.Add(new ItemDef { id = "wood" });
            b.itemDefs.Add(new ItemDef { id = "plank" });
            b.wgoDefs.Add(new WGODef { id = "workbench", interactionType = WGODef.InteractionType.CRAFTING });
            var craft = new CraftDef { id = "plank_craft", craftsIn = { "workbench" } };
            // The wood count is 2 minus the saver parameter: without the perk a plank takes 2
            // wood, and with perk_saver, which adds saver = 1, it takes 1, the "2 -> 1" that the
            // perk tooltip test expects.
            craft.needItems.Add(new NeedItemData { id = "wood", count = new LazyExpression("2 - PPar(\"saver\")") });
            craft.outputItems.chanceOutputItems.Add(new ChanceOutputItem { id = "plank", count = new LazyExpression("1") });
            b.craftDefs.Add(craft);
            var perk = new PerkDef { id = "perk_saver", addGameResOnAdd = new GameRes() };
            perk.addGameResOnAdd.List.Add(new GameResAtom { type = "saver", value = 1 });
            b.perkDefs.Add(perk);
            // The talent level links the perk, and tech_planks unlocks plank_craft, which is the
            // recipe the tech card test opens in the Almanac.
            b.talentLevelUpDefs.Add(new TalentLevelUpDef { id = "saver_level", linkedPerk = "perk_saver" });
            b.techDefs.Add(new TechDef { id = "tech_planks", craftsAfterUnlock = { "plank_craft" } });
            // Doors into the workshop; a door of the game's script table; rubble cleared by a craft.
            b.wgoDefs.Add(new WGODef { id = "workshop_door", teleportDestinationWgoIds = { "workshop_exit" } });
            b.wgoDefs.Add(new WGODef { id = "workshop_exit", teleportDestinationWgoIds = { "workshop_door" } });
            // The story test expects this door to stay open until quest 79_village_goddess_tavern
            // is completed; it also leads to workshop_exit.
            b.wgoDefs.Add(new WGODef { id = "tp_RT_tavern_enter", interactionType = WGODef.InteractionType.DelayedTeleport, teleportDestinationWgoIds = { "workshop_exit" } });
            b.wgoDefs.Add(new WGODef { id = "basement_blockage_store" });
            // Clearing the rubble costs one wood, which is why the storeroom route shows "Wood
            // 0/1" without wood and "Wood 1/1" with one.
            var clear = new CraftDef { id = "clear_rubble", craftsIn = { "basement_blockage_store" } };
            clear.needItems.Add(new NeedItemData { id = "wood", count = new LazyExpression("1") });
            b.craftDefs.Add(clear);
            // The quest is finished by holding 2 wood, and its start expression adds an event for
            // the tag carpenter_tag; Quest gives the carpenter that tag and event.
            var quest = new QuestDef { id = "q_wood", finishCheck = new QuestFinishCheck() };
            quest.finishCheck.phraseReqs.Add(new QuestPhraseRequirement { entity = QuestPhraseRequirement.Entity.ItemCount, itemCount = new QuestPhraseRequirement.ItemCount { itemId = "wood", count = 2 } });
            quest.execExpressionsStart.Add(new LazyExpression("AddInteractionEvent(\"carpenter_tag\", \"q_wood_talk\")"));
            b.questDefs.Add(quest);
        }

        /// <summary>A quest in progress: bring two pieces of wood to the carpenter.</summary>
        internal static WgoData Quest(Vector3 carpenterAt)
        {
            // The quest goes into the save already active and visible, with a description that the
            // overview shows under its title.
            MainGame.Instance.GameSave.questSystemData.questCollection.quests.Add(new QuestData
            {
                id = "q_wood", status = QuestStatus.Active, ViewStatus = QuestViewStatus.Active, Description = "Bring two pieces of wood.",
            });
            WgoData carpenter = Put("carpenter", carpenterAt);
            // The carpenter gets by hand the tag and the Spot event that the quest's start
            // expression names.
            carpenter.customTag = "carpenter_tag";
            carpenter.Events.Add(new InteractionEvent { str = "q_wood_talk", type = InteractionEvent.Type.Spot });
            return carpenter;
        }

        /// <summary>The carpenter's workshop, a room east of the yard entered by a door in the yard, with
        /// a storeroom behind it; the carpenter stands inside.</summary>
        internal static WgoData Workshop(float carpenterX = 105)
        {
            // Two indoor areas, each 20 wide, centred at x 100 and 120: the workshop spans 90 to
            // 110 and the storeroom 110 to 130, so they meet at x 110. The door is at x 8 in the
            // yard, the exit at 95 inside, and the carpenter by default at 105.
            var config = new GameSceneConfig();
            foreach (var (id, x) in new[] { ("workshop", 100f), ("storeroom", 120f) })
                config.IndoorAreas.Add(new IndoorAreaData { id = id, bounds = { new IndoorAreaBoundData { center = new Vector3(x, 0, 0), size = new Vector3(20, 4, 20) } } });
            MainGame.Instance.gameSceneConfigs.Add(config);
            // Only the doors get views with a DoorInteractionHandler, so the keeper can go through
            // them; the carpenter has data but no view.
            View(Put("workshop_door", new Vector3(8, 0, 0))).AddComponent<DoorInteractionHandler>();
            View(Put("workshop_exit", new Vector3(95, 0, 0))).AddComponent<DoorInteractionHandler>();
            return Quest(new Vector3(carpenterX, 0, 0));
        }

        /// <summary>
        /// Adds a world object to the main scene under the balance's def for this id, adding a bare
        /// def made from the id when the balance has none; the bubble sits at the object's own
        /// position.
        /// </summary>
        internal static WgoData Put(string id, Vector3 at) =>
            MainGame.WorldData.Scene("main").Add(new WgoData(Def(GameBalance.Me.wgoDefs, new WGODef { id = id })) { Position = at, BubblePos = at });

        /// <summary>The object's view in the scene, where the player can use it.</summary>
        internal static GameObject View(WgoData data)
        {
            // The view's name is the object's id, which is what HudWorld.Find("workshop_door")
            // looks up later.
            var view = new GameObject(data.id, typeof(Wgo));
            view.transform.position = data.Position;
            view.GetComponent<Wgo>().Data = data;
            view.GetComponent<Wgo>().BubbleDrawablePosition = data.Position;
            return view;
        }

        /// <summary>The week of six days on the HUD's time wheel, today the first. As from a fresh start, the
        /// wheel draws its days after the game has started and the HUD has shown.</summary>
        internal static void Week()
        {
            // Each day id becomes a const whose value is its index, 0 up to Days.Length - 1; Def
            // keeps consts that already exist, so a second Start adds nothing. Single throws
            // unless the scene holds exactly one time wheel.
            for (int i = 0; i < Book.Days.Length; i++) Def(GameBalance.Me.constDefs, new ConstDef { id = Book.Days[i], IntValue = i });
            Drop(typeof(Almanac.Data.Week), "days");
            UnityEngine.Object.FindObjectsOfType<UIHUDWheel>(true).Single().Init();
        }

        /// <summary>
        /// Returns the def already in the list with this id, or adds the given one and returns it;
        /// with a duplicate id the first def wins and the fields of the new one are lost.
        /// </summary>
        internal static T Def<T>(List<T> list, T def) where T : BalanceBaseObject
        {
            T had = list.Find(d => d.id == def.id);
            if (had == null) list.Add(had = def);
            return had;
        }

        /// <summary>Empties a static index of the plugin and sets its flag back, so it is built again.</summary>
        private static void Fresh(Type type, string flag)
        {
            // Readonly static fields can't be replaced, so each one holding a non-array object
            // with a parameterless Clear is emptied in place, for example a readonly dictionary;
            // after that the flag is set false.
            foreach (var f in AccessTools.GetDeclaredFields(type).Where(f => f.IsStatic && f.IsInitOnly))
                if (f.GetValue(null) is object v && !(v is Array) && v.GetType().GetMethod("Clear", Type.EmptyTypes) is var clear && clear != null) clear.Invoke(v, null);
            AccessTools.Field(type, flag).SetValue(null, false);
        }

        internal static void Drop(Type type, params string[] fields)
        {
            // AccessTools.Field gives null for an unknown name, and SetValue on that null throws,
            // so a renamed field makes the whole Start fail.
            foreach (string f in fields) AccessTools.Field(type, f).SetValue(null, null);
        }

        // ------------------------------------------------------------------ what the player sees and does

        internal static GK2HubWindow Hub => UnityEngine.Object.FindObjectsOfType<GK2HubWindow>(true).FirstOrDefault(w => w.name == HubHost.WindowName);

        /// <summary>
        /// True only while the hub window is shown and its active page is the Almanac page, which
        /// is keyed by the plugin's Guid.
        /// </summary>
        internal static bool AlmanacShown => Hub != null && Hub.IsShown && Hub.IsActivePage(Host.Guid + "/almanac");

        /// <summary>
        /// Asks the hub to close, then runs one frame so the close has taken effect before the next
        /// check.
        /// </summary>
        internal static void CloseHub()
        {
            HubHost.RequestClose(false);
            Engine.Frames(1);
        }

        /// <summary>
        /// Walks the tree depth first with the root first; a child whose own activeSelf is false is
        /// skipped together with everything under it, while the root is kept even when inactive.
        /// </summary>
        internal static IEnumerable<Transform> All(Transform root) =>
            new[] { root }.Concat(root.Cast<Transform>().Where(c => c != null && c.gameObject.activeSelf).SelectMany(All));

        /// <summary>
        /// Returns the first transform with this name that is active in the hierarchy, or null;
        /// names are expected to be unique, since only the first match is returned.
        /// </summary>
        internal static Transform Find(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy);

        /// <summary>
        /// Gives the non-empty texts of all TMP_Text components in All's order, so the expected
        /// arrays list labels in hierarchy order, from head to last row.
        /// </summary>
        internal static List<string> Texts(Transform root) =>
            All(root).Select(t => t.GetComponent<TMP_Text>()).Where(t => t != null && t.text.Length > 0).Select(t => t.text).ToList();

        /// <summary>
        /// A new left-button event each time it is read, so Drag can change its positions without
        /// affecting any other use.
        /// </summary>
        internal static PointerEventData Left => new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };

        /// <summary>
        /// Calls every click handler on this transform itself, not on its children, then runs one
        /// frame so the result shows.
        /// </summary>
        internal static void Click(Transform t)
        {
            foreach (var h in t.GetComponents<IPointerClickHandler>()) h.OnPointerClick(Left);
            Engine.Frames(1);
        }

        /// <summary>Clicks the shown button labelled so.</summary>
        internal static void Press(Transform root, string label)
        {
            // Takes the first shown button whose own subtree holds the label among its texts;
            // First throws when there is none, failing the test with a clear spot.
            All(root).Select(t => t.GetComponent<LazyButton>()).First(b => b != null && Texts(b.transform).Contains(label)).onClick.Invoke();
            Engine.Frames(1);
        }

        /// <summary>
        /// Single throws unless exactly one tooltip exists, active or not, so tests can check its
        /// activeSelf.
        /// </summary>
        internal static Transform Tooltip => UnityEngine.Object.FindObjectsOfType<UITooltip>(true).Single().transform;

        /// <summary>
        /// Rewired's player 0, whose buttons and axes the tests set as if a pad were being used.
        /// </summary>
        internal static Rewired.Player Pad => Rewired.ReInput.players.GetPlayer(0);

        /// <summary>Presses a pad button (a GameKey's value) for one frame.</summary>
        internal static void Button(GameKey key)
        {
            // Held for one step and released for the next, so the game sees the button go down and
            // then up.
            Pad.SetButton(key.value, true);
            Engine.Step();
            Pad.SetButton(key.value, false);
            Engine.Step();
        }

        /// <summary>Holds L3 till the wheel opens, points the stick at the row and lets L3 go.</summary>
        internal static void Wheel(string row)
        {
            // A row's angle is its index times a full turn divided by the row count: with 8 rows,
            // index 2 gives π/2, so axis 0 gets sin = 1 and axis 1 gets cos = 0. A row that isn't
            // found gives index -1, which points at the last row's angle.
            Pad.SetButton(20, true);
            Engine.Frames(25);
            GK2WheelWindow wheel = UnityEngine.Object.FindObjectsOfType<GK2WheelWindow>(true).First(w => w.name == WheelHost.WindowName);
            var rows = Traverse.Create(wheel).Field("entries").GetValue<List<WheelEntryView>>();
            float angle = rows.FindIndex(r => r.Key == Host.Guid + "/" + row) * 2f * Mathf.PI / rows.Count;
            Pad.SetAxis(0, Mathf.Sin(angle));
            Pad.SetAxis(1, Mathf.Cos(angle));
            // The stick stays set for one step before the button is let go, so the wheel still
            // sees the pointed row when the button is released; ReleaseAll then zeroes the stick.
            Engine.Step();
            Pad.SetButton(20, false);
            Engine.Step();
            Pad.ReleaseAll();
            Engine.Frames(2);
        }

        /// <summary>
        /// Takes a cell from the game's pool under the GUI root and draws one of the item in it,
        /// for the item menu tests to press.
        /// </summary>
        internal static UIItemCell Cell(string itemId)
        {
            UIItemCell cell = UIPrefabsPooler.Instance.GetElementFromPool<UIItemCell>(GUIElements.Instance.Root);
            cell.Draw(new Item(itemId, 1), false, 0, false, 1);
            return cell;
        }

        /// <summary>
        /// Adds the wood straight to the keeper's inventory, with no pickup, so counts such as 1/2
        /// change at the next refresh.
        /// </summary>
        internal static void Wood(int count) => MainGame.PlayerData.inventory.Data.Inventory.Add(new Item("wood", count));

        /// <summary>
        /// The last stop line in the log; Last throws if the walk never stopped.
        /// </summary>
        internal static string LastStop => Host.Log.Last(l => l.StartsWith("Debug: AutoWalk stopped: "));

        /// <summary>Runs frames while the condition holds, at most a minute of game time.</summary>
        internal static void While(Func<bool> condition)
        {
            // The loop runs at most 3600 steps and then returns without failing, so the assertions
            // after it must catch a condition that never ended.
            for (int i = 0; i < 3600 && condition(); i++) Engine.Step();
        }
    }

    /// <summary>
    /// Tests of what each HUD part shows and of what the player can do with it.
    /// </summary>
    public class HudJobs
    {
        [Fact]
        public void PinListShowsThePinnedRecipeWithWhatItNeedsAndWhatYouHold()
        {
            // One wood of the two the recipe needs, so the pinned row shows 1/2 under Wood.
            HudWorld.Start("hud-pins");
            HudWorld.Wood(1);
            Store.PinEntry(HudWorld.Plank, 1);
            Engine.Frames(2);
            Transform list = HudWorld.Find("AlmanacPinList");
            Assert.Equal("LeftUpGroup", list.parent.name);
            // The head and the pin count come first, then the recipe, the item it needs with
            // held/needed, and the unpin cross.
            Assert.Equal(new[] { "Pinned", "(1)", "Plank", "Wood", "1/2", "x" }, HudWorld.Texts(list));

            // A second piece of wood: the recipe is ready at the next refresh.
            HudWorld.Wood(1);
            // Game time passes so the list refreshes; the needs line then goes and the ready mark
            // follows the name after two spaces.
            Engine.Step(2.1f);
            Assert.Equal(new[] { "Pinned", "(1)", "Plank  " + Strings.Get("ready"), "x" }, HudWorld.Texts(list));

            // The cross unpins it, and with nothing pinned the list goes.
            HudWorld.Click(HudWorld.Find("PinUnpin0"));
            Engine.Frames(1);
            Assert.Empty(Store.Pins);
            Assert.False(list.gameObject.activeSelf);
        }

        [Fact]
        public void QuestListShowsTheQuestsInProgressAndTheirNextSteps()
        {
            HudWorld.Start("hud-quests");
            HudWorld.Quest(new Vector3(20, 0, 0));
            // Time passes so the overview picks up the quest that was added after Start.
            Engine.Step(3.1f);
            Transform list = HudWorld.Find("AlmanacQuestOverview");
            Assert.Equal("RightUpGroup", list.parent.name);
            // The head is the section title, the open-quests hint for one quest, and the quest's
            // name from LLBase.Texts.
            string[] head = { Almanac.UI.QuestsView.SectionTitle(), HintText.Format("ov_open", "1"), "Wood for the carpenter" };
            Assert.Equal(head.Append("Bring two pieces of wood."), HudWorld.Texts(list));

            // A click on the quest opens it: the step, the wood it needs, Find for the carpenter.
            HudWorld.Click(list.GetComponentsInChildren<OverlayHit>().First().transform);
            Engine.Frames(1);
            Assert.Contains("q_wood", Store.OverviewOpen);
            // 0/2 counts the wood held against the 2 that the quest's finish check asks for.
            Assert.Equal(head.Concat(new[] { "Bring two pieces of wood.", ChestText.Get("find"), "0/2", "Wood" }), HudWorld.Texts(list));

            // With the wood at hand the step is ready.
            HudWorld.Wood(2);
            Engine.Step(3.1f);
            Assert.Contains("2/2", HudWorld.Texts(list));
            Assert.Contains(Strings.Get("ready"), HudWorld.Texts(list));
        }

        [Fact]
        public void PinsQuestsWindowFromTheWheelCarriesAListByPad()
        {
            HudWorld.Start("hud-window");
            HudWorld.Quest(new Vector3(20, 0, 0));
            Store.PinEntry(HudWorld.Plank, 1);
            Engine.Step(3.1f);
            // Pad input goes on so the wheel and the window take pad keys; it is set back false at
            // the end, as Start also does.
            LazyInput.IsGamepadActive = true;
            HudWorld.Wheel(OverlayMode.WheelId);
            Assert.True(OverlayMode.IsOpen);
            Assert.Equal("AlmanacPinsQuestsWindow", LazyWindowsStackController.ActiveWindow.name);
            // Both lists stay shown, raised above the window's dimmed backdrop.
            Transform pins = HudWorld.Find("AlmanacPinList"), quests = HudWorld.Find("AlmanacQuestOverview");
            Assert.True(pins.GetComponent<Canvas>().overrideSorting && quests.GetComponent<Canvas>().overrideSorting);

            // Up from the pinned recipe to the list's head, Y lifts it, the pad moves it right, Select puts it down.
            Vector2 before = PinList.Frame.LastTopLeft;
            HudWorld.Button(GameKey.DpadUp);
            HudWorld.Button(GameKey.Fold);
            HudWorld.Pad.SetButton(GameKey.DpadRight.value, true);
            Engine.Frames(30);
            HudWorld.Pad.SetButton(GameKey.DpadRight.value, false);
            HudWorld.Button(GameKey.Select);
            Assert.Equal(before.x + 130f, PinList.Frame.LastTopLeft.x, 0);
            Assert.Equal(before.y, PinList.Frame.LastTopLeft.y, 0);
            Assert.StartsWith("R,", Plugin.PinsPlace.Value);
            Assert.False(Plugin.PanelsHome.Value);

            // Back closes the window; the lists go down again.
            HudWorld.Button(GameKey.Back);
            Assert.False(OverlayMode.IsOpen);
            // Once the window closes the lists lose the Canvas that raised them.
            Assert.Null(pins.GetComponent<Canvas>());
            // Turning PanelsHome back on sends the lists home and empties PinsPlace, so later
            // tests start with the default place.
            Plugin.PanelsHome.Value = true;
            Assert.Equal("", Plugin.PinsPlace.Value);
            LazyInput.IsGamepadActive = false;
        }

        [Fact]
        public void WeekHoverShowsThatDaysEntries()
        {
            HudWorld.Start("hud-week");
            // A quest finished on the day const day_envy; the test expects icon 3 to be that day,
            // so pointing there lists it.
            HudWorld.Def(GameBalance.Me.questDefs, new QuestDef { id = "q_envy", finishCheck = new QuestFinishCheck { phraseReqs = { new QuestPhraseRequirement { entity = QuestPhraseRequirement.Entity.Day, dayNumber = "day_envy" } } } });
            LLBase.Texts["q_envy"] = "Confession on envy day";
            MainGame.Instance.GameSave.questSystemData.questCollection.quests.Add(new QuestData { id = "q_envy", status = QuestStatus.Active, ViewStatus = QuestViewStatus.Active });
            Point(3);
            Assert.True(HudWorld.Tooltip.gameObject.activeSelf);
            Assert.Equal(new[] { WeekText.Get("week_day_envy"), "Confession on envy day" }, HudWorld.Texts(HudWorld.Tooltip));
            // Off the icon the tooltip goes.
            Input.SetMousePosition(Vector3.zero);
            Engine.Frames(2);
            Assert.False(HudWorld.Tooltip.gameObject.activeSelf);
        }

        /// <summary>The mouse on the time wheel's icon of that day.</summary>
        internal static void Point(int day)
        {
            // Reads the wheel's private elements array by reflection. Corners 0 and 2 of the icon
            // are opposite, (xMin, yMin) and (xMax, yMax), so their midpoint is the icon's centre
            // in screen pixels, where the mouse is put.
            UIHUDWheelElement icon = Traverse.Create(UnityEngine.Object.FindObjectOfType<UIHUDWheel>()).Field("elements").GetValue<UIHUDWheelElement[]>()[day];
            var c = new Vector3[4];
            icon.rectTransform.GetWorldCorners(c);
            Input.SetMousePosition((c[0] + c[2]) / 2f);
            Engine.Frames(2);
        }

        [Fact]
        public void FindSetsTheWaypointWhoseRouteLeadsThroughTheDoorAndArrivingClearsIt()
        {
            HudWorld.Start("hud-waypoint");
            // The carpenter stands at x 105 in the workshop, while the keeper is at the origin in
            // the yard.
            WgoData carpenter = HudWorld.Workshop();
            Engine.Step(3.1f);
            Transform list = HudWorld.Find("AlmanacQuestOverview");
            HudWorld.Click(list.GetComponentsInChildren<OverlayHit>().First().transform);
            // Find is pressed on the opened quest row, and the waypoint is set to the carpenter's
            // object.
            HudWorld.Press(list, ChestText.Get("find"));
            Engine.Frames(2);
            Assert.True(Waypoint.IsTarget(carpenter.UniqueId));
            Assert.Contains("Debug: Almanac waypoint set: Carpenter.", Host.Log);
            Transform marker = HudWorld.Find("Almanac_Waypoint");
            Assert.Equal("HUD", marker.parent.name);
            // The route: through the workshop's door; the marker stands over the door.
            Route route = Waypoint.RouteOf(carpenter.UniqueId);
            Assert.Equal(RoutePhase.Open, route.Phase);
            // The keeper is outside the workshop, so the route's only hop is the yard door at x 8.
            Assert.Equal(new[] { (HopKind.Door, "workshop_door") }, route.Hops.Select(h => (h.Kind, h.Id)));
            // The marker sits 36 above the door's screen point, not above the carpenter, since the
            // door is the next hop.
            Assert.Equal((Vector2)CameraSystem.WorldToScreenPoint(new Vector3(8, 0, 0)) + new Vector2(0, 36), (Vector2)marker.position);
            // Find now clears it.
            Engine.Step(3.1f);
            Assert.Contains(ChestText.Get("clear_wp"), HudWorld.Texts(list));

            // Through the door and up to the carpenter: arriving clears the waypoint.
            HudWorld.Find("workshop_door").GetComponentInChildren<DoorInteractionHandler>().Interact(MainGame.PlayerController);
            MainGame.PlayerController.Teleport(new Vector3(104, 0, 0));
            Engine.Frames(120);
            Assert.False(Waypoint.Active);
            Assert.Contains("Debug: Almanac waypoint cleared: arrived.", Host.Log);
            Assert.False(marker.gameObject.activeSelf);

            // The wheel's row clears one set again.
            Assert.True(Waypoint.SetWgo(carpenter.UniqueId, "Carpenter"));
            HudWorld.Wheel("waypoint");
            Assert.False(Waypoint.Active);
            Assert.Contains("Debug: Almanac waypoint cleared: wheel.", Host.Log);
        }

        [Fact]
        public void AutoWalkTakesTheKeeperThroughTheDoorToTheWaypoint()
        {
            HudWorld.Start("hud-walk");
            WgoData carpenter = HudWorld.Workshop();
            // The hint shows G, the key bound to the walk, and pressing it turns the label to
            // stop.
            Assert.True(Waypoint.SetWgo(carpenter.UniqueId, "Carpenter"));
            Engine.Frames(2);
            Transform hint = HudWorld.Find("MelviRix_CornerHint_autowalk");
            Assert.Equal(new[] { "[G] " + WalkText.Get("walk") }, HudWorld.Texts(hint));
            Host.Press(KeyCode.G);
            Assert.Equal(new[] { "[G] " + WalkText.Get("stop") }, HudWorld.Texts(hint));
            // The loop ends when the waypoint clears or when While's limit runs out; the checks
            // below confirm it ended by arriving within 1.5 of the carpenter.
            HudWorld.While(() => Waypoint.Active);
            Assert.Contains("Debug: AutoWalk: through the door workshop_door.", Host.Log);
            Assert.Contains("Debug: Almanac waypoint cleared: arrived.", Host.Log);
            Assert.True(Vector3.Distance(MainGame.PlayerController.transform.position, carpenter.Position) < 1.5f);
            Engine.Frames(2);
            Assert.False(AutoWalk.Walking);
            Assert.False(hint.gameObject.activeSelf);

            // Far below the world's zero height the walk finds its ground all the same.
            Transform ground = GameObject.Find("HudGround").transform;
            try
            {
                ground.position = new Vector3(0, -100, 0);
                MainGame.PlayerController.Teleport(new Vector3(0, -100, 0));
                WgoData chest = HudWorld.Put("chest", new Vector3(30, -100, 20));
                Assert.True(Waypoint.SetWgo(chest.UniqueId, "Chest"));
                Host.Press(KeyCode.G);
                HudWorld.While(() => Waypoint.Active);
                Assert.True(Vector3.Distance(MainGame.PlayerController.transform.position, chest.Position) < 1.5f);
            }
            finally { ground.position = Vector3.zero; }
        }

        [Fact]
        public void HoverKeyOpensTheHoveredItemsCard()
        {
            HudWorld.Start("hud-hover");
            // A queued plank craft gives the craft window an entry with a mouse tooltip.
            HudWorld.Bench.CraftComponent.CraftElementsQueue.Add(new CraftElement("plank_craft", 1, null, null));
            var craft = LazyUI.GetWindow<UICraftWindow>();
            craft.Open(new UICraftWindowData { WgoData = HudWorld.Bench });
            Engine.Frames(1);
            // The mouse on the queued planks shows their recipe's tooltip; J opens its card.
            craft.GetComponentInChildren<UIMouseTooltip>().OnPointerEnter(HudWorld.Left);
            Host.Press(KeyCode.J);
            Assert.True(HudWorld.AlmanacShown);
            Assert.Contains("Debug: Entry point look-up key in UICraftWindow: open entry:craft:plank_craft -> shown.", Host.Log);
            HudWorld.CloseHub();
            craft.Close();
        }

        [Fact]
        public void ItemMenuGetsLookUpAndPinRecipe()
        {
            HudWorld.Start("hud-menu");
            // The game's ui_drop row comes first, followed by the plugin's two rows for an item
            // that has a recipe.
            UIItemCell cell = HudWorld.Cell("plank");
            var menu = LazyUI.GetWindow<UIContextMenuWindow>();
            new PlayerInventoryUIItemOpHandler().OnPlayerInvItemPressed2(cell);
            Assert.Equal(new[] { "ui_drop", "Look up", "Pin recipe" }, HudWorld.Texts(menu.transform));
            HudWorld.Press(menu.transform, "Pin recipe");
            Assert.False(menu.IsShown);
            Assert.True(Store.IsPinned(HudWorld.Plank));
            Engine.Frames(1);
            Assert.NotNull(HudWorld.Find("AlmanacPinList"));

            // Pressed again while the recipe is pinned, the second row reads Unpin recipe.
            new PlayerInventoryUIItemOpHandler().OnPlayerInvItemPressed2(cell);
            Assert.Equal(new[] { "ui_drop", "Look up", "Unpin recipe" }, HudWorld.Texts(menu.transform));
            HudWorld.Press(menu.transform, "Look up");
            Assert.True(HudWorld.AlmanacShown);
            Assert.Contains("Debug: Entry point item menu: open item:plank -> shown.", Host.Log);
            HudWorld.CloseHub();
        }

        [Fact]
        public void PerkTooltipShowsItsChangesWithNumbersAndAPressedPerkOpensIt()
        {
            HudWorld.Start("hud-perk");
            // The name comes first, then the description followed by the plugin's lines; 2 -> 1 is
            // plank_craft's wood count without and with the perk's saver = 1.
            UITooltip.ShowPerk(GameBalance.Me.GetDataOrNull<PerkDef>("perk_saver"), (RectTransform)GUIElements.Instance.Root);
            Assert.Equal(new[] { "Saver", "Wastes less wood.\n\nChanges 1 of your recipes\nWood needed: 2 -> 1" }, HudWorld.Texts(HudWorld.Tooltip));
            UITooltip.Hide();

            // The journal's perk the keeper owns: pressed, the Almanac opens at it.
            MainGame.Instance.GameSave.perkSystemData.activePerks.Add(new PerkData { id = "perk_saver" });
            var journal = LazyUI.GetWindow<CharacterWindow>();
            journal.Open(null);
            Engine.Frames(1);
            HudWorld.Find("Perk_perk_saver").GetComponentInChildren<LazyButton>().onClick.Invoke();
            Engine.Frames(1);
            Assert.True(HudWorld.AlmanacShown);
            Assert.Contains("Debug: Perk press: perk_saver (1 known entries) -> hub opened at the Almanac.", Host.Log);
            HudWorld.CloseHub();
            journal.Close();
        }

        [Fact]
        public void TechCardOpensTheAlmanacAtItAndATraderMetIsNoted()
        {
            HudWorld.Start("hud-tech");
            var tech = LazyUI.GetWindow<UITechTreeElementWindow>();
            tech.Open(new UITechTreeElementWindowData { TechDef = GameBalance.Me.GetDataOrNull<TechDef>("tech_planks") });
            Engine.Frames(1);
            // The selection before the click is kept so the test can check that the game's own
            // handler did not run.
            LinkedEntityWidgetData selected = tech.Selected;
            // Unlock0 is the card's first unlock, the plank recipe here.
            HudWorld.Find("Unlock0").GetComponent<LazyButton>().onClick.Invoke();
            Engine.Frames(1);
            Assert.True(HudWorld.AlmanacShown);
            // The game's own click (selecting the card) is not run.
            Assert.Same(selected, tech.Selected);
            Assert.Contains("Debug: Entry point tech card: open entry:craft:plank_craft -> shown.", Host.Log);
            HudWorld.CloseHub();
            tech.Close();

            // A vendor in the save, then the game's fill of its window data; afterwards the trader
            // counts as met, and the log holds exactly one line for it.
            MainGame.Instance.GameSave.vendorSystem.vendors.Add(new Vendor { id = "trader_bob" });
            Assert.False(Store.HasMet("trader_bob"));
            Trading.FillVendorWindowData(new UIVendorWindowData(), "trader_bob");
            Assert.True(Store.HasMet("trader_bob"));
            Assert.Single(Host.Log, "Debug: Trader met: trader_bob");
        }
    }

    /// <summary>
    /// Tests of the rules behind the HUD: routes through doors and blockers, arrival, what stops
    /// auto-walk, the switches and panel placement.
    /// </summary>
    public class HudRules
    {
        /// <summary>A chest in the storeroom behind the workshop, rubble on the way between; the keeper in the workshop.</summary>
        private static (WgoData Chest, WgoData Rubble) Storeroom()
        {
            // The rubble at x 110 lies on the border where the workshop (90 to 110) meets the
            // storeroom (110 to 130); the chest at 125 is in the storeroom and the keeper at 100
            // is in the workshop.
            HudWorld.Start("hud-store");
            HudWorld.Workshop();
            WgoData rubble = HudWorld.Put("basement_blockage_store", new Vector3(110, 0, 1));
            WgoData chest = HudWorld.Put("chest", new Vector3(125, 0, 0));
            MainGame.PlayerController.Teleport(new Vector3(100, 0, 0));
            Engine.Frames(1);
            return (chest, rubble);
        }

        [Fact]
        public void RubbleOnTheWayNeedsWhatClearsItAndTheNoteUnderTheMarkerSaysSo()
        {
            var (chest, rubble) = Storeroom();
            // Without wood the rubble can't be cleared: the waypoint is not set, Find's note says why.
            Assert.False(Waypoint.SetWgo(chest.UniqueId, "Chest"));
            Assert.Equal(RouteText.Format("unreachable_means", "Wood 0/1"), Waypoint.RouteNote(chest.UniqueId));

            // With wood at hand it is set: the way leads over the rubble lying on the border between the rooms.
            HudWorld.Wood(1);
            Engine.Step(6f);
            Assert.True(Waypoint.SetWgo(chest.UniqueId, "Chest"));
            Route route = Waypoint.RouteOf(chest.UniqueId);
            // With the wood, the route's phase is Clear and its only hop is the rubble as a
            // Blocker, which the marker's short note describes.
            Assert.Equal(RoutePhase.Clear, route.Phase);
            Assert.Equal(new[] { (HopKind.Blocker, "basement_blockage_store") }, route.Hops.Select(h => (h.Kind, h.Id)));
            Assert.Equal(RouteText.Format("blocked_at", "Rubble", "Wood 1/1"), Waypoint.NoteOf(route));
            Engine.Frames(2);
            Transform note = HudWorld.Find("AlmanacWaypointNote");
            Assert.Equal(RouteText.Format("blocked_short", "Wood 1/1"), note.GetComponent<TMP_Text>().text);

            // Cleared, the rubble leaves an open border and the note goes.
            MainGame.WorldData.Scene("main").wgoDataList.Remove(rubble);
            Engine.Step(1.1f);
            Engine.Frames(2);
            Assert.Equal(new[] { (HopKind.Border, "area:workshop-area:storeroom") }, Waypoint.RouteOf(chest.UniqueId).Hops.Select(h => (h.Kind, h.Id)));
            Assert.False(note.gameObject.activeSelf);
        }

        [Fact]
        public void ScriptGatedDoorsAndTheBridgeFollowTheStory()
        {
            HudWorld.Start("hud-story");
            WgoData carpenter = HudWorld.Workshop();
            GameSceneData scene = MainGame.WorldData.Scene("main");
            // The yard door is removed, so the tavern door at (0, 0, -20), which leads to
            // workshop_exit, is the only way in.
            scene.wgoDataList.RemoveAll(w => w.id == "workshop_door");
            HudWorld.Put("tp_RT_tavern_enter", new Vector3(0, 0, -20));
            // The tavern door of the game's script table: open until its quest is completed.
            Assert.Equal(new[] { (HopKind.Door, "tp_RT_tavern_enter") }, Waypoint.RouteOf(carpenter.UniqueId).Hops.Select(h => (h.Kind, h.Id)));
            // Once this quest is completed the tavern door counts as shut, and the route has no
            // phase and gives Story as the reason.
            MainGame.Instance.GameSave.questSystemData.questCollection.quests.Add(new QuestData { id = "79_village_goddess_tavern", status = QuestStatus.Completed });
            Engine.Step(6f);
            Route shut = Waypoint.RouteOf(carpenter.UniqueId);
            Assert.Equal((RoutePhase.None, Unreachable.Story), (shut.Phase, shut.Why));
            Assert.Equal(RouteText.Get("unreachable_story"), Waypoint.NoteOf(shut));

            // The vineyard over the broken bridge: reached once the bridge is repaired.
            WgoData bridge = HudWorld.Put("bridge_vineyard", new Vector3(-30, 0, 8));
            bridge.MainWgoPartData.variationId = "broken";
            WgoData vine = HudWorld.Put("vine", new Vector3(-40, 0, 20));
            WaypointGraph.Invalidate();
            Assert.Equal(RoutePhase.None, Waypoint.RouteOf(vine.UniqueId).Phase);
            bridge.MainWgoPartData.variationId = "bridge_repaired";
            Engine.Step(6f);
            Assert.Equal(new[] { (HopKind.Border, "out-out:vineyard") }, Waypoint.RouteOf(vine.UniqueId).Hops.Select(h => (h.Kind, h.Id)));
        }

        [Fact]
        public void ArrivalClearsOnlyWithTheWayOpenAndTheMarkerShown()
        {
            HudWorld.Start("hud-arrive");
            // The carpenter is at 91, just inside the workshop wall at x 90; the keeper at 89.7 is
            // 1.3 away but on the yard side with the door still ahead, so the waypoint stays.
            WgoData carpenter = HudWorld.Workshop(91);
            // Right behind the wall: near enough, but the door is still on the way.
            MainGame.PlayerController.Teleport(new Vector3(89.7f, 0, 0));
            Assert.True(Waypoint.SetWgo(carpenter.UniqueId, "Carpenter"));
            Engine.Step(3f);
            Engine.Frames(2);
            Assert.True(Waypoint.Active);
            // At 92 the keeper is in the room with the carpenter, and 30 frames are enough to
            // clear the waypoint.
            MainGame.PlayerController.Teleport(new Vector3(92, 0, 0));
            Engine.Frames(30);
            Assert.False(Waypoint.Active);

            // Set there with the journal open: the marker is hidden, and time hidden doesn't count.
            var journal = LazyUI.GetWindow<CharacterWindow>();
            journal.Open(null);
            Assert.True(Waypoint.SetWgo(carpenter.UniqueId, "Carpenter"));
            Engine.Step(3f);
            Engine.Frames(2);
            Assert.True(Waypoint.Active);
            journal.Close();
            // Only frames with the marker shown count: 60 after the journal closes don't yet clear
            // it, and 120 do.
            Engine.Frames(60);
            Assert.True(Waypoint.Active);
            Engine.Frames(60);
            Assert.False(Waypoint.Active);

            // A target gone from the world clears it too.
            Assert.True(Waypoint.SetWgo(carpenter.UniqueId, "Carpenter"));
            // Removing the carpenter's data clears the waypoint within 20 frames, and the last
            // clear line gives target gone as the reason.
            MainGame.WorldData.Scene("main").wgoDataList.Remove(carpenter);
            Engine.Frames(20);
            Assert.Equal("Debug: Almanac waypoint cleared: target gone.", Host.Log.Last(l => l.Contains("waypoint cleared")));
        }

        [Fact]
        public void AutoWalkStopsOnMovementGAgainAWindowACutsceneOrAFight()
        {
            HudWorld.Start("hud-stops");
            WgoData carpenter = HudWorld.Workshop();
            Assert.True(Waypoint.SetWgo(carpenter.UniqueId, "Carpenter"));
            PlayerController keeper = MainGame.PlayerController;
            var journal = LazyUI.GetWindow<CharacterWindow>();
            // Each case puts the keeper at the origin, starts the walk with G, checks that he has
            // moved after 30 frames, applies the stop, runs 40 frames and undoes it, then checks
            // the last stop line for the reason. The undo comes before the asserts so the next
            // case starts clean.
            void Stops(string why, Action stop, Action undo)
            {
                keeper.Teleport(Vector3.zero);
                Host.Press(KeyCode.G);
                Engine.Frames(30);
                Assert.True(AutoWalk.Walking);
                Assert.True(keeper.transform.position.x > 0.1f);
                stop();
                Engine.Frames(40);
                undo();
                Assert.False(AutoWalk.Walking);
                Assert.StartsWith("Debug: AutoWalk stopped: " + why + " (", HudWorld.LastStop);
            }
            // Full pad axis 0 counts as movement input; ReleaseAll puts it back at rest.
            Stops("movement input", () => HudWorld.Pad.SetAxis(0, 1f), () => HudWorld.Pad.ReleaseAll());
            Stops("key", () => Host.Press(KeyCode.G), () => { });
            Stops("a window opened (CharacterWindow)", () => journal.Open(null), () => journal.Close());
            Stops("the game took the controls (ActOn)", () => keeper.takenControls.Add(TakenControlType.ActOn), () => keeper.takenControls.Clear());
            var free = keeper.GetComponent<FreePlayerState>();
            // With FreePlayerState disabled the keeper counts as busy.
            Stops("the Keeper is busy (no free walking: a fight stance, work or building)", () => free.enabled = false, () => free.enabled = true);

            // G is a row of the game's Controls: bound to H, H walks.
            var controls = LazyUI.GetWindow<UIGameBindingSettingsWindow>();
            // Opens the game's controls window, clicks the binding row of the walk's action and
            // presses the new key; finally closes the window even when the lookup throws.
            void Rebind(KeyCode key)
            {
                controls.Open(null);
                try
                {
                    HudWorld.Find("Binding_" + AutoWalk.GameActionId).GetComponentInChildren<LazyButton>().OnPointerClick(null);
                    Host.Press(key);
                }
                finally { controls.Close(); }
                Engine.Frames(1);
            }
            // finally binds G again, since the cases below and other tests press G.
            try
            {
                Rebind(KeyCode.H);
                Assert.Equal(new[] { "[H] " + WalkText.Get("walk") }, HudWorld.Texts(HudWorld.Find("MelviRix_CornerHint_autowalk")));
                Host.Press(KeyCode.H);
                Assert.True(AutoWalk.Walking);
                Host.Press(KeyCode.H);
            }
            finally { Rebind(KeyCode.G); }

            // The corner hint's click starts it; on a pad the hint tells to hold L3.
            HudWorld.Click(HudWorld.Find("MelviRix_CornerHint_autowalk"));
            Assert.StartsWith("Debug: AutoWalk started (corner hint)", Host.Log.Last(l => l.Contains("AutoWalk started")));
            LazyInput.IsGamepadActive = true;
            Engine.Frames(1);
            // On a pad the hint shows the L3 glyph at 80% size followed by the hold text.
            Assert.Equal(new[] { "<size=80%>" + WheelStrings.L3Glyph() + "</size>" + WalkText.Format("hold", WalkText.Get("stop")) }, HudWorld.Texts(HudWorld.Find("MelviRix_CornerHint_autowalk")));
            // The wheel is a window: opening it stops the walk, and its row starts it again.
            HudWorld.Wheel(AutoWalk.WheelId);
            Assert.StartsWith("Debug: AutoWalk stopped: a window opened (GK2WheelWindow) (", HudWorld.LastStop);
            Assert.StartsWith("Debug: AutoWalk started (wheel)", Host.Log.Last(l => l.Contains("AutoWalk started")));
            Assert.True(AutoWalk.Walking);
            LazyInput.IsGamepadActive = false;

            // Switched off, the walk stops and the hint goes.
            try
            {
                // Switching auto-walk off stops the walk and removes the hint, so Find gives null;
                // finally switches it back on for later tests.
                Plugin.AutoWalkOn.Value = false;
                Engine.Frames(1);
                Assert.StartsWith("Debug: AutoWalk stopped: switched off (", HudWorld.LastStop);
                Assert.Null(HudWorld.Find("MelviRix_CornerHint_autowalk"));
            }
            finally { Plugin.AutoWalkOn.Value = true; }
        }

        [Fact]
        public void AutoWalkLeavesABlockerToThePlayerAndCrossesTheBorderOnceItIsCleared()
        {
            // With one wood the waypoint is set across the rubble, so the walk heads for it.
            var (chest, rubble) = Storeroom();
            HudWorld.Wood(1);
            Assert.True(Waypoint.SetWgo(chest.UniqueId, "Chest"));
            Host.Press(KeyCode.G);
            // The walk stops next to the rubble, within 0.7 of it, and leaves the clearing to the
            // player.
            HudWorld.While(() => AutoWalk.Walking);
            Assert.StartsWith("Debug: AutoWalk stopped: at a blocker the player clears himself (", HudWorld.LastStop);
            Assert.True(Vector3.Distance(MainGame.PlayerController.transform.position, rubble.Position) < 0.7f);

            // Once the rubble is gone and a second has passed, G walks on across the open border
            // to the chest.
            MainGame.WorldData.Scene("main").wgoDataList.Remove(rubble);
            Engine.Step(1.1f);
            Host.Press(KeyCode.G);
            HudWorld.While(() => Waypoint.Active);
            Assert.Contains("Debug: Almanac waypoint cleared: arrived.", Host.Log);
            Assert.True(Vector3.Distance(MainGame.PlayerController.transform.position, chest.Position) < 1.5f);
        }

        [Fact]
        public void HoverKeyFollowsItsSwitchAndThePadFocus()
        {
            HudWorld.Start("hud-hoverkey");
            HudWorld.Bench.CraftComponent.CraftElementsQueue.Add(new CraftElement("plank_craft", 1, null, null));
            var craft = LazyUI.GetWindow<UICraftWindow>();
            craft.Open(new UICraftWindowData { WgoData = HudWorld.Bench });
            Engine.Frames(1);
            // The output cell of the queued element, which the pad focuses on below.
            UIItemCell cell = craft.GetComponentInChildren<UICraftQueueElementWidget>().OutputItem;
            try
            {
                // With the hover key switched off, J opens nothing and the log says why; finally
                // switches it back on.
                Plugin.HoverKeyOn.Value = false;
                craft.GetComponentInChildren<UIMouseTooltip>().OnPointerEnter(HudWorld.Left);
                Host.Press(KeyCode.J);
                Assert.False(HudWorld.AlmanacShown);
                Assert.Contains("Debug: Look-up key: switched off in the settings ([Shortcuts] HoverKey); nothing of ours.", Host.Log);
            }
            finally { Plugin.HoverKeyOn.Value = true; }

            // With a pad, the cell the pad is on (its recipe, whose tooltip it showed).
            UITooltip.Hide();
            LazyInput.IsGamepadActive = true;
            craft.GamepadNavigationController.SetFocusedItem(cell.GetComponent<GamepadNavigationItem>());
            Engine.Frames(1);
            Host.Press(KeyCode.J);
            Assert.True(HudWorld.AlmanacShown);
            Assert.Contains("Debug: Entry point look-up key in UICraftWindow: open entry:craft:plank_craft -> shown.", Host.Log);
            HudWorld.CloseHub();
            craft.Close();
            LazyInput.IsGamepadActive = false;
        }

        [Fact]
        public void EntryPointsStayOffBySwitchAndGiveWayWithoutAnEntry()
        {
            HudWorld.Start("hud-offs");
            var menu = LazyUI.GetWindow<UIContextMenuWindow>();
            // The balance has no pebble, so its menu keeps only the game's row.
            new PlayerInventoryUIItemOpHandler().OnPlayerInvItemPressed2(HudWorld.Cell("pebble"));
            Assert.Equal(new[] { "ui_drop" }, HudWorld.Texts(menu.transform));
            menu.Close();
            PerkDef perk = GameBalance.Me.GetDataOrNull<PerkDef>("perk_saver");
            try
            {
                // With ItemMenu and PerkLines off, the plank menu and the perk tooltip show only
                // the game's own content; finally switches both back on.
                Plugin.ItemMenu.Value = Plugin.PerkLines.Value = false;
                new PlayerInventoryUIItemOpHandler().OnPlayerInvItemPressed2(HudWorld.Cell("plank"));
                Assert.Equal(new[] { "ui_drop" }, HudWorld.Texts(menu.transform));
                menu.Close();
                UITooltip.ShowPerk(perk, (RectTransform)GUIElements.Instance.Root);
                Assert.Equal(new[] { "Saver", "Wastes less wood." }, HudWorld.Texts(HudWorld.Tooltip));
            }
            finally { Plugin.ItemMenu.Value = Plugin.PerkLines.Value = true; }

            // A perk the keeper doesn't own opens nothing; a card with no entry does what the game does.
            var journal = LazyUI.GetWindow<CharacterWindow>();
            // perk_other has no def in the balance; pressing its row leaves the Almanac closed.
            MainGame.Instance.GameSave.perkSystemData.activePerks.Add(new PerkData { id = "perk_other" });
            journal.Open(null);
            HudWorld.Find("Perk_perk_other").GetComponentInChildren<LazyButton>().onClick.Invoke();
            Assert.False(HudWorld.AlmanacShown);
            journal.Close();
            // A tech that unlocks only a building: Unlock0's click goes to the game, which selects
            // the shed.
            HudWorld.Def(GameBalance.Me.buildingDefs, new BuildingDef { id = "shed" });
            var tech = LazyUI.GetWindow<UITechTreeElementWindow>();
            tech.Open(new UITechTreeElementWindowData { TechDef = new TechDef { id = "tech_shed", buildingsAfterUnlock = { "shed" } } });
            HudWorld.Find("Unlock0").GetComponent<LazyButton>().onClick.Invoke();
            Assert.Equal("shed", tech.Selected.BuildingDef.id);
            Assert.False(HudWorld.AlmanacShown);
            tech.Close();
        }

        [Fact]
        public void ListsMoveAndSizeByMouseSnapToTheEdgeAndGoHome()
        {
            HudWorld.Start("hud-place");
            HudWorld.Quest(new Vector3(20, 0, 0));
            Store.PinEntry(HudWorld.Plank, 1);
            Engine.Step(3.1f);
            PanelHandle[] handles = HudWorld.Find("AlmanacQuestOverview").GetComponentsInChildren<PanelHandle>();
            Vector2 home = QuestOverlay.Frame.LastTopLeft;
            // One drag from (500, 500) by the given amount: begin, one move and end, all on the
            // same event.
            void Drag(PanelHandle handle, Vector2 by)
            {
                var e = HudWorld.Left;
                e.pressPosition = e.position = new Vector2(500, 500);
                handle.OnBeginDrag(e);
                e.position += by;
                handle.OnDrag(e);
                handle.OnEndDrag(e);
            }
            try
            {
                // The head moves the list (screen up is the HUD's y down); the grip sizes it.
                Drag(handles[0], new Vector2(-100, 50));
                Assert.Equal(home + new Vector2(-100, -50), QuestOverlay.Frame.LastTopLeft);
                Assert.False(Plugin.PanelsHome.Value);
                Assert.Matches(@"^[LR],[TB],\d+,\d+,0$", Plugin.QuestsPlace.Value);
                Drag(handles[1], new Vector2(0, -40));
                Assert.Matches(@"^[LR],[TB],\d+,\d+,[1-9]\d*$", Plugin.QuestsPlace.Value);
                // Let go within 12 of the screen's edge, it sits 4 from it.
                Drag(handles[0], new Vector2(-QuestOverlay.Frame.LastTopLeft.x + 10, 0));
                Assert.Equal(PanelFrame.Edge, QuestOverlay.Frame.LastTopLeft.x);
                Assert.StartsWith("L,", Plugin.QuestsPlace.Value);

                // A place written into the settings moves the pin list there.
                Plugin.PinsPlace.Value = "L,T,10,20,0";
                // After the settings value is written, the pin list moves there at its next
                // refresh.
                Engine.Step(2.1f);
                Assert.Equal(new Vector2(10, 20), PinList.Frame.LastTopLeft);
            }
            finally
            {
                // Both lists home again.
                Plugin.PanelsHome.Value = true;
            }
            // With PanelsHome turned back on, both saved places are empty and the quest list is
            // back at its home.
            Assert.Equal(("", ""), (Plugin.PinsPlace.Value, Plugin.QuestsPlace.Value));
            Assert.Equal(home, QuestOverlay.Frame.LastTopLeft);
        }

        [Fact]
        public void WeekHoverNamesAnEmptyDayAndIsForTheMouseOnly()
        {
            HudWorld.Start("hud-days");
            HudJobs.Point(4);
            // Before the day's custom sprite is unlocked the tooltip gives day_unknown; with
            // day_pride unlocked it gives day_nothing, as no quest falls on that day.
            Assert.Equal(new[] { WeekText.Get("week_day_pride"), Strings.Get("day_unknown") }, HudWorld.Texts(HudWorld.Tooltip));
            Input.SetMousePosition(Vector3.zero);
            Engine.Frames(1);
            MainGame.Instance.GameSave.knowledgeSystem.unlockedCustomHudDaySprites.Add("day_pride");
            HudJobs.Point(4);
            Assert.Equal(new[] { WeekText.Get("week_day_pride"), Strings.Get("day_nothing") }, HudWorld.Texts(HudWorld.Tooltip));
            Input.SetMousePosition(Vector3.zero);
            // With the pad active, pointing the mouse at the icon shows no tooltip.
            LazyInput.IsGamepadActive = true;
            HudJobs.Point(4);
            Assert.False(HudWorld.Tooltip.gameObject.activeSelf);
            LazyInput.IsGamepadActive = false;
        }

        [Fact]
        public void ListsStepAsideForWindowsAndSleepAndFold()
        {
            HudWorld.Start("hud-aside");
            HudWorld.Quest(new Vector3(20, 0, 0));
            Store.PinEntry(HudWorld.Plank, 1);
            Engine.Step(3.1f);
            Transform pins = HudWorld.Find("AlmanacPinList"), quests = HudWorld.Find("AlmanacQuestOverview");
            // Both checks look at the two lists together, so a check fails if only one of them
            // steps aside.
            bool Shown() => pins.gameObject.activeSelf && quests.gameObject.activeSelf;
            bool Hidden() => !pins.gameObject.activeSelf && !quests.gameObject.activeSelf;
            var journal = LazyUI.GetWindow<CharacterWindow>();
            journal.Open(null);
            Engine.Frames(1);
            Assert.True(Hidden());
            journal.Close();
            Engine.Frames(1);
            Assert.True(Shown());
            // Sleeping hides the lists in the same way an open window does.
            MainGame.PlayerData.energySystem.IsSleeping = true;
            Engine.Frames(1);
            Assert.True(Hidden());
            MainGame.PlayerData.energySystem.IsSleeping = false;
            Engine.Frames(1);
            Assert.True(Shown());

            // Folded, each list keeps its head only.
            HudWorld.Click(pins.GetComponentsInChildren<OverlayButton>().First().transform);
            HudWorld.Click(quests.GetComponentsInChildren<OverlayButton>().First().transform);
            Engine.Frames(2);
            Assert.True(Store.PinsFolded && Store.OverviewFolded);
            Assert.Equal(new[] { "Pinned", "(1)" }, HudWorld.Texts(pins));
            Assert.Equal(new[] { Almanac.UI.QuestsView.SectionTitle(), HintText.Format("ov_open", "1") }, HudWorld.Texts(quests));

            // Switched off, they go.
            try
            {
                // Switching the pin list and the quest section off hides both lists; finally
                // switches them back on.
                Plugin.PinList.Value = Plugin.SectionQuests.Value = false;
                Engine.Frames(1);
                Assert.True(Hidden());
            }
            finally { Plugin.PinList.Value = Plugin.SectionQuests.Value = true; }
        }
    }
}
