namespace Almanac.Data;

/// <summary>Where a body the player could raise lies.</summary>
internal enum BodyWhere
{
    Morgue,
    Table,
    Carried,
    Lying
}
