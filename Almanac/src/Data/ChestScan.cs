using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Almanac.Data;

// One container that holds items: its id, where it is, and how many of each item it holds.
internal sealed class ChestInfo {
  internal SGuid Uid;               // the container's id
  internal bool Here;               // whether it counts as "with you"
  internal int Number;
  internal Vector3 Position;
  internal string WgoId = "";
  internal string ZoneId = "";
  // What the area filter compares.
  internal string Area = "";
  internal string BaseName = "";
  // The name the label and hover show.
  internal string Name = "";
  internal int Slots;               // how many slots it has at all
  internal int Used;                // how many hold an item
  private int? kinds;               // distinct known item types among its items - cached
  /// <summary>
  /// Computed on the first read and never refreshed, so read it only after Items is filled. Ids
  /// with no Names.ItemLabel are not counted; three ids with one unlabelled give 2.
  /// </summary>
  internal int Kinds
    => kinds ??= Items.Keys.Count(id => Names.ItemLabel(id) != null);
  // itemId -> how many of it there are.
  internal readonly Dictionary<string, int> Items = new(StringComparer.Ordinal);
}

// One scan of the containers, and everything found in it by item id, most of them first.
internal sealed class ChestIndex {
  internal float BuildMs;
  internal readonly List<ChestInfo> All = new();
  /// <summary>
  /// Each list must be sorted by Count, largest first, because MostOf takes element 0 without
  /// searching.
  /// </summary>
  internal readonly Dictionary<string, List<(ChestInfo Chest, int Count)>> ByItem = new(StringComparer.Ordinal);
  // Areas in the order the scan met them.
  internal readonly List<string> AreaOrder = new();
  private readonly Dictionary<string, ChestInfo> byUid = new(StringComparer.Ordinal);

  /// <summary>
  /// Fills only All and the uid lookup; ByItem and AreaOrder are filled elsewhere.
  /// </summary>
  internal void Add(ChestInfo c) {
    All.Add(c);
    // A chest with no Uid or Id stays in All but Get cannot find it; a repeated id keeps the later
    // chest.
    if (c.Uid?.Id is string id) byUid[id] = c;
  }
  /// <summary>
  /// uid must not be null, because Dictionary throws on a null key.
  /// </summary>
  internal ChestInfo Get(string uid) => byUid.TryGetValue(uid, out var c) ? c : null;
  // The area's bucket only (Here is the chest's own); empty when it has none.
  internal List<(ChestInfo, int)> In(string itemId, string area, bool here)
      => ByItem.GetValueOrDefault(itemId)?.FindAll(e => e.Item1.Here == here && string.Equals(e.Item1.Area, area, StringComparison.Ordinal))
          ?? None;
  // The item's best chest overall; null when none.
  internal (ChestInfo Chest, int Count)? MostOf(string itemId)
      => ByItem.TryGetValue(itemId, out var l) && l.Count > 0 ? l[0] : null;
  /// <summary>
  /// In returns this one shared list whenever the item has no entry, so callers must never add to
  /// it.
  /// </summary>
  private static readonly List<(ChestInfo, int)> None = new();
}
