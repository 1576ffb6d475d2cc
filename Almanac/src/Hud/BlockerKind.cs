namespace Almanac.Hud;

/// <summary>
/// What a blocker does to the way: it turns into a door, it opens a door, it lies on the ground
/// between two regions (rubble), or it is a bridge, a repair or another known obstacle.
/// </summary>
internal enum BlockerKind
{
    ReplacedByDoor,
    GatesDoor,
    Geometry,
    Bridge,
    Repair,
    Other
}
