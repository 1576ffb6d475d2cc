using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelviRix;
using LazyBearTechnology;

namespace StockLimits
{
    /// <summary>
    /// Which items an entry's recipe can create, with group, quality and chance, read from the entry's OWN outputs,
    /// so re-skinned zombie-workplace recipes count too. Star-group members are expanded to their item ids and
    /// grouped by the id's type part.
    /// </summary>
    internal static class Outputs
    {
        /// <summary>The outputs of one recipe, group by group in the tree's own order.</summary>
        internal static RecipeOutputs For(CraftDefBase def)
        {
            // A null result is cached too, so a recipe with nothing to count is looked up once and
            // never rebuilt.
            if (def == null)
                return null;
            if (!cache.TryGetValue(def.id, out RecipeOutputs hit))
            {
                hit = Build(def);
                cache[def.id] = hit;
            }
            return hit;
        }

        /// <summary>The outputs of every garden growing recipe, merged per seed group the recipe yields.</summary>
        internal static RecipeOutputs ForGardenSeed(string seedGroup)
        {
            // Built once on first use and never rebuilt, so garden recipes added later are not
            // seen.
            if (gardenBySeed == null)
            {
                gardenBySeed = new Dictionary<string, RecipeOutputs>();
                foreach (CraftDef craft in GameBalance.Me.gardenGrowingCrafts.Values)
                {
                    RecipeOutputs outputs = For(craft);
                    if (outputs == null)
                        continue;
                    // A recipe's seed group is the first output group ending in "_seed". Recipes
                    // that yield no seed are left out.
                    string seed = null;
                    foreach (OutputInfo output in outputs.Items)
                        if (output.Group.EndsWith("_seed"))
                        {
                            seed = output.Group;
                            break;
                        }
                    if (seed == null)
                        continue;
                    if (!gardenBySeed.TryGetValue(seed, out RecipeOutputs merged))
                    {
                        // The merged entry takes the id of the first recipe found for that seed.
                        // Later recipes with the same seed only add items whose ItemId is not
                        // there yet.
                        merged = new RecipeOutputs { RecipeId = craft.id };
                        gardenBySeed[seed] = merged;
                    }
                    foreach (OutputInfo output in outputs.Items)
                        if (!merged.Items.Exists(m => m.ItemId == output.ItemId))
                            merged.Items.Add(output);
                }
                // Sorting after the merge puts the first recipe's first group at Items[0], which
                // ForGardenBed treats as the crop.
                foreach (RecipeOutputs merged in gardenBySeed.Values)
                    SortByGroupAndQuality(merged);
            }
            return gardenBySeed.TryGetValue(seedGroup, out RecipeOutputs found) ? found : null;
        }

        /// <summary>The merged garden outputs of the crop growing in a bed: the first item in the bed's inventory
        /// that is a recipe's product, or a seed one of the recipes yields.</summary>
        internal static RecipeOutputs ForGardenBed(WgoData bed)
        {
            List<Item> items = bed.Inventory?.Data?.Inventory;
            if (items == null || items.Count == 0)
                return null;
            // Only called for its side effect. Without it gardenBySeed can still be null on the
            // loop below.
            ForGardenSeed("");      // fills the seed table
            foreach (Item item in items)
            {
                if (item == null || item.IsEmpty)
                    continue;
                string group = GroupOf(item.id);
                // Items[0] always exists, because a merged entry is only created just before a
                // non-empty output list is added to it. The first bed item and the first table
                // entry that match win.
                foreach (RecipeOutputs recipe in gardenBySeed.Values)
                    if (recipe.Items[0].Group == group || (group.EndsWith("_seed") && recipe.Items.Exists(o => o.Group == group)))
                        return recipe;
            }
            return null;
        }

        /// <summary>The sawmill recipe whose product lands in the sawmill's stacked wood rows.</summary>
        private const string SawmillCraft = "sawmill_wood_zombie_craft";

        /// <summary>
        /// A chance output the prediction must not count: its chance is WorkerPar alone or WorkerPar times a
        /// literal, and the talent value it reads is set only by a perk of the human Worker tree, so no zombie
        /// ever rolls it.
        /// </summary>
        private static readonly Regex WorkerParOnly = new Regex(@"^\s*(?:[0-9.]+\s*\*\s*)?WorkerPar\(""([a-z0-9_]+)""\)(?:\s*\*\s*[0-9.]+)?\s*$", RegexOptions.Compiled);
        private static HashSet<string> keeperOnlyRes;
        private static Dictionary<string, RecipeOutputs> gardenBySeed;

        /// <summary>
        /// Skips only an expression that is exactly WorkerPar("x"), optionally multiplied by one
        /// literal on either side, such as 0.5 * WorkerPar("x"). Anything more, such as
        /// WorkerPar("x") + 0.1, still counts.
        /// </summary>
        private static bool NeverForZombies(CraftDefBase def, ChanceOutputItem entry)
        {
            if (entry.chance == null || !entry.chance.HasExpression)
                return false;
            Match m = WorkerParOnly.Match(entry.chance.GetRawExpressionString() ?? "");
            if (!m.Success || !KeeperOnlyRes().Contains(m.Groups[1].Value))
                return false;
            Diag.Log($"{def.id}: skipped the chance output {entry.id} ({m.Groups[1].Value} is a Keeper talent value zombies never have).");
            return true;
        }

        /// <summary>Every GameRes id set by a talent perk that is not a zombie perk, minus those a zombie perk or an
        /// item's body perk sets too. Read from GameBalance.talentLevelUpDefs and itemDefs.</summary>
        private static HashSet<string> KeeperOnlyRes()
        {
            if (keeperOnlyRes != null)
                return keeperOnlyRes;
            // A value set by any zombie perk or item body perk is never treated as keeper-only,
            // even if a human perk sets it as well.
            HashSet<string> all = new HashSet<string>(), zombie = new HashSet<string>();
            foreach (TalentLevelUpDef def in GameBalance.Me.talentLevelUpDefs)
                if (!string.IsNullOrEmpty(def.linkedPerk))
                    AddPerkRes(def.linkedPerk, def.isZombiePerk ? zombie : all);
            foreach (ItemDef item in GameBalance.Me.itemDefs)
                if (!string.IsNullOrEmpty(item.bodyLinkedPerk))
                    AddPerkRes(item.bodyLinkedPerk, zombie);
            all.ExceptWith(zombie);
            // Built once and cached for the session.
            return keeperOnlyRes = all;
        }

        private static void AddPerkRes(string perkId, HashSet<string> into)
        {
            PerkDef perk = GameBalance.Me.GetDataOrNull<PerkDef>(perkId);
            if (perk != null)
                foreach (GameRes res in new[] { perk.setGameResOnAdd, perk.addGameResOnAdd })
                    if (res != null)
                        into.UnionWith(res.TypesList);
        }

        private static RecipeOutputs Build(CraftDefBase def)
        {
            // Fuel and object-destroy crafts have no outputs to limit, so they get a cached null.
            if (def.isFuelCraft || (def is CraftDef craft && craft.isObjDestroyCraft))
                return null;

            // Either outputItems or addItemsToWgoOnFinish is read, never both.
            // addItemsToWgoOnFinish is used only when outputItems has no chance entries.
            OutputItems source = def.outputItems.chanceOutputItems.Count > 0 || def.outputItems.groupChanceOutputItems.Count > 0
                ? def.outputItems
                : def.addItemsToWgoOnFinish;
            RecipeOutputs result = new RecipeOutputs { RecipeId = def.id };
            foreach (ChanceOutputItem entry in source.chanceOutputItems)
                if (!NeverForZombies(def, entry))
                    Add(result, entry);
            foreach (GroupChanceOutputItem group in source.groupChanceOutputItems)
                foreach (ChanceOutputItem entry in group.chanceItems)
                    if (!NeverForZombies(def, entry))
                        Add(result, entry);
            // Null when every entry was skipped, so callers treat the recipe as unlimited.
            if (result.Items.Count == 0)
                return null;

            SortByGroupAndQuality(result);
            // The product is the group that appears first in the tree, and every quality of that
            // group counts as product. For example, "x:1" and "x:3" are both product when "x"
            // comes first.
            string product = result.Items[0].Group;
            foreach (OutputInfo output in result.Items)
            {
                output.IsProduct = output.Group == product;
                if (def.id == SawmillCraft && output.IsProduct)
                    output.IntoWoodPile = true;
            }
            return result;
        }

        /// <summary>Items in group order of first appearance, each group by ascending quality.</summary>
        private static void SortByGroupAndQuality(RecipeOutputs recipe)
        {
            List<string> groupOrder = new List<string>();
            foreach (OutputInfo output in recipe.Items)
                if (!groupOrder.Contains(output.Group))
                    groupOrder.Add(output.Group);
            recipe.Items.Sort((a, b) =>
            {
                int byGroup = groupOrder.IndexOf(a.Group).CompareTo(groupOrder.IndexOf(b.Group));
                return byGroup != 0 ? byGroup : a.Quality.CompareTo(b.Quality);
            });
        }

        /// <summary>Adds an entry and its whole star group, skipping tech points, fuel and duplicates.</summary>
        private static void Add(RecipeOutputs result, ChanceOutputItem entry)
        {
            // Empty ids and ids starting with "game_res_" add nothing.
            if (string.IsNullOrEmpty(entry.id) || entry.id.StartsWith("game_res_"))
                return;

            List<string> members = new List<string>();
            // A star group with members is replaced by all of its member ids. Otherwise the entry
            // id itself is used.
            if (GameBalance.Me.starGroupItemsCache.TryGetValue(entry.id, out List<ItemDef> star) && star.Count > 0)
                foreach (ItemDef member in star)
                    members.Add(member.id);
            else
                members.Add(entry.id);

            // The chance flag and condition are shared by every member. The condition is the first
            // WorkerPar or PPar name in the expression.
            bool byChance = entry.chance != null && entry.chance.HasExpression;
            string condition = null;
            if (byChance)
            {
                Match perk = PerkInExpression.Match(entry.chance.GetRawExpressionString() ?? "");
                if (perk.Success)
                    condition = perk.Groups[1].Value;
            }

            foreach (string id in members)
            {
                ItemDef def = GameBalance.Me.GetDataOrNull<ItemDef>(id);
                // An id already present keeps the ByChance and ConditionId of the entry that added
                // it first.
                if (def == null || def.isTechPoint || def.isFuel || result.Items.Exists(o => o.ItemId == id))
                    continue;
                result.Items.Add(new OutputInfo
                {
                    ItemId = id,
                    Group = GroupOf(id),
                    Quality = def.qualityType == ItemDef.QualityType.stars ? def.quality : 0,
                    ByChance = byChance,
                    ConditionId = condition
                });
            }
        }

        /// <summary>A named chance reads like WorkerPar("talent").</summary>
        private static readonly Regex PerkInExpression = new Regex(@"(?:WorkerPar|PPar)\(""([a-z0-9_]+)""\)", RegexOptions.Compiled);

        /// <summary>The condition group an item id is counted in: the part before its quality suffix.</summary>
        internal static string GroupOf(string itemId)
        {
            // "x:2" gives "x", and an id without a colon is its own group.
            int colon = itemId.IndexOf(':');
            return colon >= 0 ? itemId.Substring(0, colon) : itemId;
        }

        /// <summary>The quality suffix of an item id, 0 for the plain item and the raw materials.</summary>
        internal static int QualityOf(string itemId)
        {
            int colon = itemId.IndexOf(':');
            // "x:2" gives 2. A missing or non-numeric suffix gives 0.
            return colon >= 0 && int.TryParse(itemId.Substring(colon + 1), out int quality) ? quality : 0;
        }

        /// <summary>A readable line for one output, with its quality.</summary>
        internal static string ItemName(OutputInfo o)
        {
            ItemDef def = GameBalance.Me.GetDataOrNull<ItemDef>(o.ItemId);
            string name = def != null ? def.GetHeader() : o.ItemId;
            // The quality label is the string keyed "q" plus the quality, for example "q2".
            return o.Quality > 0 ? $"{name} ({Strings.Get("q" + o.Quality)})" : name;
        }

        private static readonly Dictionary<string, RecipeOutputs> cache = new Dictionary<string, RecipeOutputs>();
    }
}
