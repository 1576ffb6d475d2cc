namespace Almanac.Data;

/// <summary>Where a zombie is held: on the scene, or as a body somewhere.</summary>
internal enum Holder
{
    Carried,
    Lying,
    OnTable,
    InFight,
    Somewhere,
    OnScene
}
