/*
 * Drives the stock-limits feature through a game host in xUnit facts, with each fact starting from
 * Host.NewGame and building areas, stations and stock through the Host and Area helpers. The facts
 * cover the gate that holds a recipe, the grid the limit steps on, the reading and writing of the
 * limits file, how stock is counted, automatic queueing, the cutting of excess output, gardener
 * orders, and the hints and badges in the UI. Most facts follow the same order: set stock, set
 * limits with Host.Limit, then ask the game for a status, advance frames with Engine.Step or
 * Host.Wait, and assert on queues, counts, files, log lines or UI text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FENVERA.FlowCanvasNodes;
using LazyBearTechnology;
using UnityEngine;
using Xunit;

namespace StockLimits.Tests;

/// <summary>
/// Each fact calls Host.NewGame first, so limits, stock and log lines from one fact never reach the
/// next.
/// </summary>
public class Rules
{
    [Fact]
    public void TheGateWeighsEveryOutputHoldsOnlyQueuedWorkAndRestartsAWaitingLoop()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData saw = area.Station("sawmill", ZombieType.Crafter), bench = area.Station("workbench", ZombieType.Crafter);
        area.Stock("beam", 10);
        area.Stock("sawdust", 10);
        area.Stock("iron", 1);
        // Every check asks the station's craft component for the start status, the same question
        // the game asks before it starts a craft; the second argument is always null here.
        CraftStatus Status(CraftElementBase e, WgoData at) => at.CraftComponent.GetStartCraftStatus(e, null);
        // The recipe is added to the saw's queue because the gate only holds queued entries, as
        // the nail checks further down show.
        CraftElement cut = Host.Queue(saw, "sawmill_wood_zombie_craft");
        // One output set to destroy, the other unlimited: runs; both: a surplus with nothing else queued runs;
        // one set to pause at its limit: the whole recipe waits.
        Host.Limit(saw, "beam", 10, destroy: true);
        // Beam is at its limit of 10 with 10 in stock but set to destroy, and sawdust has no
        // limit, so nothing holds the recipe.
        Assert.Equal(CraftStatus.OK, Status(cut, saw));
        Host.Limit(saw, "sawdust", 10, destroy: true);
        Assert.Equal(CraftStatus.OK, Status(cut, saw));
        // Without destroy, sawdust is set to pause, and 10 in stock meets the limit of 10, so the
        // status becomes the held value the assertions use, 999.
        Host.Limit(saw, "sawdust", 10);
        Assert.Equal((CraftStatus)999, Status(cut, saw));
        // Raising the limit to 11 leaves room for one more sawdust above the 10 in stock, so the
        // recipe may start again.
        Host.Limit(saw, "sawdust", 11);
        Assert.Equal(CraftStatus.OK, Status(cut, saw));

        // A limit of 0 is reached with nothing in stock. Not gated: an entry outside the queue, one ordered for an output item.
        Host.Limit(bench, "nail", 0);
        // Nothing is stocked at the bench, so nail's limit of 0 is already met when this entry is
        // queued.
        CraftElement nails = Host.Queue(bench, "nail_craft");
        Assert.Equal((CraftStatus)999, Status(nails, bench));
        // This element has the same recipe but was never added to the queue, so the gate does not
        // check it.
        Assert.Equal(CraftStatus.OK, Status(new CraftElement("nail_craft", 1, null, null), bench));
        // An entry with the OutputItem params type is not held either, even though it is a fresh
        // element.
        Assert.Equal(CraftStatus.OK, Status(new CraftElement("nail_craft", 1, null, new CraftParamsData { craftParamsType = CraftParamsType.OutputItem }), bench));

        // A craft that waits for a zombie is continued from the queue the frame after its release.
        WgoData mine = area.Station("mine", ZombieType.Crafter);
        // The custom resource with "wait_for_zombie_at_mine" marks this craft as one that waits
        // for a zombie. It is queued before stone's limit is set to 0, so the next status check
        // sees it held.
        var wait = new CraftElement("mine_craft", 1, null, new CraftParamsData { customRes = new GameRes { List = { new GameResAtom { type = "wait_for_zombie_at_mine", value = 1 } } } });
        mine.CraftComponent.AddToQueue(wait);
        Host.Limit(mine, "stone", 0);
        Assert.Equal((CraftStatus)999, Status(wait, mine));
        // Raising the limit to 5 releases the craft. Nothing starts it until a frame passes, which
        // is why Engine.Step comes before the IsStarted check.
        Host.Limit(mine, "stone", 5);
        Assert.Equal(CraftStatus.OK, Status(wait, mine));
        Engine.Step();
        Assert.True(wait.IsStarted);
        // The log line shows that the loop restart path, not a direct call, started the craft.
        Assert.Contains("Loop restart: mine_craft at mine: started.", Host.Log);
    }

    [Fact]
    public void TheLimitStepsOnItsGridAndGoesOffBelowZero()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData bench = area.Station("workbench", ZombieType.Crafter);
        // With 37 in stock and the limit off, one hold on ToRight sets the limit to 40.
        area.Stock("nail", 37);
        Transform limit = Host.Row(Host.Tab(bench), "nail").Find("StockLimits_Limit");
        Host.Hold(limit, "ToRight");
        Assert.Equal(40, Host.Setting(bench, "nail").Limit);
        // Each tuple sets a start value, holds one arrow, and expects the result. The step grows
        // with size: 105 goes up to 110 or down to 100, and 1234 goes down to 1200. 99999 does not
        // go higher, and 1 goes down to 0.
        foreach (var (from, arrow, to) in new[] { (99, "ToRight", 100), (105, "ToRight", 110), (105, "ToLeft", 100), (1000, "ToRight", 1100),
                     (1234, "ToLeft", 1200), (99999, "ToRight", 99999), (1, "ToLeft", 0) })
        {
            Host.Limit(bench, "nail", from);
            Host.Hold(limit, arrow);
            Assert.Equal(to, Host.Setting(bench, "nail").Limit);
        }
        // From 0, one more step left turns the limit off, shows "Off", and disables the left
        // arrow.
        Host.Hold(limit, "ToLeft");
        Assert.False(Host.Setting(bench, "nail").On);
        Assert.Equal("Off", Host.Text(limit, "Back"));
        Assert.False(limit.Find("ToLeft").GetComponent<LazyButton>().interactable);
    }

    [Fact]
    public void LimitFilesAreReadByTheirFormatAndANewerOneIsLeftAlone()
    {
        Host.NewGame("files");
        WgoData bench = Host.Area().Station("workbench", ZombieType.Crafter);
        // The limits file sits in Host.DataFolder and is named after the save slot "files", one
        // row per workplace key and item.
        string key = Workplaces.KeyOf(bench), path = Path.Combine(Host.DataFolder, "files.tsv");
        // Wrap adds the sidecar header lines and the end marker. The payload must end with a
        // newline, because the end marker is appended straight after it.
        string Wrap(string payload) => "#MelviRix sidecar 1\n#MelviRix mod fenvera.StockLimits\n" + payload + "#MelviRix end\n";
        // Load writes the text and then continues the slot, so the store is rebuilt from this file
        // on every call.
        void Load(string text)
        {
            Directory.CreateDirectory(Host.DataFolder);
            File.WriteAllText(path, text);
            MainGame.Instance.ContinueGame(new SaveSlotData { slotName = "files" }, MainGame.Instance.GameSave);
        }

        // Format 1: 0 is off, a negative limit reads 0; short rows and odd limits are skipped. Format 3: 0 is a limit.
        Load(Wrap($"{key}\tplank\t0\tpause\n{key}\tnail\t-5\tdestroy\n{key}\tgem\tlots\tpause\n{key}\tlog\n"
                  + $"# Stock Limits settings, format 3\n{key}\tbark\t0\tpause\tplank_from_bark\n{System.Guid.NewGuid()}\tbeam\t7\tpause\n"));
        LimitSetting nail = Host.Setting(bench, "nail"), bark = Host.Setting(bench, "bark");
        Assert.False(Host.Setting(bench, "plank").On || Host.Setting(bench, "gem").On || Host.Setting(bench, "log").On);
        Assert.True(nail.Destroy && !nail.On);
        Assert.True(bark.On && bark.Limit == 0 && bark.Recipe == "plank_from_bark");
        // Saving drops the row whose workplace is missing, so the log counts one and beam never
        // reaches the file.
        MainGame.Instance.SaveGame();
        Assert.Contains("Dropped 1 setting(s) of workplaces that no longer exist.", Host.Log);
        Assert.DoesNotContain("beam", File.ReadAllText(path));

        // A format number above the known ones makes the whole file unreadable, so the store stays
        // empty and the failure is logged with the path.
        string newer = Wrap($"# Stock Limits settings, format 4\n{key}\tplank\t5\tpause\n");
        Load(newer);
        Assert.True(LimitStore.IsEmpty);
        Assert.Contains(Host.Log, l => l.StartsWith("Could not read " + path));
        // Saving after a failed read leaves the unread file exactly as it was instead of
        // overwriting it with an empty store.
        MainGame.Instance.SaveGame();
        Assert.Equal(newer, File.ReadAllText(path));

        // A bare file of the first format is read, and written in the current one at the next save.
        Load($"# Stock Limits settings, format 1\n{key}\tplank\t12\tpause\n");
        Assert.Equal(12, Host.Setting(bench, "plank").Limit);
        MainGame.Instance.SaveGame();
        Assert.StartsWith("#MelviRix sidecar 1\n", File.ReadAllText(path));
        Assert.Contains($"{key}\tplank\t12\tpause\n", File.ReadAllText(path));
    }

    [Fact]
    public void LiftsAndTransportersCountWhatTheyDeliverAndEachInventoryCountsOnce()
    {
        Host.NewGame();
        Area area = Host.Area(), beyond = Host.Area(), storage = Host.Area("conveyor_storage");
        area.Stock("plank", 4);
        // A second storage object shares the chest's inventory, so the 4 planks must still count
        // only once.
        area.Storage("chest_lid").Inventory = area.Chest.Inventory;
        WgoData lift = area.Place(new WgoData(new WGODef { id = "cargo_lift", interactionType = WGODef.InteractionType.CargoElevator }) { Inventory = new Inventory(5) });
        lift.Inventory.Data.AddItem(new Item("plank", 2));
        Host.SetRes(lift, "plank", 1);
        // The lift's custom target points at the chest of another area, whose 3 planks are part of
        // what the lift delivers.
        GameBalance.Me.GetDataOrNull<PorterStationDef>("cargo_lift").customTargets = new List<SGuid> { beyond.Chest.UniqueId };
        beyond.Stock("plank", 3);
        // The conveyor transporter's nest is placed in this area, and the transporter carries one
        // plank.
        area.Zombie(ZombieType.conveyorTransporter, area.Place(new WgoData(new WGODef { id = "nest" }))).ConveyorTransporterPortableItem = new Item("plank", 1);
        storage.Stock("plank", 5);
        // Not counted: a zombie of another area, a porter station with the item switched off.
        beyond.Zombie(ZombieType.workerCarrier).WorkerInventory.Data.AddItem(new Item("plank", 9));
        area.Station("porter_station", ZombieType.workerPorter);
        // Host.Wait lets the world update before the live count is taken.
        Host.Wait();
        Stock stock = StockCounter.CountLive(area.Zone, "plank", null);
        // The expected 4 is the shared chest counted once. The 11 delivered adds up from the
        // lift's 2, the other area's 3, the transporter's 1 and the conveyor storage's 5. The
        // carrier in the other area and the porter station add nothing to Carried.
        Assert.Equal((4, 0, 11), (stock.InStorage, stock.Carried, stock.Delivered));
    }

    [Fact]
    public void KeepInStockFollowsTheChosenRecipeWhatIsInReachAndWhatNeedsIt()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData bench = area.Station("workbench", ZombieType.Crafter), idle = area.Station("workbench");
        foreach (var (item, count) in new[] { ("plank", 4), ("bark", 3), ("log", 50), ("nail", 10), ("iron", 20) }) area.Stock(item, count);
        Host.Queue(bench, "crate_craft");
        // With 4 planks and a limit of 20, 16 are missing; the limit fixes plank_from_bark as the
        // recipe to queue.
        Host.Limit(bench, "plank", 20, recipe: "plank_from_bark");
        // Nothing short, every product set to destroy: a batch of ten anyway.
        Host.Limit(bench, "nail", 5, destroy: true);
        // This workbench was created without a zombie type, and its queue must stay empty although
        // its plank limit is also short.
        Host.Limit(idle, "plank", 20);
        // Host.Wait(3.6f) runs the world long enough for the keep-in-stock pass to act.
        Host.Wait(3.6f);
        // The plank entry was queued for 3, the same as the 3 bark in stock, and placed ahead of
        // crate_craft.
        Assert.Equal(new[] { ("plank_from_bark", 3), ("crate_craft", 1), ("nail_craft", 2) }, bench.CraftComponent.CraftElementsQueue.Select(e => (e.CraftId, e.Count)));
        Assert.Contains("Keep in stock: queued 3 x plank_from_bark at workbench (16 missing), moved 1 place(s) up, ahead of the entries that need it.", Host.Log);
        Assert.Empty(idle.CraftComponent.CraftElementsQueue);
    }

    [Fact]
    public void DestroyCutsWhatMinesSawmillsGardenersAndTheFactoryAdd()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData mine = area.Station("mine"), saw = area.Station("sawmill"), farm = area.Station("farm", ZombieType.Gardener);
        mine.CraftComponent.AddCraft(new CraftElement("mine_craft", 1, null, null));
        area.Stock("stone", 8);
        Host.Limit(mine, "stone", 10, destroy: true);
        // With 8 stone and a limit of 10, finishing the mine craft keeps only enough to reach 10.
        new Flow_FinishZombieMineCraft().FinishCraft(mine, true);
        Assert.Equal(10, area.Count("stone"));
        // A cycle wholly over the limit: nothing kept, and nothing laid beside the mine.
        new Flow_FinishZombieMineCraft().FinishCraft(mine, true);
        Assert.Equal(10, area.Count("stone"));
        Assert.Empty(area.Scene.droppedItems);

        // The saw gets its own inventory so the kept beam can be checked there apart from the area
        // count.
        saw.Inventory = new Inventory(5);
        saw.CraftComponent.AddCraft(new CraftElement("sawmill_wood_zombie_craft", 1, null, null));
        area.Stock("beam", 4);
        Host.Limit(saw, "beam", 5, destroy: true);
        new Flow_FinishZombieSawmillCraft().FinishCraft(saw, true);
        // 4 beams and a limit of 5 leave room for one beam, which stays in the saw's inventory;
        // the sawdust goes to the area.
        Assert.Equal((1, 1), (saw.Inventory.Data.GetTotalCountInInventory("beam"), area.Count("sawdust")));

        var gardener = (ZombieWgoData)farm.Worker;
        gardener.WorkerInventory.Data.AddItem(new Item("cabbage", 6));
        area.Stock("cabbage", 7);
        Host.Limit(farm, "cabbage", 10, destroy: true);
        // The gardener holds 6 cabbages and the area has 7. The put still succeeds, and the area
        // ends at the limit of 10.
        Assert.True(gardener.GardenerTryPutGardenItemsToMultiInventory());
        Assert.Equal(10, area.Count("cabbage"));

        ConveyorWgoData factory = area.Factory();
        Host.Queue(factory, "gear_craft");
        // 4 gears wait in the factory's craft inventory, and 3 are already stored. With a limit of
        // 5, DoJobOut keeps 2 and destroys 2, as the log line states.
        factory.craftInventory.Data.AddItem(new Item("gear", 4));
        factory.CraftComponent.Status = CraftComponentStatus.StorageOutput;
        area.Stock("gear", 3);
        Host.Limit(factory, "gear", 5, destroy: true);
        ((ConveyorWorkbenchComponent)factory.ConveyorComponent).DoJobOut();
        Assert.Equal(5, area.Count("gear"));
        Assert.Contains("Destroyed 2 excess item(s) at factory_bench (factory).", Host.Log);
    }

    [Fact]
    public void FarmsWaitOnSurplusBedsLeaveBedsToBetterGardenersAndShowTheirStop()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData farm = area.Station("farm", ZombieType.Gardener), other = area.Station("farm", ZombieType.Gardener);
        var gardener = (ZombieWgoData)farm.Worker;
        var master = (ZombieWgoData)other.Worker;
        WgoData bed = area.Bed("cabbage_seed:1");
        var gather = new GatherOrder { TargetWgoUniqueId = bed.UniqueId };
        var plant = new PlantOrder { TargetWgoUniqueId = bed.UniqueId };
        area.Zone.AddOrder(gather);
        area.Zone.AddOrder(plant);
        area.Stock("cabbage", 6);
        // Every output of the crop at its limit and set to destroy: other work first, then the bed.
        Host.Limit(farm, "cabbage", 6, destroy: true);
        // The seed items for levels 1 to 3 also get a limit of 0 with destroy, so every output of
        // the crop is covered.
        for (int q = 1; q <= 3; q++) Host.Limit(farm, "cabbage_seed:" + q, 0, destroy: true);
        // The plant order is returned before the gather order on the surplus bed. Once plant is
        // cleared, gather is returned.
        Assert.Same(plant, area.Zone.GetOrderForGardener(gardener, null, null));
        area.Zone.ClearOrders(new List<SGuid> { plant.UniqueId });
        Assert.Same(gather, area.Zone.GetOrderForGardener(gardener, null, null));

        // A free gardener of higher mastery: the bed is left to it only while its own limits let it harvest.
        master.talentData.Add(new ZombieTalentData { id = "talent_green", studiedLevelUps = { "green_1" } });
        master.GardenerState = ZombieWgoData.ZombieGardenerState.ReadyForOrders;
        Host.Limit(farm, "cabbage", 0, on: false);
        // At 6 the other farm's cabbage limit is met, so the master cannot harvest and the bed
        // stays with the first gardener.
        Host.Limit(other, "cabbage", 6);
        Assert.Same(gather, area.Zone.GetOrderForGardener(gardener, null, null));
        // At 60 the master may harvest, so the first gardener gets no order and the gather order
        // is left with no executor.
        Host.Limit(other, "cabbage", 60);
        Assert.Null(area.Zone.GetOrderForGardener(gardener, null, null));
        Assert.Equal(SGuid.Empty, gather.ExecutorUniqueId);

        // An idle gardener with a hoe and the harvest held: the farm's panel and world badge show the stop.
        master.GardenerState = ZombieWgoData.ZombieGardenerState.Idle;
        Host.Limit(farm, "cabbage", 6);
        area.Bed("cabbage_seed:2", WGODef.InteractionType.GardenTablet);
        // The gardener's body item holds a hoe, and equippedHand points at it, which sets up the
        // idle gardener with a hoe that the comment above describes.
        gardener.ZombieItem = new Item("body", 1) { Inventory = { new Item("hoe", 1) } };
        gardener.equippedHand = gardener.ZombieItem.Inventory[0].UniqueId;
        // A scene object with a Wgo bound to the farm is created so a world badge can appear for
        // it; it is destroyed at the end of the fact.
        new GameObject("farm").AddComponent<Wgo>().Data = farm;
        LimitsPanel panel = Host.Tab(farm);
        Host.Wait();
        // The status line names the held crop, and the row path reads the cabbage row's stock
        // text.
        Assert.Equal(new[] { "Paused: Cabbage", "In storage: 6" }, Host.Texts(panel, "StockLimits_Status", "StockLimits_Viewport/StockLimits_Rows/StockLimits_Row_cabbage/StockLimits_Stock"));
        Assert.NotNull(GameObject.Find("StockLimits_PauseBadge"));
        Object.Destroy(GameObject.Find("farm"));
    }

    [Fact]
    public void QueueHintsNameADeferredSurplusAndTheLimitsOfRunningWork()
    {
        Host.NewGame();
        Area area = Host.Area();
        WgoData saw = area.Station("sawmill"), shed = area.Station("workbench");
        area.Stock("beam", 10);
        area.Stock("sawdust", 10);
        // Beam and sawdust are both at their limits and set to destroy. Stone has 50 with nothing
        // stocked, so the mine craft's limit is not reached.
        Host.Limit(saw, "beam", 10, destroy: true);
        Host.Limit(saw, "sawdust", 10, destroy: true);
        Host.Limit(saw, "stone", 50);
        Host.Queue(saw, "sawmill_wood_zombie_craft");
        Host.Queue(saw, "mine_craft");
        var craftWindow = LazyUI.GetWindow<UICraftWindow>();
        craftWindow.Open(new UICraftWindowData { WgoData = saw });
        // One cell per queue widget, in queue order: the saw recipe first, then the mine craft.
        UIItemCell[] cells = craftWindow.GetComponentsInChildren<UICraftQueueElementWidget>().Select(w => w.OutputItem).ToArray();
        // The deferred entry's hint says it waits because all its outputs are at their limits.
        Assert.StartsWith("|<align=\"left\">Waits: other work comes first (all at their limits).\n\nbeam and sawdust (product and byproduct) are both at their limits", Host.Hover(cells[0]));
        // The running entry's hint and its badge show the limit of 50 and the 0 in storage.
        Assert.Equal("|<align=\"left\">stone: max 50 (0 in storage)\n\nChange it in the zombie's Production tab.", Host.Hover(cells[1]));
        Assert.Equal("50", Host.Text(cells[1], "StockLimits_Badge/StockLimits_BadgeText"));
        craftWindow.Close();

        // An idle dweller's station with every limit reached shows the world badge.
        area.Stock("plank", 5);
        // The shed has 5 planks and a plank limit of 5, so every limit set there is reached.
        Host.Limit(shed, "plank", 5);
        new GameObject("shed").AddComponent<Wgo>().Data = shed;
        Host.Wait();
        Assert.NotNull(GameObject.Find("StockLimits_PauseBadge"));
        Object.Destroy(GameObject.Find("shed"));
    }

    [Fact]
    public void EveryLanguageHasEveryTextWithTheEnglishPlaceholdersAndBreaks()
    {
        // Reflection reads the private static Keys and Table fields so each language row can be
        // checked against the key list.
        var keys = (string[])typeof(Strings).GetField("Keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var table = (Dictionary<string, string[]>)typeof(Strings).GetField("Table", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Shape reduces a text to its sorted, distinct single-digit placeholders plus its count of
        // blank-line breaks. For example, "{1} of {0}\n\nok" becomes "{0},{1}/1".
        string Shape(string text) => string.Join(",", Regex.Matches(text, @"\{\d\}").Select(m => m.Value).Distinct().OrderBy(p => p)) + "/" + Regex.Matches(text, "\n\n").Count;
        // This checks both which languages exist and the order Table holds them in.
        Assert.Equal(new[] { "en", "de", "fr", "es", "pt-br", "pl", "ru", "tr", "ja", "ko", "zh-cn" }, table.Keys);
        foreach (var (language, texts) in table)
            for (int i = 0; i < keys.Length; i++)
                Assert.True(!string.IsNullOrWhiteSpace(texts[i]) && Shape(table["en"][i]) == Shape(texts[i]), language + " " + keys[i] + ": " + texts[i]);
    }
}
