using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using MelviRix;
using LazyBearTechnology;

namespace Almanac.Data;

/// <summary>
/// Alchemy rows from the game's balance data: the runes an ingredient adds
/// to a brew (red, green, blue) and the mixes each formula can be made from.
/// Read-only, the game's own definitions; names and conditions reuse
/// <see cref="Names"/> and <see cref="Gates"/>.
/// </summary>
internal static class Alchemy {
    internal static bool ShowUndiscovered;

    static List<string> ingredientIds;

    /// <summary>
    /// Caches every id looked up, including those that come back as (0, 0, 0), and is never
    /// cleared.
    /// </summary>
    static readonly Dictionary<string, (int r, int g, int b)> runes =
        new(StringComparer.Ordinal);

    /// <summary>
    /// An id with no item, or one not usable in alchemy, yields (0, 0, 0), and that result is
    /// cached as well.
    /// </summary>
    internal static (int r, int g, int b) RunesOf(string itemId) {
        if (runes.TryGetValue(itemId, out var cached)) return cached;
        var value = (0, 0, 0);
        var item  = Names.Item(itemId);
        if (item != null && item.canBeUsedInAlchemy)
            value = (RuneValue(item.runesRed), RuneValue(item.runesGreen), RuneValue(item.runesBlue));
        runes[itemId] = value;
        return value;
    }

    /// <summary>
    /// The runes of an ingredient count as known once its survey is completed.
    /// </summary>
    internal static bool RunesKnown(string itemId) {
        // False when the item has no survey or the knowledge system is not yet there.
        var survey = Sources.Survey(itemId);
        return survey != null && Gates.Knowledge != null
               && Gates.Knowledge.IsSurveyCompleted(survey);
    }

    /// <summary>
    /// A rune count as a colour sprite plus the number per colour;
    /// "" when the item has none.
    /// </summary>
    internal static string RuneText((int r, int g, int b) r) {
        // Colours at zero are left out, so (2, 0, 1) gives the red and blue sprites with 2 and 1,
        // joined by a space.
        var parts = new List<string>(3);
        if (r.r > 0) parts.Add($"<sprite name=\"rune_r\">{r.r.ToString(CultureInfo.CurrentCulture)}");
        if (r.g > 0) parts.Add($"<sprite name=\"rune_g\">{r.g.ToString(CultureInfo.CurrentCulture)}");
        if (r.b > 0) parts.Add($"<sprite name=\"rune_b\">{r.b.ToString(CultureInfo.CurrentCulture)}");
        return string.Join(" ", parts);
    }

    internal static int RuneValue(LazyExpression x) {
        // A failed evaluation counts as 0, and negative results are clamped, so -3 becomes 0.
        return Expr.TryEvalInt(x, Expr.Zero, out var v) ? Math.Max(0, v) : 0;
    }

    /// <summary>
    /// Every item usable in alchemy that carries at least one rune, read once.
    /// </summary>
    static List<string> IngredientIds() {
        // Built on the first call and never rebuilt. The same pass fills the rune cache for every
        // item definition.
        if (ingredientIds == null) {
            ingredientIds = new List<string>();
            foreach (ItemDef item in GameBalance.Me.itemDefs) {
                var r = RunesOf(item.id);
                if (item.canBeUsedInAlchemy && r.r + r.g + r.b > 0) ingredientIds.Add(item.id);
            }
        }
        return ingredientIds;
    }

    /// <summary>
    /// The ingredients that have a name and whose runes are known.
    /// </summary>
    internal static List<string> KnownIngredients() {
        var known = new List<string>();
        // Outside a game the list is always empty.
        if (!Gates.InGame) return known;
        try {
            foreach (var id in IngredientIds())
                if (Names.ItemName(id) != null && RunesKnown(id)) known.Add(id);
        } catch (Exception e) {
            Kit.WarnOnce("Almanac.alchemy.ingredients", $"Reading the alchemy ingredients failed: {e.Message}");
            // Partial results are dropped, so callers get either the full list or nothing.
            known.Clear();
        }
        return known;
    }

    /// <summary>
    /// An item's identity for mixing: items with level quality group on the
    /// id without the level suffix.
    /// </summary>
    internal static string BaseOf(string itemId) {
        var item = Names.Item(itemId);
        // Unknown items and items without level quality keep their full id. A level item such as
        // "herb:3" groups as "herb".
        return item == null || item.qualityType != ItemDef.QualityType.Level
            ? itemId
            : itemId.Split(':')[0];
    }

    /// <summary>
    /// Every mix source, grouped by formula: only crafted mixes of known
    /// formulas, or all of them. Per ingredient slot, the interchangeable
    /// ingredients are collected as variants of one row. Discovered marks the
    /// mixes actually crafted; AtHand/Owned count a slot's variants together.
    /// </summary>
    internal static Dictionary<string, List<MixRow>> KnownMixes(StockSnapshot stock) => Collect(stock, all: false);

    internal static Dictionary<string, List<MixRow>> AllMixes(StockSnapshot stock) => Collect(stock, all: true);

    static Dictionary<string, List<MixRow>> Collect(StockSnapshot stock, bool all) {
        var result = new Dictionary<string, List<MixRow>>(StringComparer.Ordinal);
        var watch = Stopwatch.StartNew();
        var phaseA = 0L;
        var phaseB = 0L;
        var ks = Gates.Knowledge;
        // This returns before the diagnostic log, so nothing is logged here.
        if (ks == null || !Gates.InGame) return result;
        try {
            // The crafted mixes as a lookup set instead of a linear search per row
            var crafted = new HashSet<string>(ks.knownMixCrafts, StringComparer.Ordinal);
            var sources = new List<AlchemyMixSourceDef>();
            // The "all" mode takes every source with a mix id. The known mode goes through the id
            // cache, so a crafted id that is missing there is dropped.
            if (all) {
                foreach (var source in GameBalance.Me.alchemyMixSourceDefs)
                    if (source != null && !string.IsNullOrEmpty(source.mixId)) sources.Add(source);
            } else {
                var byId = GameBalance.Me.alchemyMixSourcesByIdCache;
                foreach (var id in crafted)
                    if (id != null && byId.TryGetValue(id, out var source) && source != null)
                        sources.Add(source);
            }
            // Names are read once per id; rows with an unnamed ingredient are skipped
            phaseA = watch.ElapsedMilliseconds;
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            bool NameMissing(string id) => CachedName(id) == null;
            // Null names are cached too, so a missing name is looked up only once.
            string CachedName(string id) =>
                names.TryGetValue(id, out var known) ? known : names[id] = Names.ItemName(id);
            var rows = new Dictionary<string, MixRow>(StringComparer.Ordinal);
            foreach (var source in sources) {
                var formula = ((GameBalanceBase)GameBalance.Me).GetDataOrNull<AlchemyFormulaDef>(source.formulaId);
                if (formula == null) continue;
                // In known mode, a crafted mix whose formula is not known is still hidden.
                if (!all && !Gates.FormulaKnown(formula)) continue;
                var slots = new List<string>(3);
                foreach (var ingredient in new[] { source.ingredient1, source.ingredient2, source.ingredient3 })
                    if (!string.IsNullOrEmpty(ingredient)) slots.Add(ingredient);
                if (slots.Count == 0) continue;
                if (slots.Exists(id => NameMissing(id))) continue;
                // Bases are sorted so the same ingredients in another slot order merge into one
                // row. Slots "moss" and "herb:2" for formula "f" give the key "f|herb|moss".
                // Repeated bases stay repeated, as in "f|herb|herb".
                var bases = slots.ConvertAll(BaseOf);
                bases.Sort(StringComparer.Ordinal);
                var key = source.formulaId + "|" + string.Join("|", bases);
                if (!rows.TryGetValue(key, out var row)) {
                    row = new MixRow { FormulaId = source.formulaId };
                    row.Ingredients.AddRange(bases);
                    foreach (var _ in bases) row.Variants.Add(new List<string>());
                    rows[key] = row;
                    if (!result.TryGetValue(source.formulaId, out var list))
                        result[source.formulaId] = list = new List<MixRow>();
                    list.Add(row);
                }
                // Uses |= so a later uncrafted source merged into the row cannot reset a crafted
                // one.
                row.Discovered |= crafted.Contains(source.mixId);
                // A variant goes into every slot with the same base, so repeated slots share
                // identical variant lists. Enough relies on this.
                foreach (var slot in slots) {
                    var b = BaseOf(slot);
                    for (var n = 0; n < row.Ingredients.Count; n++)
                        if (row.Ingredients[n] == b && !row.Variants[n].Contains(slot))
                            row.Variants[n].Add(slot);
                }
            }
            phaseB = watch.ElapsedMilliseconds;
            // Labels are computed once per row, so the comparer does not rebuild them on every
            // comparison.
            var labels = new Dictionary<MixRow, string>();
            foreach (var list in result.Values) {
                foreach (var row in list) {
                    row.AtHand = Enough(row, id => stock.Have(id));
                    // Owned adds stock from the other areas to what is at hand.
                    row.Owned = Enough(row, id => stock.Have(id) + Elsewhere(stock, id));
                    labels[row] = Label(row, id => CachedName(id));
                }
                // order by the three flags, then the label
                list.Sort((a, b) => {
                    // Comparing b to a puts true before false.
                    var c = b.AtHand.CompareTo(a.AtHand);
                    if (c == 0) c = b.Owned.CompareTo(a.Owned);
                    if (c == 0) c = b.Discovered.CompareTo(a.Discovered);
                    return c == 0 ? string.Compare(labels[a], labels[b], StringComparison.CurrentCultureIgnoreCase) : c;
                });
            }
        } catch (Exception e) {
            // Each mode has its own warning key, so each mode warns once.
            Kit.WarnOnce("Almanac.alchemy.mixes" + (all ? ".all" : ""), $"Reading the mixes failed: {e.Message}");
            result.Clear();
        }
        Diag.Log($"Almanac mixes ({(all ? "all" : "found")}): {result.Count} formulas, {result.Values.Sum(l => l.Count)} rows in {watch.ElapsedMilliseconds} ms (sources {phaseA} ms, rows {phaseB - phaseA} ms, stock and order {watch.ElapsedMilliseconds - phaseB} ms).");
        return result;
    }

    /// <summary>
    /// A row counts as enough when, per distinct ingredient, the count over
    /// all its interchangeable variants covers the slots naming it.
    /// </summary>
    static bool Enough(MixRow row, Func<string, int> count) {
        // Ingredients [herb, herb, moss] need herb 2 and moss 1. One each of herb:1 and herb:2
        // covers herb, because all of a base's variants are summed.
        var need = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var n = 0; n < row.Ingredients.Count; n++) {
            need[row.Ingredients[n]] = (need.TryGetValue(row.Ingredients[n], out var v) ? v : 0) + 1;
        }
        foreach (var pair in need) {
            var have = 0;
            // IndexOf takes the first slot of that base. Its variants match those of every other
            // slot with the same base.
            foreach (var variant in row.Variants[row.Ingredients.IndexOf(pair.Key)]) have += count(variant);
            if (have < pair.Value) return false;
        }
        return true;
    }

    /// <summary>
    /// An exact-item count over every other area's stock.
    /// </summary>
    internal static int Elsewhere(StockSnapshot stock, string itemId) {
        var total = 0;
        // Counts only the exact id. Enough does the summing across variants.
        foreach (var area in stock.Areas.Values) total += StockSnapshot.Get(area, itemId);
        return total;
    }

    /// <summary>
    /// One name per slot joined with " + "; a slot with variants shows its
    /// first variant.
    /// </summary>
    internal static string Label(MixRow row) => Label(row, Names.ItemName);

    static string Label(MixRow row, Func<string, string> nameOf) {
        var names = new List<string>(row.Ingredients.Count);
        for (var n = 0; n < row.Ingredients.Count; n++)
            names.Add(nameOf(row.Variants[n].Count > 0 ? row.Variants[n][0] : row.Ingredients[n]) ?? "?");
        return string.Join(" + ", names);
    }
}
