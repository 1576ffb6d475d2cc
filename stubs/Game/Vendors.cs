// Stand-in for the game's traders and town: trader definitions with their tiers, the save's traders and
// their orders on the town board, money formatting and the vendor window's data, and the town's own
// buildings. Plain bodies written from the plugins' calls; no game data: the save's traders start empty
// and a run fills them.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>An order's state. TurnedIn and Finished both name an order that was handed in.</summary>
public enum VendorOrderState
{
    None,
    TurnedIn,
    Finished = TurnedIn,
}

public partial class VendorProductData
{
    public string itemId;

    /// <summary>How many the trader restocks; whether the trader sells and buys the item.</summary>
    public int baseCount;
    public bool isSelling = true, isBuying = true;
}

public partial class TownVendorProductInfo
{
    public string itemId;
    public int itemCount;
    public float perOne;
}

public partial class VendorTierData
{
    public List<VendorProductData> vendorProducts = new List<VendorProductData>();
    public List<string> newProducts = new List<string>();
    public List<string> orders = new List<string>();
    public List<TownVendorProductInfo> townVendorProductInfos = new List<TownVendorProductInfo>();
    public int dailyMoneyIncome;
    public LazyExpression happinessCap;

    public VendorProductData GetProduct(string itemId) => vendorProducts.FirstOrDefault(p => p?.itemId == itemId);
    public bool HasProduct(string itemId) => GetProduct(itemId) != null;
    public bool IsSellingProduct(string itemId) => GetProduct(itemId)?.isSelling ?? false;
    public bool IsBuyingProduct(string itemId) => GetProduct(itemId)?.isBuying ?? false;
}

public partial class VendorDef : BalanceBaseObject
{
    public bool townVendor;
    public bool lockedByDefaultInOrdersWindow;
    public int startTier = 1;
    public List<VendorTierData> tierDataList = new List<VendorTierData>();

    /// <summary>The id of the world object whose portrait is the trader's.</summary>
    private string icon;

    public Sprite Icon { get; set; }
}

public partial class VendorOrderDef : BalanceBaseObject
{
    public string itemId;
    public int count;
    public bool isUrgent;
    public bool isRenewable;
    public LazyExpression happinessReward;
}

public partial class VendorOrderData
{
    public string id;
    public SGuid Guid = SGuid.New();
    public int Count;
    public int Tier = 1;
    public VendorOrderState State;
    public bool IsFinishedOnce;
    public bool IsFinishedThisWeek;
}

/// <summary>A trader in the save.</summary>
public partial class Vendor
{
    public string id;
    public int CurTier = 1;
    public int CurMoney;
    public Inventory Inventory;
    public List<VendorOrderData> Orders = new List<VendorOrderData>();
    public float UsedHappinessThisWeek;
    public GameRes SoldItemsWithHappinessThisWeek;

    /// <summary>The item's base price; the trader's stock and the direction of the deal don't change it here.</summary>
    public int CurPrice(VendorProductData product, bool isSelling, int count) =>
        GameBalance.Me.GetDataOrNull<ItemDef>(product.itemId)?.basePrice ?? 0;

    public int CurBaseCount(VendorProductData product) => product.baseCount;
}

public partial class VendorSystem
{
    public const string WAREHOUSE_ZONE_ID = "warehouse";
    public const string WAREHOUSE_CELLAR_ID = "warehouse_cellar";

    public List<Vendor> vendors = new List<Vendor>();

    /// <summary>The order board's slots: the guid of the order shown in each, empty where none is.</summary>
    public List<SGuid> currentOrders = new List<SGuid>();

    public Vendor GetVendor(string vendorId) => vendors.FirstOrDefault(v => v?.id == vendorId);

    public bool IsOrderFinished(string orderId) =>
        vendors.Any(v => v?.Orders != null && v.Orders.Any(o => o != null && o.id == orderId && o.IsFinishedOnce));
}

public partial class TownSystem
{
    public const string CHALK_BOARD_ID = "chalk_board";

    public int Quality;
}

public partial class TownBuildingDef : BalanceBaseObject
{
    public string vendorId;
    public string lvlUpId;
    public string BuildResultIcon;
    public bool isNeedsUnlock;
    public List<string> craftsIn = new List<string>();
    public List<NeedItemData> needItems = new List<NeedItemData>();
    public List<LazyExpression> onCraftEndExpressions = new List<LazyExpression>();
}

/// <summary>What the vendor window shows.</summary>
public partial class UIVendorWindowData
{
    public Vendor Vendor;
}

public static partial class Trading
{
    /// <summary>Money as text; with grouped set, thousands are parted by the separator.</summary>
    public static string FormatMoney(int money, bool grouped = false, string separator = " ", object color = null) =>
        grouped ? money.ToString("#,0", new NumberFormatInfo { NumberGroupSeparator = separator ?? "" }) : money.ToString(CultureInfo.InvariantCulture);

    /// <summary>Fills the vendor window's data for the trader.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FillVendorWindowData(UIVendorWindowData vendorWindowData, string vendorId)
    {
        vendorWindowData.Vendor = MainGame.Instance.GameSave.vendorSystem.GetVendor(vendorId);
    }
}

public partial class GameBalance
{
    /// <summary>The town orders, for GetDataOrNull&lt;VendorOrderDef&gt;.</summary>
    public List<VendorOrderDef> vendorOrderDefs = new List<VendorOrderDef>();
}

public partial class GameSave
{
    public VendorSystem vendorSystem = new VendorSystem();
    public TownSystem townSystem = new TownSystem();
}

public partial class PlayerData
{
    public bool interactedWithChalkBoardOnce;
}
