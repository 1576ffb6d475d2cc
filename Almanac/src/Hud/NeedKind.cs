namespace Almanac.Hud;

/// <summary>What one need line of a blocker asks for: a tool, a mastery or an item.</summary>
internal enum NeedKind
{
    Tool,
    Mastery,
    Item
}
