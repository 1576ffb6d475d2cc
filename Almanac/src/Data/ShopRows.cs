using System.Collections.Generic;

namespace Almanac.Data
{
    // One item a shop sells
    internal sealed class SellRow
    {
        internal string ItemId = "";
        internal int Stock;
        internal int Price;
        internal bool SoldOut;
    }

    // One item a shop buys
    internal sealed class BuyRow
    {
        internal string ItemId = "";
        internal int Owned;
        internal int Price;
        internal int LikeLeft;
        internal float PerOne;
    }

    // One tier of a shop and what it brings
    internal sealed class TierRow
    {
        internal int Tier;
        internal bool Reached;
        internal bool Current;
        internal List<string> NewSells;
        /// <summary>
        /// Nullable, so a tier can have no figure at all, as distinct from a figure of zero.
        /// </summary>
        internal int? Buys;
        internal int BuysNew;
        internal int? Cap;
        internal int LikedGoods;
        internal int? Income;
        internal List<(string, int)> Orders;
    }
}
