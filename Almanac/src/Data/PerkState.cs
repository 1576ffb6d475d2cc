namespace Almanac.Data;

/// <summary>A zombie perk as the card shows it; Inactive is learned but disabled.</summary>
internal enum PerkState
{
    Learned,
    Inactive,
    Unknown,
    CanBuy,
    NeedParent,
    NeedPoints,
    NeedSlot
}
