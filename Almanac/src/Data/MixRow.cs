using System.Collections.Generic;

namespace Almanac.Data
{
    /// <summary>
    /// A mix with its ingredients and the other combinations for it.
    /// </summary>
    internal sealed class MixRow
    {
        internal bool Owned;
        internal bool AtHand;
        /// <summary>The id of the formula for this mix.</summary>
        internal string FormulaId = "";
        /// <summary>Ingredient item ids.</summary>
        internal readonly List<string> Ingredients = new List<string>();
        /// <summary>
        /// The other combinations for the same mix, each one's
        /// ingredient item ids.
        /// </summary>
        internal readonly List<List<string>> Variants = new List<List<string>>();
        /// <summary>
        /// True by default, so a row counts as discovered unless set otherwise.
        /// </summary>
        internal bool Discovered = true;
    }
}
