namespace Almanac.Data;

/// <summary>What an Entry is: a craft, a building, a town project or an alchemy formula.</summary>
internal enum EntryKind
{
    Craft,
    Building,
    TownProject,
    Formula
}
