using MelviRix;

namespace Almanac.Data
{
    // What a trader would pay you for what is already in your pack: how many items, the gold for them, and the
    // coins the trader holds. Read off the game's own buying price and your count, pouches included.
    internal static class TraderWorth
    {
        internal static (int items, int gold, int coins)? Of(Vendor vendor, StockSnapshot stock)
        {
            try
            {
                // An unmet trader gives null, not zero.
                if (vendor == null || !Sources.HasMetTrader(vendor.id)) return null;
                VendorDef def = GameBalance.Me.GetDataOrNull<VendorDef>(vendor.id);
                VendorTierData tier = def != null ? Sources.TierData(def, vendor.CurTier) : null;
                if (tier?.vendorProducts == null) return null;
                int items = 0;
                // Gold is summed as a long and clamped. 50,000 items at 50,000 each comes to
                // 2,500,000,000, which is reported as int.MaxValue.
                long gold = 0;
                foreach (VendorProductData product in tier.vendorProducts)
                {
                    string itemId = product?.itemId;
                    ItemDef item = Names.Item(itemId);
                    if (product == null || item == null || item.isQuestItem || !tier.IsBuyingProduct(itemId)) continue;
                    int have = stock.Have(itemId) + Alchemy.Elsewhere(stock, itemId);
                    if (have <= 0) continue;
                    // Every unit held gets this one price, read as if the trader held one more,
                    // the same as FillBuys.
                    int price = vendor.CurPrice(product, false, Sources.CountAt(vendor, itemId) + 1);
                    price = System.Math.Min(price, item.basePrice); // never more than the item's base price
                    items += have;
                    gold += (long)have * System.Math.Max(0, price);
                }
                return (items, (int)System.Math.Min((long)int.MaxValue, gold), vendor.CurMoney);
            }
            catch (System.Exception ex)
            {
                Kit.WarnOnce("Almanac.traderworth", "Reading what a trader would buy from you failed; the trader line is left out: " + ex.Message);
                return null;
            }
        }
    }
}
