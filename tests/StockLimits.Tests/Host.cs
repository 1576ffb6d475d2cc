/*
 * Serves as the test harness that boots the game once and loads the plugin through the
 * chainloader, then offers the helpers a test uses to build a world and act in it as a player. The
 * static constructor runs on the first use of Host: it points the game root at a fresh temporary
 * folder, captures log messages, boots the game, installs a small balance of items, recipes and
 * porter stations, names four items, and only then loads the plugin. Tests start a game with
 * NewGame, build zones with Area, and set limits through LimitStore. They drive windows by clicks,
 * keys and pointer holds, then read back texts, tooltips and notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StockLimits.Tests;

/// <summary>The game's balance and the plugin loaded once through the chainloader, as the game starts it;
/// and what a player does in the game's windows.</summary>
internal static class Host
{
    /// <summary>
    /// Holds each logged message's data as a string, or null where a message carries no data, in
    /// the order logged.
    /// </summary>
    internal static readonly List<string> Log = new List<string>();
    /// <summary>
    /// Counts the areas made without an id, so they are named area1, area2 and so on. It is never
    /// reset, so names stay unique across tests.
    /// </summary>
    private static int areas;

    private class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Data?.ToString());
    }

    /// <summary>
    /// The game root is set before anything reads the config path, and the balance and item texts
    /// are in place before the chainloader loads the plugin.
    /// </summary>
    static Host()
    {
        Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "stocklimits-tests-" + Guid.NewGuid().ToString("N")));
        BepInEx.Logging.Logger.Listeners.Add(new Listener());
        MainGame.Boot();
        GameBalance.Me = Balance();
        // Gives an item a display name with its first letter capitalised, so "plank" reads
        // "Plank".
        foreach (string id in new[] { "plank", "log", "nail", "cabbage" }) LLBase.Texts[id] = char.ToUpper(id[0]) + id.Substring(1);
        Chainloader.LoadPlugins(new[] { typeof(Plugin).Assembly.Location });
    }

    /// <summary>
    /// Lies under the temporary game root, so each test run starts with an empty folder.
    /// </summary>
    internal static string DataFolder => Path.Combine(Paths.ConfigPath, "fenvera.StockLimits");

    /// <summary>Recipes as "id station ingredient|- output=count ..." (no count: by chance).</summary>
    private static GameBalance Balance()
    {
        // Each recipe line is split on spaces. "nail_craft workbench iron nail=5" is made at the
        // workbench from one iron and yields five nails. "gem_craft workbench stone gem" yields a
        // gem at a 0.1 chance. "mine_craft mine - stone=3" needs no ingredient.
        var b = new GameBalance();
        // Only the hoe is a farm tool; every other item keeps the default type.
        foreach (string id in "plank log bark iron nail gem stone beam sawdust gear bolt crate cabbage hoe".Split(' '))
            b.itemDefs.Add(new ItemDef { id = id, type = id == "hoe" ? ItemType.farmTool : default });
        // Adds cabbage seeds of star quality 1 to 3 as "cabbage_seed:1" to "cabbage_seed:3", each
        // in the seed group.
        for (int q = 1; q <= 3; q++)
            b.itemDefs.Add(new ItemDef { id = "cabbage_seed:" + q, qualityType = ItemDef.QualityType.stars, quality = q, itemGroupIds = { "seed" } });
        // The star group for "cabbage_seed" holds the three seed definitions made just above.
        b.starGroupItemsCache["cabbage_seed"] = b.itemDefs.FindAll(d => d.id.StartsWith("cabbage_seed"));
        foreach (string recipe in new[] { "plank_craft workbench log plank=2", "plank_from_bark workbench bark plank=1", "nail_craft workbench iron nail=5",
                     "gem_craft workbench stone gem", "crate_craft workbench plank crate=1", "plank_carpenter carpenter log plank=1", "beam_craft joinery log beam=1 sawdust=1",
                     "mine_craft mine - stone=3", "sawmill_wood_zombie_craft sawmill - beam=2 sawdust=1",
                     "gear_craft factory_bench iron gear=4", "gear_from_nail factory_bench nail gear=1", "bolt_craft factory_bench iron bolt=1",
                     "cabbage_grow garden - cabbage=3 cabbage_seed=1" })
        {
            string[] part = recipe.Split(' ');
            // A "-" in place of the ingredient marks the craft as automatic, and no ingredient is
            // added for it.
            var craft = new CraftDef { id = part[0], craftsIn = { part[1] }, craftTime = 0.1f, isAuto = part[2] == "-" };
            if (part[2] != "-") craft.needItems.Add(new NeedItemData { id = part[2], count = new LazyExpression("1") });
            // The outputs are the fourth word onward.
            foreach (string[] output in part.Skip(3).Select(o => o.Split('=')))
                craft.outputItems.chanceOutputItems.Add(output.Length > 1
                    ? new ChanceOutputItem { id = output[0], count = new LazyExpression(output[1]) }
                    : new ChanceOutputItem { id = output[0], chance = new LazyExpression("0.1") });
            b.craftDefs.Add(craft);
        }
        // Registers cabbage_grow as a garden's growing craft, looked up from the recipes added
        // above.
        b.gardenGrowingCrafts["cabbage_grow"] = b.craftDefs.Find(c => c.id == "cabbage_grow");
        // Of the two porter stations, only this one targets a world zone.
        b.porterStationDefs.Add(new PorterStationDef { id = "porter_station", items = { new NeedItemData { id = "plank" } }, targetWorldZone = "market" });
        b.porterStationDefs.Add(new PorterStationDef { id = "cargo_lift", items = { new NeedItemData { id = "plank" } } });
        return b;
    }

    /// <summary>A new game on the slot, the game's windows closed.</summary>
    internal static void NewGame(string slot = "test")
    {
        // Releases any key or button left held by an earlier test before the new game starts.
        Input.ReleaseAll();
        LazyUI.GetWindow<UIZombieWorkerWindow>().Close();
        LazyUI.GetWindow<UIItemCountWindow>().Close();
        MainGame.Instance.SaveSlotData = new SaveSlotData { slotName = slot };
        MainGame.Instance.CreateGameSaveAndStart();
    }

    /// <summary>Game time passes: the frames run and the plugin's one-second counts expire.</summary>
    internal static void Wait(float seconds = 1.1f) => Engine.Frames(Mathf.CeilToInt(seconds * 60f));

    /// <summary>
    /// Uses the given id, or a fresh numbered one.
    /// </summary>
    internal static Area Area(string id = null) => new Area(id ?? "area" + ++areas);

    /// <summary>Sets a limit as the Production tab stores it.</summary>
    internal static void Limit(WgoData workplace, string item, int limit, bool destroy = false, bool on = true, string recipe = null) =>
        LimitStore.Set(Workplaces.KeyOf(workplace), item, new LimitSetting(limit, destroy, on, recipe));

    /// <summary>
    /// Reads a limit back from the same store and key that Limit writes to.
    /// </summary>
    internal static LimitSetting Setting(WgoData workplace, string item) => LimitStore.Get(Workplaces.KeyOf(workplace), item);

    /// <summary>A value of the object's own resources (a porter station's switched-on items).</summary>
    internal static void SetRes(WgoData wgo, string name, float value) =>
        Traverse.Create(wgo).Field("gameRes").SetValue(new GameRes { List = { new GameResAtom { type = name, value = value } } });

    /// <summary>
    /// Adds a craft of the given count straight to the station's queue and returns the element, so
    /// a test can watch it.
    /// </summary>
    internal static CraftElement Queue(WgoData station, string craft, int count = 1)
    {
        var element = new CraftElement(craft, count, null, null);
        station.CraftComponent.AddToQueue(element);
        return element;
    }

    /// <summary>
    /// Casts the station's worker to a zombie, so the station must have one (as Station and Factory
    /// give it).
    /// </summary>
    internal static UIZombieWorkerWindow Window(WgoData station)
    {
        var window = LazyUI.GetWindow<UIZombieWorkerWindow>();
        window.Open(new UIZombieWorkerWindowData { ZombieWgoData = (ZombieWgoData)station.Worker });
        return window;
    }

    /// <summary>The station's zombie window opened at the Production tab: its limits panel.</summary>
    internal static LimitsPanel Tab(WgoData station)
    {
        // Opening the window and clicking the tab button puts the panel into the window; it is
        // then found even while inactive.
        UIZombieWorkerWindow window = Window(station);
        Click(window.transform, "Tabs/StockLimits_ProductionTabButton");
        return window.GetComponentInChildren<LimitsPanel>(true);
    }

    /// <summary>
    /// Returns null when the item has no row.
    /// </summary>
    internal static Transform Row(LimitsPanel panel, string item) => panel.transform.Find("StockLimits_Viewport/StockLimits_Rows/StockLimits_Row_" + item);

    /// <summary>
    /// Takes the first text found under the path, including inactive ones.
    /// </summary>
    internal static string Text(Component under, string path) => under.transform.Find(path).GetComponentInChildren<TMP_Text>(true).text;

    internal static string[] Texts(Component under, params string[] paths) => paths.Select(p => Text(under, p)).ToArray();

    /// <summary>The pointer holds the control's arrow (ToLeft, ToRight) down for one frame, then lets go; at the
    /// arrow's outer edge, as the stand-in's arrows are wide enough to overlap in the middle.</summary>
    internal static void Hold(Transform control, string arrow)
    {
        // World corners come as bottom-left, top-left, top-right, bottom-right, so index 0 is the
        // left edge and index 2 the right edge.
        var corners = new Vector3[4];
        ((RectTransform)control.Find(arrow)).GetWorldCorners(corners);
        Input.SetMousePosition(new Vector3(arrow == "ToLeft" ? corners[0].x + 1f : corners[2].x - 1f, (corners[0].y + corners[2].y) / 2f));
        // The button is read as held from the next frame on, so it is down for exactly one frame,
        // then released on the frame after.
        Input.SetMouseButton(0, true);
        Engine.Step();
        Input.SetMouseButton(0, false);
        Engine.Step();
    }

    /// <summary>A click on the button, and the frame after it (which ends what it destroyed).</summary>
    internal static void Click(Transform under, string path)
    {
        // Clicks without pointer data; the step that follows lets objects destroyed by the click
        // go.
        under.Find(path).GetComponent<LazyButton>().OnPointerClick(null);
        Engine.Step();
    }

    /// <summary>
    /// Holds the key for one frame, and lets it go on the next.
    /// </summary>
    internal static void Key(KeyCode key)
    {
        Input.SetKey(key, true);
        Engine.Step();
        Input.SetKey(key, false);
        Engine.Step();
    }

    /// <summary>The pointer over the object: the tooltip's text, and "|" and its status line when it has one.</summary>
    internal static string Hover(Component target)
    {
        // Enters the pointer without event data; the status line counts only when its object is
        // active.
        target.GetComponent<UIMouseTooltip>().OnPointerEnter(null);
        var tooltip = LazyUI.GetWindow<UITooltip>();
        Transform status = tooltip.transform.Find("CraftStatusInfo");
        return Text(tooltip, "Text") + (status.gameObject.activeSelf ? "|" + Text(status, "Label") : "");
    }

    /// <summary>
    /// Takes the last text under the notificator, including inactive ones, as the newest
    /// notification.
    /// </summary>
    internal static string Notification() => LazySingleton<UINotificator>.Instance.GetComponentsInChildren<TMP_Text>(true).Last().text;
}

/// <summary>An area of the graveyard scene with a chest, and what stands and works in it.</summary>
internal sealed class Area
{
    /// <summary>
    /// Every area shares the one graveyard scene; only its zone is its own.
    /// </summary>
    internal readonly GameSceneData Scene = MainGame.WorldData.Scene("graveyard");
    internal readonly WorldZoneData Zone;
    internal readonly WgoData Chest;

    /// <summary>
    /// The zone joins the scene before the chest is placed, and each area gets a 20-slot chest.
    /// </summary>
    internal Area(string id)
    {
        Zone = new WorldZoneData { id = id };
        Scene.worldZones.Add(Zone);
        Chest = Storage("chest");
    }

    internal WgoData Storage(string id)
    {
        // Storage is placed in the zone and also listed among its inventories.
        WgoData storage = Place(new WgoData(new WGODef { id = id, inventorySize = 20 }) { Inventory = new Inventory(20) });
        Zone.MultiInventoryWgoDatas.Add(storage);
        return storage;
    }

    internal T Place<T>(T wgo) where T : WgoData
    {
        // Gives the object the zone, records its id in the zone's list, and returns what the scene
        // returns when it is added.
        wgo.WorldZoneData = Zone;
        Zone.wgoDataList.Add(wgo.UniqueId);
        return Scene.Add(wgo);
    }

    /// <summary>A station and the zombie that works it.</summary>
    internal WgoData Station(string id, ZombieType worker = ZombieType.Dweller)
    {
        // A station has a ten-slot craft inventory and a zombie tied to it.
        WgoData station = Place(new WgoData(new WGODef { id = id }) { craftInventory = new Inventory(10) });
        Zombie(worker, station);
        return station;
    }

    /// <summary>A bed (or a garden tablet) holding a crop or its seed, or empty.</summary>
    internal WgoData Bed(string crop = null, WGODef.InteractionType type = WGODef.InteractionType.None)
    {
        // A bed holds one slot; with a crop it holds one of it.
        WgoData bed = Place(new WgoData(new WGODef { id = "bed", interactionType = type }) { Inventory = new Inventory(1) });
        if (crop != null) bed.Inventory.Data.AddItem(new Item(crop, 1));
        return bed;
    }

    /// <summary>The conveyor factory's bench and its worker.</summary>
    internal ConveyorWgoData Factory()
    {
        // Links the bench to its conveyor component both ways, and gives it a factory zombie.
        ConveyorWgoData bench = Place(new ConveyorWgoData { id = "factory_bench", Definition = new WGODef { id = "factory_bench" }, craftInventory = new Inventory(4) });
        bench.ConveyorComponent = new ConveyorWorkbenchComponent { WgoData = bench };
        Zombie(ZombieType.Factory, bench);
        return bench;
    }

    internal ZombieWgoData Zombie(ZombieType type, WgoData station = null)
    {
        ZombieWgoData zombie = Place(new ZombieWgoData { ZombieType = type, id = "zombie", WorkerInventory = new Inventory(10) });
        // Lists the zombie among those on the scene.
        MainGame.ZombieSystemData.zombieOnSceneWgoIds.Add(zombie.UniqueId);
        if (station != null)
        {
            // Links zombie and station both ways.
            zombie.AttachedWgoData = station;
            station.Worker = zombie;
        }
        return zombie;
    }

    internal void Stock(string item, int count, WgoData storage = null)
    {
        // Replaces the count instead of adding to it: with 3 logs, Stock("log", 5) leaves 5, not
        // 8; a count of 0 or less leaves none.
        Item data = (storage ?? Chest).Inventory.Data;
        data.Inventory.RemoveAll(i => i.id == item);
        if (count > 0) data.AddItem(new Item(item, count));
    }

    /// <summary>
    /// Counts the item in the given storage, or in the area's chest.
    /// </summary>
    internal int Count(string item, WgoData storage = null) => (storage ?? Chest).Inventory.Data.GetTotalCountInInventory(item);
}
