/*
 * Drives the Stock Limits plugin through a simulated game and checks what a player meets: the
 * master switch, the Production tab in the zombie worker window, the limit panel with its
 * selectors, copy and paste between workplaces, per-slot limit files, stock counting, queue
 * handling, gardener rules, pause badges and translated texts. Each test starts with Host.NewGame
 * and builds an Area of stations and stock; area.Stock sets a stored count and Host.Limit stores
 * one item's limit at one workplace. Results are read from CraftStatus values, panel texts and
 * hovers, Host.Log lines and files under Host.DataFolder. An entry held at its limit reports the
 * status cast from 999, and the game's own answer returns whenever the plugin is off.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LazyBearTechnology;
using MelviRix;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StockLimits.Tests;

public class Jobs
{
    [Fact]
    public void LoadsListsItselfInTheHubAndItsSwitchHandsEveryWorkplaceBack()
    {
        Host.NewGame();
        // The pattern requires the master switch help comment to come before Enabled = true within
        // the [General] section.
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "fenvera.StockLimits.cfg"));
        Assert.Matches(@"\[General\]\s+## Master switch\. Off = every workplace runs as in vanilla;[^\n]*\n[\s\S]*\nEnabled = true", cfg);
        Assert.Contains(Host.Log, l => l.StartsWith("Stock Limits 1.3.11 loaded (kit 27) from "));
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (string target in new[] { "CraftComponent.GetStartCraftStatus", "Flow_FinishZombieSawmillCraft.FinishCraft", "UIZombieWorkerWindow.Init" })
            Assert.Contains(target, patched);
        // The plugin lists itself in the hub with exactly one switch, keyed by section and entry
        // name as General/Enabled.
        HubModView mod = Hub.All().Single(m => m.Guid == "fenvera.StockLimits");
        Assert.Equal("Sets how much each zombie workplace keeps in stock.", mod.Description());
        HubSwitchView master = Assert.Single(mod.Switches);
        Assert.Equal("General/Enabled", master.Key);

        // Plank stock 20 against a limit of 20 is at the limit, so a queued plank_craft reports
        // 999.
        Area area = Host.Area();
        WgoData bench = area.Station("workbench");
        area.Stock("log", 5);
        area.Stock("plank", 20);
        Host.Limit(bench, "plank", 20);
        CraftElement entry = Host.Queue(bench, "plank_craft");
        // Status asks GetStartCraftStatus afresh each call, so every assert sees the switch state
        // of that moment.
        CraftStatus Status() => bench.CraftComponent.GetStartCraftStatus(entry, null);
        Assert.Equal((CraftStatus)999, Status());
        // Off in the hub: the game's own answer and no tab; the limit stays stored and applies again when on.
        master.Set(false);
        // The hub switch writes Plugin.Enabled itself: setting one reads back in the other.
        Assert.False(Plugin.Enabled.Value);
        Assert.Equal(CraftStatus.OK, Status());
        Assert.False(Host.Window(bench).transform.Find("Tabs/StockLimits_ProductionTabButton").gameObject.activeSelf);
        Assert.Equal(20, Host.Setting(bench, "plank").Limit);
        master.Set(true);
        Assert.Equal((CraftStatus)999, Status());
        // ExternallyEnabled off also gives the game's OK while Enabled stays true; it is turned
        // back on at once for later tests.
        Plugin.ExternallyEnabled = false;
        Assert.Equal(CraftStatus.OK, Status());
        Plugin.ExternallyEnabled = true;
    }

    [Fact]
    public void TheProductionTabIsReachedByClickAndByNextOrPreviousTab()
    {
        Host.NewGame();
        Area area = Host.Area();
        UIZombieWorkerWindow window = Host.Window(area.Station("workbench", ZombieType.Crafter));
        // Clicking the character tab first puts the window on a known tab.
        Host.Click(window.transform, "Tabs/CharacterTabButton");
        Transform tab = window.transform.Find("Tabs/StockLimits_ProductionTabButton");
        GameObject character = window.transform.Find("Content/MainTab").gameObject, perks = window.transform.Find("Content/ZombieProgression").gameObject;
        GameObject panel = window.GetComponentInChildren<LimitsPanel>(true).gameObject;
        Assert.True(tab.gameObject.activeSelf);
        // The added tab sits at sibling index 2 among the tab buttons and starts with its panel
        // hidden.
        Assert.Equal(2, tab.GetSiblingIndex());
        Assert.Equal("Production", Host.Text(tab, "Label"));
        Assert.False(panel.activeSelf);

        Host.Click(window.transform, "Tabs/StockLimits_ProductionTabButton");
        Assert.True(panel.activeSelf && !character.activeSelf && !perks.activeSelf);
        // R steps forward and wraps: Production, character, perks, Production again.
        Host.Key(KeyCode.R);
        Assert.True(character.activeSelf && !panel.activeSelf);
        Host.Key(KeyCode.R);
        Assert.True(perks.activeSelf);
        // Played is cleared just before the third R, so exactly one tab_click is expected for that
        // switch.
        LazyAudio.Played.Clear();
        Host.Key(KeyCode.R);
        Assert.True(panel.activeSelf);
        Assert.Equal(new[] { "tab_click" }, LazyAudio.Played);
        // Q steps backward from Production to perks.
        Host.Key(KeyCode.Q);
        Assert.True(perks.activeSelf && !panel.activeSelf);
        // Closed and opened again: the three slim tabs are back at their width, and it reopens where it was.
        Assert.True(window.transform.Find("Tabs").Cast<RectTransform>().Sum(t => t.sizeDelta.x) <= 236f);
        // R returns to Production before Close, so reopening must land on Production.
        Host.Key(KeyCode.R);
        window.Close();
        // After Close the tab's own width is 120 again.
        Assert.Equal(120f, ((RectTransform)tab).sizeDelta.x);
        Host.Window(area.Station("workbench", ZombieType.Crafter));
        Assert.True(panel.activeSelf);

        // A zombie whose station makes nothing to limit gets no tab.
        Host.Window(area.Station("empty_desk"));
        // tab still refers to this window's button, which the empty_desk opening hides.
        Assert.False(tab.gameObject.activeSelf);
    }

    [Fact]
    public void ThePanelShowsEachOutputAndSetsItsLimitModeAndRecipe()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData bench = area.Station("workbench", ZombieType.Crafter);
        // Plank 7 in storage and no limit yet: the row shows Off, Pause mode and Any recipe.
        area.Stock("plank", 7);
        LimitsPanel panel = Host.Tab(bench);
        Transform plank = Host.Row(panel, "plank"), limit = plank.Find("StockLimits_Limit");
        // The title is the station id, the status reads Nothing queued, and an Other recipes
        // section header heads the rows.
        Assert.Equal(new[] { "workbench", "Nothing queued", "Other recipes" },
            Host.Texts(panel, "StockLimits_Title", "StockLimits_Status", "StockLimits_Viewport/StockLimits_Rows/StockLimits_Section"));
        Assert.Equal(new[] { "Plank", "In storage: 7", "Off", "Pause", "Any recipe" },
            Host.Texts(plank, "StockLimits_Name", "StockLimits_Stock", "StockLimits_Limit/Back", "StockLimits_Mode/Back", "StockLimits_MadeFrom/Back"));
        Assert.Equal("gem *", Host.Text(Host.Row(panel, "gem"), "StockLimits_Name"));

        // From Off the first ToRight lands at max 10; then right, right, left step by one, 10, 11,
        // 12, 11, and the stored Limit is 11.
        Host.Hold(limit, "ToRight");
        Assert.Equal("max 10", Host.Text(limit, "Back"));
        Host.Hold(limit, "ToRight");
        Host.Hold(limit, "ToRight");
        Host.Hold(limit, "ToLeft");
        Assert.Equal("max 11", Host.Text(limit, "Back"));
        Assert.Equal(11, Host.Setting(bench, "plank").Limit);

        // The number box opens the game's amount dialog at the current limit; OK sets the number.
        limit.Find("Back").GetComponent<Button>().onClick.Invoke();
        var dialog = LazyUI.GetWindow<UIItemCountWindow>();
        Assert.Equal("Stock limit: Plank", Host.Text(dialog, "GenericWindowLayout/Frame/HeaderGroup/Header"));
        var slider = dialog.GetComponentInChildren<SmartSlider>();
        // The slider opens at the current limit 11; setting 5 and pressing Return closes the
        // dialog and shows max 5.
        Assert.Equal(11, slider.Value);
        slider.Value = 5;
        Host.Key(KeyCode.Return);
        Assert.False(dialog.IsShown);
        Assert.Equal("max 5", Host.Text(limit, "Back"));

        // One step right on each selector: mode goes from Pause to Destroy, recipe from Any recipe
        // to plank_craft, shown by its input Log.
        Host.Click(plank, "StockLimits_Mode/ToRight");
        Host.Click(plank, "StockLimits_MadeFrom/ToRight");
        LimitSetting setting = Host.Setting(bench, "plank");
        Assert.True(setting.Destroy && setting.Recipe == "plank_craft");
        Assert.Equal(new[] { "Destroy", "Log" }, Host.Texts(plank, "StockLimits_Mode/Back", "StockLimits_MadeFrom/Back"));
        // In Destroy mode the queued craft runs although stock 7 is over the limit of 5.
        Host.Queue(bench, "plank_craft");
        Host.Wait(0.6f);
        Assert.Equal("Running, destroying excess", Host.Text(panel, "StockLimits_Status"));
        // Stepping the mode on once more pauses the same craft, and the hover gives the numbers as
        // 7 / 5.
        Host.Click(plank, "StockLimits_Mode/ToRight");
        Host.Wait(0.6f);
        Assert.Equal("Paused: Plank", Host.Text(panel, "StockLimits_Status"));
        Assert.StartsWith("<align=\"left\">Paused: Plank limit reached (7 / 5 in storage).", Host.Hover(panel.transform.Find("StockLimits_Status")));

        // No trim path serves a dweller's bench: Destroy is greyed, and the entry at its limit pauses.
        WgoData joinery = area.Station("joinery");
        // joinery is created with no zombie type; beam 5 against a limit of 5, and the Destroy
        // step leaves the setting false.
        area.Stock("log", 5);
        area.Stock("beam", 5);
        Host.Limit(joinery, "beam", 5);
        Transform beam = Host.Row(panel = Host.Tab(joinery), "beam");
        Host.Click(beam, "StockLimits_Mode/ToRight");
        Assert.False(Host.Setting(joinery, "beam").Destroy);
        CraftElement beams = Host.Queue(joinery, "beam_craft");
        Host.Wait(0.6f);
        // Held at its limit the beam entry never starts, and the status shows the raw id beam.
        Assert.False(beams.IsStarted);
        Assert.Equal("Paused: beam", Host.Text(panel, "StockLimits_Status"));
    }

    [Fact]
    public void LimitsAreCopiedFromOneWorkplaceAndPastedIntoAnother()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData bench = area.Station("workbench", ZombieType.Crafter), carpenter = area.Station("carpenter", ZombieType.Crafter);
        // Two limits on bench: plank 30 with Destroy from plank_from_bark, and nail 50.
        Host.Limit(bench, "plank", 30, destroy: true, recipe: "plank_from_bark");
        Host.Limit(bench, "nail", 50);
        LimitsPanel panel = Host.Tab(bench);
        var paste = panel.transform.Find("StockLimits_PasteButton/Button").GetComponent<LazyButton>();
        // Nothing has been copied yet, so Paste starts disabled with a hover asking for a copy
        // first.
        Assert.False(paste.interactable);
        Assert.Equal("<align=\"left\">Copy the limits of another workplace first.", Host.Hover(paste));
        Host.Click(panel.transform, "StockLimits_CopyButton/Button");
        Assert.Equal("Limits copied: 2", Host.Notification());

        panel = Host.Tab(carpenter);
        // After opening the carpenter's tab the Paste button reports interactable, with a hover
        // naming workbench as the source.
        Assert.True(paste.interactable);
        Assert.StartsWith("<align=\"left\">Paste the limits copied from workbench.", Host.Hover(paste));
        Host.Click(panel.transform, "StockLimits_PasteButton/Button");
        // Of the two copied limits only plank is made at the carpenter: 1 pasted, 1 not made here.
        Assert.Equal("Limits pasted: 1. Not made here: 1", Host.Notification());
        // The carpenter holds no bark recipe: the pasted limit covers any recipe.
        LimitSetting pasted = Host.Setting(carpenter, "plank");
        // On, Destroy and 30 carry over unchanged.
        Assert.True(pasted.On && pasted.Destroy && pasted.Limit == 30 && pasted.Recipe == null);
        Assert.Equal("max 30", Host.Text(Host.Row(panel, "plank"), "StockLimits_Limit/Back"));
    }

    [Fact]
    public void EachSaveSlotKeepsItsLimitsInItsOwnFile()
    {
        Host.NewGame("slot_a");
        WgoData bench = Host.Area().Station("workbench", ZombieType.Crafter);
        // The slot name chooses the file, slot_a.tsv under DataFolder, and lines are keyed by
        // Workplaces.KeyOf of the station.
        string key = Workplaces.KeyOf(bench), file = Path.Combine(Host.DataFolder, "slot_a.tsv");
        var slotA = new SaveSlotData { slotName = "slot_a" };
        Host.Limit(bench, "plank", 20);
        Host.Limit(bench, "nail", 0, destroy: true, on: false);
        // Setting limits writes nothing; the file appears only when the game saves.
        Assert.False(File.Exists(file));
        MainGame.Instance.SaveGame();
        string text = File.ReadAllText(file);
        // Two header lines name the sidecar and its mod, then a format line; each limit is one
        // tab-separated line of key, item, limit or off, and pause or destroy, so the switched-off
        // nail limit is written as off with destroy.
        Assert.StartsWith("#MelviRix sidecar 1\n#MelviRix mod fenvera.StockLimits\n", text);
        Assert.Contains("# Stock Limits settings, format 3\n", text);
        Assert.Contains($"{key}\tplank\t20\tpause\n", text);
        Assert.Contains($"{key}\tnail\toff\tdestroy\n", text);

        // The slot_a save is kept for continuing later; a new game in slot_b starts with an empty
        // store.
        GameSave save = MainGame.Instance.GameSave;
        Host.NewGame("slot_b");
        Assert.True(LimitStore.IsEmpty);
        // Continuing slot_a with its own save reloads both lines and logs the count of 2.
        MainGame.Instance.ContinueGame(slotA, SaveSystem.Load(slotA));
        Assert.Equal(20, Host.Setting(bench, "plank").Limit);
        Assert.Contains("Loaded 2 limit setting(s) for save slot 'slot_a'.", Host.Log);
        // Another playthrough in the slot starts without the file.
        MainGame.Instance.ContinueGame(slotA, new GameSave());
        // A fresh GameSave in the same slot does not match the file, so no limits load and the log
        // names another playthrough.
        Assert.True(LimitStore.IsEmpty);
        Assert.Contains(Host.Log, l => l.StartsWith("slot_a.tsv belongs to another playthrough"));

        // A slot_c file that is no limits file is moved away, not read: it leaves DataFolder and
        // one archive file ending in _slot_c_unreadable.tsv appears.
        File.WriteAllText(Path.Combine(Host.DataFolder, "slot_c.tsv"), "not a limits file\n");
        MainGame.Instance.ContinueGame(new SaveSlotData { slotName = "slot_c" }, save);
        Assert.False(File.Exists(Path.Combine(Host.DataFolder, "slot_c.tsv")));
        Assert.Single(Directory.GetFiles(Path.Combine(Host.DataFolder, "archive"), "*_slot_c_unreadable.tsv"));

        // Removing the save slot removes its limits file with it.
        SaveSystem.Remove(slotA);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void StockCountsStoragesCarriedItemsAndPorterDeliveries()
    {
        Host.NewGame();
        // The plank row totals 15: storages hold 5 + 2 on the shelf = 7, zombies carry 1 + 3 = 4,
        // and 4 are delivered elsewhere, matching the market area's stock.
        Area area = Host.Area(), market = Host.Area("market");
        WgoData bench = area.Station("workbench", ZombieType.Crafter);
        area.Stock("plank", 5);
        area.Stock("plank", 2, area.Storage("shelf"));
        area.Zombie(ZombieType.Worker).CaretakerPortableItem = new Item("plank", 1);
        area.Zombie(ZombieType.workerCarrier).WorkerInventory.Data.AddItem(new Item("plank", 3));
        market.Stock("plank", 4);
        Host.SetRes(area.Station("porter_station", ZombieType.workerPorter), "plank", 1);
        Transform stock = Host.Row(Host.Tab(bench), "plank").Find("StockLimits_Stock");
        Assert.Equal("In storage: 15", Host.Text(stock.parent, "StockLimits_Stock"));
        Assert.Equal("<align=\"left\">In storages: 7\nCarried by zombies: 4\nDelivered elsewhere by porters and transporters: 4", Host.Hover(stock));
    }

    [Fact]
    public void AQueuedCraftAtItsLimitWaitsAndASurplusOneLetsOtherWorkGoFirst()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData bench = area.Station("workbench");
        area.Stock("log", 5);
        area.Stock("plank", 20);
        Host.Limit(bench, "plank", 20);
        // Three plank crafts with stock 20 at limit 20: the entry does not start and carries
        // status 999.
        CraftElement planks = Host.Queue(bench, "plank_craft", 3);
        Host.Wait(0.5f);
        Assert.False(planks.IsStarted);
        Assert.Equal((CraftStatus)999, planks.CraftStatus);
        // Stock set to 19, below the limit, lets the entry start or finish part of its 3 crafts.
        area.Stock("plank", 19);
        Host.Wait();
        Assert.True(planks.IsStarted || planks.amount < 3);

        // Set to destroy at its limit: it waits while the nails can start, and runs once they are gone.
        bench.CraftComponent.CraftElementsQueue.Clear();
        area.Stock("plank", 30);
        area.Stock("iron", 1);
        // Stock 30 over a limit of 20 with Destroy: the plank entry reports 999 while nail_craft,
        // with iron 1 in stock, can start.
        Host.Limit(bench, "plank", 20, destroy: true);
        Host.Wait();
        CraftElement surplus = Host.Queue(bench, "plank_craft"), nails = Host.Queue(bench, "nail_craft");
        Assert.Equal((CraftStatus)999, bench.CraftComponent.GetStartCraftStatus(surplus, null));
        Host.Wait();
        // The nails ran first, 5 of them, then the plank entry ran too, leaving the queue empty.
        Assert.Equal(5, bench.craftInventory.Data.GetTotalCountInInventory("nail"));
        Assert.Empty(bench.CraftComponent.CraftElementsQueue);
    }

    [Fact]
    public void KeepInStockQueuesWhatIsMissingAndTheFactoryPutsRunnableWorkFirst()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData bench = area.Station("workbench", ZombieType.Crafter);
        area.Stock("plank", 4);
        area.Stock("log", 50);
        Host.Limit(bench, "plank", 20);
        // Limit 20 with stock 4 leaves 16 short; at two planks a cycle that is 8 plank_craft,
        // queued as one entry within 3.6 s.
        Host.Wait(3.6f);
        CraftElementBase queued = Assert.Single(bench.CraftComponent.CraftElementsQueue);
        Assert.Equal(("plank_craft", 8), (queued.CraftId, queued.Count));
        Assert.Contains("Keep in stock: queued 8 x plank_craft at workbench (16 missing).", Host.Log);

        ConveyorWgoData factory = area.Factory();
        area.Stock("gear", 4);
        // Gear 4 at limit 4 makes the first factory entry wait, so bolt_craft moves to the front
        // and becomes current.
        Host.Limit(factory, "gear", 4);
        Host.Queue(factory, "gear_craft");
        CraftElement bolts = Host.Queue(factory, "bolt_craft");
        Host.Wait(3.6f);
        Assert.Same(bolts, factory.CraftComponent.CurrentCraftElement);
        Assert.Contains("Factory queue: bolt_craft moved to the front at factory_bench (the first entry waits for its limit).", Host.Log);
    }

    [Fact]
    public void CraftersHoldGardenersLeaveRipeBedsAndExcessIsDestroyed()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData bench = area.Station("workbench", ZombieType.Crafter), farm = area.Station("farm", ZombieType.Gardener);
        var crafter = (ZombieWgoData)bench.Worker;
        area.Stock("log", 5);
        area.Stock("plank", 10);
        // Plank 10 at limit 10 with two queued crafts: the crafter's orders are withdrawn, the
        // bench does not start, and the hold is logged.
        Host.Limit(bench, "plank", 10);
        Host.Queue(bench, "plank_craft", 2);
        crafter.CrafterTryPlaceOrderForCurrentCraftOrStartIt();
        Host.Wait(0.6f);
        Assert.Empty(crafter.CrafterOrders);
        Assert.False(bench.CraftComponent.IsStarted);
        Assert.Contains("Holding orders of the zombie at workbench: its entry is at a limit.", Host.Log);
        // Stock 9, below the limit, releases the orders; the bench starts or has already made
        // planks.
        area.Stock("plank", 9);
        Host.Wait();
        Assert.Contains("Released orders of the zombie at workbench.", Host.Log);
        Assert.True(bench.CraftComponent.IsStarted || bench.craftInventory.Data.GetTotalCountInInventory("plank") > 0);

        // Set to destroy: a cycle's two planks are cut to the one the limit still allows.
        Host.Limit(bench, "plank", 10, destroy: true);
        bench.craftInventory.Data.Inventory.Clear();
        // Stock 9 under limit 10 leaves room for 1, so of the cycle's 2 planks 1 stays in the
        // cleared slot.
        bench.CraftComponent.HandleOutput(new CraftElement("plank_craft", 1, null, null), out bool _);
        Assert.Equal(1, bench.craftInventory.Data.GetTotalCountInInventory("plank"));

        var gardener = (ZombieWgoData)farm.Worker;
        // A gather order on a cabbage bed: at cabbage 6, limit 6, the gardener is given none; at 5
        // it gets the order again.
        area.Zone.AddOrder(new GatherOrder { TargetWgoUniqueId = area.Bed("cabbage").UniqueId });
        area.Stock("cabbage", 6);
        Host.Limit(farm, "cabbage", 6);
        Assert.Null(area.Zone.GetOrderForGardener(gardener, typeof(GatherOrder), null));
        area.Stock("cabbage", 5);
        Host.Wait();
        Assert.IsType<GatherOrder>(area.Zone.GetOrderForGardener(gardener, typeof(GatherOrder), null));
    }

    [Fact]
    public void QueueEntriesAmountWindowsStationsAndBubblesShowThePause()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData bench = area.Station("workbench", ZombieType.Crafter);
        area.Stock("log", 5);
        area.Stock("plank", 1500);
        Host.Limit(bench, "plank", 1250);
        Host.Queue(bench, "plank_craft");
        var view = new GameObject("workbench").AddComponent<Wgo>();
        view.Data = bench;

        var craftWindow = LazyUI.GetWindow<UICraftWindow>();
        craftWindow.Open(new UICraftWindowData { WgoData = bench });
        UIItemCell cell = craftWindow.GetComponentInChildren<UICraftQueueElementWidget>().OutputItem;
        Assert.Equal("StockLimits_Pause", cell.transform.Find("Status").GetComponent<Image>().sprite.name);
        Assert.Equal("1.2k", Host.Text(cell, "StockLimits_Badge/StockLimits_BadgeText"));
        Assert.EndsWith("|<align=\"left\">Paused: Plank limit reached (1500 / 1250 in storage).\n\nChange it in the zombie's Production tab.", Host.Hover(cell));
        craftWindow.Close();

        var amount = LazyUI.GetWindow<UICraftSelectionWindow>();
        amount.Open(new UICraftSelectionWindowData(bench, GameBalance.Me.GetDataOrNull<CraftDef>("plank_craft"), null, null));
        Transform badge = amount.GetComponentInChildren<UICraftSelectionOutputItemCell>().UIItemCell.transform.Find("StockLimits_Badge");
        Assert.Equal("1.2k", Host.Text(badge, "StockLimits_BadgeText"));
        Assert.Equal("<align=\"left\">Plank: max 1250 (1500 in storage)\n\nChange it in the zombie's Production tab.", Host.Hover(badge));
        amount.Close();

        var bubble = LazyUI.GetWindow<UICraftHintWidget>();
        bubble.RedrawCraftHint(new UICraftHintWidgetData { CraftComponent = bench.CraftComponent });
        Host.Wait();
        Assert.Equal(0f, bubble.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(Vector2.zero, ((RectTransform)bubble.transform).sizeDelta);
        Assert.NotNull(GameObject.Find("StockLimits_PauseBadge"));

        area.Stock("plank", 10);
        Host.Wait(2.1f);
        Assert.Equal(1f, bubble.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(new Vector2(48f, 48f), ((RectTransform)bubble.transform).sizeDelta);
        Assert.Null(GameObject.Find("StockLimits_PauseBadge"));
        Object.Destroy(view.gameObject);
    }

    [Fact]
    public void GardenersPlantTheBestSeedAndAStuckCrafterIsFreed()
    {
        Host.NewGame();
        Area area = Host.Area();
        var gardener = (ZombieWgoData)area.Station("farm", ZombieType.Gardener).Worker;
        WgoData bed = area.Bed();
        // Three storages hold 5 seeds each of quality 1, 3 and 2, and the gardener already carries
        // one quality-1 seed.
        foreach (int quality in new[] { 1, 3, 2 }) area.Stock("cabbage_seed:" + quality, 5, area.Storage("seeds" + quality));
        gardener.WorkerInventory.Data.AddItem(new Item("cabbage_seed:1", 1));
        // A star-group order on the base id cabbage_seed accepts any quality; the gardener takes 2
        // of quality 3, the highest, and plants that one.
        var order = new PlantOrder { Item = new Item("cabbage_seed", 2), isStarGroupItem = true, TargetWgoUniqueId = bed.UniqueId };
        Assert.True(gardener.GardenerTryTakeSeedsFromMultiInventory(order));
        Assert.Equal(2, gardener.WorkerInventory.Data.GetTotalCountInInventory("cabbage_seed:3"));
        Assert.True(gardener.GardenerTryStartPlanting(order));
        Assert.Equal("cabbage_seed:3", bed.Inventory.Data.Inventory.Single().id);

        // An ordered craft waits for a delivery while another could start: after 20 s its orders go.
        WgoData bench = area.Station("workbench", ZombieType.Crafter);
        var crafter = (ZombieWgoData)bench.Worker;
        Host.Limit(bench, "stone", 100);
        // plank_from_bark waits for a delivery while nail_craft behind it can start once iron 1 is
        // stocked.
        CraftElement waiting = Host.Queue(bench, "plank_from_bark");
        Host.Queue(bench, "nail_craft");
        crafter.CrafterTryPlaceOrderForCurrentCraftOrStartIt();
        area.Stock("iron", 1);
        SGuid ordered = Assert.Single(crafter.CrafterOrders);
        // At 18 s the order still exists and by 27 s it is withdrawn, bracketing the 20 s release.
        Host.Wait(18f);
        Assert.NotNull(area.Zone.FindOrder(ordered));
        Host.Wait(9f);
        Assert.Null(area.Zone.FindOrder(ordered));
        // Freeing clears the crafter's ordered craft id but keeps the waiting entry queued; only
        // its orders go.
        Assert.Equal("", Traverse.Create(crafter).Field("crafterOrderedCraftId").GetValue<string>());
        Assert.Contains(waiting, bench.CraftComponent.CraftElementsQueue);
        Assert.Contains(Host.Log, l => l.StartsWith("Freed workbench: plank_from_bark was waiting for a delivery that can't arrive (1 order(s) withdrawn)."));
        // The zombie goes on with the free entry.
        Host.Wait();
        // The free nail_craft then runs and yields 5 nails.
        Assert.Equal(5, bench.craftInventory.Data.GetTotalCountInInventory("nail"));
    }

    [Fact]
    public void TheTextsFollowTheGamesLanguage()
    {
        Host.NewGame();
        WgoData bench = Host.Area().Station("workbench", ZombieType.Crafter);
        try
        {
            // With German selected the tab label and the empty-queue status come out translated.
            GameSettings.SetLanguage("de");
            LimitsPanel panel = Host.Tab(bench);
            Assert.Equal("Produktion", Host.Text(panel.GetComponentInParent<UIZombieWorkerWindow>(), "Tabs/StockLimits_ProductionTabButton/Label"));
            Assert.Equal("Nichts in der Warteschlange", Host.Text(panel, "StockLimits_Status"));
            // Strings.Get follows each language switch, and an unknown code such as xx falls back
            // to English; finally restores en for later tests.
            GameSettings.SetLanguage("ja");
            Assert.Equal("生産", Strings.Get("tab"));
            GameSettings.SetLanguage("xx");
            Assert.Equal("Production", Strings.Get("tab"));
        }
        finally { GameSettings.SetLanguage("en"); }
    }
}
