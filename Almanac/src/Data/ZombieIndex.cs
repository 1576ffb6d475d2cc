using System.Collections.Generic;

namespace Almanac.Data;

/// <summary>The zombie roster, with its lookups.</summary>
internal sealed class ZombieIndex
{
    internal readonly List<ZombieInfo> All = new();
    internal readonly Dictionary<System.Guid, ZombieInfo> ByUid = new();
    internal readonly List<string> Unresolved = new();
    internal readonly List<System.Guid> InFight = new();
    internal readonly List<string> AreaOrder = new();
    internal int OnSceneIds;
    internal int DropIds;
    internal int QuestBodies;
    internal float BuildMs;
    internal int BuiltShowing = -1;

    /// <summary>A zombie by its roster index, its uid, a uid prefix or its name.</summary>
    internal ZombieInfo Find(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // A numeric key is always taken as an index, never a name. Out of range gives null without
        // trying a name match.
        if (int.TryParse(key, out var index))
            return index < 0 || index >= All.Count ? null : All[index];
        // A parsed uid not in the roster falls through to the prefix and name match.
        if (System.Guid.TryParse(key, out var uid) && ByUid.TryGetValue(uid, out var found)) return found;
        // The first zombie in roster order whose uid text starts with the key, or whose name
        // matches it ignoring case, wins.
        return All.Find(x => x.UidText.StartsWith(key, System.StringComparison.OrdinalIgnoreCase)
                             || string.Equals(x.Name, key, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>An area's place in the area order; int.MaxValue when it has none.</summary>
    internal int AreaRank(string areaId)
    {
        int rank = areaId != null ? AreaOrder.IndexOf(areaId) : -1;
        // Areas missing from the order sort after every ordered area.
        return rank < 0 ? int.MaxValue : rank;
    }
}
