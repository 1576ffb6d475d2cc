using HarmonyLib;

namespace StockLimits
{
    /// <summary>How much of an item is tied to a workplace, by where it is.</summary>
    internal readonly struct Stock
    {
        internal readonly int InStorage, Carried, Delivered;
        /// <summary>
        /// Limits and allowances are measured against this sum of all three places.
        /// </summary>
        internal int Total => InStorage + Carried + Delivered;
        internal Stock(int inStorage, int carried, int delivered)
        {
            InStorage = inStorage;
            Carried = carried;
            Delivered = delivered;
        }
    }
}
