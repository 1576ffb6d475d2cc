namespace Almanac.Data;

/// <summary>What a quest step's requirement asks for.</summary>
internal enum ReqKind
{
    Item,
    Talk,
    Day,
    Order,
    Area,
    Res
}
