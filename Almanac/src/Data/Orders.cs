using System;
using System.Collections.Generic;
using System.Reflection;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.Data
{
    // The town's order board and its traders, read from the running game. A different game version
    // changes the text, never the code path; what the game no longer has is warned about once and
    // left out.
    internal static class Orders
    {
        /// <summary>
        /// AccessTools.Field gives null when the field is missing; PlayerRes checks for that with
        /// ?. and warns.
        /// </summary>
        private static readonly FieldInfo PlayerResField =
            AccessTools.Field(typeof(PlayerData), "res");
        /// <summary>
        /// Null when the field is missing, and Portrait then falls back to the game's getter.
        /// </summary>
        private static readonly FieldInfo VendorIconField =
            AccessTools.Field(typeof(VendorDef), "icon");

        /// <summary>
        /// Filled by OverridesGet, one entry per resource system type, for the life of the process.
        /// </summary>
        private static readonly Dictionary<Type, bool> overridesGet = new Dictionary<Type, bool>();
        private const string SaleFunction = "ClearTownPalettes("; // the weekly pallet sale
        private const string PerkPrefix = "perk_";

        private static bool constsRead;
        private static string warehouseZone, cellarZone;
        private static string boardWgoId, boardFlag;
        private static string gratitudeRes;

        private static bool logicsRead;
        private static string saleLogicId;  // the logic whose dayNumber is the sale day
        private static string saleDayId;
        private static float saleTime;
        private static string boardDayId;

        private static VendorSystem System
            => Gates.InGame ? MainGame.Instance.GameSave.vendorSystem : null;

        // Shown once the player has used the chalk board, an order is on the board, or any trader's
        // order was finished at least once.
        internal static bool Visible
        {
            get
            {
                VendorSystem system = System;
                if (system == null) return false;
                try
                {
                    // This is checked first, so the order scan is skipped once the player has used
                    // the board.
                    if (MainGame.PlayerData.interactedWithChalkBoardOnce) return true;
                    if (system.currentOrders != null)
                        foreach (SGuid guid in system.currentOrders)
                            if (GuidOf(guid) != Guid.Empty) return true;
                    foreach (Vendor vendor in system.vendors)
                    {
                        if (vendor?.Orders == null) continue;
                        foreach (VendorOrderData order in vendor.Orders)
                            if (order != null && order.IsFinishedOnce) return true;
                    }
                }
                catch (Exception ex)
                {
                    Kit.WarnOnce("Almanac.orders.visible",
                        "Reading the town orders failed; the Orders section stays hidden: " + ex.Message);
                }
                return false;
            }
        }

        // ---------------------------------------------------------------- the board

        // What the shown slots ask for right now, in slot order. Null where nothing is shown, and
        // for a guid that no trader carries; that is reported once.
        internal static List<OrderInfo> Board()
        {
            var board = new List<OrderInfo>();
            VendorSystem system = System;
            if (system?.currentOrders == null) return board;
            try
            {
                Dictionary<Guid, (Vendor Vendor, VendorOrderData Order)> carried = OrdersByGuid(system);
                var pallets = new Pallets();
                // Keyed by the Vendor object, so several orders from one trader share one name and
                // portrait lookup.
                var traders = new Dictionary<Vendor, (string Name, Sprite Portrait)>(); // one lookup each
                for (int i = 0; i < system.currentOrders.Count; i++)
                {
                    Guid guid = GuidOf(system.currentOrders[i]);
                    if (guid == Guid.Empty)
                    {
                        board.Add(null);
                        continue;
                    }

                    // A guid on the board that no trader carries keeps its slot as null, so later
                    // slot indices stay lined up.
                    if (!carried.TryGetValue(guid, out var found))
                    {
                        Kit.WarnOnce("Almanac.orders.unmatched",
                            "Board slot " + i + " names an order that no trader has; it is shown as empty.");
                        board.Add(null);
                        continue;
                    }

                    board.Add(Make(found.Vendor, found.Order, i, pallets, VendorLook(traders, found.Vendor)));
                }

                // This runs after every slot is filled, because the marking needs the whole board.
                // Null entries, from empty slots or orders left out by Make, are skipped.
                MarkSharedPallets(board);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.board", "Reading the order board failed: " + ex.Message);
            }
            return board;
        }

        // Posted orders that are not ready and ask for the same item count the same pallets.
        private static void MarkSharedPallets(List<OrderInfo> board)
        {
            var asks = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (OrderInfo info in board)
                if (info != null && info.Slot >= 0 && !info.Ready)
                    asks[info.ItemId] = asks.TryGetValue(info.ItemId, out int n) ? n + 1 : 1;
            foreach (OrderInfo info in board)
                if (info != null && info.Slot >= 0 && !info.Ready && asks[info.ItemId] > 1)
                    info.SharesPallets = true;
        }

        private static OrderInfo Make(Vendor vendor, VendorOrderData order, int slot, Pallets pallets,
            (string Name, Sprite Portrait) look)
        {
            VendorOrderDef def = GameBalance.Me.GetDataOrNull<VendorOrderDef>(order.id);
            if (def == null || string.IsNullOrEmpty(def.itemId))
            {
                Kit.WarnOnce("Almanac.orders.def." + order.id,
                    "Town order '" + order.id + "' is not in the game data; it is left out.");
                return null;
            }

            var info = new OrderInfo
            {
                Slot = slot,
                Vendor = vendor,
                Data = order,
                Def = def,
                VendorName = look.Name,
                Portrait = look.Portrait,
                ItemId = def.itemId,
                ItemName = Names.ItemName(def.itemId),
                Need = def.count,
                Delivered = order.Count,
                OnPallets = slot >= 0 ? pallets.Count(def.itemId) : 0,
                Urgent = def.isUrgent,
                Renewable = def.isRenewable,
                Ready = slot >= 0 && order.State == VendorOrderState.TurnedIn,
                DoneThisWeek = order.IsFinishedThisWeek,
                DoneOnce = order.IsFinishedOnce,
                Tier = order.Tier,
                TierLocked = vendor.CurTier < order.Tier
            };
            // OnPallets is -1 when the pallets can't be counted, so it adds nothing. For example,
            // 4 delivered with -1 on pallets gives Have 4, and 4 delivered with 3 on pallets gives
            // Have 7.
            info.Have = info.Delivered + Math.Max(0, info.OnPallets);
            info.Gratitude = Gratitude(def);
            // The cash value is base price times count. For example, 12 × 5 gives 60, and an
            // unknown item gives 0.
            int price = Names.Item(def.itemId)?.basePrice ?? 0;
            info.Money = price * def.count;
            info.Status = Status(info, order);
            // Only a posted urgent order that is not turned in gets a deadline.
            if (info.Urgent && slot >= 0 && order.State != VendorOrderState.TurnedIn)
                info.Deadline = DeadlineText(out info.DeadlineDays);
            return info;
        }

        // What the state is. Each of these is something the game said to itself about this order:
        // done this week, sold out for the week, waiting on a trader's tier, shown on the board.
        private static string Status(OrderInfo info, VendorOrderData order)
        {
            // Ready is checked before TurnedIn because Ready needs a slot. An order turned in but
            // not on the board reads as done instead.
            if (info.Ready) return OrdersText.Get("ord_ready");
            if (order.State == VendorOrderState.TurnedIn) return OrdersText.Get("ord_done");
            if (info.DoneThisWeek) return OrdersText.Get("ord_done_week");
            if (info.TierLocked) return OrdersText.Format("ord_locked", info.Tier);
            if (info.Slot < 0)
                return info.Urgent ? OrdersText.Get("ord_urgent") : "";

            // Without a pallet count, only the delivered count is shown, so a shortfall is never
            // claimed from a partial number.
            if (info.OnPallets < 0) return OrdersText.Format("ord_delivered", info.Delivered, info.Need);

            // For example, Need 10, Delivered 4 and OnPallets 3 leave 3 short. Zero or less means
            // the pallets already cover the rest.
            int short_ = info.Need - info.Have;
            if (short_ <= 0)
                return OrdersText.Get(info.Delivered >= info.Need ? "ord_enough_delivered" : "ord_enough");
            return info.Urgent
                ? OrdersText.Format("ord_urgent_short", short_)
                : OrdersText.Format("ord_short", short_);
        }

        // The gratitude an order pays. Most orders leave the reward at zero; an order that gives it
        // gives a formula, and a PPar in it can read one of the player's perks.
        private static int Gratitude(VendorOrderDef def)
        {
            if (def.happinessReward == null || !def.happinessReward.HasExpression) return 0;
            if (Expr.TryEvalInt(def.happinessReward, PerkLookup, out int value)) return value;
            Kit.WarnOnce("Almanac.orders.reward." + def.id,
                "The reward formula of town order '" + def.id + "' can't be read; it shows '?'.");
            // -1 marks a formula that could not be evaluated; the display shows '?' for it.
            return -1;
        }

        // The day the weekly pallet sale comes round, worded off the game's own logic rather than
        // assumed to be Sunday. The icon is the logic's own too.
        private static string DeadlineText(out int days)
        {
            days = -1;
            ReadLogics();
            if (saleDayId == null) return null;
            int? number = DayNumber(saleDayId);
            days = number.HasValue ? DaysUntil(number.Value, saleTime) : -1;

            string head = Names.L("ui_vendor_order_urgent_tooltip") ?? OrdersText.Get("ord_due");
            // With days at -1, the line keeps the day icon but drops the parenthetical.
            string when = days < 0 ? null
                : days == 0 ? OrdersText.Get("ord_today")
                : days == 1 ? OrdersText.Get("ord_tomorrow")
                : OrdersText.Format("ord_in_days", days);
            return head + ": " + Icon(saleDayId) + (when != null ? " (" + when + ")" : "");
        }

        // ---------------------------------------------------------------- the board's state

        // Whether the game still has the flag that says the board can be chalked.
        internal static bool BoardStateKnown
        {
            get
            {
                ReadConsts();
                return boardFlag != null && Gates.InGame;
            }
        }

        internal static bool BoardOpen
        {
            get
            {
                ReadConsts();
                if (boardFlag == null || !Gates.InGame) return false;
                // The resource is a float truncated to int, so 0.5 reads as closed. A resource
                // that can't be read also reads as closed.
                return (int)PlayerRes(boardFlag).GetValueOrDefault() > 0;
            }
        }

        // The game's own line for when the board can be used again, with the day's icon in it.
        internal static string BoardOpenText()
        {
            string text = Names.L("ui_order_possible_days");
            if (text == null) return "";
            string dayId = BoardDayId;
            // The game text holds %1 for the day. With no day found, the text is shown unchanged.
            return dayId == null ? text : text.Replace("%1", Icon(dayId));
        }

        internal static string EmptySlotText()
        {
            string dayId = BoardDayId;
            return OrdersText.Format("ord_empty", dayId != null ? Icon(dayId) : "");
        }

        // The money lying at the order board; -1 when it can't be read.
        internal static int MoneyAtBoard()
        {
            ReadConsts();
            if (boardWgoId == null || !Gates.InGame) return -1;
            try
            {
                WgoData board = MainGame.WorldData.GetWgoData(boardWgoId);
                return board == null ? -1 : board.GetGameResInt("money");
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.money", "Reading the money at the order board failed: " + ex.Message);
                return -1;
            }
        }

        // How much more gratitude the town's quality leaves room for; int.MaxValue when there is no limit
        // or it can't be read.
        internal static int FreeGratitudeRoom()
        {
            ReadConsts();
            if (!Gates.InGame || gratitudeRes == null) return int.MaxValue;
            try
            {
                int quality = MainGame.Instance.GameSave.townSystem.Quality;
                // A quality of zero or below is treated as no limit, not as no room.
                if (quality <= 0) return int.MaxValue;
                float? used = PlayerRes(gratitudeRes);
                // The used amount is truncated before subtracting. For example, quality 50 with
                // 42.7 used leaves 8. Overspending clamps to 0.
                return used.HasValue ? Math.Max(0, quality - (int)used.Value) : int.MaxValue;
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.room", "Reading the town quality failed: " + ex.Message);
                return int.MaxValue;
            }
        }

        internal static string MoneyText(int value)
        {
            try
            {
                return Trading.FormatMoney(value, true, " ", null);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.moneytext", "Formatting money failed: " + ex.Message);
                return value.ToString();
            }
        }

        // ---------------------------------------------------------------- the traders

        internal static List<TraderInfo> Traders()
        {
            var traders = new List<TraderInfo>();
            VendorSystem system = System;
            KnowledgeSystem knowledge = Gates.Knowledge;
            if (system == null || knowledge == null) return traders;
            try
            {
                Dictionary<Guid, int> onBoard = SlotsByGuid(system);
                var pallets = new Pallets();
                var posted = new List<OrderInfo>();
                foreach (Vendor vendor in system.vendors)
                {
                    VendorDef def = vendor == null ? null
                        : GameBalance.Me.GetDataOrNull<VendorDef>(vendor.id);
                    if (vendor == null || def == null) continue;
                    if (!def.townVendor) continue;                                     // the others trade out of town
                    if (!knowledge.IsVendorForOrdersUnlocked(vendor.id)) continue;     // you have not met them
                    if (!HasOrdersInTierData(def)) continue;                           // no orders in any tier
                    Sprite portrait = Portrait(def);
                    // A trader without a portrait is left out, not shown without a picture.
                    if (portrait == null) continue;

                    var trader = new TraderInfo { Vendor = vendor, Name = TraderName(vendor.id), Portrait = portrait };
                    if (vendor.Orders != null)
                        foreach (VendorOrderData order in vendor.Orders)
                        {
                            // An order not on the board gets slot -1. Make then counts no pallets
                            // for it, never marks it Ready and gives it no deadline.
                            int slot = order != null && onBoard.TryGetValue(GuidOf(order.Guid), out int s) ? s : -1;
                            OrderInfo info = order == null
                                ? null
                                : Make(vendor, order, slot, pallets, (trader.Name, portrait));
                            if (info == null) continue;
                            trader.Orders.Add(info);
                            if (slot >= 0) posted.Add(info);
                        }

                    FillLikes(trader, def);
                    traders.Add(trader);
                }

                // Only orders that sit on the board are compared, across all traders, the same as
                // in Board().
                MarkSharedPallets(posted);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.traders",
                    "Reading the traders' orders failed: " + ex.Message);
            }
            return traders;
        }

        // The town traders you have met whose likes this week have a cap and something to buy. A
        // trader with none is left out rather than shown with an empty table.
        internal static List<TraderInfo> Likes()
        {
            var traders = new List<TraderInfo>();
            VendorSystem system = System;
            if (system == null) return traders;
            try
            {
                foreach (Vendor vendor in system.vendors)
                {
                    VendorDef def = vendor == null ? null
                        : GameBalance.Me.GetDataOrNull<VendorDef>(vendor.id);
                    // This gate uses HasMetTrader, unlike Traders(), which needs the orders window
                    // to have the trader unlocked.
                    if (vendor == null || def == null || !def.townVendor || !HasMetTrader(vendor)) continue;
                    Sprite portrait = Portrait(def);
                    if (portrait == null) continue;

                    var trader = new TraderInfo { Vendor = vendor, Name = TraderName(vendor.id), Portrait = portrait };
                    FillLikes(trader, def);
                    if (trader.LikesLeft.HasValue && trader.Liked.Count > 0) traders.Add(trader);
                }
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.likes", "Reading the traders' likes failed: " + ex.Message);
            }
            return traders;
        }

        // Met when the book says so, when the trader's lock in the orders window is lifted, or when
        // the trader is past its starting tier or was pleased this week.
        internal static bool HasMetTrader(Vendor vendor)
        {
            try
            {
                VendorDef def = GameBalance.Me.GetDataOrNull<VendorDef>(vendor.id);
                if (def == null) return false;
                if (Store.HasMet(vendor.id)) return true;
                // The orders-window unlock counts only for traders that start out locked there.
                if (def.lockedByDefaultInOrdersWindow && (Gates.Knowledge?.IsVendorForOrdersUnlocked(vendor.id) ?? false))
                    return true;
                // Moving past the starting tier or any gratitude used this week also counts as
                // met.
                return vendor.CurTier > def.startTier || vendor.UsedHappinessThisWeek > 0f;
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.met", "Checking a trader failed: " + ex.Message);
                return false;
            }
        }

        // what a trader will pay extra for, and what is left of the week's room to like you.
        // vendor.CurTier is the tier they are at now, and the cap and prices are the tier that is
        // for.
        private static void FillLikes(TraderInfo trader, VendorDef def)
        {
            Vendor vendor = trader.Vendor;
            // CurTier is 1-based. Tier 1 reads tierDataList[0], and a tier outside the list leaves
            // LikesLeft null.
            if (def.tierDataList == null || vendor.CurTier < 1 || vendor.CurTier > def.tierDataList.Count) return;

            VendorTierData tier = def.tierDataList[vendor.CurTier - 1];
            if (tier?.happinessCap == null || !tier.happinessCap.HasExpression
                || tier.townVendorProductInfos == null || tier.townVendorProductInfos.Count == 0) return;

            if (!Expr.TryEvalInt(tier.happinessCap, PerkLookup, out int cap))
            {
                Kit.WarnOnce("Almanac.orders.cap." + vendor.id,
                    "The likes limit of trader '" + vendor.id + "' can't be read; its likes are left out.");
                return;
            }
            // A zero or negative cap leaves LikesLeft null, so Likes() drops the trader.
            if (cap <= 0) return;
            // For example, cap 30 with 12.5 used this week leaves 18. Using more than the cap
            // shows 0.
            trader.LikesLeft = Math.Max(0, cap - (int)vendor.UsedHappinessThisWeek);

            foreach (TownVendorProductInfo info in tier.townVendorProductInfos)
            {
                if (info == null || string.IsNullOrEmpty(info.itemId) || Names.Item(info.itemId) == null) continue;
                // Items sold beyond the wanted count clamp the remainder to 0. For example,
                // wanting 5 with 7 already sold leaves 0.
                int liked = (int)(vendor.SoldItemsWithHappinessThisWeek
                    ?.GetWithoutSystemsCheck(info.itemId, 0f) ?? 0f);
                trader.Liked.Add((
                    info.itemId,
                    Math.Max(0, info.itemCount - liked),
                    info.itemCount,
                    info.perOne));
            }
        }

        // the likes limit of a tier, straight from the game's balance table
        internal static int? GratitudeCap(VendorDef def, int tier)
        {
            VendorTierData data = Sources.TierData(def, tier);
            if (data?.happinessCap == null || !data.happinessCap.HasExpression) return null;
            if (!Expr.TryEvalInt(data.happinessCap, PerkLookup, out int cap))
            {
                Kit.WarnOnce("Almanac.orders.cap." + def.id,
                    "The likes limit of trader '" + def.id + "' can't be read; its likes are left out.");
                return null;
            }
            // Unlike FillLikes, a zero or negative cap is returned as it is.
            return cap;
        }

        // Whether any tier of a trader has orders; a tier may carry a null list.
        private static bool HasOrdersInTierData(VendorDef def)
        {
            if (def.tierDataList == null) return false;
            foreach (VendorTierData tier in def.tierDataList)
                if (tier?.orders != null && tier.orders.Count > 0) return true;
            return false;
        }

        private static string TraderName(string vendorId)
        {
            string name = Names.L(vendorId);
            if (name != null) return name;
            foreach (TownBuildingDef building in GameBalance.Me.townBuildingDefs)
                if (building != null && building.vendorId == vendorId && (name = Names.TownBuildingName(building)) != null)
                    return name;
            // With no localized name and no building that names one, the trader gets an empty
            // name, not its id.
            return "";
        }

        private static Sprite Portrait(VendorDef def)
        {
            try
            {
                if (VendorIconField == null)
                {
                    Kit.WarnOnce("Almanac.orders.icon", "VendorDef.icon is gone; trader portraits come from the game's getter.");
                    return def.Icon;
                }
                object path = VendorIconField.GetValue(def);
                // The icon field holds the id of a world-object definition whose portrait is used.
                // An empty id gives no portrait.
                WGODef wgo = path is string name && name.Length > 0
                    ? GameBalance.Me.GetDataOrNull<WGODef>(name) : null;
                return wgo == null ? null : Names.Sprite(wgo.portrait);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.portrait", "Reading a trader portrait failed: " + ex.Message);
                return null;
            }
        }

        private static (string Name, Sprite Portrait) VendorLook(
            Dictionary<Vendor, (string, Sprite)> cache, Vendor vendor)
        {
            if (!cache.TryGetValue(vendor, out var look))
            {
                // One name and portrait per trader, looked up once for the whole board.
                VendorDef def = GameBalance.Me.GetDataOrNull<VendorDef>(vendor.id);
                look = (TraderName(vendor.id), def == null ? null : Portrait(def));
                cache[vendor] = look;
            }
            return look;
        }

        // ---------------------------------------------------------------- the town

        // The boxes on the town pallets in the warehouse and its cellar, counted once per item.
        private sealed class Pallets
        {
            private readonly WorldZoneData warehouse, cellar;
            private readonly Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);

            internal Pallets()
            {
                ReadConsts();
                WorldData world = MainGame.WorldData;
                warehouse = warehouseZone == null ? null : world.GetWorldZoneDataById(warehouseZone);
                cellar = cellarZone == null ? null : world.GetWorldZoneDataById(cellarZone);
                if (warehouse == null || cellar == null)
                    Kit.WarnOnce("Almanac.orders.zones", "The warehouse areas were not found; orders show what was delivered, without the pallets.");
            }

            internal int Count(string itemId)
            {
                // Both zones are needed. With either missing, every count is -1, the "can't count"
                // value the callers test for.
                if (warehouse == null || cellar == null) return -1;
                if (counts.TryGetValue(itemId, out int n)) return n;
                try
                {
                    n = warehouse.CountItemsOnTownPalettes(itemId) + cellar.CountItemsOnTownPalettes(itemId);
                }
                catch (Exception ex)
                {
                    Kit.WarnOnce("Almanac.orders.pallets", "Counting the boxes on the town pallets failed: " + ex.Message);
                    n = -1;
                }
                // Failures are cached as -1 too, so one item is tried once per Pallets. A new
                // Pallets is made for each Board() or Traders() call, so counts are fresh each
                // time.
                counts[itemId] = n;
                return n;
            }
        }

        private static Guid GuidOf(SGuid guid)
        {
            // Guid.Empty stands for "no order" here, so a missing id and one that fails to parse
            // both read as an empty slot.
            if (guid == null || string.IsNullOrEmpty(guid.Id)) return Guid.Empty;
            try { return guid.Guid; }
            catch (Exception) { return Guid.Empty; }
        }

        private static Dictionary<Guid, (Vendor Vendor, VendorOrderData Order)> OrdersByGuid(VendorSystem system)
        {
            var map = new Dictionary<Guid, (Vendor, VendorOrderData)>();
            foreach (Vendor vendor in system.vendors)
            {
                if (vendor?.Orders == null) continue;
                foreach (VendorOrderData order in vendor.Orders)
                {
                    Guid guid = order == null ? Guid.Empty : GuidOf(order.Guid);
                    // The first trader carrying a guid keeps it. A duplicate guid later in the
                    // list is ignored.
                    if (guid != Guid.Empty && !map.ContainsKey(guid)) map[guid] = (vendor, order);
                }
            }
            return map;
        }

        private static Dictionary<Guid, int> SlotsByGuid(VendorSystem system)
        {
            var map = new Dictionary<Guid, int>();
            if (system.currentOrders == null) return map;
            for (int i = 0; i < system.currentOrders.Count; i++)
            {
                Guid guid = GuidOf(system.currentOrders[i]);
                // When the same guid appears in two slots, it maps to the lower slot.
                if (guid != Guid.Empty && !map.ContainsKey(guid)) map[guid] = i;
            }
            return map;
        }

        // The game's own constants, read once and left null where the game dropped them.
        private static void ReadConsts()
        {
            if (constsRead) return;
            // The flag is set before reading, so a constant that is missing is looked for and
            // warned about once, not on every frame.
            constsRead = true;
            warehouseZone = Const(typeof(VendorSystem), "WAREHOUSE_ZONE_ID");
            cellarZone = Const(typeof(VendorSystem), "WAREHOUSE_CELLAR_ID");
            boardWgoId = Const(typeof(TownSystem), "CHALK_BOARD_ID");
            boardFlag = Const(typeof(LazyConsts), "CHULK_BOARD_ENABLED_RES_NAME");
            gratitudeRes = Const(typeof(LazyConsts), "HAPPINESS_KEY");
        }

        private static string Const(Type type, string name)
        {
            try
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Static);
                // Only a const field with a non-empty string is taken. A static readonly field or
                // an empty value counts as gone.
                if (field != null && field.IsLiteral && field.GetRawConstantValue() is string s && s.Length > 0)
                    return s;
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.const." + name,
                    "Reading the game's constant " + type.Name + "." + name + " failed: " + ex.Message);
                return null;
            }
            // This uses the same key as the failure warning, so each constant is reported at most
            // once.
            Kit.WarnOnce("Almanac.orders.const." + name,
                "The game's constant " + type.Name + "." + name + " is gone; the Orders line that needs it is hidden.");
            return null;
        }

        // The logics: the pallet sale and the chalking, each on the day the game defined for it.
        private static void ReadLogics()
        {
            // The flag is set only once the balance table exists. A call made before the game data
            // is loaded returns without marking, so it is tried again later.
            if (logicsRead || GameBalance.Me == null) return;
            logicsRead = true;
            ReadConsts();
            // The flag name is wrapped in quotes so it matches only as a string literal in an
            // expression, not as part of a longer name.
            string flag = boardFlag == null ? null : "\"" + boardFlag + "\"";
            foreach (GameLogicDef logic in GameBalance.Me.gameLogicsDefs)
            {
                if (logic?.execExpressions == null || string.IsNullOrEmpty(logic.dayNumber)) continue;
                // A logic whose day id does not resolve to a number is skipped, so saleDayId and
                // boardDayId always name a day DayNumber can read.
                if (!DayNumber(logic.dayNumber).HasValue) continue;
                foreach (LazyExpression expression in logic.execExpressions)
                {
                    string raw = Expr.Raw(expression);
                    // The first logic that calls the sale function wins. Later logics that also
                    // call it do not move the day.
                    if (saleDayId == null && raw.Contains(SaleFunction))
                    {
                        saleLogicId = logic.id;
                        saleDayId = logic.dayNumber;
                        saleTime = logic.dayTime;
                    }
                    if (boardDayId == null && flag != null && raw.Contains(flag))
                        boardDayId = logic.dayNumber;
                }
            }
            if (saleDayId == null)
                Kit.WarnOnce("Almanac.orders.sale", "The weekly pallet sale was not found in the game data; urgent orders show no deadline.");
        }

        // The day the board opens again, else the sale day.
        private static string BoardDayId { get { ReadLogics(); return boardDayId ?? saleDayId; } }

        private static int? DayNumber(string dayId)
        {
            ConstDef def = GameBalance.Me.GetDataOrNull<ConstDef>(dayId);
            return def == null ? (int?)null : def.IntValue;
        }

        // Days from now to the next time "day time" is. The environment knows today's day number,
        // so a day that has gone by this morning counts as the coming week. -1 when the calendar
        // won't say.
        private static int DaysUntil(int dayNumber, float dayTime)
        {
            try
            {
                EnvironmentData env = MainGame.Instance.GameSave.environmentData;
                // Today counts only while its time of day is still ahead. Once the sale hour has
                // passed this morning, the search falls through to the same weekday next week.
                if (env.CurrentDayNumber == dayNumber && env.TimeOfDay < dayTime) return 0;
                if (env.NextDayNumber == dayNumber) return 1;
                int next = env.GetDiffInDaysBetweenCurrentAndNext();
                // This looks from the day after tomorrow up to twelve days past it, so d = 1 means
                // two days away. A day number not found in that span gives -1.
                for (int d = 1; d <= 12; d++)
                    if (env.GetDayNumberFromDay(env.Day + next + d) == dayNumber) return d + 1;
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.days", "Reading the calendar failed: " + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// This is a TextMeshPro sprite tag. It renders only if the sprite asset has a sprite named
        /// with this day id.
        /// </summary>
        private static string Icon(string spriteName)
            => "<sprite name=\"" + spriteName + "\">";

        // Lets a formula's PPar read the player's perks; anything else is left unknown.
        private static readonly Expr.Lookup PerkLookup = (function, name) =>
            function == "PPar" && name.StartsWith(PerkPrefix, StringComparison.Ordinal) ? PlayerRes(name) : null;

        // "How much does the player have of X". The game's getter for one of the game's resources; a
        // GameResSystemBase subclass that overrides Get is handed back as unknown, not as zero. Null
        // where the game table will not say.
        internal static float? PlayerRes(string name)
        {
            PlayerData player = MainGame.PlayerData;
            if (player == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                var res = PlayerResField?.GetValue(player) as GameRes;
                if (res == null)
                {
                    Kit.WarnOnce("Almanac.orders.res", "The player's resources can't be read; order rewards show their base value.");
                    return null;
                }
                if (res.GameResSystems.TryGetValue(name, out GameResSystemBase system) && system != null)
                    return OverridesGet(system.GetType()) ? null : system.Get();
                // A name with no resource system reads the stored value, and a missing one reads
                // 0.
                return res.GetWithoutSystemsCheck(name, 0f);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.orders.res", "Reading a player resource failed: " + ex.Message);
                return null;
            }
        }

        private static bool OverridesGet(Type type)
        {
            if (!overridesGet.TryGetValue(type, out bool overrides))
            {
                MethodInfo get = type.GetMethod("Get", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // A type with no public parameterless Get is counted as overriding, so its value
                // is reported as unknown.
                overrides = get == null || get.DeclaringType != typeof(GameResSystemBase);
                overridesGet[type] = overrides;
            }
            return overrides;
        }
    }
}
