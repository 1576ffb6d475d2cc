/*
 * Answers, for one item id, what an almanac card lists: where the item comes from, which traders
 * buy it and what else it is used for. On first use, one pass over GameBalance fills item-keyed
 * indexes. Each query then checks those entries against the current save: visited zones, known
 * recipes and blueprints, met traders and the body tier reached. Entries that pass become ranked,
 * localized SourceLine values. Short-lived caches for stations, zones, stock and battles keep
 * repeated card draws cheap, and Reset drops them between saves while the balance index stays. The
 * list queries return empty results when Gates.InGame is false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using MelviRix;
using UnityEngine;

namespace Almanac.Data
{
    // Where an item's card points to: an index of the game's balance definitions (crafts, growing
    // beds, body parts, vendors, fishing, fights, prayers, containers), built once per session and
    // read against what the current save has visited, built and met. Every part fails quietly:
    // a part that cannot be read leaves its lines out of the card.
    internal static class Sources
    {
        // Order of the lines on a card.
        private const int RankCraft = 0;
        private const int RankCraftBlueprint = 5;
        private const int RankFarm = 10;
        private const int RankWork = 20;
        private const int RankWorkBlueprint = 25;
        private const int RankTrader = 30;
        private const int RankTraderSoldOut = 32;
        private const int RankTraderNextTier = 35;
        private const int RankFishing = 40;
        private const int RankGather = 50;
        private const int RankAutopsy = 60;
        private const int RankPocket = 61;
        private const int RankBurial = 62;
        private const int RankAlchemy = 70;
        private const int RankBattle = 80;
        private const int RankPrayer = 81;
        private const int RankContainer = 82;
        /// <summary>
        /// Shared by every list of stations, areas, beds, seeds and baits that goes through Join,
        /// so changing it lengthens or shortens all of those lines together.
        /// </summary>
        private const int MaxNames = 3;
        /// <summary>
        /// Gathering lines ask Gates for the visited zones of a world object. The answer is reused
        /// for this many unscaled seconds, so cards redrawn every frame cost one zone lookup per
        /// object per interval.
        /// </summary>
        private const float ZoneCacheSeconds = 5f;
        /// <summary>
        /// Container lines take a fresh stock snapshot at most once per this many unscaled seconds,
        /// so a container picked up or dropped can take up to that long to show or vanish.
        /// </summary>
        private const float StockCacheSeconds = 2f;
        /// <summary>
        /// A trader holding fewer seeds than this is shown as sold out. With 3 left the line reads
        /// sold out and ranks as RankTraderSoldOut; with 4 it shows the price and the stock.
        /// </summary>
        private const int MinSeedStock = 4;
        /// <summary>
        /// Player resource holding the body tier reached so far; autopsy, pocket and burial lines
        /// tagged with a higher tier stay hidden.
        /// </summary>
        private const string BodiesTierRes = "bodies_tier";
        /// <summary>
        /// Prefix of the localization key naming a vendor tier; the tier number is appended in
        /// invariant culture, so tier 2 reads the key ending in 2.
        /// </summary>
        private const string VendorTierKey = "ui_vendor_tier_";
        /// <summary>
        /// Searched for in raw expression text to find crafts and world objects that hand out
        /// burial rewards. Including the opening parenthesis means only a call of that exact name
        /// matches.
        /// </summary>
        private const string BurialRewardsCall = "DropBurialRewards(";

        /// <summary>
        /// Set before the build runs, so a build that throws is not retried for every card. Reset
        /// leaves it set, so the balance index outlives a single save.
        /// </summary>
        private static bool built;
        /// <summary>
        /// Whether the game's enum still has FishingRod; when false, the fishing line uses the
        /// fish's own icon instead of a rod.
        /// </summary>
        private static bool rodTypeKnown;
        private static ItemType rodType;
        /// <summary>
        /// Milliseconds the build took, written to the diagnostic log only.
        /// </summary>
        private static float buildMs;

        /// <summary>
        /// Snapshot read by Held and refreshed by age. It is separate from the parameter of the
        /// same name in ToStudy.
        /// </summary>
        private static StockSnapshot stock;
        /// <summary>
        /// Result of the last BattlesKnown check, valid while battlesFrame equals the current
        /// frame; battleIcon keeps the icon found by the last positive check.
        /// </summary>
        private static bool battlesKnown;
        private static Sprite battleIcon;

        /// <summary>
        /// Matches a DropItem call with a quoted id and an optional whole-number count. For
        /// DropItem("x", 3), group 1 is x and group 2 is 3. Without a count, group 2 fails and the
        /// raw keeps a null Count.
        /// </summary>
        private static readonly Regex DropItemCall = new Regex("\\bDropItem\\(\\s*\"([^\"]+)\"\\s*(?:,\\s*([0-9]+)\\s*)?\\)", RegexOptions.Compiled);
        /// <summary>
        /// Any double-quoted token of letters, digits, underscores and colons. It pulls candidate
        /// ids out of building and death expressions; LinkBlueprint keeps only those naming a
        /// WGODef.
        /// </summary>
        private static readonly Regex Quoted = new Regex("\"([A-Za-z0-9_:]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// Reads the VendorDef field named icon by reflection; its value is used as a world object
        /// id whose portrait becomes the trader picture. Readers call it null-conditionally, so a
        /// missing field just gives no icon.
        /// </summary>
        private static readonly FieldInfo VendorIconField = AccessTools.Field(typeof(VendorDef), "icon");

        /// <summary>
        /// Item id to every recorded way of obtaining it. Filled only through AddRaw, which merges
        /// repeats, and read by For for the workplace, farm, body, gathering and reward sections.
        /// </summary>
        private static readonly Dictionary<string, List<Raw>> raws = new Dictionary<string, List<Raw>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, List<VendorDef>> vendorsByItem = new Dictionary<string, List<VendorDef>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, List<FishingDef>> fishingByItem = new Dictionary<string, List<FishingDef>>(StringComparer.Ordinal);
        /// <summary>
        /// Item id to each vendor and order asking for it. AddTo compares the pair by value, so the
        /// same order listed at several tiers of one vendor is stored once.
        /// </summary>
        private static readonly Dictionary<string, List<(VendorDef def, VendorOrderDef order)>> ordersByItem = new Dictionary<string, List<(VendorDef def, VendorOrderDef order)>>(StringComparer.Ordinal);
        /// <summary>
        /// Ingredient id to the fuel crafts taking it. Ingredient entries are expanded through
        /// Recipes.Members, so each member id gets its own key.
        /// </summary>
        private static readonly Dictionary<string, List<CraftDef>> fuelByItem = new Dictionary<string, List<CraftDef>>(StringComparer.Ordinal);
        /// <summary>
        /// World object id to the building blueprints leading to it. StationState counts a station
        /// as a blueprint when any of these buildings has a known recipe entry.
        /// </summary>
        private static readonly Dictionary<string, List<BuildingDef>> blueprintsOf = new Dictionary<string, List<BuildingDef>>(StringComparer.Ordinal);
        /// <summary>
        /// Vendor id to the town buildings hosting it; read only to name a trader whose own id has
        /// no localization.
        /// </summary>
        private static readonly Dictionary<string, List<TownBuildingDef>> shopsOfVendor = new Dictionary<string, List<TownBuildingDef>>(StringComparer.Ordinal);
        /// <summary>
        /// First item definition of each non-zero item type, in balance order; gives the tool icon
        /// of gathering lines and the rod icon of fishing lines.
        /// </summary>
        private static readonly Dictionary<ItemType, ItemDef> firstOfType = new Dictionary<ItemType, ItemDef>();
        /// <summary>
        /// Survey per item id, null results included, so an item without a survey is asked about
        /// only once.
        /// </summary>
        private static readonly Dictionary<string, SurveyDef> surveyOf = new Dictionary<string, SurveyDef>(StringComparer.Ordinal);
        /// <summary>
        /// Seed id to (planting, crop) pairs for Yields. farmByBed holds the same pairs keyed by
        /// each bed the planting runs in or turns into, for GrowsAt.
        /// </summary>
        private static readonly Dictionary<string, List<(CraftDef Planting, string Crop)>> farmBySeed = new Dictionary<string, List<(CraftDef Planting, string Crop)>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, List<(CraftDef Planting, string Crop)>> farmByBed = new Dictionary<string, List<(CraftDef Planting, string Crop)>>(StringComparer.Ordinal);
        /// <summary>
        /// Stations of every autopsy craft, in the order first met; pocket extraction lines list
        /// these rather than a craft's own stations.
        /// </summary>
        private static readonly List<string> autopsyStations = new List<string>();
        private static readonly List<WGODef> gatherDefs = new List<WGODef>();
        /// <summary>
        /// Replaced during the build by the game's constant when present. A catch is counted on the
        /// reservoir object as a resource named fish id plus this suffix.
        /// </summary>
        private static string caughtPostfix = "_caught";
        /// <summary>
        /// Craft ids starting with this are development crafts; IsWorkplaceCraft rejects them, so
        /// they never give workplace lines.
        /// </summary>
        private static string fakePrefix = "fake_";
        /// <summary>
        /// Visited zones per world object id, stamped with the unscaled time they were read.
        /// </summary>
        private static readonly Dictionary<string, (float at, List<WorldZoneData> zones)> zoneCache = new Dictionary<string, (float at, List<WorldZoneData> zones)>(StringComparer.Ordinal);
        /// <summary>
        /// Station states for one frame only; stationFrame records which frame filled it.
        /// </summary>
        private static readonly Dictionary<string, Recipes.Station> stationCache = new Dictionary<string, Recipes.Station>(StringComparer.Ordinal);
        private static int stationFrame = -1;
        /// <summary>
        /// Far in the past so the first Held call takes a snapshot even before any time has passed.
        /// </summary>
        private static float stockAt = -1000f;
        private static int battlesFrame = -1;

        // Every source line that applies right now.
        internal static System.Collections.Generic.List<SourceLine> For(string itemId)
        {
            var lines = new List<SourceLine>();
            // A null or empty id, or no running game, yields an empty card rather than an error.
            if (string.IsNullOrEmpty(itemId) || !Gates.InGame) return lines;
            EnsureBuilt();
            // Crafts, traders and fishing read their own indexes, so they run even when the item
            // has no raw entry at all.
            Section("crafts", lines, into => AddRecipeLines(itemId, into));
            Section("traders", lines, into => AddTraderLines(itemId, into));
            Section("fishing", lines, into => AddFishingLine(itemId, into));
            // Workplace, farm, body, gathering and reward lines all come from raw entries; with
            // none recorded for the item, those five sections are skipped.
            if (raws.TryGetValue(itemId, out var list))
            {
                Section("workplaces", lines, into => AddWorkLines(itemId, list, into));
                Section("farms", lines, into => AddFarmLine(list, into));
                Section("bodies", lines, into => AddBodyLines(itemId, list, into));
                Section("gathering", lines, into => AddGatherLines(list, into));
                Section("rewards", lines, into => AddRewardLines(list, into));
            }
            // Sorted once after all sections, so lines from different sections interleave by rank,
            // not by section order.
            Sort(lines);
            return lines;
        }

        // Met traders that buy this item, best price first.
        internal static System.Collections.Generic.List<SourceLine> BoughtBy(string itemId)
        {
            var lines = new List<SourceLine>();
            if (string.IsNullOrEmpty(itemId) || !Gates.InGame) return lines;
            EnsureBuilt();
            var ranked = new List<(SourceLine line, int price)>();
            try
            {
                ItemDef def = Names.Item(itemId);
                // An item with no definition, or one no vendor lists at any tier, gives an empty
                // list.
                if (def == null || !vendorsByItem.TryGetValue(itemId, out var vendors)) return lines;
                foreach (VendorDef vendorDef in vendors)
                {
                    Vendor v = VendorOf(vendorDef);
                    // A vendor counts only if it exists in the save, has been met and has a name,
                    // so a non-null name stands for all three checks in the test below.
                    string name = v != null && TraderMet(vendorDef, v) ? TraderName(vendorDef) : null;
                    VendorTierData td = v != null ? TierData(vendorDef, v.CurTier) : null;
                    VendorProductData product = td?.GetProduct(itemId);
                    if (v == null || name == null || td == null || product == null
                        || !td.IsBuyingProduct(itemId)) continue;
                    // The figure is CurPrice with false and a count one above what the vendor
                    // already holds, capped at the item's base price. A quote of 14 with a base of
                    // 10 shows 10, and a price of zero shows the name alone.
                    int price = Math.Min(v.CurPrice(product, false, CountAt(v, itemId) + 1), def.basePrice);
                    ranked.Add((new SourceLine
                    {
                        Kind = SourceKind.Trader,
                        Text = price > 0 ? Compose(name, Trading.FormatMoney(price), null) : name,
                        Name = name, Value = price > 0 ? Trading.FormatMoney(price) : null,
                        Icon = TraderIcon(vendorDef),
                    }, price));
                }
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.sources.boughtby", "Reading which traders buy an item failed; the list stays empty: " + ex.Message);
                return lines;
            }
            // Highest price first, ties broken by ordinal text order, so prices 12, 30 and 30 come
            // out as 30, 30, 12.
            ranked.Sort((a, b) => a.price != b.price ? b.price.CompareTo(a.price)
                : string.CompareOrdinal(a.line.Text, b.line.Text));
            for (int i = 0; i < ranked.Count; i++)
            {
                // Ranks count up from RankTrader so this order survives any later sort by rank;
                // the three lines above get 30, 31 and 32.
                ranked[i].line.Rank = RankTrader + i;
                lines.Add(ranked[i].line);
            }
            return lines;
        }

        // What else an item is used for: fuel, study, orders and battle.
        internal static System.Collections.Generic.List<SourceLine> OtherUses(string itemId)
        {
            var lines = new List<SourceLine>();
            if (string.IsNullOrEmpty(itemId) || !Gates.InGame) return lines;
            EnsureBuilt();
            Section("fuel", lines, into => AddFuelLines(itemId, into));
            Section("study", lines, into => AddStudyLines(itemId, into));
            Section("orders", lines, into => AddOrderLines(itemId, into));
            Section("battle use", lines, into => AddBattleUseLine(itemId, into));
            Sort(lines);
            return lines;
        }

        // Held items whose survey is not completed yet and has a study station somewhere, sorted by name.
        internal static System.Collections.Generic.List<string> ToStudy(StockSnapshot stock)
        {
            // The stock parameter hides the static snapshot field, so only the caller's snapshot
            // is read here.
            List<string> result = new List<string>();
            if (stock == null || !Gates.InGame) return result;
            try
            {
                KnowledgeSystem k = Gates.Knowledge;
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each id is judged once. The first place with a positive count decides, and later
                // places holding the same id are skipped by seen.
                void One(string id, int count)
                {
                    if (count <= 0 || !seen.Add(id)) return;
                    SurveyDef def = SurveyFor(id);
                    // Skips science fuel surveys, surveys worth no red, green or blue tech,
                    // completed ones, and those with no station that is built or a known
                    // blueprint.
                    if (def == null || def.isScienceFuelCraft || (def.techRed <= 0 && def.techGreen <= 0 && def.techBlue <= 0)
                        || k.IsSurveyCompleted(def) || !AnyStation(def.craftsIn)) return;
                    string name = Names.ItemName(id);
                    if (name == null) return;
                    result.Add(id);
                    names[id] = name;
                }
                // Carried items come first, then this place, then every stored area. The order
                // does not change the result, since the list is sorted by name afterwards.
                foreach (KeyValuePair<string, int> p in stock.Carried) One(p.Key, p.Value);
                foreach (KeyValuePair<string, int> p in stock.Here) One(p.Key, p.Value);
                foreach (Dictionary<string, int> area in stock.Areas.Values)
                    foreach (KeyValuePair<string, int> p in area) One(p.Key, p.Value);
                // Every id in result has an entry in names, so this lookup cannot miss.
                result.Sort((a, b) => string.Compare(names[a], names[b], StringComparison.CurrentCultureIgnoreCase));
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.sources.tostudy", "Reading what the Study Table still takes failed; the filter stays empty: " + ex.Message);
                // A failure midway clears partial results, so the filter is either complete or
                // empty.
                result.Clear();
            }
            return result;
        }

        // Items met traders sell now (in stock or restocked) and items they buy.
        internal static (System.Collections.Generic.HashSet<string> Sells, System.Collections.Generic.HashSet<string> BuyStock) TraderItems()
        {
            var sells = new HashSet<string>(StringComparer.Ordinal);
            var buys = new HashSet<string>(StringComparer.Ordinal);
            if (!Gates.InGame) return (sells, buys);
            EnsureBuilt();
            try
            {
                // Per-vendor results reused across items. A null value marks a vendor that is
                // unmet, unnamed, missing from the save or without data for its current tier, so
                // those checks run once per vendor, not once per item.
                var info = new Dictionary<VendorDef, (Vendor v, VendorTierData td)?>();
                foreach (KeyValuePair<string, List<VendorDef>> pair in vendorsByItem)
                    foreach (VendorDef def in pair.Value)
                    {
                        if (!info.TryGetValue(def, out var i))
                        {
                            Vendor v = VendorOf(def);
                            VendorTierData td = v != null && TraderMet(def, v) && TraderName(def) != null
                                ? TierData(def, v.CurTier) : null;
                            info[def] = i = v != null && td != null ? (v, td) : ((Vendor v, VendorTierData td)?)null;
                        }
                        if (i == null) continue;
                        VendorProductData product = i.Value.td.GetProduct(pair.Key);
                        if (product == null) continue;
                        // Sold means the current tier sells it and the vendor holds some or has a
                        // positive base count. Bought means the current tier buys it, whatever the
                        // stock.
                        if (i.Value.td.IsSellingProduct(pair.Key)
                            && (CountAt(i.Value.v, pair.Key) > 0 || i.Value.v.CurBaseCount(product) > 0))
                            sells.Add(pair.Key);
                        if (i.Value.td.IsBuyingProduct(pair.Key)) buys.Add(pair.Key);
                    }
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.sources.traderitems", "Reading what the traders sell and buy failed; those filters stay empty: " + ex.Message);
            }
            return (sells, buys);
        }

        // Fish caught at least once in any reservoir.
        internal static HashSet<string> CaughtFish()
        {
            var caught = new HashSet<string>(StringComparer.Ordinal);
            if (!Gates.InGame) return caught;
            EnsureBuilt();
            try
            {
                foreach (KeyValuePair<string, List<FishingDef>> pair in fishingByItem)
                    foreach (FishingDef def in pair.Value)
                    {
                        // Every object of the definition's reservoir type is searched for the
                        // caught counter. One positive counter settles the item, and the break
                        // skips its remaining fishing definitions.
                        List<WgoData> list = MainGame.WorldData?.GetWgoDataList(def.reservoirId);
                        if (list == null || !list.Exists(w => w != null && w.GetGameRes(def.fishId + caughtPostfix) > 0f)) continue;
                        caught.Add(pair.Key);
                        break;
                    }
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.sources.caught", "Reading the fish you caught failed: " + ex.Message);
            }
            return caught;
        }

        internal static bool IsFish(string itemId)
        {
            // Unlike the list queries it does not check Gates.InGame; it answers from the index
            // alone, building it first if needed.
            EnsureBuilt();
            return fishingByItem.ContainsKey(itemId);
        }

        // Whether the item is an autopsy source (it might show no line right now).
        internal static bool IsBodyPart(string itemId)
        {
            EnsureBuilt();
            // True for any autopsy raw regardless of body tier, known craft or unlocked organ,
            // which is why the card can still show no autopsy line.
            return raws.TryGetValue(itemId, out var list)
                   && list.Exists(r => r.Kind == SourceKind.Autopsy);
        }

        // Crops an open planting of this seed grows.
        internal static System.Collections.Generic.List<string> Yields(string seedId)
        {
            EnsureBuilt();
            var list = new List<string>();
            // Crops pass through AddCrops, so a planting that is unknown, has no usable bed or
            // lacks its talent adds nothing.
            if (Gates.InGame && farmBySeed.TryGetValue(seedId, out var pairs)) AddCrops(pairs, list);
            return list;
        }

        // Crops an open planting grows in one of the given beds.
        internal static System.Collections.Generic.List<string> GrowsAt(System.Collections.Generic.IEnumerable<string> stationIds)
        {
            EnsureBuilt();
            var list = new List<string>();
            if (!Gates.InGame) return list;
            foreach (string id in stationIds)
                if (farmByBed.TryGetValue(id, out var pairs)) AddCrops(pairs, list);
            return list;
        }

        /// <summary>
        /// The cheap name check runs before PlantingOpen, so unnamed crops skip the station and
        /// talent lookups.
        /// </summary>
        private static void AddCrops(List<(CraftDef Planting, string Crop)> pairs, List<string> into)
        {
            foreach ((CraftDef planting, string crop) in pairs)
                if (!into.Contains(crop) && Names.ItemName(crop) != null && PlantingOpen(planting)) into.Add(crop);
        }

        internal static SurveyDef Survey(string itemId)
        {
            // Served from the per-item cache in SurveyFor; null when the item has no survey.
            return SurveyFor(itemId);
        }

        // Whether a station of the survey is built or placeable as a known blueprint.
        internal static bool StudyTableThere(SurveyDef survey)
        {
            // Uses the same per-frame station states as the card lines, so both agree within a
            // frame.
            return AnyStation(survey.craftsIn);
        }

        // Per-session caches: zones from the previous save must not answer the next one.
        internal static void Reset()
        {
            // The balance index, survey cache and built flag stay as they are; only state read
            // from a save is dropped.
            zoneCache.Clear();
            stationCache.Clear();
            stationFrame = -1;
            stock = null;
            stockAt = -1000f;
            // Clearing the frame markers forces the next station and battle checks to recompute,
            // even within the same frame.
            battlesFrame = -1;
            battlesKnown = false; battleIcon = null;
        }

        internal static string NoSourceText { get { return SourcesText.Get("src_none"); } }
        internal static string ComesFromHeader { get { return SourcesText.Get("src_hdr_from"); } }
        internal static string BoughtByHeader { get { return SourcesText.Get("src_hdr_bought"); } }
        internal static string OtherUsesHeader { get { return SourcesText.Get("src_hdr_uses"); } }
        internal static string ToStudyLabel { get { return SourcesText.Get("src_hdr_study"); } }
        /// <summary>
        /// The header texts take only the mod's keys; this label passes a game key and a mod key to
        /// SourcesText.GameOr.
        /// </summary>
        internal static string TradersLabel { get { return SourcesText.GameOr("ui_traders", "src_traders"); } }
        // Met/name/portrait gates shared with other views, so they follow the trader lines' own rules.
        internal static bool HasMetTrader(string vendorId)
        {
            // Unknown vendor ids, vendors missing from the save and unmet vendors all give false.
            if (!Gates.InGame) return false;
            VendorDef def = GameBalance.Me.GetDataOrNull<VendorDef>(vendorId);
            Vendor vendor = def != null ? VendorOf(def) : null;
            return def != null && vendor != null && TraderMet(def, vendor);
        }
        internal static string TraderName(string vendorId)
        {
            // Builds the index first because the name fallback reads shopsOfVendor, which only
            // Build fills.
            EnsureBuilt();
            VendorDef def = GameBalance.Me.GetDataOrNull<VendorDef>(vendorId);
            return def == null ? null : TraderName(def);
        }
        internal static string TraderWgoId(string vendorId)
        {
            try
            {
                VendorDef def = GameBalance.Me.GetDataOrNull<VendorDef>(vendorId);
                // The reflected icon value is returned only when it names an existing WGODef; an
                // empty value or an unknown id gives null.
                string wgo = def != null ? VendorIconField?.GetValue(def) as string : null;
                return !string.IsNullOrEmpty(wgo) && GameBalance.Me.GetDataOrNull<WGODef>(wgo) != null
                       ? wgo : null;
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.sources.traderwgo", "Reading a trader's world object failed: " + ex.Message);
                return null;
            }
        }
        internal static Sprite TraderIcon(string vendorId)
        {
            // Null for an unknown vendor id; the VendorDef overload does the reflected read and
            // catches its failures.
            VendorDef def = GameBalance.Me.GetDataOrNull<VendorDef>(vendorId);
            return def == null ? null : TraderIcon(def);
        }

        private static void EnsureBuilt()
        {
            if (built) return;
            // The flag is set first, so a throwing Build is logged once and cards show no sources
            // this session instead of failing on every card.
            built = true;
            float t0 = Time.realtimeSinceStartup;
            try { Build(); }
            catch (Exception ex)
            {
                Kit.Log.LogError("Building the source index failed; cards show no sources this session. " + ex);
                // A failed build empties these indexes, so a half-filled index is never read.
                raws.Clear(); vendorsByItem.Clear(); fishingByItem.Clear(); ordersByItem.Clear();
                fuelByItem.Clear(); blueprintsOf.Clear(); shopsOfVendor.Clear(); autopsyStations.Clear();
                gatherDefs.Clear(); farmBySeed.Clear(); farmByBed.Clear();
            }
            buildMs = (Time.realtimeSinceStartup - t0) * 1000f;
            // One counter per enum value; indexing counts by (int)raw.Kind needs SourceKind values
            // running from zero without gaps.
            var counts = new int[Enum.GetValues(typeof(SourceKind)).Length];
            foreach (List<Raw> list in raws.Values) foreach (Raw raw in list) counts[(int)raw.Kind]++;
            var sb = new StringBuilder();
            // Only kinds that have entries are appended, each as a space, the kind name, a space
            // and its count.
            for (int i = 0; i < counts.Length; i++)
                if (counts[i] > 0) sb.Append(' ').Append((SourceKind)i).Append(' ').Append(counts[i]);
            Diag.Log($"Source index: {raws.Count} items,{sb}; traders for {vendorsByItem.Count} items, fishing {fishingByItem.Count}, "
                     + $"orders {ordersByItem.Count}, fuel {fuelByItem.Count}, {blueprintsOf.Count} objects with a blueprint; {buildMs:0} ms.");
        }

        private static void Build()
        {
            GameBalance balance = GameBalance.Me;
            // The fake prefix has to be read before the craft loop below, because IsWorkplaceCraft
            // tests it there; the fish suffix is read later by catch checks.
            caughtPostfix = Const("RESERVOIR_FISH_CAUGHT_POSTFIX", caughtPostfix);
            fakePrefix = Const("FAKE_CRAFT_PREFIX", fakePrefix);
            // Enum names are parsed at run time rather than written as members, so a game without
            // them still builds: no rod icon, or no autopsy raws plus one warning.
            rodTypeKnown = Enum.TryParse("FishingRod", out rodType);
            bool hasAutopsy = Enum.TryParse("ExtractOrgan", out AutopsyTypeCraft extractOrgan);
            if (!hasAutopsy)
                Kit.WarnOnce("Almanac.sources.extract",
                             "The game's autopsy craft type 'ExtractOrgan' is gone; organs show no autopsy source.");
            // The first definition per non-zero type wins, so icons follow balance order.
            foreach (ItemDef d in balance.itemDefs)
                if (d != null && d.type != 0 && !firstOfType.ContainsKey(d.type)) firstOfType[d.type] = d;
            foreach (BuildingDef d in balance.buildingDefs)
                if (Recipes.Get(Entry.KeyOf(EntryKind.Building, d.id)) != null) LinkBlueprint(d);
            foreach (TownBuildingDef d in balance.townBuildingDefs)
                if (!string.IsNullOrEmpty(d.vendorId)) AddTo(shopsOfVendor, d.vendorId, d);
            // Plantings by the bed they turn into.
            var plantingsByBed = new Dictionary<string, List<CraftDef>>(StringComparer.Ordinal);
            var burialCrafts = new List<CraftDef>();
            CraftDef pocketExtract = null;
            foreach (CraftDef d in balance.craftDefs)
            {
                if (d == null) continue;
                // Only the first pocket extraction craft is kept, and every body's pocket items
                // point to it.
                if (d.isPocketExtractCraft && pocketExtract == null) pocketExtract = d;
                if (d.isAutopsyCraft)
                    foreach (string station in d.craftsIn)
                        if (!autopsyStations.Contains(station)) autopsyStations.Add(station);
                // A craft that runs at a station, needs items and replaces the object with another
                // is taken as a planting, keyed by the object it turns into. Growing crafts are
                // matched against these keys below.
                if (!string.IsNullOrEmpty(d.replaceWgoId) && d.craftsIn.Count > 0 && d.needItems.Count > 0)
                    AddTo(plantingsByBed, d.replaceWgoId, d);
                if (d.isFuelCraft)
                    foreach (NeedItemData n in d.needItems)
                        foreach (string member in Recipes.Members(n)) AddTo(fuelByItem, member, d);
                // Burial crafts are found by searching the raw text of their end-of-craft
                // expressions. The Contains check stops a craft with several matching expressions
                // from being listed twice.
                foreach (LazyExpression expression in d.onCraftEndExpressions ?? new List<LazyExpression>())
                    if (Expr.Raw(expression).Contains(BurialRewardsCall) && !burialCrafts.Contains(d)) burialCrafts.Add(d);
                if (!IsWorkplaceCraft(d)) continue;
                CraftDef craft = d;
                // Both what the craft outputs and what it adds to its station count as produced.
                // The factory makes a fresh Raw per item, so no two index entries share one
                // object.
                AddOutputs(d.outputItems, () => new Raw { Kind = SourceKind.Craft, Craft = craft });
                AddOutputs(d.addItemsToWgoOnFinish, () => new Raw { Kind = SourceKind.Craft, Craft = craft });
            }
            // Runs after the whole craft loop, because plantingsByBed must be complete. A growing
            // craft counts only when one of its stations is an object some planting turns into.
            foreach (CraftDef d in balance.gardenGrowingCrafts.Values)
            {
                // A bed with no planting into it counts as no farm.
                var plantings = new List<CraftDef>();
                foreach (string station in d.craftsIn)
                    if (plantingsByBed.TryGetValue(station, out var found)) plantings.AddRange(found);
                if (plantings.Count == 0) continue;
                CraftDef growing = d;
                // All farm raws of this growing craft share one plantings list, which AddFarmLine
                // and IndexFarm read.
                AddOutputs(d.addItemsToWgoOnFinish, () => new Raw { Kind = SourceKind.Farm, Craft = growing, Plantings = plantings });
                AddOutputs(d.outputItems, () => new Raw { Kind = SourceKind.Farm, Craft = growing, Plantings = plantings });
                // The same growing craft also feeds the seed and bed indexes behind Yields and
                // GrowsAt.
                IndexFarm(d, plantings);
            }
            Dictionary<string, CraftDef> autopsyByItem = null;
            // The game's cache of organ-extraction crafts by item. If the enum name is gone or the
            // cache has no entry, autopsyByItem stays null and no autopsy raws are made.
            if (hasAutopsy) balance.autopsyCraftsByTypeAndItemCache.TryGetValue(extractOrgan, out autopsyByItem);
            var burialWgos = new List<WGODef>();
            foreach (WGODef d in balance.wgoDefs)
            {
                if (d == null) continue;
                foreach (LazyExpression expression in d.executeOnDeath ?? new List<LazyExpression>())
                    if (Expr.Raw(expression).Contains(BurialRewardsCall) && !burialWgos.Contains(d)) burialWgos.Add(d);
                // Burial detection runs before this filter, so an object with no death drops can
                // still hand out burial rewards; only objects with drops become gathering sources.
                if (d.deathChanceItems == null || !d.deathChanceItems.HasOutputItems) continue;
                WGODef wgo = d;
                gatherDefs.Add(d);
                AddOutputs(d.deathChanceItems, () => new Raw { Kind = SourceKind.Gather, Wgo = wgo });
            }
            foreach (BodyDef body in balance.bodyDefs)
            {
                if (body == null) continue;
                // Each body part with an extraction craft gets an autopsy raw carrying the body's
                // tier. When several bodies share a part, AddRaw keeps the lowest tier, so tiers 3
                // and 1 give 1.
                if (autopsyByItem != null)
                    foreach (string part in body.parts)
                        if (!string.IsNullOrEmpty(part) && autopsyByItem.TryGetValue(part, out CraftDef organ))
                            AddRaw(part, new Raw { Kind = SourceKind.Autopsy, Craft = organ, Tier = body.tier });
                if (pocketExtract != null)
                    foreach (string part in body.pocket)
                        AddRaw(part, new Raw { Kind = SourceKind.Pocket, Craft = pocketExtract, Tier = body.tier });
                // Each burial reward item gets one raw per burial craft and one per burial object,
                // each tagged with this body's tier.
                foreach (string item in body.burialReward)
                {
                    foreach (CraftDef craft in burialCrafts)
                        AddRaw(item, new Raw { Kind = SourceKind.Burial, Craft = craft, Tier = body.tier });
                    foreach (WGODef wgo in burialWgos)
                        AddRaw(item, new Raw { Kind = SourceKind.Burial, Wgo = wgo, Tier = body.tier });
                }
            }
            // Products and orders of every tier are indexed, not just the current one; which tier
            // applies is decided at query time from the save.
            foreach (VendorDef vendor in balance.vendorDefs)
            {
                if (vendor?.tierDataList == null) continue;
                foreach (VendorTierData tier in vendor.tierDataList)
                {
                    if (tier == null) continue;
                    foreach (VendorProductData product in tier.vendorProducts)
                        if (product != null && !string.IsNullOrEmpty(product.itemId))
                            AddTo(vendorsByItem, product.itemId, vendor);
                    foreach (string orderId in tier.orders)
                    {
                        // Order ids that are empty or missing from the balance are skipped.
                        VendorOrderDef order = string.IsNullOrEmpty(orderId) ? null : balance.GetDataOrNull<VendorOrderDef>(orderId);
                        if (order != null && !string.IsNullOrEmpty(order.itemId))
                            AddTo(ordersByItem, order.itemId, (vendor, order));
                    }
                }
            }
            foreach (FishingDef fish in balance.fishingDefs)
                if (fish != null && !string.IsNullOrEmpty(fish.fishId) && !string.IsNullOrEmpty(fish.reservoirId))
                    AddTo(fishingByItem, fish.fishId, fish);
            // Each member id Recipes.Members gives for a fight reward gets a battle raw. Nothing
            // about the fight is checked against the save here; BattlesKnown decides at query
            // time.
            foreach (FightDef fight in balance.fightDefinitions)
                foreach (NeedItemData reward in fight?.rewards ?? new List<NeedItemData>())
                    foreach (string member in Recipes.Members(reward))
                        AddRaw(member, new Raw { Kind = SourceKind.Battle, Fight = fight });
            foreach (SermonDef sermon in balance.sermonDefs)
                if (sermon?.successRewardItem != null)
                {
                    SermonDef s = sermon;
                    AddOutputs(sermon.successRewardItem, () => new Raw { Kind = SourceKind.Prayer, Sermon = s });
                }
            // Items whose use expressions call DropItem are containers. Each matched call's id
            // gets a container raw naming the item, with the call's count text when one is given.
            foreach (ItemDef d in balance.itemDefs)
                foreach (LazyExpression expression in d?.onUseExpressions ?? new List<LazyExpression>())
                    foreach (Match m in DropItemCall.Matches(Expr.Raw(expression)))
                        AddRaw(m.Groups[1].Value, new Raw { Kind = SourceKind.Container, Container = d,
                                                             Count = m.Groups[2].Success ? m.Groups[2].Value : null });
        }

        private static string Const(string name, string fallback)
        {
            // The game's constant when it is still there, the hardcoded value otherwise.
            try
            {
                // Reads a LazyConsts constant by name through reflection; only a non-empty string
                // is accepted.
                if (HarmonyLib.AccessTools.Field(typeof(LazyConsts), name)?.GetRawConstantValue() is string value
                    && value.Length > 0)
                    return value;
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.sources.const." + name, "Reading the game's " + name + " failed: " + ex.Message); }
            // Reached both when the field is missing or empty and after a read failure, with the
            // same warning key in both cases.
            Kit.WarnOnce("Almanac.sources.const." + name, "The game's " + name + " is gone; using '" + fallback + "'.");
            return fallback;
        }

        // Development crafts: ids under the game's fake prefix.
        private static bool IsFake(CraftDefBase c)
        {
            return c.id.StartsWith(fakePrefix, StringComparison.Ordinal);
        }

        // A visible craft at stations that take a worker or craft on their own, and that does not
        // hand back one of its own ingredients.
        private static bool IsWorkplaceCraft(CraftDef c)
        {
            // Crafts with no stations, hidden crafts, development crafts and player recipes are
            // rejected before any station lookup.
            if (c.craftsIn.Count == 0 || c.isHidden || IsFake(c) || Recipes.IsPlayerRecipe(c)) return false;
            // Every station must exist as a world object, must not be a bed, and must either take
            // a zombie or craft on its own; one failing station rejects the whole craft.
            foreach (string id in c.craftsIn)
            {
                WGODef wgo = GameBalance.Me.GetDataOrNull<WGODef>(id);
                if (wgo == null || wgo.interactionType == WGODef.InteractionType.Bed
                    || (!wgo.canInsertZombie && !wgo.isAutoCrafter)) return false;
            }
            // A plain chance output that also appears as a non-group ingredient means the craft
            // hands back one of its inputs, and such crafts give no line. Group outputs are not
            // checked here.
            foreach (ChanceOutputItem d in c.outputItems.chanceOutputItems)
                if (c.needItems.Exists(n => n.groupType == ItemGroup.NotGroup && n.id == d.id)) return false;
            return true;
        }

        // Every item id an output entry produces, star groups expanded; fuel and unknown ids left out.
        private static void AddOutputs(OutputItems outputs, Func<Raw> make)
        {
            if (outputs == null) return;
            void One(ChanceOutputItem c, bool sometimes)
            {
                foreach (string member in Expand(c))
                {
                    // Unknown ids count as fuel through the ?? true, so items without a definition
                    // are skipped along with fuel items.
                    if (Names.Item(member)?.isFuel ?? true) continue;
                    Raw raw = make(); raw.Sometimes = sometimes;
                    AddRaw(member, raw);
                }
            }
            foreach (ChanceOutputItem c in outputs.chanceOutputItems) One(c, IsChance(c));
            foreach (GroupChanceOutputItem g in outputs.groupChanceOutputItems)
                foreach (ChanceOutputItem c in g.chanceItems) One(c, g.chanceItems.Count > 1 || IsChance(c));
        }

        private static System.Collections.Generic.List<string> Expand(ChanceOutputItem c)
        {
            var list = new List<string>();
            if (c.isStarGroup)
            {
                // A star group expands to the items the game's cache lists for it; a group missing
                // from the cache, or an empty plain id, yields nothing.
                if (GameBalance.Me.starGroupItemsCache.TryGetValue(c.id, out List<ItemDef> found))
                    foreach (ItemDef d in found) list.Add(d.id);
            }
            else if (!string.IsNullOrEmpty(c.id)) list.Add(c.id);
            return list;
        }

        // An output with a chance below 1, or one that cannot be read as a plain number.
        private static bool IsChance(ChanceOutputItem c)
        {
            // No chance expression means guaranteed. A pure value below 1 is a chance: 0.25 gives
            // true, while 1 or 2 give false. NaN also fails v >= 1, and an expression that cannot
            // be evaluated purely counts as a chance too.
            return c.chance != null && c.chance.HasExpression
                   && (!Expr.TryPure(c.chance, out float v) || !(v >= 1f));
        }

        private static void AddRaw(string itemId, Raw r)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            if (!raws.TryGetValue(itemId, out List<Raw> list)) raws[itemId] = list = new List<Raw>();
            // Identity is Kind plus the five reference fields. Count and Plantings are not
            // compared, so a merged entry keeps those of the first entry added.
            foreach (Raw old in list)
                if (old.Kind == r.Kind && old.Craft == r.Craft && old.Wgo == r.Wgo && old.Fight == r.Fight
                    && old.Sermon == r.Sermon && old.Container == r.Container)
                {
                    old.Tier = Math.Min(old.Tier, r.Tier);   // most accessible = lowest tier
                    old.Sometimes = old.Sometimes && r.Sometimes; // any guaranteed output wins
                    return;
                }
            list.Add(r);
        }

        // Crops of a growing craft, indexed by each planting's seed and by its beds.
        private static void IndexFarm(CraftDef growing, List<CraftDef> plantings)
        {
            var crops = new List<string>();
            // Crops come from both output lists, with groups flattened and star groups expanded.
            // Fuel and unknown items are left out, and each crop is kept once.
            foreach (OutputItems outputs in new[] { growing.outputItems, growing.addItemsToWgoOnFinish })
            {
                if (outputs == null) continue;
                var all = new List<ChanceOutputItem>(outputs.chanceOutputItems);
                foreach (GroupChanceOutputItem g in outputs.groupChanceOutputItems) all.AddRange(g.chanceItems);
                foreach (ChanceOutputItem c in all)
                    foreach (string member in Expand(c))
                        if (!crops.Contains(member) && !(Names.Item(member)?.isFuel ?? true)) crops.Add(member);
            }
            foreach (CraftDef planting in plantings)
            {
                // The planting's first ingredient is taken as its seed. A crop equal to the seed
                // is not indexed, so a planting that returns its seed does not list the seed as a
                // crop.
                string seed = planting.needItems.Count > 0 ? planting.needItems[0].id : null;
                foreach (string crop in crops)
                {
                    if (crop == seed) continue;
                    if (!string.IsNullOrEmpty(seed)) AddTo(farmBySeed, seed, (planting, crop));
                    // Pairs go under every station the planting runs in and under the object it
                    // turns into, so GrowsAt finds them from either id.
                    foreach (string bed in planting.craftsIn) AddTo(farmByBed, bed, (planting, crop));
                    if (!string.IsNullOrEmpty(planting.replaceWgoId))
                        AddTo(farmByBed, planting.replaceWgoId, (planting, crop));
                }
            }
        }

        private static void AddTo<T>(Dictionary<string, List<T>> map, string key, T value)
        {
            if (!map.TryGetValue(key, out List<T> list)) map[key] = list = new List<T>();
            // Duplicates are dropped by Equals; value tuples compare field by field, so a repeated
            // (planting, crop) or (vendor, order) pair is stored once.
            if (!list.Contains(value)) list.Add(value);
        }

        // The world objects a building blueprint leads to: its own, what it turns into on death,
        // and the ids its death and after-building expressions name.
        private static void LinkBlueprint(BuildingDef def)
        {
            var found = new HashSet<string>(StringComparer.Ordinal);
            // found keeps an id from being linked twice when several expressions name it, and ids
            // that are not world objects are dropped.
            void Link(string id) { if (!string.IsNullOrEmpty(id) && found.Add(id) && GameBalance.Me.GetDataOrNull<WGODef>(id) != null) AddTo(blueprintsOf, id, def); }
            Link(def.wgoId);
            WGODef wgo = GameBalance.Me.GetDataOrNull<WGODef>(def.wgoId);
            if (wgo != null)
            {
                // The raw replacement expression is used as a bare id once the surrounding quotes
                // and spaces are trimmed.
                Link(Expr.Raw(wgo.replaceToWgoOnDie).Trim('"', ' '));
                foreach (LazyExpression e in wgo.executeOnDeath)
                    foreach (Match m in Quoted.Matches(Expr.Raw(e))) Link(m.Groups[1].Value);
            }
            foreach (LazyExpression e in def.expressionAfterBuilding)
                foreach (Match m in Quoted.Matches(Expr.Raw(e))) Link(m.Groups[1].Value);
        }

        // The recipe book's known crafts and potion formulas producing the item.
        private static void AddRecipeLines(string itemId, List<SourceLine> into)
        {
            var crafts = new List<(SourceLine line, CraftDefBase craft)>();
            foreach (Entry e in Recipes.Producing(itemId))
            {
                // Entries the player does not know produce no line, whatever stations exist.
                if (!Recipes.Known(e)) continue;
                if (e.Kind == EntryKind.Craft && e.Craft != null)
                {
                    SourceLine line = CraftLine(e.Craft, e.Places, itemId, e.Key, e.Name, RankCraft, RankCraftBlueprint, Sometimes(e.Craft, itemId));
                    if (line != null) crafts.Add((line, e.Craft));
                }
                else if (e.Kind == EntryKind.Formula)
                {
                    var ready = new List<string>();
                    // Formula lines take every station that is built or a known blueprint, in the
                    // entry's order, without the built-first preference CraftLine applies.
                    foreach (string place in e.Places) if (StationState(place) != Recipes.Station.Unknown) ready.Add(place);
                    List<string> labels = Labels(ready);
                    // With no usable station, the line uses the item's own icon and shows the
                    // label without a station list.
                    into.Add(Words(new SourceLine { Kind = SourceKind.Alchemy, Icon = ready.Count > 0 ? Names.StationIcon(ready[0]) : Names.ItemIcon(itemId),
                                                    EntryKey = e.Key, Rank = RankAlchemy },
                                   SourcesText.Get("src_alchemy"), labels.Count > 0 ? Join(labels) : null, null));
                }
            }
            // Only craft lines are told apart by ingredients; formula lines are added as they are.
            DisambiguateCrafts(crafts);
            foreach ((SourceLine line, _) in crafts) into.Add(line);
        }

        private static void AddWorkLines(string itemId, List<Raw> list, List<SourceLine> into)
        {
            var crafts = new List<(SourceLine line, CraftDefBase craft)>();
            foreach (Raw r in list)
            {
                // Only craft raws whose craft the player knows; farm and other raws in the same
                // list are left to their own sections.
                if (r.Kind != SourceKind.Craft || r.Craft == null || !Gates.CraftKnown(r.Craft)) continue;
                // The entry key is null when the craft has no recipe entry; the line is still
                // built.
                string key = Recipes.Get(Entry.KeyOf(EntryKind.Craft, r.Craft.id))?.Key;
                // Work lines pass no fallback name, so a craft whose stations all lack labels
                // shows the label alone.
                SourceLine line = CraftLine(r.Craft, r.Craft.craftsIn, itemId, key, null, RankWork, RankWorkBlueprint, r.Sometimes);
                if (line != null) crafts.Add((line, r.Craft));
            }
            DisambiguateCrafts(crafts);
            foreach ((SourceLine line, _) in crafts) into.Add(line);
        }

        // One craft's line, or none. Built stations win; known blueprints are the fallback.
        private static SourceLine CraftLine(CraftDefBase craft, IReadOnlyList<string> places, string itemId, string entryKey, string fallbackName, int rankBuilt, int rankBlueprint, bool sometimes)
        {
            var built = new List<string>();
            var blueprints = new List<string>();
            foreach (string place in places)
            {
                Recipes.Station state = StationState(place);
                if (state == Recipes.Station.Built) built.Add(place);
                else if (state == Recipes.Station.Blueprint) blueprints.Add(place);
            }
            // Blueprints are listed only when nothing is built; with neither, the craft gives no
            // line.
            List<string> show = built.Count > 0 ? built : blueprints;
            if (show.Count == 0) return null;
            List<string> labels = Labels(show);
            // Which item a multi-output craft mainly makes, when this item is not that one.
            var detail = new List<string>();
            // When the item is not the craft's main output, the line adds a with-note naming that
            // main output, but only if it has a name.
            if (!IsMainOutput(craft, itemId))
            {
                string main = Names.ItemName(Names.MainOutput(craft));
                if (main != null) detail.Add(SourcesText.Format("src_with", main));
            }
            if (sometimes) detail.Add(SourcesText.Get("src_sometimes"));
            // The line also drops to the blueprint rank, so within a section lines at built
            // stations sort first.
            if (built.Count == 0) detail.Add(SourcesText.Get("src_not_built"));
            return Words(new SourceLine { Kind = SourceKind.Craft, Icon = Names.StationIcon(show[0]), EntryKey = entryKey, Rank = built.Count > 0 ? rankBuilt : rankBlueprint },
                         SourcesText.GameOr("ui_crafted_at", "src_crafted"), labels.Count > 0 ? Join(labels) : fallbackName, detail);
        }

        // Two crafts with the same text are told apart by up to two of their ingredients.
        private static void DisambiguateCrafts(List<(SourceLine line, CraftDefBase craft)> crafts)
        {
            // Texts change in place, so a later line is compared against the earlier lines' new
            // text. Of two clashing lines, the first gains its ingredients, and the second then no
            // longer clashes, which already tells them apart.
            for (int i = 0; i < crafts.Count; i++)
            {
                bool clash = false;
                for (int j = 0; j < crafts.Count; j++)
                    if (i != j && crafts[i].line.Text == crafts[j].line.Text) { clash = true; break; }
                if (!clash) continue;
                var ingredients = new List<string>();
                foreach (NeedItemData n in crafts[i].craft.needItems)
                {
                    // Fuel ingredients are skipped, while unknown ones are kept under their
                    // localized id; at most two distinct names are collected.
                    if (Names.Item(n.id)?.isFuel ?? false) continue;
                    string name = Names.ItemName(n.id) ?? Names.L(n.id);
                    if (name != null && !ingredients.Contains(name)) ingredients.Add(name);
                    if (ingredients.Count == 2) break;
                }
                if (ingredients.Count == 0) continue;
                string detail = " " + SourcesText.Format("src_from", string.Join(", ", ingredients));
                crafts[i].line.Text += detail;
                // Name gets the same suffix so the short form stays in step with Text.
                if (crafts[i].line.Name.Length > 0) crafts[i].line.Name += detail;
            }
        }

        private static void AddFarmLine(List<Raw> list, List<SourceLine> into)
        {
            var beds = new List<string>();
            var seedIds = new List<string>();
            var seeds = new List<string>();
            foreach (Raw r in list)
            {
                if (r.Kind != SourceKind.Farm || r.Plantings == null) continue;
                foreach (CraftDef planting in r.Plantings)
                {
                    if (!PlantingOpen(planting)) continue;
                    // A bed is named after the object the planting turns into, else after its
                    // first station, and each bed name appears once.
                    string name = Names.L(planting.replaceWgoId)
                                  ?? (planting.craftsIn.Count > 0 ? Names.L(planting.craftsIn[0]) : null);
                    if (name != null && !beds.Contains(name)) beds.Add(name);
                    string seedId = planting.needItems.Count > 0 ? planting.needItems[0].id : null;
                    string seed = Names.ItemName(seedId);
                    if (seedId != null && seed != null)
                    {
                        if (!seedIds.Contains(seedId)) seedIds.Add(seedId);
                        if (!seeds.Contains(seed)) seeds.Add(seed);
                    }
                }
            }
            if (beds.Count == 0) return;
            // With exactly one seed, the line names it as a note and carries its item id; several
            // seeds leave both out.
            into.Add(Words(new SourceLine { Kind = SourceKind.Farm, Icon = seedIds.Count > 0 ? Names.ItemIcon(seedIds[0]) : null,
                                            ItemId = seeds.Count == 1 && seedIds.Count > 0 ? seedIds[0] : null, Rank = RankFarm },
                           SourcesText.Get("src_farm"), Join(beds), seeds.Count == 1 ? seeds : null));
        }

        // A known planting with a station that is built or a known blueprint, and whose talent is learned.
        private static bool PlantingOpen(CraftDef planting)
        {
            if (!Gates.CraftKnown(planting)) return false;
            foreach (string bed in planting.craftsIn)
            {
                // Beds that are neither built nor a known blueprint are skipped. The first usable
                // bed whose talent the player has opens the planting.
                if (StationState(bed) == Recipes.Station.Unknown) continue;
                if (TalentOk(GameBalance.Me.GetDataOrNull<WGODef>(bed)?.talent)) return true;
            }
            return false;
        }

        private static bool TalentOk(string talent)
        {
            if (string.IsNullOrEmpty(talent)) return true;
            try
            {
                PlayerController c = MainGame.PlayerController;
                // Any mastery level above zero in the talent branch counts; a missing player
                // controller means not learned.
                return c != null && c.GetMasteryLevelForTalentBranch(talent, null) > 0;
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.sources.talent", "Reading a talent's mastery failed; beds needing it show no farm source: " + ex.Message); return false; }
        }

        // Autopsy, pocket extraction and burial lines, up to the bodies tier reached.
        private static void AddBodyLines(string itemId, List<Raw> list, List<SourceLine> into)
        {
            // Raws tagged above this tier are skipped. AddRaw already stored the lowest tier among
            // bodies for each entry.
            int tier = MainGame.PlayerData.GetResInt(BodiesTierRes);
            KnowledgeSystem k = Gates.Knowledge;
            ItemDef itemDef = Names.Item(itemId);
            bool pocketDone = false;
            var burialNames = new List<string>();
            bool burialFrom = false;
            Sprite burialIcon = null;
            foreach (Raw r in list)
            {
                if (r.Tier > tier) continue;
                switch (r.Kind)
                {
                    case SourceKind.Autopsy:
                    {
                        // Autopsy lines need the craft known and the organ's item type unlocked;
                        // continue moves on to the next raw.
                        if (r.Craft == null || itemDef == null || !Gates.CraftKnown(r.Craft) || !k.unlockedOrgans.Contains(itemDef.type)) continue;
                        List<string> tables = Available(r.Craft.craftsIn);
                        if (tables.Count <= 0) continue;
                        into.Add(Words(new SourceLine { Kind = SourceKind.Autopsy, Icon = Names.StationIcon(tables[0]), Rank = RankAutopsy },
                            SourcesText.Get("src_autopsy"), JoinOrNull(Labels(tables)), null));
                        break;
                    }
                    case SourceKind.Pocket:
                    {
                        // Pocket extraction gives at most one line per card, however many bodies
                        // carry the item, and lists every autopsy station rather than the craft's
                        // own.
                        if (r.Craft == null || pocketDone) break;
                        List<string> tables = Available(autopsyStations);
                        if (!Gates.CraftKnown(r.Craft) || tables.Count == 0) break;
                        pocketDone = true;
                        into.Add(Words(new SourceLine { Kind = SourceKind.Pocket, Icon = Names.StationIcon(tables[0]), Rank = RankPocket },
                            SourcesText.Get("src_pocket"), JoinOrNull(Labels(tables)), null));
                        break;
                    }
                    case SourceKind.Burial:
                    {
                        // All burial sources accumulate into one line with the union of names.
                        if (r.Craft != null)
                        {
                            List<string> tables = Gates.CraftKnown(r.Craft) ? Available(r.Craft.craftsIn) : new List<string>();
                            if (tables.Count > 0)
                            {
                                burialFrom = true;
                                if (burialIcon == null) burialIcon = Names.StationIcon(tables[0]);
                                foreach (string n in Labels(tables))
                                    if (!burialNames.Contains(n)) burialNames.Add(n);
                            }
                        }
                        else if (r.Wgo != null)
                        {
                            // A burial object counts when it, or the object it turns into on
                            // death, stands in a visited zone.
                            string replacement = Expr.Raw(r.Wgo.replaceToWgoOnDie).Trim('"', ' ');
                            if (Gates.ExistsInVisitedZone(r.Wgo.id)
                                || (replacement.Length > 0 && Gates.ExistsInVisitedZone(replacement)))
                            {
                                burialFrom = true;
                                // StationLabel tries the object itself first, then its
                                // replacement.
                                string n = StationLabel(r.Wgo.id) ?? (replacement.Length > 0 ? StationLabel(replacement) : null);
                                if (n != null && !burialNames.Contains(n)) burialNames.Add(n);
                            }
                        }
                        break;
                    }
                }
            }
            // One burial line is added even when no station name was found; the label then stands
            // alone.
            if (burialFrom)
                into.Add(Words(new SourceLine { Kind = SourceKind.Burial, Icon = burialIcon, Rank = RankBurial },
                    SourcesText.Get("src_burial"), JoinOrNull(burialNames), null));
        }

        // One line per tool, with the visited areas where the objects stand.
        private static void AddGatherLines(List<Raw> list, List<SourceLine> into)
        {
            var areasByTool = new Dictionary<ItemType, List<string>>();
            var toolOrder = new List<ItemType>();
            foreach (Raw r in list)
            {
                if (r.Kind != SourceKind.Gather || r.Wgo == null) continue;
                // Objects never seen in a visited zone are skipped; their zones are cached for
                // ZoneCacheSeconds.
                List<WorldZoneData> zones = VisitedZonesCached(r.Wgo.id);
                if (zones.Count == 0) continue;
                // Objects without a tool action share the default tool type, so all of them are
                // grouped into one line.
                ItemType tool = r.Wgo.toolAction?.actionableTool ?? default(ItemType);
                if (!areasByTool.TryGetValue(tool, out List<string> areas))
                {
                    areas = new List<string>();
                    areasByTool[tool] = areas;
                    toolOrder.Add(tool);
                }
                foreach (WorldZoneData z in zones)
                {
                    string area = Names.AreaName(z.id);
                    if (area != null && !areas.Contains(area)) areas.Add(area);
                }
            }
            // Tools keep the order they were first met. The icon is the first item of that type,
            // or none if the type has no item.
            foreach (ItemType tool in toolOrder)
                into.Add(Words(new SourceLine { Kind = SourceKind.Gather,
                                                Icon = firstOfType.TryGetValue(tool, out ItemDef toolDef) ? Names.ItemIcon(toolDef.id) : null,
                                                Rank = RankGather },
                               SourcesText.Get("src_gather"), JoinOrNull(areasByTool[tool]), null));
        }

        // Battle rewards (one line), prayers and held containers.
        private static void AddRewardLines(List<Raw> list, List<SourceLine> into)
        {
            bool battleAdded = false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var seenC = new HashSet<string>(StringComparer.Ordinal);
            foreach (Raw r in list)
                switch (r.Kind)
                {
                    case SourceKind.Battle:
                        // One battle line however many fights give the item, shown only once a
                        // battle zone is visited; it uses the icon BattlesKnown stored.
                        if (!battleAdded && BattlesKnown()) { battleAdded = true; into.Add(new SourceLine { Kind = SourceKind.Battle, Text = SourcesText.Get("src_battle"), Icon = battleIcon, Rank = RankBattle }); }
                        break;
                    case SourceKind.Prayer:
                        if (r.Sermon != null && seen.Add(r.Sermon.id))
                        {
                            // A prayer needs a recipe entry and a name for its sermon; the line
                            // carries the entry key and the sermon's id.
                            Entry entry = Lookup.RecipeFor(r.Sermon.id);
                            string name = Names.ItemName(r.Sermon.id);
                            if (entry != null && name != null)
                                into.Add(Words(new SourceLine { Kind = SourceKind.Prayer, Icon = Names.ItemIcon(r.Sermon.id),
                                                                EntryKey = entry.Key, ItemId = r.Sermon.id, Rank = RankPrayer },
                                               SourcesText.Get("src_prayer"), name, null));
                        }
                        break;
                    case SourceKind.Container:
                        if (r.Container != null && seenC.Add(r.Container.id))
                        {
                            string name = Names.ItemName(r.Container.id);
                            // A container shows only while some is held, checked against a
                            // snapshot at most StockCacheSeconds old.
                            if (name != null && Held(r.Container.id))
                                into.Add(Words(new SourceLine { Kind = SourceKind.Container, Icon = Names.ItemIcon(r.Container.id), ItemId = r.Container.id, Rank = RankContainer },
                                               SourcesText.Get("src_container"), name, null));
                        }
                        break;
                }
        }

        // Met traders selling the item now, and those that will sell it at one of their next two tiers.
        private static void AddTraderLines(string itemId, List<SourceLine> into)
        {
            if (!vendorsByItem.TryGetValue(itemId, out List<VendorDef> defs)) return;
            ItemDef def = Names.Item(itemId);
            if (def == null) return;
            foreach (VendorDef d in defs)
            {
                Vendor v = VendorOf(d);
                if (v == null || !TraderMet(d, v)) continue;
                string name = TraderName(d);
                // Vendor tiers are numbered from 1; TierData returns null outside the list, which
                // drops the vendor.
                VendorTierData td = TierData(d, v.CurTier);
                if (name == null || td == null) continue;
                int have = CountAt(v, itemId);
                VendorProductData product = td.GetProduct(itemId);
                if (product != null && td.IsSellingProduct(itemId))
                {
                    // A vendor holding none and with no base count for the product gives no line
                    // at all, not even sold out.
                    if (have <= 0 && v.CurBaseCount(product) <= 0) continue;
                    // A short stack of seeds counts as sold out.
                    int effective = def.isSeed && have < MinSeedStock ? 0 : have;
                    string stock;
                    if (effective > 0)
                    {
                        // The price is CurPrice with true and the count held; the stock left
                        // follows after a middle dot, or stands alone when the price is zero.
                        int price = v.CurPrice(product, true, have);
                        string left = SourcesText.Format("src_stock", effective);
                        stock = price > 0 ? Trading.FormatMoney(price) + " · " + left : left;
                    }
                    else stock = SourcesText.Get("src_sold_out");
                    into.Add(new SourceLine { Kind = SourceKind.Trader, Text = Compose(name, stock, null),
                                              Lead = CardText.Get("sold_by"),
                                              Name = name, Value = stock, Icon = TraderIcon(d),
                                              Rank = effective > 0 ? RankTrader : RankTraderSoldOut });
                    continue;
                }
                // Reached only when the current tier does not sell the item. The next two tiers
                // are tried, so tier 2 looks at 3 and 4, and the first tier that newly adds the
                // item gives one line while the vendor holds none.
                for (int tier = v.CurTier + 1; tier <= v.CurTier + 2; tier++)
                {
                    VendorTierData future = TierData(d, tier);
                    if (future == null || have > 0 || !future.HasProduct(itemId) || !future.newProducts.Contains(itemId)) continue;
                    string tierName = Names.L(VendorTierKey + tier.ToString(CultureInfo.InvariantCulture));
                    // Without a localized tier name, no next-tier line is shown and the later tier
                    // is not tried.
                    if (tierName == null) break;
                    into.Add(new SourceLine { Kind = SourceKind.Trader, Text = Compose(name, SourcesText.Format("src_next_tier", tierName), null),
                                              Lead = CardText.Get("sold_by"),
                                              Name = name, Value = SourcesText.Format("src_next_tier", tierName),
                                              Icon = TraderIcon(d), Rank = RankTraderNextTier });
                    break;
                }
            }
        }

        // Areas of the reservoirs where the fish was caught, with the baits that help.
        private static void AddFishingLine(string itemId, List<SourceLine> into)
        {
            if (!fishingByItem.TryGetValue(itemId, out List<FishingDef> defs)) return;
            var areas = new List<string>();
            var baits = new List<string>();
            bool any = false;
            foreach (FishingDef def in defs)
            {
                List<WgoData> list = MainGame.WorldData?.GetWgoDataList(def.reservoirId);
                if (list == null) continue;
                bool caught = false;
                foreach (WgoData d in list)
                {
                    // Each reservoir object with a positive caught counter adds its zone's area
                    // once; a fish never caught gives no line.
                    if (d == null || d.GetGameRes(def.fishId + caughtPostfix) <= 0f) continue;
                    caught = true;
                    string area = Names.AreaName(Gates.ZoneOf(d)?.id);
                    if (area != null && !areas.Contains(area)) areas.Add(area);
                }
                if (!caught) continue;
                any = true;
                // Baits come only from definitions where the fish was caught, and each bait with a
                // positive modifier is named once.
                if (def.baitMod?.List == null) continue;
                foreach (LazyBearTechnology.GameResAtom atom in def.baitMod.List)
                {
                    string bait = atom != null && atom.value > 0f ? Names.ItemName(atom.type) : null;
                    if (bait != null && !baits.Contains(bait)) baits.Add(bait);
                }
            }
            if (!any) return;
            // The icon is the first fishing rod item when the type exists, else the fish itself.
            ItemDef rod = rodTypeKnown && firstOfType.TryGetValue(rodType, out ItemDef r) ? r : null;
            into.Add(Words(new SourceLine { Kind = SourceKind.Fishing, Icon = rod != null ? Names.ItemIcon(rod.id) : Names.ItemIcon(itemId), Rank = RankFishing },
                           SourcesText.GameOr("ui_baits", "src_fishing"), JoinOrNull(areas), baits.Count > 0 ? baits : null));
        }

        // Fuel crafts taking the item, at available stations, with what they make.
        private static void AddFuelLines(string itemId, List<SourceLine> into)
        {
            if (!fuelByItem.TryGetValue(itemId, out List<CraftDef> defs)) return;
            string fuelName = Names.ItemName(itemId);
            foreach (CraftDef def in defs)
            {
                if (!Gates.CraftKnown(def)) continue;
                List<string> tables = Available(def.craftsIn);
                List<string> tableNames = Labels(tables);
                ChanceOutputItem output = FuelOutput(def);
                string product = Names.ItemName(output?.id);
                if (tableNames.Count == 0 || output == null || product == null) continue;
                // The amount comes from the ingredient entry that includes this item, evaluated
                // with Expr.Zero. A count that fails to evaluate, or is zero, falls back to the
                // short form.
                NeedItemData need = def.needItems.Find(x => Recipes.Members(x).Contains(itemId));
                int n = need != null && Expr.TryEvalInt(need.count, Expr.Zero, out int count) ? count : 0;
                int o = Expr.TryEvalInt(output.count, Expr.Zero, out int outCount) ? outCount : 0;
                // Needing 2 of the item and making 5 of the product gives the full src_fuel
                // sentence. Otherwise the text is the station names, a colon and the product.
                string text = n > 0 && o > 0 && fuelName != null
                    ? SourcesText.Format("src_fuel", Join(tableNames), n, fuelName, o, product)
                    : Compose(Join(tableNames), product, null);
                // Rank 0 puts fuel lines ahead of the other uses.
                into.Add(new SourceLine { Kind = SourceKind.Fuel, Text = text, Icon = Names.ItemIcon(output.id) ?? Names.StationIcon(tables[0]),
                                          EntryKey = Recipes.Get(Entry.KeyOf(EntryKind.Craft, def.id))?.Key,
                                          ItemId = output.id, Rank = 0 });
            }
        }

        // The first fuel item the craft adds to its station.
        private static ChanceOutputItem FuelOutput(CraftDef c)
        {
            // Plain outputs are checked before group members, and the first fuel found wins;
            // unknown ids are not fuel.
            foreach (ChanceOutputItem o in c.addItemsToWgoOnFinish.chanceOutputItems)
                if (Names.Item(o.id)?.isFuel ?? false) return o;
            foreach (GroupChanceOutputItem g in c.addItemsToWgoOnFinish.groupChanceOutputItems)
                foreach (ChanceOutputItem o in g.chanceItems)
                    if (Names.Item(o.id)?.isFuel ?? false) return o;
            return null;
        }

        // Study: a science fuel survey shows what it decomposes into; any other survey shows while
        // it is not completed. Both need a study station built or a known blueprint.
        private static void AddStudyLines(string itemId, List<SourceLine> into)
        {
            SurveyDef survey = SurveyFor(itemId);
            if (survey == null || !AnyStation(survey.craftsIn)) return;
            if (survey.isScienceFuelCraft)
            {
                // Only the first plain output is taken as the decomposed fuel. A count that does
                // not evaluate to a positive number gives no line.
                ChanceOutputItem fuel = survey.outputItems.chanceOutputItems.Count > 0 ? survey.outputItems.chanceOutputItems[0] : null;
                string fuelName = Names.ItemName(fuel?.id);
                if (fuel == null || fuelName == null || !Expr.TryEvalInt(fuel.count, Expr.Zero, out int outCount) || outCount <= 0) return;
                string decomposeHint = Names.L("hint_science_decompose");
                // The game's decompose hint is used with the count and fuel name appended; the
                // mod's formatted text is the fallback.
                into.Add(new SourceLine { Kind = SourceKind.Study,
                                          Text = decomposeHint != null ? decomposeHint + " " + outCount.ToString(CultureInfo.InvariantCulture) + " " + fuelName : SourcesText.Format("src_decompose", outCount, fuelName),
                                          Icon = Names.ItemIcon(fuel.id), ItemId = fuel.id, Rank = RankFarm });
                return;
            }
            // Surveys already completed, or worth no tech of any colour, give no line.
            if (Gates.Knowledge.IsSurveyCompleted(survey) || (survey.techRed <= 0 && survey.techGreen <= 0 && survey.techBlue <= 0)) return;
            string surveyNoun = Names.L("hint_survey_noun"), state = Names.L("survey_not_complete");
            // craftsIn has at least one entry because AnyStation returned true above. Rank 11
            // places this line right after RankFarm.
            into.Add(new SourceLine { Kind = SourceKind.Study, Icon = Names.StationIcon(survey.craftsIn[0]), Rank = 11,
                                      Text = surveyNoun != null && state != null ? surveyNoun + ": " + state : SourcesText.Get("src_not_studied") });
        }

        // Orders of unlocked town vendors asking for the item, once the orders board has been used.
        // An order already finished shows only when it renews.
        private static void AddOrderLines(string itemId, List<SourceLine> into)
        {
            if (!ordersByItem.TryGetValue(itemId, out List<(VendorDef def, VendorOrderDef order)> found)
                || !BoardUsed()) return;
            KnowledgeSystem k = Gates.Knowledge;
            VendorSystem vendorSystem = MainGame.Instance.GameSave.vendorSystem;
            foreach ((VendorDef def, VendorOrderDef order) in found)
            {
                // Only town vendors whose orders are unlocked qualify, and the order must also
                // exist among that vendor's saved orders.
                if (!def.townVendor || !k.IsVendorForOrdersUnlocked(def.id)) continue;
                Vendor vendor = VendorOf(def);
                string name = TraderName(def);
                VendorOrderData data = vendor?.Orders?.Find(o => o != null && o.id == order.id);
                if (vendor == null || name == null || data == null
                    || (data.State == VendorOrderState.Finished && !order.isRenewable)) continue;
                var notes = new List<string>();
                // Notes in priority order: already on the board; else the tier name when the order
                // belongs to a tier above the vendor's; else done this week.
                if (vendorSystem.currentOrders.Exists(g => !SGuid.IsNullOrEmpty(g) && data.Guid != null && g.Guid == data.Guid.Guid))
                    notes.Add(SourcesText.Get("src_on_board"));
                else if (data.Tier > vendor.CurTier)
                {
                    string behind = Names.L(VendorTierKey + data.Tier.ToString(CultureInfo.InvariantCulture));
                    if (behind != null) notes.Add(behind);
                }
                else if (data.IsFinishedThisWeek) notes.Add(SourcesText.Get("src_done_week"));
                // Order lines share RankWork, so they sort among themselves by text.
                into.Add(Words(new SourceLine { Kind = SourceKind.Order, Icon = TraderIcon(def), Rank = RankWork },
                               SourcesText.GameOr("ui_orders", "src_orders"), SourcesText.Format("src_order", name, order.count), notes));
            }
        }

        // Battle potions and fighting equipment, once a battle zone has been visited.
        private static void AddBattleUseLine(string itemId, List<SourceLine> into)
        {
            ItemDef def = Names.Item(itemId);
            // This parses as (not a potion and not gear) or battles unknown; either case returns
            // without a line.
            if (def == null || !def.isBattlePotion && !def.IsFightingEquipment() || !BattlesKnown()) return;
            into.Add(new SourceLine { Kind = SourceKind.Battle, Text = SourcesText.Get(def.isBattlePotion ? "src_battle_potion" : "src_battle_gear"),
                                      Icon = battleIcon, Rank = RankTrader });
        }

        // Built in a visited zone, else a known blueprint, else unknown; cached for the frame.
        private static Recipes.Station StationState(string stationId)
        {
            // A new frame empties the cache, so a station built during one frame is seen from the
            // next.
            if (stationFrame != Time.frameCount)
            {
                stationCache.Clear();
                stationFrame = Time.frameCount;
            }
            if (stationCache.TryGetValue(stationId, out Recipes.Station state)) return state;
            state = Recipes.Station.Unknown;
            // A station standing in a visited zone wins over any blueprint.
            if (Gates.ExistsInVisitedZone(stationId)) state = Recipes.Station.Built;
            else if (blueprintsOf.TryGetValue(stationId, out List<BuildingDef> defs))
            {
                foreach (BuildingDef d in defs)
                {
                    Entry e = Recipes.Get(Entry.KeyOf(EntryKind.Building, d.id));
                    if (e != null && Recipes.Known(e)) { state = Recipes.Station.Blueprint; break; }
                }
            }
            stationCache[stationId] = state;
            return state;
        }

        private static bool AnyStation(IEnumerable<string> stations)
        {
            // Stops at the first station that is built or a known blueprint; an empty list gives
            // false.
            foreach (string id in stations)
                if (StationState(id) != Recipes.Station.Unknown) return true;
            return false;
        }

        // Built stations first, then known blueprints.
        private static List<string> Available(IEnumerable<string> stations)
        {
            var built = new List<string>();
            var blueprints = new List<string>();
            foreach (string id in stations)
            {
                Recipes.Station state = StationState(id);
                if (state == Recipes.Station.Built) built.Add(id);
                else if (state == Recipes.Station.Blueprint) blueprints.Add(id);
            }
            // Built stations keep their order and come before blueprints, so callers take the
            // first entry as the icon source.
            built.AddRange(blueprints);
            return built;
        }

        private static string StationLabel(string stationId)
        {
            string name = Names.StationName(stationId);
            if (name != null) return name;
            // An unnamed station falls back to the area it was first seen in, then to a
            // blueprint's building name.
            name = Names.AreaName(Gates.FirstVisitedZoneOf(stationId)?.id);
            if (name != null) return name;
            if (blueprintsOf.TryGetValue(stationId, out List<BuildingDef> defs))
                foreach (BuildingDef d in defs)
                {
                    name = Names.BuildingName(d);
                    if (name != null) return name;
                }
            return null;
        }

        private static List<string> Labels(List<string> stations)
        {
            var labels = new List<string>();
            foreach (string id in stations)
            {
                string label = StationLabel(id);
                // Stations with no label are dropped and equal labels kept once, so the result can
                // be shorter than the input.
                if (label != null && !labels.Contains(label)) labels.Add(label);
            }
            return labels;
        }

        private static List<WorldZoneData> VisitedZonesCached(string wgoId)
        {
            float now = Time.unscaledTime;
            // Unscaled time keeps the cache lifetime unchanged while the game is paused or sped
            // up; empty zone lists are cached too.
            if (zoneCache.TryGetValue(wgoId, out var cached) && now - cached.at < ZoneCacheSeconds) return cached.zones;
            List<WorldZoneData> zones = Gates.VisitedZonesOf(wgoId);
            zoneCache[wgoId] = (now, zones);
            return zones;
        }

        // Whether a visited zone is built by a battle desk; its icon becomes the battle lines' icon.
        private static bool BattlesKnown()
        {
            // Computed once per frame, so every battle line drawn in that frame shares the answer.
            if (battlesFrame == Time.frameCount) return battlesKnown;
            battlesFrame = Time.frameCount;
            battlesKnown = false;
            HashSet<string> visited = Gates.Visited();
            foreach (WorldZoneDef zone in GameBalance.Me.worldZoneDefs)
            {
                if (zone == null || string.IsNullOrEmpty(zone.builderId) || !visited.Contains(zone.id)) continue;
                WGODef desk = GameBalance.Me.GetDataOrNull<WGODef>(zone.builderId);
                if (desk != null && desk.interactionType == WGODef.InteractionType.Battle)
                {
                    battlesKnown = true;
                    // The zone's desk icon is preferred, then the desk object's station icon.
                    battleIcon = Names.Sprite(zone.buildDeskIcon) ?? Names.StationIcon(desk.id);
                    break;
                }
            }
            return battlesKnown;
        }

        // The orders board counts as used once interacted with, an order is on it or any order was finished.
        private static bool BoardUsed()
        {
            // Checks run cheapest first: the chalk board flag, then any order on the board, then
            // any order ever finished by any vendor.
            if (MainGame.PlayerData.interactedWithChalkBoardOnce) return true;
            VendorSystem vendorSystem = MainGame.Instance.GameSave.vendorSystem;
            foreach (SGuid g in vendorSystem.currentOrders)
                if (!SGuid.IsNullOrEmpty(g)) return true;
            foreach (Vendor v in vendorSystem.vendors)
            {
                if (v?.Orders == null) continue;
                foreach (VendorOrderData o in v.Orders)
                    if (o != null && o.IsFinishedOnce) return true;
            }
            return false;
        }

        private static bool Held(string itemId)
        {
            float now = Time.unscaledTime;
            // Refreshed when there is no snapshot or it is older than StockCacheSeconds.
            if (stock == null || now - stockAt > StockCacheSeconds)
            {
                stock = Stock.Take();
                stockAt = now;
            }
            // The snapshot's own count is checked first, then each stored area's counts.
            if (stock.Have(itemId) > 0) return true;
            foreach (Dictionary<string, int> area in stock.Areas.Values)
                if (StockSnapshot.Get(area, itemId) > 0) return true;
            return false;
        }

        private static SurveyDef SurveyFor(string itemId)
        {
            if (!surveyOf.TryGetValue(itemId, out SurveyDef survey))
            {
                survey = GameBalance.GetSurveyDefForItemOrNull(itemId);
                surveyOf[itemId] = survey;
            }
            return survey;
        }

        private static Vendor VendorOf(VendorDef def)
        {
            // Null when there is no game, save, vendor system or vendor for this id.
            return MainGame.Instance?.GameSave?.vendorSystem?.GetVendor(def.id);
        }

        private static bool TraderMet(VendorDef def, Vendor vendor)
        {
            KnowledgeSystem k = Gates.Knowledge;
            if (k == null) return false;
            // A stored met flag wins. Otherwise, vendors not locked in the orders window count as
            // met once past their start tier, and locked ones once unlocked for orders.
            if (Store.HasMet(def.id)) return true;
            if (!def.lockedByDefaultInOrdersWindow) return vendor.CurTier > def.startTier;
            return k.IsVendorForOrdersUnlocked(def.id);
        }

        private static string TraderName(VendorDef def)
        {
            // A localized vendor id first, else the first named town building hosting the vendor,
            // else null.
            string name = Names.L(def.id);
            if (name != null) return name;
            if (shopsOfVendor.TryGetValue(def.id, out List<TownBuildingDef> shops))
                foreach (TownBuildingDef shop in shops)
                {
                    name = Names.TownBuildingName(shop);
                    if (name != null) return name;
                }
            return null;
        }

        private static Sprite TraderIcon(VendorDef def)
        {
            try
            {
                string wgo = VendorIconField?.GetValue(def) as string;
                // The portrait of the world object named by the reflected icon field, turned into
                // a sprite by Names.
                return Names.Sprite(GameBalance.Me.GetDataOrNull<WGODef>(wgo)?.portrait);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.sources.portrait", "Reading a trader's portrait failed: " + ex.Message);
                return null;
            }
        }

        internal static VendorTierData TierData(VendorDef def, int tier)
        {
            // Tiers are numbered from 1: with three tiers, tier 3 reads index 2, while tier 0 or 4
            // gives null.
            if (def.tierDataList == null || tier < 1 || tier > def.tierDataList.Count) return null;
            return def.tierDataList[tier - 1];
        }

        internal static int CountAt(Vendor vendor, string itemId)
        {
            // Zero when the vendor has no inventory data.
            return vendor.Inventory?.Data?.GetTotalCountInInventory(itemId, null, false) ?? 0;
        }

        // Whether the item is the craft's first output (its station output for a fuel craft).
        private static bool IsMainOutput(CraftDefBase craft, string itemId)
        {
            // A fuel craft that adds items to its station is judged by those; otherwise the plain
            // outputs decide.
            OutputItems outputs = craft.isFuelCraft && craft.addItemsToWgoOnFinish.chanceOutputItems.Count > 0
                ? craft.addItemsToWgoOnFinish : craft.outputItems;
            ChanceOutputItem first = outputs.chanceOutputItems.Count > 0 ? outputs.chanceOutputItems[0]
                : outputs.groupChanceOutputItems.Count > 0 && outputs.groupChanceOutputItems[0].chanceItems.Count > 0
                    ? outputs.groupChanceOutputItems[0].chanceItems[0] : null;
            // A craft with no first output counts every item as its main one, so no with-note is
            // added.
            return first == null || Expand(first).Contains(itemId);
        }

        // Whether the craft makes the item only by chance; any guaranteed output of it says no.
        private static bool Sometimes(CraftDefBase craft, string itemId)
        {
            bool? outputs = SometimesIn(craft.outputItems, itemId);
            bool? station = craft.isFuelCraft ? SometimesIn(craft.addItemsToWgoOnFinish, itemId) : null;
            // Null means the list lacks the item. A guaranteed output in either list wins: outputs
            // null with station true gives true, while outputs false gives false.
            if (outputs == false || station == false) return false;
            return outputs.GetValueOrDefault() || station.GetValueOrDefault();
        }

        private static bool? SometimesIn(OutputItems outputs, string itemId)
        {
            if (outputs == null) return null;
            // The first entry naming the item decides; later entries naming it are not looked at.
            foreach (ChanceOutputItem c in outputs.chanceOutputItems)
                if (Expand(c).Contains(itemId)) return IsChance(c);
            foreach (GroupChanceOutputItem g in outputs.groupChanceOutputItems)
                foreach (ChanceOutputItem c in g.chanceItems)
                    if (Expand(c).Contains(itemId)) return g.chanceItems.Count > 1 || IsChance(c);
            return null;
        }

        private static SourceLine Words(SourceLine line, string label, string detail, List<string> notes)
        {
            // With label L, detail D and notes n, Text becomes "L: D (n)", Lead is L and Name is
            // "D (n)". Without a detail, Lead is null and Name is "L (n)".
            line.Text = Compose(label, detail, notes);
            bool hasDetail = !string.IsNullOrEmpty(detail);
            line.Lead = hasDetail ? label : null;
            line.Name = Compose(hasDetail ? detail : label, null, notes);
            return line;
        }

        private static string Compose(string label, string detail, List<string> notes)
        {
            // A null label starts from an empty string; an empty detail or an empty note list adds
            // nothing.
            var sb = new StringBuilder(label);
            if (!string.IsNullOrEmpty(detail)) sb.Append(": ").Append(detail);
            if (notes != null && notes.Count > 0) sb.Append(" (").Append(string.Join(", ", notes)).Append(')');
            return sb.ToString();
        }

        // Up to one more than MaxNames names in full, else the first MaxNames and a count of the rest.
        private static string Join(List<string> names)
        {
            // With MaxNames at 3, four names print in full, while five print the first three plus
            // a count of 2.
            if (names.Count <= MaxNames + 1) return string.Join(", ", names);
            return string.Join(", ", names.GetRange(0, MaxNames)) + " " + SourcesText.Format("src_more", names.Count - MaxNames);
        }

        private static string JoinOrNull(List<string> names)
        {
            // Returning null lets Words treat an empty list as no detail at all.
            return names.Count <= 0 ? null : Join(names);
        }

        private static void Sort(List<SourceLine> lines)
        {
            // Ascending rank, then text in current culture ignoring case.
            lines.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank)
                : string.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase));
        }

        // One part of a card: a failure leaves that part out and is logged once.
        private static void Section(string what, List<SourceLine> into, Action<List<SourceLine>> add)
        {
            // Lines go to a private list and are copied only on success, so a throw midway adds
            // nothing from this part.
            var part = new List<SourceLine>();
            try
            {
                add(part);
                into.AddRange(part);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.sources." + what, $"Reading the {what} of an item failed; that part of the card stays empty: {ex}");
            }
        }

        /// <summary>
        /// One way of getting an item, as Build records it; which reference field is set depends on
        /// Kind.
        /// </summary>
        private sealed class Raw
        {
            internal SourceKind Kind;
            internal CraftDef Craft;
            internal List<CraftDef> Plantings;
            internal WGODef Wgo;
            internal FightDef Fight;
            internal SermonDef Sermon;
            internal ItemDef Container;
            /// <summary>
            /// Lowest body tier among merged entries; only the body kinds set it.
            /// </summary>
            internal int Tier;
            /// <summary>
            /// Stays true only while every merged entry was a chance output.
            /// </summary>
            internal bool Sometimes;
            /// <summary>
            /// Count text from a DropItem call, kept as written; only ToString reads it.
            /// </summary>
            internal string Count;

            /// <summary>
            /// Diagnostic text of kind and id, plus tier, chance, count and plantings when they
            /// apply.
            /// </summary>
            public override string ToString()
            {
                string id = Craft?.id ?? Wgo?.id ?? Fight?.id ?? Sermon?.id ?? Container?.id ?? "?";
                return $"{Kind} {id}"
                       + (Kind == SourceKind.Autopsy || Kind == SourceKind.Pocket || Kind == SourceKind.Burial ? " tier " + Tier : "")
                       + (Sometimes ? " sometimes" : "")
                       + (Count != null ? " x" + Count : "")
                       + (Plantings != null ? " plantings " + Plantings.Count : "");
            }
        }
    }
}
