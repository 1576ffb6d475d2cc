namespace Almanac.Data;

/// <summary>The part of the stock a better organ lies in: with the player, here, or in another area.</summary>
internal enum StockPlace
{
    Carried,
    Here,
    Area
}
