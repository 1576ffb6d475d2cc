using System.Collections.Generic;

namespace StockLimits
{
    /// <summary>
    /// One output of a workplace recipe.
    /// </summary>
    internal sealed class OutputInfo
    {
        internal string ItemId = "";
        internal string Group = "";
        /// <summary>
        /// Defaults to true. When false, a capped output pauses the recipe instead of being
        /// trimmed.
        /// </summary>
        internal bool Trimmable = true;
        internal int Quality;
        internal bool IsProduct;
        internal bool IntoWoodPile;
        internal bool ByChance;
        internal string ConditionId;
    }

    /// <summary>
    /// Outputs of one recipe.
    /// </summary>
    internal sealed class RecipeOutputs
    {
        internal string RecipeId = "";
        internal readonly List<OutputInfo> Items = new List<OutputInfo>();
        /// <summary>
        /// True for any recipe with more than one output.
        /// </summary>
        internal bool HasByproducts { get { return Items.Count > 1; } }
    }
}
