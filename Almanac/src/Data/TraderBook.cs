using System.Collections.Generic;
using UnityEngine;

namespace Almanac.Data
{
    #region Trader book rows
    /// <summary>
    /// One trader order as the book lists it. String fields start empty, except ItemName and
    /// Deadline, which start null.
    /// </summary>
    internal sealed class OrderInfo
    {
        internal string VendorName = "";
        internal int Slot = -1;
        internal Vendor Vendor;
        internal VendorOrderData Data;
        internal VendorOrderDef Def;
        internal Sprite Portrait;
        internal string ItemId = "";
        internal string ItemName;
        internal int Need;
        internal int Delivered;
        /// Put on the pallets but not yet counted into Delivered.
        internal int OnPallets;
        internal int Have;
        internal bool Urgent;
        internal bool Renewable;
        internal bool Ready;
        internal bool DoneThisWeek;
        internal bool DoneOnce;
        internal bool TierLocked;
        internal int Tier;
        internal int Gratitude;
        internal int Money;
        internal bool SharesPallets;
        internal string Deadline;
        /// <summary>
        /// Starts at -1 until a deadline in days is set.
        /// </summary>
        internal int DeadlineDays = -1;
        internal string Status = "";
    }

    internal sealed class TraderInfo
    {
        internal Vendor Vendor;
        internal string Name = "";
        internal Sprite Portrait;
        /// <summary>
        /// Orders and Liked are readonly, so they are filled in place and the lists themselves are
        /// never replaced.
        /// </summary>
        internal readonly List<OrderInfo> Orders = new List<OrderInfo>();
        /// <summary>What this trader pays gratitude for this week: each item, how many are still wanted, how many in all, and the gratitude for one.</summary>
        internal readonly List<(string ItemId, int Left, int Wanted, float PerOne)> Liked = new List<(string, int, int, float)>();
        /// <summary>Deliveries left today; null when there is no limit.</summary>
        internal int? LikesLeft;
    }
    #endregion
}
