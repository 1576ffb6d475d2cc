/*
 * Gathers what the Traders page shows about the game's traders, reading the live vendor state from
 * the save and the static vendor, shop and quest data from GameBalance. Listed builds the roster,
 * and Of builds one TraderSheet by running a series of named parts, each guarded by Part so that
 * one failing read leaves only that part empty. The parts run in a fixed order: the head must
 * yield a name and a portrait before anything else is read, likes must be filled before buys
 * because FillBuys reads them, and tiers and rises rely on the MaxTier and OnBoard values set
 * earlier. The map of which quests raise which trader is built once and kept in a static field for
 * the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using MelviRix;
using UnityEngine;

namespace Almanac.Data
{
    // Everything the Traders page says about one trader, gathered once and then read as many times as the player likes.
    internal sealed class TraderSheet
    {
        internal string VendorId = "";
        internal Vendor Vendor;
        internal VendorDef Def;
        internal string Name = "";
        internal Sprite Portrait;
        /// <summary>
        /// When false, Of returns after the head and board parts, so coins, likes, sells, buys,
        /// tiers, rises and worth keep their defaults.
        /// </summary>
        internal bool Met;
        internal bool OnBoard;
        /// <summary>
        /// Tier is the vendor's CurTier when the sheet was built, StartTier comes from the def, and
        /// MaxTier comes from the MaxTier method below.
        /// </summary>
        internal int Tier;
        internal int MaxTier;
        internal int StartTier;
        internal int Coins;
        internal int Income;
        internal readonly List<SellRow> Sells = new List<SellRow>();
        internal readonly List<BuyRow> Buys = new List<BuyRow>();
        internal readonly List<TierRow> Tiers = new List<TierRow>();
        /// <summary>
        /// True when any tier, not only the current one, sells a shown item, so it can be true
        /// while Sells is empty.
        /// </summary>
        internal bool SellsAtAll;
        internal bool BuysAtAll;
        /// <summary>
        /// Stays null for a trader not yet met, or when the rises part failed.
        /// </summary>
        internal RiseInfo Rises;
        internal TraderInfo Board;
        internal TraderInfo Likes;
        // How much a trader would pay you for what is already in your pack. Null until worked out.
        internal (int items, int gold, int coins)? Worth;
    }

    /// <summary>
    /// One entry of the roster that Listed returns.
    /// </summary>
    internal sealed class ListedTrader
    {
        internal Vendor Vendor;
        internal string Name = "";
        internal Sprite Portrait;
        internal bool OnBoard;
        internal bool Met;
    }

    internal static class TraderSheets
    {
        /// <summary>
        /// Null outside a running game; Listed and Of both check for this and return an empty list
        /// or null.
        /// </summary>
        private static VendorSystem System => Gates.InGame ? MainGame.Instance.GameSave.vendorSystem : null;

        // A seed stock smaller than this shows as sold out.
        internal const int MinSeedStock = 4;

        // The game's tier badge: the icon is comm-header_2-type_icon-star_tier_{tier}, the label is ui_vendor_tier_{tier}.
        internal const string TierIconPattern = "comm-header_2-type_icon-star_tier_{0}";
        internal const string TierNameKey = "ui_vendor_tier_";

        /// <summary>
        /// For example, tier 3 gives the key ui_vendor_tier_3, with digits written in the invariant
        /// culture, looked up through Names.L.
        /// </summary>
        internal static string TierName(int tier)
        {
            return Names.L(TierNameKey + tier.ToString(CultureInfo.InvariantCulture));
        }

        internal static Sprite TierIcon(int tier)
        {
            return Names.Sprite(string.Format(CultureInfo.InvariantCulture, TierIconPattern, tier));
        }

        // Every trader on the board, then every other trader already met; one without a name or a portrait is left out.
        internal static List<ListedTrader> Listed()
        {
            List<ListedTrader> all = new List<ListedTrader>();
            VendorSystem system = System;
            if (system == null) return all;
            // Ordinal set of board trader ids, so the second loop cannot add a trader a second
            // time.
            HashSet<string> onBoard = new HashSet<string>(StringComparer.Ordinal);
            // A single try covers both loops, so an exception returns whatever entries were
            // already added, and the warning is shown only once.
            try
            {
                foreach (TraderInfo info in Orders.Traders())
                {
                    // Board traders are listed whether or not they have been met; their Met flag
                    // is read separately.
                    onBoard.Add(info.Vendor.id);
                    all.Add(new ListedTrader
                    {
                        Vendor = info.Vendor, Name = info.Name, Portrait = info.Portrait,
                        OnBoard = true, Met = Orders.HasMetTrader(info.Vendor),
                    });
                }
                foreach (Vendor vendor in system.vendors)
                {
                    if (vendor == null) continue;
                    // Traders off the board are listed only when met and only when both a name and
                    // a portrait resolve.
                    if (string.IsNullOrEmpty(vendor.id) || onBoard.Contains(vendor.id)) continue;
                    if (!Orders.HasMetTrader(vendor)) continue;
                    string name = Sources.TraderName(vendor.id);
                    Sprite portrait = Sources.TraderIcon(vendor.id);
                    if (name == null || portrait == null) continue;
                    all.Add(new ListedTrader { Vendor = vendor, Name = name, Portrait = portrait, OnBoard = false, Met = true });
                }
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.trader.list", "Reading the traders failed: " + ex.Message); }
            return all;
        }

        // One trader's sheet, each part read on its own; null when the game cannot say.
        internal static TraderSheet Of(string vendorId, StockSnapshot stock)
        {
            VendorSystem system = System;
            if (system == null || string.IsNullOrEmpty(vendorId)) return null;
            // Both the live vendor and its balance definition are needed; if either is missing
            // there is no sheet.
            Vendor vendor = system.GetVendor(vendorId);
            VendorDef def = GameBalance.Me.GetDataOrNull<VendorDef>(vendorId);
            if (vendor == null || def == null) return null;
            TraderSheet s = new TraderSheet { VendorId = vendorId, Vendor = vendor, Def = def };

            Part("head", delegate
            {
                s.Name = Sources.TraderName(vendorId) ?? "";
                s.Portrait = Sources.TraderIcon(vendorId);
                s.Met = Orders.HasMetTrader(vendor);
                s.Tier = vendor.CurTier;
                s.StartTier = def.startTier;
                s.MaxTier = MaxTier(def, vendor.CurTier);
            });
            // Name starts as an empty string, so a failed head part also ends here with null,
            // which matches the rule Listed applies.
            if (s.Name.Length == 0 || s.Portrait == null) return null;

            Part("board", delegate
            {
                // The loop does not break, so if the board lists the same trader twice, the last
                // entry wins.
                foreach (TraderInfo info in Orders.Traders())
                {
                    if (info.Vendor.id != vendorId) continue;
                    s.Board = info;
                    s.OnBoard = true;
                }
            });
            if (!s.Met) return s; // what sells there is not yet known

            Part("coins", delegate
            {
                s.Coins = vendor.CurMoney;
                // Income is the current tier's daily income, or 0 when that tier has no data.
                s.Income = Sources.TierData(def, vendor.CurTier)?.dailyMoneyIncome ?? 0;
            });
            // Runs before buys, because FillBuys reads s.Likes to attach the remaining likes to
            // its rows.
            Part("likes", delegate
            {
                foreach (TraderInfo info in Orders.Likes())
                    if (info.Vendor.id == vendorId) s.Likes = info;
            });
            Part("sells", delegate { FillSells(s, vendor, def); });
            Part("buys", delegate { FillBuys(s, vendor, def, stock); });
            Part("tiers", delegate { FillTiers(s, vendor, def); });
            // Rises compares the current tier with s.MaxTier from the head part.
            Part("rises", delegate { s.Rises = Rises(s, vendor, def, stock); });
            Part("worth", delegate { s.Worth = TraderWorth.Of(vendor, stock); });
            return s;
        }

        /// <summary>
        /// The warning key includes the part name, so each kind of failure is reported once; fields
        /// a part set before it threw are kept.
        /// </summary>
        private static void Part(string name, System.Action fill)
        {
            try { fill(); }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.trader." + name, "Reading a trader's " + name + " failed; that part is left out: " + ex.Message);
            }
        }

        // The highest tier that gives anything, and never below the tier the trader stands at now.
        internal static int MaxTier(VendorDef def, int curTier)
        {
            // A null tier list counts as zero tiers; tier N is stored at index N-1.
            int count = def.tierDataList != null ? def.tierDataList.Count : 0;
            int top = 0;
            for (int tier = 1; tier <= count; tier++)
            {
                VendorTierData data = def.tierDataList[tier - 1];
                if (data == null) continue;
                if ((data.vendorProducts != null && data.vendorProducts.Count > 0)
                    || (data.orders != null && data.orders.Count > 0)
                    || (data.townVendorProductInfos != null && data.townVendorProductInfos.Count > 0)
                    || data.dailyMoneyIncome > 0)
                    top = tier;
            }
            // Example: with five tiers where only tiers 1 to 3 have goods, orders, liked goods or
            // income, top is 3; at curTier 4 the result is max(3, min(4,5)) = 4, and at curTier 0
            // it is max(3, 1) = 3. With no tier data the result is 1, so it is never below 1.
            return Math.Max(top, Math.Min(Math.Max(1, curTier), Math.Max(1, count)));
        }

        /// <summary>
        /// An item counts only if it has an id, a definition and a display name.
        /// </summary>
        private static bool Shown(string itemId) { return !string.IsNullOrEmpty(itemId) && Names.Item(itemId) != null && Names.ItemName(itemId) != null; }

        private static void FillSells(TraderSheet s, Vendor vendor, VendorDef def)
        {
            // SellsAtAll looks across every tier, while the rows below come only from the current
            // tier.
            if (def.tierDataList != null)
                foreach (VendorTierData data in def.tierDataList)
                    if (data?.vendorProducts != null)
                        foreach (VendorProductData product in data.vendorProducts)
                            if (product != null && Shown(product.itemId) && data.IsSellingProduct(product.itemId))
                                s.SellsAtAll = true;

            VendorTierData tier = Sources.TierData(def, vendor.CurTier);
            if (tier?.vendorProducts == null) return;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (VendorProductData product in tier.vendorProducts)
            {
                string itemId = product?.itemId;
                if (product == null || !Shown(itemId)) continue;
                // Each item gets one row; a repeated product entry is skipped, so the first one
                // wins.
                if (!tier.IsSellingProduct(itemId) || !seen.Add(itemId)) continue;
                ItemDef item = Names.Item(itemId);
                // A good with nothing on the shelf and no base stock is left out.
                int count = Sources.CountAt(vendor, itemId);
                // A good the trader could stock but has none of right now still shows, as sold
                // out.
                if (count <= 0 && vendor.CurBaseCount(product) <= 0) continue;
                // Example: a seed with 3 in stock is shown as sold out, because 3 is below
                // MinSeedStock.
                bool soldOut = count <= 0 || (item.isSeed && count < MinSeedStock);
                // Sold-out rows carry price 0; otherwise the selling price for the current count,
                // never below 0.
                int price = soldOut ? 0 : Math.Max(0, vendor.CurPrice(product, true, count));
                s.Sells.Add(new SellRow { ItemId = itemId, Stock = count, Price = price, SoldOut = soldOut });
            }
        }

        private static void FillBuys(TraderSheet s, Vendor vendor, VendorDef def, StockSnapshot stock)
        {
            // As with selling, BuysAtAll covers every tier, and quest items never count.
            if (def.tierDataList != null)
                foreach (VendorTierData data in def.tierDataList)
                    if (data?.vendorProducts != null)
                        foreach (VendorProductData product in data.vendorProducts)
                            if (product != null && Shown(product.itemId) && data.IsBuyingProduct(product.itemId)
                                && !Names.Item(product.itemId).isQuestItem)
                                s.BuysAtAll = true;

            VendorTierData tier = Sources.TierData(def, vendor.CurTier);
            if (tier?.vendorProducts == null) return;
            Dictionary<string, (int left, float perOne)> likes = new Dictionary<string, (int left, float perOne)>(StringComparer.Ordinal);
            // Liked goods are attached only while the trader still has likes left overall.
            if (s.Likes?.LikesLeft is int left && left > 0)
                foreach (var (likedId, likedLeft, _, likedPerOne) in s.Likes.Liked) likes[likedId] = (likedLeft, likedPerOne);

            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (VendorProductData product in tier.vendorProducts)
            {
                string itemId = product?.itemId;
                if (product == null || !Shown(itemId)) continue;
                if (!tier.IsBuyingProduct(itemId) || !seen.Add(itemId)) continue;
                ItemDef item = Names.Item(itemId);
                if (item.isQuestItem) continue; // quest items are never bought
                // The price is asked at the shelf count plus one, the same count TraderWorth uses.
                int future = Sources.CountAt(vendor, itemId) + 1;
                // Clamped between 0 and the item's base price; for example, a quote of 120 on a
                // base price of 100 shows as 100.
                int price = Math.Max(0, Math.Min(vendor.CurPrice(product, false, future), item.basePrice));
                // Owned adds the player's own count to Alchemy.Elsewhere for the same item.
                BuyRow row = new BuyRow { ItemId = itemId, Owned = stock.Have(itemId) + Alchemy.Elsewhere(stock, itemId), Price = price };
                // The like fields are set only for an item with likes still left; otherwise they
                // keep their defaults.
                if (likes.TryGetValue(itemId, out var like) && like.left > 0) { row.LikeLeft = like.left; row.PerOne = like.perOne; }
                s.Buys.Add(row);
            }
        }

        /// <summary>
        /// Applies the same filters as FillBuys, but without prices, so FillTiers can count and
        /// compare what each tier buys.
        /// </summary>
        private static HashSet<string> BuyIds(VendorTierData t)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            if (t?.vendorProducts == null) return ids;
            foreach (VendorProductData product in t.vendorProducts)
                if (product != null && Shown(product.itemId) && t.IsBuyingProduct(product.itemId)
                    && !Names.Item(product.itemId).isQuestItem)
                    ids.Add(product.itemId);
            return ids;
        }

        private static void FillTiers(TraderSheet s, Vendor vendor, VendorDef def)
        {
            // Holds the buy ids of the tier just before the one being built.
            HashSet<string> below = new HashSet<string>(StringComparer.Ordinal);
            // One row for each tier from 1 to MaxTier, so MaxTier decides how many rows there are.
            for (int tier = 1; tier <= s.MaxTier; tier++)
            {
                VendorTierData data = Sources.TierData(def, tier);
                TierRow row = new TierRow { Tier = tier, Reached = tier <= vendor.CurTier, Current = tier == vendor.CurTier };

                HashSet<string> buys = BuyIds(data);
                // Beyond two tiers ahead NewSells stays null rather than empty; for example, at
                // CurTier 2, rows 1 to 4 get a list.
                if (tier <= vendor.CurTier + 2) // new goods are shown up to two tiers ahead
                {
                    row.NewSells = new List<string>();
                    if (data?.newProducts != null)
                        foreach (string id in data.newProducts)
                            if (Shown(id) && data.HasProduct(id) && data.IsSellingProduct(id) && !row.NewSells.Contains(id))
                                row.NewSells.Add(id);
                }
                if (row.Reached && data != null) // the bid and the income are read off the tiers already reached
                {
                    row.Buys = buys.Count;
                    int fresh = 0;
                    // Compared only with the tier directly below; for example, if tier 1 buys {a}
                    // and tier 2 buys {a,b,c}, then BuysNew for tier 2 is 2.
                    foreach (string id in buys) if (!below.Contains(id)) fresh++;
                    row.BuysNew = tier > 1 ? fresh : 0; // tier 1 is the trader you already know, not a step up
                    row.Income = data.dailyMoneyIncome;
                    int liked = 0;
                    if (data.townVendorProductInfos != null)
                        foreach (TownVendorProductInfo t in data.townVendorProductInfos) if (t != null && Shown(t.itemId)) liked++;
                    // The cap is looked up only when the tier has shown liked goods; a null cap
                    // fails the lifted comparison that follows, so Cap and LikedGoods stay unset.
                    int? cap = liked > 0 ? Orders.GratitudeCap(def, tier) : null;
                    if (cap > 0) { row.Cap = cap; row.LikedGoods = liked; }
                }
                // What this tier asks for, on tiers reached or for a trader on the board.
                if (data != null && (row.Reached || s.OnBoard))
                {
                    // An empty list here means the tier asks for nothing, while null means its
                    // orders are not shown.
                    row.Orders = new List<(string ItemId, int Count)>();
                    if (data.orders != null)
                        foreach (string oid in data.orders)
                        {
                            // Order ids that are empty or have no definition are dropped, along
                            // with orders that have no item.
                            VendorOrderDef order = string.IsNullOrEmpty(oid) ? null : GameBalance.Me.GetDataOrNull<VendorOrderDef>(oid);
                            if (order != null && !string.IsNullOrEmpty(order.itemId))
                                row.Orders.Add((order.itemId, order.count));
                        }
                }
                // A tier with no data gives an empty set, so every buy on the next tier counts as
                // new.
                below = buys;
                s.Tiers.Add(row);
            }
        }

        // How a trader rises: the shop chain and what the next upgrade costs, then the quests in the game that call
        // LvlUpVendor on this trader.
        private static RiseInfo Rises(TraderSheet s, Vendor vendor, VendorDef def, StockSnapshot stock)
        {
            // Top is true once the current tier reaches MaxTier; then no next cost is worked out
            // and no quest marks more story.
            RiseInfo rise = new RiseInfo { Top = vendor.CurTier >= s.MaxTier };

            // The trader's shops one after another, following the game's lvlUpId chain.
            List<TownBuildingDef> chain = ShopChain(def.id);
            // Chain ids are recorded even when the trader is already at the top.
            foreach (TownBuildingDef shop in chain) rise.Chain.Add(shop.id);
            if (chain.Count > 0 && !rise.Top)
            {
                // What the next raise asks for
                int next = vendor.CurTier - def.startTier + 1;
                // Chain index 0 is the start tier's shop, so next points one past the current
                // shop; for example, startTier 1 and CurTier 2 give index 2, the third shop.
                if (next >= 1 && next < chain.Count)
                {
                    TownBuildingDef shop = chain[next];
                    rise.NextShop = shop.id;
                    foreach (NeedItemData need in shop.needItems)
                    {
                        if (need == null || string.IsNullOrEmpty(need.id)) continue;
                        // A count that is not a plain number, or is not above zero, leaves out
                        // that cost line, with one warning per shop.
                        if (!Expr.TryPure(need.count, out float want) || want <= 0f)
                        {
                            Kit.WarnOnce("Almanac.trader.cost." + shop.id, "The upgrade cost of '" + shop.id + "' is not a plain number; that line is left out.");
                            continue;
                        }
                        List<string> members = Recipes.Members(need);
                        // For a group need, the icon comes from the first member and the label
                        // from the whole group; if either is missing, the line is dropped.
                        string firstId = need.groupType == ItemGroup.None ? need.id : Names.FirstMember(members);
                        string label = need.groupType == ItemGroup.None ? Names.ItemLabel(need.id) : Names.GroupLabel(members);
                        if (label == null || firstId == null) continue;
                        int have = 0;
                        // Have adds up every member of the group, each counting both stock and
                        // Alchemy.Elsewhere.
                        foreach (string m in members) have += stock.Have(m) + Alchemy.Elsewhere(stock, m);
                        // The wanted amount is cast to int, which cuts off any fraction.
                        rise.Cost.Add(new CostLine { Label = label, IconItem = firstId, Have = have, Need = (int)want });
                    }
                }
            }

            if (RaisedBy().TryGetValue(def.id, out List<string> raised))
                foreach (string id in raised)
                {
                    QuestRise row = QuestLine(id);
                    rise.Quests.Add(row);
                    if (row.Done) continue;
                    // A quest that is not done marks more story unless it is in progress and has a
                    // journal title, or unless the trader is already at the top.
                    if ((row.InProgress && row.Title != null) || rise.Top) continue;
                    rise.MoreStory = true;
                }
            return rise;
        }

        // The trader's own line of shops, walked along each shop's lvlUpId. Index 0 is where the trader stands first.
        internal static List<TownBuildingDef> ShopChain(string vendorId)
        {
            List<TownBuildingDef> chain = new List<TownBuildingDef>();
            List<TownBuildingDef> all = new List<TownBuildingDef>();
            HashSet<string> grown = new HashSet<string>(StringComparer.Ordinal);
            foreach (TownBuildingDef shop in GameBalance.Me.townBuildingDefs)
            {
                // Collects this trader's shops, and the ids that some shop upgrades into.
                if (shop == null || shop.vendorId != vendorId) continue;
                all.Add(shop);
                if (!string.IsNullOrEmpty(shop.lvlUpId)) grown.Add(shop.lvlUpId); // what the shop upgrades into
            }
            TownBuildingDef first = null;
            List<string> unlocked = Gates.Knowledge?.unlockedTownBuildings;
            // A root is a shop that no other shop upgrades into. The first root is taken, but a
            // later root replaces it when the later one is unlocked and the current pick is not.
            foreach (TownBuildingDef shop in all)
                if (!grown.Contains(shop.id)
                    && (first == null
                        || (unlocked != null && unlocked.Contains(shop.id) && !unlocked.Contains(first.id))))
                    first = shop;
            HashSet<string> walked = new HashSet<string>(StringComparer.Ordinal);
            TownBuildingDef at = first;
            // Stops at a repeated id or after ten shops, so a looping or very long lvlUpId chain
            // still ends.
            while (at != null && walked.Add(at.id) && chain.Count < 10) // walked-set and a hard bound each: data errors must not hang the page
            {
                chain.Add(at);
                // A lvlUpId with no definition ends the chain at that point.
                at = string.IsNullOrEmpty(at.lvlUpId) ? null : GameBalance.Me.GetDataOrNull<TownBuildingDef>(at.lvlUpId);
            }
            return chain;
        }

        /// <summary>
        /// Captures the first quoted argument of a LvlUpVendor call, which is used as the vendor
        /// id.
        /// </summary>
        private static readonly Regex LvlUpCall = new Regex("\\bLvlUpVendor\\(\\s*\"([^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// Filled on the first call and never cleared; a pass that failed part-way is cached as it
        /// stands.
        /// </summary>
        private static Dictionary<string, List<string>> raisedBy;

        // Which quests raise which trader, found once and kept.
        internal static Dictionary<string, List<string>> RaisedBy()
        {
            if (raisedBy != null) return raisedBy;
            Dictionary<string, List<string>> map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            try
            {
                foreach (QuestDef def in GameBalance.Me.questDefs)
                {
                    if (def == null) continue;
                    // Both the start and the finish expressions of each quest are searched.
                    foreach (List<LazyExpression> code in new[] { def.execExpressionsStart, def.execExpressionsFinish })
                    {
                        if (code == null) continue;
                        foreach (LazyExpression step in code)
                            foreach (Match hit in LvlUpCall.Matches(Expr.Raw(step)))
                            {
                                string vendorId = hit.Groups[1].Value;
                                if (!map.TryGetValue(vendorId, out List<string> ids)) map[vendorId] = ids = new List<string>();
                                // A quest is listed once per vendor, even if it calls LvlUpVendor
                                // on that vendor several times.
                                if (!ids.Contains(def.id)) ids.Add(def.id);
                            }
                    }
                }
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.trader.quests", "Reading which quests raise a trader's tier failed: " + ex.Message); }
            raisedBy = map;
            return map;
        }

        /// <summary>
        /// Uses the questsCache dictionary when it exists, and otherwise searches the quests list
        /// in order.
        /// </summary>
        private static QuestData Quest(string id)
        {
            QuestCollectionData q = Gates.InGame ? MainGame.Instance.GameSave.questSystemData?.questCollection : null;
            if (q == null) return null;
            return q.questsCache != null ? (q.questsCache.TryGetValue(id, out QuestData data) ? data : null)
                                         : q.quests?.Find(d => d != null && d.id == id);
        }

        // Reached or failed -- the quests the game keeps as a journal entry.
        private static bool InJournal(QuestData q)
        {
            if (q == null) return false;
            var v = q.ViewStatus;
            // Only Reached and Failed count as journal entries; every other view status does not.
            return v == QuestViewStatus.Reached || v == QuestViewStatus.Failed;
        }

        // One quest with its state and the title it is known by in the journal, if any.
        internal static QuestRise QuestLine(string questId)
        {
            QuestRise row = new QuestRise { QuestId = questId };
            QuestData state = Quest(questId);
            // A quest missing from the save reads as not in the save, with view status -.
            row.Status = state?.status.ToString() ?? "not in the save";
            row.View = state?.ViewStatus.ToString() ?? "-";
            row.Done = state != null && state.status == QuestStatus.Achieved;
            row.InProgress = state != null && state.status == QuestStatus.Pending;
            (string titleId, int rule) = TitleQuest(questId);
            // Rule is 1, 2 or 3 depending on how the title was found. When the title quest is not
            // in the journal, Title stays null and Rule is made negative, for example -2 for a
            // title found through a parent. Rule is 0 when no title was found.
            row.Rule = rule;
            row.TitleQuestId = titleId;
            if (titleId != null && InJournal(Quest(titleId))) row.Title = Names.L(titleId);
            else row.Rule = titleId != null ? -rule : 0; // a title not in the journal is worth no claim
            return row;
        }

        /// <summary>
        /// Matches leading digits and the underscore after them, which form the prefix used for the
        /// third rule.
        /// </summary>
        private static readonly Regex NumberPrefix = new Regex(@"^(\d+_)", RegexOptions.Compiled);

        // The quest whose text names this one, with how it was found -- the quest's own text, then its parents,
        // then the quests sharing its numbered prefix.
        private static (string id, int rule) TitleQuest(string questId)
        {
            // Rule 1: the quest has its own text.
            if (Names.L(questId) != null) return (questId, 1);
            QuestDef def = GameBalance.Me.GetDataOrNull<QuestDef>(questId);
            if (def != null)
            {
                // Walk the parent links a level at a time, at most ten levels deep.
                List<QuestDef> level = new List<QuestDef> { def };
                // The ids already seen keep a parent cycle from being walked again; each level
                // holds the parents of the level before.
                HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal) { def.id };
                for (int depth = 0; depth < 10 && level.Count > 0; depth++)
                {
                    List<QuestDef> next = new List<QuestDef>();
                    foreach (QuestDef d in level)
                        foreach (QuestDef parent in Parents(d))
                        {
                            if (!seenIds.Add(parent.id)) continue;
                            // Rule 2: the nearest parent that has text, searched level by level.
                            if (Names.L(parent.id) != null) return (parent.id, 2);
                            next.Add(parent);
                        }
                    level = next;
                }
            }
            // Another quest with the same numbered prefix that has a text of its own
            Match stem = NumberPrefix.Match(questId);
            if (stem.Success)
            {
                string prefix = stem.Groups[1].Value;
                // Rule 3: the first quest in questDefs order that shares the prefix and has text.
                foreach (QuestDef d in GameBalance.Me.questDefs)
                    if (d != null && d.id != questId && d.id.StartsWith(prefix, StringComparison.Ordinal)
                        && Names.L(d.id) != null)
                        return (d.id, 3);
            }
            // No title was found by any of the three rules.
            return (null, 0);
        }

        // A quest's parents -- parentDefinitionList when the game has linked it, otherwise the parent ids
        private static IEnumerable<QuestDef> Parents(QuestDef d)
        {
            // The linked list is used when it has entries; the string ids are read only when it is
            // null or empty.
            if (d.parentDefinitionList != null && d.parentDefinitionList.Count > 0)
            {
                foreach (QuestDef parent in d.parentDefinitionList)
                    if (parent != null) yield return parent;
                yield break;
            }
            if (d.parents == null) yield break;
            foreach (string parentId in d.parents)
            {
                // Empty parent ids and ids without a definition are skipped.
                QuestDef parent = string.IsNullOrEmpty(parentId) ? null : GameBalance.Me.GetDataOrNull<QuestDef>(parentId);
                if (parent != null) yield return parent;
            }
        }
    }
}
