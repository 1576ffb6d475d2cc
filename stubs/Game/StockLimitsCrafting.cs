// Stand-in for the game's craft queue as Stock Limits calls it: the crafts a station offers, the start
// check that answers from the station's reach (its area's storages and its worker's pouch), queue entries
// made the way the craft window makes them, the conveyor factory's bench, and the flow nodes that finish a
// mine's, clay pit's, sand pit's or sawmill's cycle into the area's storages. The methods the plugin
// patches are declared with the patched names and parameters and are never inlined, so a patch's effect
// shows. Written from the plugins' calls only.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using FlowCanvas;

public enum CraftParamsType
{
    IndoorPublic,
    OutputItem,
}

/// <summary>How a queue entry was ordered, and its own resources (the wait-for-zombie flags).</summary>
public partial class CraftParamsData
{
    public CraftParamsType craftParamsType;
    public GameRes customRes;
}

/// <summary>What one craft makes at a workplace: the product and its count.</summary>
public partial class CraftOutputPreview
{
    public string id;
    public int count;
}

public partial class CraftDef
{
    public bool skipQueue, isAddToQueueDisabled;
    public bool IsMultipleCraftsDisabled { get; set; }

    /// <summary>The object that must stand in the station's area for the craft to be allowed.</summary>
    public string extensionNeedId;

    /// <summary>The first sure output of the craft with its count (1 when the count has no number).</summary>
    public CraftOutputPreview GetOutputPreview(WgoData wgoData)
    {
        ChanceOutputItem first = outputItems.chanceOutputItems.FirstOrDefault(o => o.chance == null);
        return first == null ? null : new CraftOutputPreview { id = first.id, count = CraftCounts.Of(first.count) };
    }
}

public partial class CraftElementBase
{
    /// <summary>Set when the running cycle passed the start check; cleared when the cycle ends.</summary>
    public bool IsStarted;

    /// <summary>The entry's last start check.</summary>
    public CraftStatus CraftStatus;

    public CraftParamsData ParamsData;

    protected List<NeedItemData> ownRequirements;

    /// <summary>What one craft takes; the def's needs unless the entry was given its own.</summary>
    public List<NeedItemData> Requirements => ownRequirements ?? Def?.needItems ?? new List<NeedItemData>();

    public string CraftId => Def?.id;
    public int Count => amount;
}

/// <summary>A queue entry as the craft window makes it: the craft by id, how many, what it takes.</summary>
public partial class CraftElement : CraftElementBase
{
    public CraftElement(string craftId, int count, List<NeedItemData> needItems, CraftParamsData paramsData)
        : base(GameBalance.Me.GetDataOrNull<CraftDef>(craftId))
    {
        amount = count;
        ownRequirements = needItems;
        ParamsData = paramsData;
    }
}

/// <summary>A queue entry of the conveyor factory's bench.</summary>
public partial class ConveyorCraftElement : CraftElement
{
    public ConveyorCraftElement(string craftId, int count, List<NeedItemData> needItems, CraftParamsData paramsData)
        : base(craftId, count, needItems, paramsData) { }
}

public partial class CraftComponent
{
    /// <summary>The crafts made at the station: those whose craftsIn names its id.</summary>
    public List<CraftDefBase> AvailableCrafts =>
        GameBalance.Me?.craftDefs.FindAll(c => c.craftsIn.Contains((CraftableObject as WgoData)?.id)).ConvertAll(c => (CraftDefBase)c)
        ?? new List<CraftDefBase>();

    /// <summary>The current entry's cycle is running.</summary>
    public bool IsStarted => CurrentCraftElement?.IsStarted == true;

    /// <summary>The current entry waits to start.</summary>
    public bool IsQueueDelayed => CurrentCraftElement != null && !CurrentCraftElement.IsStarted;

    public void AddToQueue(CraftElementBase element) => AddCraft(element);

    /// <summary>Moves the entry one place up; false at the front or when it is not queued.</summary>
    public bool TryElementUpToQueue(CraftElementBase element)
    {
        int index = CraftElementsQueue.IndexOf(element);
        if (index <= 0) return false;
        CraftElementsQueue.Reverse(index - 1, 2);
        return true;
    }

    /// <summary>Allowed when the craft needs no extension or one stands in the station's area.</summary>
    public bool IsCraftAllowedByAttachedExtensions(CraftDef craft)
    {
        WorldZoneData zone = (CraftableObject as WgoData)?.WorldZoneData;
        return string.IsNullOrEmpty(craft.extensionNeedId)
               || zone != null && MainGame.WorldData.GetWgoDataList(craft.extensionNeedId).Any(w => w.WorldZoneData == zone);
    }

    /// <summary>
    /// Whether the entry may start: By_space_res at a conveyor station whose craft inventory is full,
    /// By_need_items when the reach (the given inventories, else the area's storages and the worker's
    /// pouch) lacks what one craft takes, else OK.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CraftStatus GetStartCraftStatus(CraftElementBase craftElement, MultiInventory multiInventory)
    {
        WgoData station = CraftableObject as WgoData;
        Item output = CraftableObject?.CraftableObjectCraftInventory?.Data;
        if (station is ConveyorWgoData && output != null && output.Inventory.Count >= output.inventorySize)
            return CraftStatus.By_space_res;
        multiInventory ??= new MultiInventory(station?.WorldZoneData, (station?.Worker as ZombieWgoData)?.WorkerInventory, true);
        List<ItemDef> members = null;
        foreach (NeedItemData need in craftElement.Requirements)
        {
            int has = need.IsGroup && need.TryGetGroupItemDefs(ref members)
                ? members.Sum(m => multiInventory.GetTotalCount(m.id))
                : multiInventory.GetTotalCount(need.id);
            if (has < need.GetCount(station)) return CraftStatus.By_need_items;
        }
        return CraftStatus.OK;
    }

    /// <summary>Runs the start check on every entry that has not started.</summary>
    public void UpdateQueueElementsCraftStatus()
    {
        foreach (CraftElementBase element in CraftElementsQueue)
            if (!element.IsStarted) element.CraftStatus = GetStartCraftStatus(element, null);
    }

    /// <summary>Starts the current entry when its start check allows it.</summary>
    public void TryContinueFromQueue()
    {
        if (CurrentCraftElement == null) return;
        if (Status == CraftComponentStatus.NoCrafting) Status = CraftComponentStatus.Production;
        TryStart(CurrentCraftElement);
    }

    private bool TryStart(CraftElementBase element)
    {
        if (element.IsStarted) return true;
        element.CraftStatus = GetStartCraftStatus(element, null);
        return element.IsStarted = element.CraftStatus == CraftStatus.OK;
    }
}

/// <summary>The part of a conveyor object that does its conveyor work.</summary>
public partial class ConveyorComponent
{
    public ConveyorWgoData WgoData;
}

/// <summary>The conveyor factory's bench: the belts that feed it, and its finished output sent on.</summary>
public partial class ConveyorWorkbenchComponent : ConveyorComponent
{
    public List<ConveyorWgoData> ConveyorInWgoDataList = new List<ConveyorWgoData>();

    /// <summary>Sends the output waiting in the bench's craft inventory to the area's storages; once it
    /// is all out the bench goes on with its queue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoJobOut()
    {
        Item output = WgoData.CraftableObjectCraftInventory.Data;
        var storages = new MultiInventory(WgoData.WorldZoneData, null, false);
        foreach (Item item in new List<Item>(output.Inventory))
            if (storages.TryAddItem(item) > 0) output.Inventory.Remove(item);
        if (output.Inventory.Count == 0 && WgoData.CraftComponent.Status == CraftComponentStatus.StorageOutput)
            WgoData.CraftComponent.Status = WgoData.CraftComponent.CurrentCraftElement != null ? CraftComponentStatus.Production : CraftComponentStatus.NoCrafting;
    }
}

public partial class ConveyorWgoData
{
    public ConveyorComponent ConveyorComponent;
}

internal static class CraftCounts
{
    /// <summary>A count formula's number, 1 when it has none.</summary>
    internal static int Of(LazyExpression count) =>
        float.TryParse(count?.GetRawExpressionString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? (int)n : 1;

    /// <summary>Ends a zombie station's running cycle: its output goes to the area's storages, the first item
    /// into the wood pile (the station's own inventory) when there is one.</summary>
    internal static void FinishStation(WgoData wgoData, bool giveOutput, bool woodPile)
    {
        CraftElementBase element = wgoData?.CraftComponent?.CurrentCraftElement;
        if (element == null) return;
        if (giveOutput)
        {
            var storages = new MultiInventory(wgoData.WorldZoneData, null, false);
            List<Item> made = element.MakeOutput();
            for (int i = 0; i < made.Count; i++)
            {
                if (woodPile && i == 0 && wgoData.Inventory != null) wgoData.Inventory.AddItemToInventory(made[i], null, true);
                else storages.TryAddItem(made[i]);
            }
        }
        element.progress = 0f;
        element.IsStarted = false;
    }
}

namespace FENVERA.FlowCanvasNodes
{
    /// <summary>Ends a mine's cycle (see CraftCounts.FinishStation).</summary>
    public partial class Flow_FinishZombieMineCraft : FlowNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishCraft(WgoData wgoData, bool giveOutput) => CraftCounts.FinishStation(wgoData, giveOutput, false);
    }

    public partial class Flow_FinishZombieClayCraft : FlowNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishCraft(WgoData wgoData, bool giveOutput) => CraftCounts.FinishStation(wgoData, giveOutput, false);
    }

    public partial class Flow_FinishZombieSandCraft : FlowNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishCraft(WgoData wgoData, bool giveOutput) => CraftCounts.FinishStation(wgoData, giveOutput, false);
    }

    /// <summary>Ends a sawmill's cycle: its product is piled in the wood pile.</summary>
    public partial class Flow_FinishZombieSawmillCraft : FlowNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishCraft(WgoData wgoData, bool giveOutput) => CraftCounts.FinishStation(wgoData, giveOutput, true);
    }
}
