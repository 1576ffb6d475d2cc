using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Almanac.UI;
using LazyBearTechnology;
using MelviRix;
using TMPro;
using UnityEngine;
using Xunit;

namespace Almanac.Tests
{
    /// <summary>A small world for the page: a workbench in a visited yard, a plank recipe, logs carried.</summary>
    internal static class Book
    {
        internal static GameBalance Balance;

        internal static GameBalance NewBalance()
        {
            var gb = new GameBalance();
            gb.itemDefs.Add(new ItemDef { id = "log", basePrice = 2 });
            gb.itemDefs.Add(new ItemDef { id = "plank", basePrice = 5 });
            gb.wgoDefs.Add(new WGODef { id = "workbench", interactionType = WGODef.InteractionType.CRAFTING });
            gb.worldZoneDefs.Add(new WorldZoneDef { id = "yard" });
            var plank = new CraftDef { id = "plank_craft" };
            plank.craftsIn.Add("workbench");
            plank.needItems.Add(new NeedItemData { id = "log", count = new LazyExpression("2") });
            plank.outputItems.chanceOutputItems.Add(new ChanceOutputItem { id = "plank", count = new LazyExpression("1") });
            gb.craftDefs.Add(plank);
            return gb;
        }

        internal static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["log"] = "Log", ["plank"] = "Plank", ["workbench"] = "Workbench", ["wz_yard"] = "Yard",
        };

        /// <summary>A new game on the slot with the balance set and the recipe index made from it again.</summary>
        internal static MainGame Start(string slot, GameBalance gb = null)
        {
            GameBalance.Me = gb ?? NewBalance();
            foreach (var kv in Texts) LLBase.Texts[kv.Key] = kv.Value;
            Reindex();
            MainGame game = Host.NewGame(slot);
            GameSave save = game.GameSave;
            save.knowledgeSystem.visitedWorldZones.Add("yard");
            var zone = new WorldZoneData { id = "yard" };
            GameSceneData scene = save.worldData.Scene("main");
            scene.worldZones.Add(zone);
            scene.Add(new WgoData(GameBalance.Me.GetDataOrNull<WGODef>("workbench")) { WorldZoneData = zone });
            save.playerData.inventory.Data.Inventory.Add(new Item("log", 3));
            return game;
        }

        /// <summary>The recipe index is made once a session from the balance; each test makes it from its own.</summary>
        internal static void Reindex()
        {
            Type t = typeof(Almanac.Plugin).Assembly.GetType("Almanac.Data.Recipes");
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (f.FieldType == typeof(bool)) f.SetValue(null, false);
                else if (f.GetValue(null) is System.Collections.IDictionary d) d.Clear();
                else if (f.GetValue(null) is System.Collections.IList l) l.Clear();
            }
        }

        /// <summary>Opens the hub with J (closing what is open first) and shows the Recipes section.</summary>
        internal static void Open()
        {
            Input.ReleaseAll();
            LazyInput.IsGamepadActive = false;
            if (Hub != null && Hub.IsShown) HubHost.RequestClose(false);
            Engine.Frames(2);
            Host.Press(KeyCode.J);
            Assert.True(Hub.IsShown);
            Click(Find(Page, "Almanac_Tab_RecipesView"));
        }

        /// <summary>The list row whose name reads this.</summary>
        internal static Transform Row(string name) =>
            All(Find(Page, "AlmanacList")).First(t => t.name.StartsWith("AlmanacRow") && Text(t, "Name") == name);

        internal static Transform Page => Find(Hub.transform, "GK2Hub_Page_" + Host.Guid + "/" + AlmanacPage.TabId);

        internal static bool Shown(string name) => Find(Hub.transform, name) != null;

        internal static void Click(Component c) => c.GetComponentInChildren<LazyButton>().OnPointerClick(null);

        /// <summary>Presses a game key on the pad for a frame.</summary>
        internal static void Pad(GameKey key)
        {
            Rewired.ReInput.players.GetPlayer(0).SetButton(key.value, true);
            Engine.Step();
            Rewired.ReInput.players.GetPlayer(0).SetButton(key.value, false);
            Engine.Step();
        }

        internal static string Text(Transform root, string name) => Find(root, name)?.GetComponent<TMP_Text>()?.text;

        internal static GK2HubWindow Hub => UnityEngine.Object.FindObjectsOfType<GK2HubWindow>(true).FirstOrDefault(w => w.name == HubHost.WindowName);

        internal static IEnumerable<Transform> All(Transform root) =>
            new[] { root }.Concat(root.Cast<Transform>().Where(c => c != null && c.gameObject.activeSelf).SelectMany(All));

        internal static Transform Find(Transform root, string name) => All(root).FirstOrDefault(t => t.name == name);

        internal static List<string> Texts_(Transform root) =>
            All(root).Select(t => t.GetComponent<TMP_Text>()).Where(t => t != null).Select(t => t.text).ToList();

        internal static void Dump(Transform t, string indent = "")
        {
            var text = t.GetComponent<TMP_Text>();
            Console.WriteLine(indent + t.name + (t.gameObject.activeSelf ? "" : " (off)") + (text != null ? " = " + text.text : ""));
            foreach (Transform c in t) if (c.gameObject.activeSelf) Dump(c, indent + "  ");
        }
    }

    public class Page
    {
        [Fact]
        public void ThePageOpensOnTheHubSwitchesSectionsAndClosesWithBack()
        {
            Book.Start("page-open");
            Book.Open();
            Transform page = Book.Page;
            Assert.Equal("Recipes", Book.Text(Book.Find(page, "Almanac_Tab_RecipesView"), "Label"));
            Assert.True(Book.Shown("Almanac_RecipesView"));
            Assert.Contains("Plank", Book.Texts_(Book.Find(page, "AlmanacList")));

            // A tab picks its section; the pad's sub-tab key and the strip's arrow step to the next.
            Book.Click(Book.Find(page, "Almanac_Tab_WeekView"));
            Assert.True(Book.Shown("Almanac_WeekView"));
            Assert.False(Book.Shown("Almanac_RecipesView"));
            Book.Pad(GameKey.NextSubTab);
            Assert.True(Book.Shown("Almanac_OrdersView"));
            Book.Click(Book.Find(page, "Almanac_SectionsRight"));
            Assert.True(Book.Shown("Almanac_ChestsView"));
            Book.Pad(GameKey.PrevSubTab);
            Assert.True(Book.Shown("Almanac_OrdersView"));

            // Back with nothing to leave closes the hub; it opens again where it was.
            Host.Press(KeyCode.Escape);
            Assert.False(Book.Hub.IsShown);
            Host.Press(KeyCode.J);
            Assert.True(Book.Shown("Almanac_OrdersView"));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void EachSectionShowsOnlyWhileItsSwitchIsOnAndTheStripStopsAtItsEnds()
        {
            Book.Start("page-switch");
            Book.Open();
            Transform page = Book.Page;
            // The strip's arrows stop at the ends; the sub-tab keys wrap round.
            Book.Click(Book.Find(page, "Almanac_SectionsLeft"));
            Assert.True(Book.Shown("Almanac_RecipesView"));
            Book.Pad(GameKey.PrevSubTab);
            Assert.True(Book.Shown("Almanac_NotesView"));
            Book.Click(Book.Find(page, "Almanac_SectionsRight"));
            Assert.True(Book.Shown("Almanac_NotesView"));
            Book.Pad(GameKey.NextSubTab);
            Assert.True(Book.Shown("Almanac_RecipesView"));

            Book.Click(Book.Find(page, "Almanac_Tab_WeekView"));
            Plugin.SectionWeek.Value = false;
            try
            {
                // Reopened, the switched-off Week is gone from the strip and its remembered place falls to Recipes.
                Host.Press(KeyCode.Escape);
                Host.Press(KeyCode.J);
                Assert.Null(Book.Find(page, "Almanac_Tab_WeekView"));
                Assert.True(Book.Shown("Almanac_RecipesView"));
                Book.Pad(GameKey.NextSubTab);
                Book.Pad(GameKey.NextSubTab);
                Assert.True(Book.Shown("Almanac_OrdersView"));
                // A link to it opens Recipes instead and says so once.
                Assert.True(Almanac.Patches.EntryPoints.Open("section:week", "test"));
                Assert.True(Book.Shown("Almanac_RecipesView"));
                Assert.Contains(Host.Log, l => l.EndsWith("The Almanac was asked for the section 'week', which is unknown or switched off: Recipes shown instead."));
            }
            finally { Plugin.SectionWeek.Value = true; }
            Host.Press(KeyCode.Escape);
            Host.Press(KeyCode.J);
            Assert.NotNull(Book.Find(page, "Almanac_Tab_WeekView"));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void ThePauseMenuTheWheelAndLinksOpenThePageAndTheInventoryKeyClosesIt()
        {
            Book.Start("page-ways");
            Book.Open();
            Host.Press(KeyCode.Escape);

            Host.Press(KeyCode.Escape);
            UIGamePauseWindow pause = LazyUI.GetWindow<UIGamePauseWindow>();
            Assert.True(pause.IsShown);
            Book.Click(Book.Find(pause.transform, HubHost.PauseButtonName));
            Assert.True(Book.Shown("Almanac_RecipesView"));
            // The Inventory key closes the Almanac on the keyboard.
            Host.Press(KeyCode.Tab);
            Assert.False(Book.Hub.IsShown);
            Assert.Contains(Host.Log, l => l.EndsWith("Inventory key: the Almanac closes."));
            if (pause.IsShown) pause.Close();

            // The wheel's book row, pointed at and released.
            LazyInput.IsGamepadActive = true;
            var pad = Rewired.ReInput.players.GetPlayer(0);
            pad.SetButton(20, true);
            Engine.Frames(25);
            GK2WheelWindow wheel = UnityEngine.Object.FindObjectsOfType<GK2WheelWindow>(true).First(w => w.name == WheelHost.WindowName);
            var rows = HarmonyLib.Traverse.Create(wheel).Field("entries").GetValue<List<WheelEntryView>>();
            Assert.Equal(Host.Guid + "/" + AlmanacPage.TabId, rows[0].Key);
            Assert.Equal("Almanac", rows[0].Label());
            pad.SetAxis(1, 1f);
            Engine.Step();
            pad.SetButton(20, false);
            Engine.Frames(2);
            pad.SetAxis(1, 0f);
            Assert.True(Book.Hub.IsShown);
            Assert.True(Book.Shown("Almanac_RecipesView"));
            LazyInput.IsGamepadActive = false;

            // A link opens the section it names.
            Assert.True(Almanac.Patches.EntryPoints.Open("section:orders", "test"));
            Assert.True(Book.Shown("Almanac_OrdersView"));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void Explore()
        {
            Book.Start("page-x");
            Book.Open();
            Transform page = Book.Page;
            Book.Click(Book.Row("Plank"));
            Book.Dump(Book.Find(page, "AlmanacCard"));
            Book.Click(Book.Find(Book.Find(page, "AlmanacCard"), "Almanac_Link_Grid0") ?? Book.Find(page, "AlmanacCard"));
            Book.Dump(Book.Find(page, "AlmanacCard"));
            Host.Press(KeyCode.Escape);
        }
    }
}
