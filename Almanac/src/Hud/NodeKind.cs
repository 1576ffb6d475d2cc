namespace Almanac.Hud;

/// <summary>
/// A node of the route graph: a door, a blocker standing in for a door, or one side of a border.
/// </summary>
internal enum NodeKind
{
    Door,
    VirtualDoor,
    Border
}
