/*
 * Collects every item the player knows into a Snapshot, then answers questions against that
 * Snapshot: whether an item passes a list filter, which filter buttons to show, and what each
 * Study Table card says. Take fills the sets from the stock, from known recipes, from trader
 * lists, from caught fish, from alchemy ingredients and from completed surveys. Passes and Shows
 * read those sets along with the StockSnapshot. StudyRows and StudyFor build StudyRow cards, and
 * CostText, RewardText and ScienceAtTable turn the cards into text. The food cache is static and
 * keyed by item id, so its answers outlive any one snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelviRix;

namespace Almanac.Data
{
    #region Item facts
    /// <summary>Which items you know and what is known about each: the ones you have, and the ones the recipes,
    /// traders, fish and surveys could give you. Used by the item list and its filter buttons.</summary>
    internal static class Items
    {
        // ----- Every item you know, with what you know about it -----
        #region Taking the inventory
        internal sealed class Snapshot
        {
            /// <summary>
            /// Holds only ids that are non-empty and have a localised name, as the Known helper
            /// enforces. Shows walks this set, and CanStudy is derived from it.
            /// </summary>
            internal readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Sold, Bought and Caught are not readonly because Take replaces them with the sets
            /// Sources returns; the readonly sets are filled in place.
            /// </summary>
            internal HashSet<string> Sold = new HashSet<string>(StringComparer.Ordinal);
            internal HashSet<string> Bought = new HashSet<string>(StringComparer.Ordinal);
            internal HashSet<string> Caught = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> Studied = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> CanStudy = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> Ingredients = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> BuildMaterials = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> Potions = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns an empty Snapshot outside a game. The CanStudy pass must come last because it
        /// walks Known after every source has added to it. An exception stops the filling partway;
        /// the partly filled snapshot is still logged and returned.
        /// </summary>
        internal static Snapshot Take(StockSnapshot stock)
        {
            Snapshot s = new Snapshot();
            if (!Gates.InGame) return s;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Only the keys are read, so an id listed with a count of zero still becomes
                // known.
                foreach (string id in stock.Carried.Keys) Known(id, s);
                foreach (string id in stock.Here.Keys) Known(id, s);
                foreach (Dictionary<string, int> area in stock.Areas.Values) foreach (string id in area.Keys) Known(id, s);

                // Every known recipe: what it makes and what it needs.
                foreach (Entry e in Recipes.All)
                    if (Recipes.Known(e))
                    {
                        // A null OutputId is dropped by the Known helper, so a recipe without a
                        // main output adds nothing here.
                        Known(e.OutputId, s);
                        // An alchemy formula's output counts as an alchemy product.
                        if (e.Kind == EntryKind.Formula && e.OutputId != null) s.Potions.Add(e.OutputId);
                        // Set once per recipe, so every member of every need of a building or town
                        // project is tagged as a building material.
                        bool build = e.Kind == EntryKind.Building || e.Kind == EntryKind.TownProject;
                        foreach (string id in e.Makes) Known(id, s);
                        foreach (NeedItemData n in e.Needs)
                        {
                            // Needs with an empty id are skipped. A need may stand for several
                            // items, and each member id that Recipes.Members yields is added.
                            if (string.IsNullOrEmpty(n.id)) continue;
                            foreach (string member in Recipes.Members(n))
                            {
                                Known(member, s);
                                // What a building or town project needs is a building material.
                                if (build) s.BuildMaterials.Add(member);
                            }
                        }
                    }

                // What the traders sell and buy, the fish caught and the alchemy ingredients.
                (s.Sold, s.Bought) = Sources.TraderItems();
                // Every id from the traders and the fish goes through Known afterwards, so an
                // unnamed id can sit in these sets without ever being in Known.
                s.Caught = Sources.CaughtFish();
                foreach (string id in s.Sold) Known(id, s);
                foreach (string id in s.Bought) Known(id, s);
                foreach (string id in s.Caught) Known(id, s);
                // An ingredient enters Ingredients even without a name; only its entry in Known
                // depends on the name check.
                foreach (string id in Alchemy.KnownIngredients()) { s.Ingredients.Add(id); Known(id, s); }

                // What the completed surveys studied, and which known items the Study Table could study.
                KnowledgeSystem k = Gates.Knowledge;
                // Skips null surveys, science-fuel crafts and surveys done at the start. Only
                // completed surveys add items, and items without a name are left out of both
                // Studied and Known.
                foreach (SurveyDef d in GameBalance.Me.surveyDefs)
                    if (d is not null && !d.isScienceFuelCraft && !d.surveyedAtStart && k.IsSurveyCompleted(d))
                        foreach (ItemDef i in d.GetSurveyedItemDefs())
                            if (Names.HasItemName(i.id)) { s.Studied.Add(i.id); Known(i.id, s); }
                // CanStudy keeps the known items for which StudyFor gives a card, whether or not
                // that survey is already done.
                foreach (string id in s.Known)
                    if (StudyFor(id) is not null) s.CanStudy.Add(id);
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.items", "Reading the items you know failed; the Items list may be incomplete: " + e.Message); }

            // Runs after a failure too, so the counts show how far the reading got.
            Diag.Log($"Almanac items: {s.Known.Count} known, {s.Sold.Count} sold and {s.Bought.Count} bought by traders met, {s.Caught.Count} caught, " +
                $"{s.Ingredients.Count} ingredients with runes, {s.Studied.Count} studied, {s.CanStudy.Count} for the Study Table, " +
                $"{s.BuildMaterials.Count} building materials, {s.Potions.Count} alchemy products, {watch.ElapsedMilliseconds} ms.");
            return s;
        }

        /// <summary>
        /// Ignores empty ids and duplicates; the Contains test comes first so a repeated id skips
        /// the name lookup.
        /// </summary>
        private static void Known(string id, Snapshot s)
        {
            if (!string.IsNullOrEmpty(id) && !s.Known.Contains(id) && Names.HasItemName(id)) s.Known.Add(id);
        }
        #endregion

        // ----- Which items a filter keeps -----
        #region Filtering
        internal static bool Passes(string id, ItemShow show, Snapshot s, StockSnapshot stock)
        {
            // An id without a definition fails every filter, even the default.
            ItemDef def = Names.Item(id);
            if (def is null) return false;
            switch (show)
            {
                case ItemShow.Have:
                    // On hand, or elsewhere in the stock.
                    return stock.Have(id) + Alchemy.Elsewhere(stock, id) > 0;
                // RecipeFor skips alchemy formulas and unknown recipes, so an item made only by a
                // formula does not pass.
                case ItemShow.CanMake:    return Lookup.RecipeFor(id) is not null;
                case ItemShow.Sold:       return s.Sold.Contains(id);
                case ItemShow.Bought:     return s.Bought.Contains(id);
                // Needs both: studyable at the table and not yet studied.
                case ItemShow.NotStudied: return s.CanStudy.Contains(id) && !s.Studied.Contains(id);
                case ItemShow.Studied:    return s.Studied.Contains(id);
                case ItemShow.Seeds:     return def.isSeed || def.isFertilizer;
                case ItemShow.Food:      return IsFood(def);
                case ItemShow.Ingredients: return s.Ingredients.Contains(id);
                // Formula outputs gathered in Take, or any item flagged as a battle potion.
                case ItemShow.AlchemyProducts: return s.Potions.Contains(id) || def.isBattlePotion;
                // Each rune colour needs a positive amount of that colour and the runes being
                // known.
                case ItemShow.RunesRed:   return Alchemy.RunesOf(id).r > 0 && Alchemy.RunesKnown(id);
                case ItemShow.RunesGreen: return Alchemy.RunesOf(id).g > 0 && Alchemy.RunesKnown(id);
                case ItemShow.RunesBlue:  return Alchemy.RunesOf(id).b > 0 && Alchemy.RunesKnown(id);
                case ItemShow.BuildMaterials: return s.BuildMaterials.Contains(id);
                case ItemShow.Tools:      return def.isTool || def.isWeapon;
                case ItemShow.Fish:       return Sources.IsFish(id);
                case ItemShow.Fuel:        return def.isFuel;
                case ItemShow.BodyParts:  return Sources.IsBodyPart(id);
                case ItemShow.Quest:      return def.isQuestItem;
                // Covers ItemShow.All, so 'everything' keeps every defined item.
                default: return true;
            }
        }

        /// <summary>The buttons worth showing, each with its label: 'everything', then only the ones some known item
        /// would pass - so a filter with nothing behind it has no button to press.</summary>
        internal static List<(ItemShow Show, string Label)> Shows(Snapshot s, StockSnapshot stock)
        {
            // 'Everything' is always the first button and is never tested.
            List<(ItemShow Show, string Label)> shows = new List<(ItemShow Show, string Label)>
            {
                (ItemShow.All, BrowseText.Get("b_show_all"))
            };
            // Buttons follow the enum's declaration order. The inner loop stops at the first known
            // item that passes, so each filter is added at most once; a filter nothing passes
            // costs a check of every known item.
            foreach (ItemShow show in (ItemShow[])Enum.GetValues(typeof(ItemShow)))
            {
                if (show == ItemShow.All) continue;
                foreach (string id in s.Known)
                    if (Passes(id, show, s, stock)) { shows.Add((show, ShowLabel(show))); break; }
            }
            return shows;
        }

        /// <summary>
        /// Keyed by item id and never cleared, so each definition is evaluated once.
        /// </summary>
        private static readonly Dictionary<string, bool> food = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// An item is food when any "energy" entry in its use effects evaluates, with Expr.Zero, to
        /// a positive integer. For example, an expression that gives 5 makes it food, while one
        /// that gives 0 or no integer does not. The result is cached either way.
        /// </summary>
        internal static bool IsFood(ItemDef def)
        {
            if (food.TryGetValue(def.id, out bool known)) return known;
            known = false;
            foreach (ExpressionGameRes e in def.gameResOnUse ?? new List<ExpressionGameRes>())
            {
                if (e is null || e.name != "energy") continue;
                if (Expr.TryEvalInt(e.expression, Expr.Zero, out int en) && en > 0) { known = true; break; }
            }
            food[def.id] = known;
            return known;
        }

        /// <summary>
        /// Food, building materials and alchemy products take their labels from GapText. The rune
        /// colours use their own BrowseText keys, and every other filter goes through ShowKey.
        /// </summary>
        private static string ShowLabel(ItemShow show) => show switch
        {
            ItemShow.Food => GapText.Get("b_food"),
            ItemShow.BuildMaterials => GapText.Get("b_build"),
            ItemShow.AlchemyProducts => GapText.Get("b_potions"),
            ItemShow.RunesRed => BrowseText.Get("b_red"),
            ItemShow.RunesGreen => BrowseText.Get("b_green"),
            ItemShow.RunesBlue => BrowseText.Get("b_blue"),
            _ => BrowseText.Get(ShowKey(show))
        };

        /// <summary>
        /// Any filter without a key here falls back to the 'everything' label.
        /// </summary>
        private static string ShowKey(ItemShow show) => show switch
        {
            ItemShow.Have => "b_have",
            ItemShow.CanMake => "b_can_make",
            ItemShow.Sold => "b_sold",
            ItemShow.Bought => "b_bought",
            ItemShow.NotStudied => "b_not_studied",
            ItemShow.Studied => "b_studied",
            ItemShow.Seeds => "b_seeds",
            ItemShow.Ingredients => "b_ingredients",
            ItemShow.Tools => "b_tools",
            ItemShow.Fish => "b_fish",
            ItemShow.Fuel => "b_fuel",
            ItemShow.BodyParts => "b_body",
            ItemShow.Quest => "b_quest",
            _ => "b_show_all"
        };
        #endregion

        // ----- The Study Table cards -----
        #region Study-table cards
        /// <summary>The items the Study Table could study, each with the survey that gives it and what that survey
        /// would cost, sorted by item name.</summary>
        internal static List<StudyRow> StudyRows(Snapshot s)
        {
            List<StudyRow> rows = new List<StudyRow>();
            // One card per survey, even when more than one item asks for it.
            HashSet<SurveyDef> seen = new HashSet<SurveyDef>();
            // HashSet order is not defined, so when several items share a survey, which item's
            // card is kept can vary.
            foreach (string id in s.CanStudy)
            {
                StudyRow row = StudyFor(id);
                if (row is not null && seen.Add(row.Survey)) rows.Add(row);
            }
            // Sorted by the item's display name in the current culture, ignoring case.
            rows.Sort((a, b) => string.Compare(Names.ItemName(a.ItemId), Names.ItemName(b.ItemId), StringComparison.CurrentCultureIgnoreCase));
            return rows;
        }

        /// <summary>The card for one item: the survey that studies it with its cost, or null when the Study Table
        /// cannot study it.</summary>
        internal static StudyRow StudyFor(string id)
        {
            SurveyDef survey = Sources.Survey(id);
            KnowledgeSystem knowledge = Gates.Knowledge;
            // No card without a knowledge system or a survey, for a science-fuel craft, for a
            // survey done at the start, when red, green and blue tech add up to zero or less, or
            // when Sources.StudyTableThere reports no table for it.
            if (knowledge is null || survey is null || survey.isScienceFuelCraft || survey.surveyedAtStart
                || survey.techRed + survey.techGreen + survey.techBlue <= 0 || !Sources.StudyTableThere(survey))
                return null;
            StudyRow row = new StudyRow { ItemId = id, Survey = survey, Done = knowledge.IsSurveyCompleted(survey) };
            // Only the entries whose count expression evaluates to an integer are counted.
            foreach (NeedItemData n in ((CraftDefBase)survey).needItems)
                if (n is not null && n.id == "faith" && Expr.TryEvalInt(n.count, Expr.Zero, out int faith)) row.Faith += faith;
            // Faith counts only needItems entries with the id "faith", while science sums every
            // needItemsFromWgo entry whatever its id; counts of "3" and "2" give 5.
            foreach (NeedItemData n in ((CraftDefBase)survey).needItemsFromWgo)
                if (n is not null && Expr.TryEvalInt(n.count, Expr.Zero, out int science)) row.Science += science;
            return row;
        }

        /// <summary>The science the Study Table holds for this survey, and the zone it is in when that is not where you
        /// are - counted across every visited zone, preferring the current one. Null when the table takes no science,
        /// or is not reachable to read.</summary>
        internal static (int Count, string ElsewhereIn)? ScienceAtTable(StudyRow r)
        {
            // Null when not in a game or when the survey takes nothing from the table.
            if (!Gates.InGame || r.Survey.needItemsFromWgo is null || r.Survey.needItemsFromWgo.Count == 0) return null;
            try
            {
                HashSet<string> visited = Gates.Visited();
                WorldZoneData here = MainGame.PlayerData.CurrentWorldZoneData;
                (int count, string zone)? best = null;
                bool bestHere = false;
                foreach (string wgoId in r.Survey.craftsIn)
                {
                    List<WgoData> holders = MainGame.WorldData?.GetWgoDataList(wgoId);
                    if (holders is null) continue;
                    foreach (WgoData wgo in holders)
                    {
                        WorldZoneData zone = wgo is null ? null : Gates.ZoneOf(wgo);
                        // Tables in zones the player has not visited are ignored.
                        if (zone is null || !visited.Contains(zone.id)) continue;
                        // The table's own inventory data.
                        Item data = wgo.Inventory?.Data;
                        // Sums the table's stock of every needed id; a table without inventory
                        // data counts 0.
                        int count = 0;
                        foreach (NeedItemData n in r.Survey.needItemsFromWgo)
                            if (n is not null && !string.IsNullOrEmpty(n.id) && data is not null)
                                count += data.GetTotalCountInInventory(n.id);
                        bool sameZone = here is not null && zone.id == here.id;
                        // The first table found is kept until a better one turns up. A table in
                        // the current zone beats one elsewhere, and otherwise the larger count
                        // wins. With 8 elsewhere and 2 here the result is (2, null); with 3 and 8
                        // in two other zones it is (8, the second zone's name).
                        if (best is null || (sameZone && !bestHere) || (sameZone == bestHere && count > best.Value.count))
                        { best = (count, sameZone ? null : Names.AreaName(zone.id)); bestHere = sameZone; }
                    }
                }
                // Still null when no table stands in a visited zone.
                return best;
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.items.science", "Reading the science in the Study Table failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Science first, then faith, joined by a space; the result is an empty string when both
        /// are zero.
        /// </summary>
        internal static string CostText(StudyRow r)
        {
            List<string> p = new List<string>(2);
            if (r.Science > 0) p.Add("<sprite name=\"science\">" + r.Science.ToString(CultureInfo.CurrentCulture));
            if (r.Faith > 0) p.Add("<sprite name=\"faith\">" + r.Faith.ToString(CultureInfo.CurrentCulture));
            return string.Join(" ", p);
        }

        internal static string RewardText(StudyRow r)
        {
            List<string> parts = new List<string>(3);
            // Adds a sprite for each tech colour above zero and shows the number only once the
            // survey is done. Undone red 2 and blue 1 give the two sprites run together with no
            // numbers.
            void one(int n, string sprite) { if (n > 0) parts.Add("<sprite name=\"" + sprite + "\">" + (r.Done ? n.ToString(CultureInfo.CurrentCulture) : "")); }
            one(r.Survey.techRed, "tech_red");
            one(r.Survey.techGreen, "tech_green");
            one(r.Survey.techBlue, "tech_blue");
            return string.Join(r.Done ? " " : "", parts);
        }
        #endregion

    }
    #endregion
}
