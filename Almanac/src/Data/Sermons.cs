using System.Collections.Generic;
using MelviRix;
using UnityEngine;

namespace Almanac.Data
{
  internal sealed class ChurchNumbers
  {
    internal int Quality;
    internal int YardQuality;
    internal int? Approval;
    internal int? Parishioners;
  }

  internal sealed class PrayerRow
  {
    internal string ItemId = "";
    internal SermonDef Def;
    internal int Have;
    internal int Min;
    internal int Difficulty;
    internal bool Enough;
    internal int? Chance;
    internal int? PerYardPoint;
    internal int? YardBonus;
  }

  internal static class Sermons
  {
    /// <summary>The church's numbers: quality, and what the approval makes of it.</summary>
    internal static ChurchNumbers Numbers(GraveyardSnapshot s)
    {
      var n = new ChurchNumbers
      {
        Quality = s.Church != null ? (int)s.Church.Total : 0,
        YardQuality = s.Yard != null ? (int)s.Yard.Total : 0,
        Approval = Graveyard.PlayerRes("happiness") is float f ? (int)f : (int?)null,
      };
      // Parishioners are the approval clamped to between 0 and the church quality. Approval 35
      // with quality 20 gives 20, and approval -5 gives 0. With no approval value it stays null.
      n.Parishioners = n.Approval is int a ? System.Math.Max(0, System.Math.Min(a, n.Quality)) : (int?)null;
      return n;
    }

    /// <summary>The odds: parishioners over the sermon's difficulty, in percent.</summary>
    internal static int Chance(int parishioners, int difficulty)
      => difficulty > 0 ? UnityEngine.Mathf.Clamp((int)(parishioners * 100f / difficulty), 0, 100) : 100;

    /// <summary>The sermons that can be held with the items at hand, with the parishioners each
    /// needs, its odds and its graveyard bonus.</summary>
    internal static List<PrayerRow> Prayers(StockSnapshot stock, ChurchNumbers n)
    {
      var list = new List<PrayerRow>();
      // Outside a game the list is empty.
      if (!Gates.InGame) return list;
      var counts = new Dictionary<string, int>(System.StringComparer.Ordinal);
      // Counts from the player, the current place and every area are summed per item. Zero and
      // negative counts are left out.
      void Count(Dictionary<string, int> map) { foreach (var kv in map) if (kv.Value > 0) counts[kv.Key] = (counts.TryGetValue(kv.Key, out int c) ? c : 0) + kv.Value; }
      Count(stock.Carried); Count(stock.Here);
      foreach (var w in stock.Areas.Values) Count(w);
      foreach (var kv in counts)
      {
        ItemDef item = Names.Item(kv.Key);
        // Only DNA items with a display name and a sermon definition become rows.
        if (item == null || item.type != ItemType.DNA) continue;
        if (Names.ItemName(kv.Key) == null) continue;
        SermonDef def = GameBalance.Me.GetDataOrNull<SermonDef>(kv.Key);
        if (def == null) continue;
        // Chance is parishioners × 100 / difficulty, capped to 0–100. For example, 12 parishioners
        // at difficulty 40 give 30%. A difficulty of 0 or less gives 100.
        var row = new PrayerRow
        {
          ItemId = kv.Key, Def = def, Have = kv.Value,
          Min = def.minParishioners, Difficulty = def.sermonDifficulty,
          Enough = n.Parishioners is int p && p >= def.minParishioners,
          Chance = n.Parishioners is int pp ? Chance(pp, def.sermonDifficulty) : (int?)null,
        };
        try
        {
          // A blank expression or a failed evaluation leaves both bonus fields null. The bonus is
          // the per-point value times yard quality, so 3 per point at quality 40 gives 120.
          if (Expr.Raw(def.successRewardCemeteryMoney).Trim().Length > 0
              && Expr.TryEvalInt(def.successRewardCemeteryMoney, Graveyard.PlayerLookup, out int per))
          { row.PerYardPoint = per; row.YardBonus = per * n.YardQuality; }
        }
        catch (System.Exception ex) { Kit.WarnOnce("Almanac.sermons.bonus", "A prayer's graveyard bonus could not be computed: " + ex.Message); }
        list.Add(row);
      }
      // Sorted by minimum parishioners, then by ordinal item id, so the order does not depend on
      // dictionary order.
      list.Sort((a, b) => a.Min != b.Min ? a.Min.CompareTo(b.Min) : string.CompareOrdinal(a.ItemId, b.ItemId));
      return list;
    }
  }

  /// <summary>One line of a sources popup: where something comes from, and the card to open for it -
  /// an item has none, so the line itself lands on the entry that makes it.</summary>
  internal sealed class SourceLine
  {
    internal SourceKind Kind;
    internal string Text = "";
    internal string Name = "";
    // Shared text behind the visible variant (a creature's known and unknown forms); the sort letter
    // in Name stays the real one.
    internal string Lead;
    // Placement text for the trailing aligned column (a creature's spawn count), distinct from trivia.
    internal string Value;
    internal Sprite Icon;
    internal string EntryKey;
    internal int Rank;
    internal string ItemId;

    public override string ToString()
      => $"{Kind} #{Rank} '{Text}'" + (Lead != null ? " lead '" + Lead + "'" : "")
         + (Value != null ? " value '" + Value + "'" : "")
         + (EntryKey != null ? " entry " + EntryKey : "")
         + (ItemId != null ? " item " + ItemId : "")
         + (Icon != null ? " icon " + Icon.name : " no icon");
  }
}
