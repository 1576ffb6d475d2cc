/*
 * Turns a recipe entry into a tree of needs for a given number of crafts. Each need is counted,
 * met from one shared running stock, and any shortfall is expanded through a chosen recipe, down
 * to a fixed depth. Build starts the walk with an empty ledger of stock left and the root on the
 * path. Children recurses, using Take to draw stock and GuaranteedYield to size the sub-crafts.
 * Totals and Complete then read the finished tree, either flattening its leaves into per-item sums
 * or checking for shortfalls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Almanac.Data
{
    // Breaking a request into what it asks for, what's on hand, and what's
    // still to make.
    internal static class Tree
    {
        /// <summary>
        /// Needs at depth 8 are still listed but never expanded, so a chain of sub-recipes stops
        /// there.
        /// </summary>
        private const int MaxDepth = 8;

        internal static readonly Expr.Lookup Player = (fn, name) =>
        {
            // Only PPar and WorkerPar reads go to the player's data, and not names starting with
            // wz_; every other read, any read outside a game, and any read that throws count as 0.
            if ((fn != "PPar" && fn != "WorkerPar") || name.StartsWith("wz_", StringComparison.Ordinal) || !Gates.InGame)
            {
                return 0f;
            }
            try
            {
                return MainGame.PlayerData.GetRes(name, 0f);
            }
            catch
            {
                return 0f;
            }
        };

        // What one full run of an entry surely hands over of an item; outputs
        // left to chance don't count.
        internal static int GuaranteedYield(Entry e, string itemId, Expr.Lookup lookup)
        {
            // An entry without a craft yields one of its own output, and only when it is a
            // formula.
            if (e.Craft == null)
            {
                return e.Kind == EntryKind.Formula && e.OutputId == itemId ? 1 : 0;
            }

            // Fuel crafts deliver through their add-on-finish rows instead of their outputs.
            var rows = e.Craft.isFuelCraft ? e.Craft.addItemsToWgoOnFinish : e.Craft.outputItems;
            foreach (ChanceOutputItem item in rows.chanceOutputItems)
            {
                // A chance that fails to evaluate does not skip the row; only one that evaluates
                // below 0.999 does.
                if (!Produces(item, itemId)
                    || (item.chance != null && item.chance.HasExpression && Expr.TryEval(item.chance, lookup, out float chance) && chance < 0.999f))
                {
                    continue;
                }

                // The minimum count takes precedence over the count when it has an expression.
                // Only the first matching row counts; an absent or unevaluable count gives 1, and
                // a negative one gives 0.
                LazyExpression count = item.minValue != null && item.minValue.HasExpression ? item.minValue : item.count;
                return count != null && count.HasExpression && Expr.TryEvalInt(count, lookup, out int number) ? Math.Max(0, number) : 1;
            }

            return 0;
        }

        // What a row surely gives of its own output, with nothing known about the
        // player first, then as the player stands. Null where the row gives nothing
        // either way or has no output to report.
        internal static (int, int)? YieldOf(Entry e)
        {
            if (e.Craft == null || e.OutputId == null)
            {
                return null;
            }
            // A count read from a PPar value can differ between the two lookups; when both are 0
            // the result is null.
            int worst = GuaranteedYield(e, e.OutputId, Expr.Zero), best = GuaranteedYield(e, e.OutputId, Player);
            return worst > 0 || best > 0 ? ((int, int)?)(worst, best) : null;
        }

        /// <summary>
        /// A star-group row produces the item when the item is among the group's cached members; a
        /// group missing from the cache produces nothing.
        /// </summary>
        private static bool Produces(ChanceOutputItem o, string itemId) =>
            o.isStarGroup
            ? GameBalance.Me.starGroupItemsCache.TryGetValue(o.id, out var members) && members.Exists(d => d.id == itemId)
            : o.id == itemId;

        /// <summary>
        /// A need with no count expression, or one that fails to evaluate, asks for 1; a negative
        /// result is clamped to 0.
        /// </summary>
        internal static int NeedCount(NeedItemData need, Expr.Lookup lookup) =>
            need.count == null || !need.count.HasExpression || !Expr.TryEvalInt(need.count, lookup, out int n) ? 1 : Math.Max(0, n);

        internal static List<TreeNode> Build(Entry root, int crafts, StockSnapshot stock, IReadOnlyDictionary<string, string> choices)
        {
            // Shared by the whole walk: what each item has left after earlier needs took their
            // share.
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            // Holds the recipes on the current branch; starting with the root keeps a recipe from
            // being expanded inside itself.
            var path = new HashSet<string> { root.Key };
            return Children(root, crafts, stock, choices, left, path, 0);
        }

        private static List<TreeNode> Children(Entry recipe, int crafts, StockSnapshot stock, IReadOnlyDictionary<string, string> choices,
            Dictionary<string, int> left, HashSet<string> path, int depth)
        {
            var nodes = new List<TreeNode>();
            foreach (NeedItemData need in recipe.Needs)
            {
                if (string.IsNullOrEmpty(need.id))
                {
                    continue;
                }

                // A crafts value of 0 still counts as one run when sizing Needed.
                var node = new TreeNode
                {
                    Need = need,
                    ItemId = need.id,
                    Depth = depth,
                    IsGroup = need.groupType != ItemGroup.None,
                    Needed = NeedCount(need, Player) * Math.Max(1, crafts),
                };
                node.IsFuel = !node.IsGroup && Names.Item(need.id) is ItemDef d && d.isFuel;
                // Stock is taken before recursing, so this need, and then its subtree, draws ahead
                // of later siblings.
                node.Have = Take(need, node.Needed, stock, left);
                node.Missing = Math.Max(0, node.Needed - node.Have);

                if (node.Missing > 0 && !node.IsGroup && !node.IsFuel && depth < MaxDepth)
                {
                    List<Entry> recipes = Lookup.RecipesFor(need.id);
                    Entry chosen = null;
                    if (choices.TryGetValue(need.id, out string want))
                    {
                        // A saved choice that matches no current recipe falls back to the first
                        // one.
                        chosen = recipes.Find(e => e.Key == want);
                    }
                    chosen ??= recipes.Count > 0 ? recipes[0] : null;

                    node.Alternatives.AddRange(recipes);
                    // A recipe already on this branch is not expanded again, which stops cycles.
                    if (chosen != null && !path.Contains(chosen.Key))
                    {
                        int per = GuaranteedYield(chosen, need.id, Player);
                        if (per > 0)
                        {
                            node.Recipe = chosen;
                            node.Yield = per;
                            // Rounds up: 7 missing at 3 per run gives (7 + 2) / 3 = 3 runs.
                            node.Crafts = (node.Missing + per - 1) / per;
                            // The key is removed after the recursion, so only ancestors block a
                            // recipe and siblings may reuse it.
                            path.Add(chosen.Key);
                            node.Children.AddRange(Children(chosen, node.Crafts, stock, choices, left, path, depth + 1));
                            path.Remove(chosen.Key);
                        }
                    }
                    else if (chosen == null && Recipes.Producing(need.id).Count > 0)
                    {
                        // Nothing is on hand to choose, yet Recipes.Producing lists a producer, so
                        // the need is flagged as not learned.
                        node.NotLearned = true;
                    }
                }

                nodes.Add(node);
            }
            return nodes;
        }

        // Takes what a need can from the stock still left, member by member, so
        // no item is counted twice across the tree.
        private static int Take(NeedItemData need, int wanted, StockSnapshot stock, Dictionary<string, int> left)
        {
            int got = 0;
            foreach (string id in Recipes.Members(need))
            {
                // The first read of an item comes from the snapshot, and later reads use what the
                // ledger left. For example, with 5 wanted, member A having 3 and B having 4: A
                // gives 3, B gives 2 and keeps 2.
                int have = left.TryGetValue(id, out int l) ? l : stock.Have(id);
                int use = Math.Min(have, wanted - got);
                left[id] = have - use;
                got += use;
                if (got >= wanted)
                {
                    break;
                }
            }
            return got;
        }

        // One line per item: what the whole tree asks for, summed, for counting
        // out a run before making it. Ordinary rows first, fuel after.
        internal static List<TreeNode> Totals(List<TreeNode> tree)
        {
            var sums = new Dictionary<string, TreeNode>(StringComparer.Ordinal);

            void Walk(List<TreeNode> nodes)
            {
                foreach (TreeNode n in nodes)
                {
                    // A crafted node stands for its children, so its own counts are not summed.
                    if (n.Recipe != null)
                    {
                        Walk(n.Children);
                        continue;
                    }
                    if (n.Missing <= 0)
                    {
                        continue;
                    }
                    // The prefix keeps a group and an item with the same id apart.
                    string key = (n.IsGroup ? "group:" : "") + n.ItemId;
                    if (!sums.TryGetValue(key, out TreeNode sum))
                    {
                        // The first node seen for a key supplies the copied flags.
                        sum = new TreeNode { Need = n.Need, ItemId = n.ItemId, IsGroup = n.IsGroup, IsFuel = n.IsFuel, NotLearned = n.NotLearned };
                        sums[key] = sum;
                    }
                    sum.Needed += n.Needed;
                    sum.Have += n.Have;
                    sum.Missing += n.Missing;
                }
            }

            Walk(tree);
            var result = new List<TreeNode>(sums.Values);
            // Non-fuel sorts first because false compares below true; within each part, the
            // largest shortfall comes first.
            result.Sort((a, b) => a.IsFuel != b.IsFuel ? a.IsFuel.CompareTo(b.IsFuel) : b.Missing.CompareTo(a.Missing));
            return result;
        }

        // True when nothing ordinary is missing; fuel doesn't count.
        internal static bool Complete(List<TreeNode> tree)
        {
            // Only the nodes in the given list are checked, not their children.
            foreach (TreeNode n in tree)
            {
                if (n.Missing > 0 && !n.IsFuel)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
