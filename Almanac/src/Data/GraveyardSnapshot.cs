using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using LazyBearTechnology;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Almanac.Data;

// One part of a zone's quality, as a row in its breakdown.
internal sealed class QualityPart
{
    internal string Key = "", Label = "", Detail = "";
    internal int Count;
    internal float Value;
    internal bool Unknown, Dim;
    internal Func<string> Tip;          // What the part does, when the description says less
    internal string AttentionKey;       // Drilling into this part opens the list in the given condition
}

// A zone's next few steps. `Kind` picks the icon.
internal sealed class GoalLine
{
    internal int Target;
    internal string Text = "";
    internal string Kind = "";        // "level" | "step" | "part" | "reached"
    internal string Detail = "";      // The hover text: what the next step brings and this one gave
    internal bool Reached, Next;
}

// One zone's quality: its parts, the goals ahead and the bonus buildings already built.
internal sealed class ZoneQuality
{
    internal string ZoneId = "", QualityName = "", Icon = "";
    internal int Best = -1;
    internal readonly List<QualityPart> Parts = new List<QualityPart>();
    internal readonly List<GoalLine> Goals = new List<GoalLine>();
    internal readonly List<(string Key, string Name, int Q)> BonusBuilt = new List<(string, string, int)>();
    internal readonly List<string> Unknowns = new List<string>();
    /// <summary>
    /// The breakdown's sum plus the additional quality.
    /// </summary>
    internal float Total => Sum + Additional;
    internal float Sum;
    internal int Additional, OtherBonus, Objects;
    internal bool Approx;     // Some object positions could not be read
}

internal sealed class GraveInfo
{
    internal string UidText = "", WgoId = "";
    internal string Name = "";
    internal SGuid Uid;
    internal GraveState State;
    internal Vector3 Position;
    internal GraveArea Area;
    internal bool Counted;
    internal int Number;                 // The place's own number
    internal string TopId, FenceId;
    internal int TopQ, FenceQ, Decor;
    internal bool HasBody;
    internal int Red, White;
    internal float DefQuality;           // Before any rule
    internal float Quality;              // After the rules, which is what the row is also sorted by
    internal bool Unknown;
    // What the rules take back, and what a decoration may still add before they do.
    internal int Over => State != GraveState.Grave ? 0 : Math.Max(0, Decor - Red - White);
    internal int Headroom => State != GraveState.Grave ? 0 : Math.Max(0, White - (Decor - Red));
}

internal sealed class GraveArea
{
    internal Rect Rect;
    internal int Number, Rank;
    internal string ModuleId;
    internal string BaseName = "";
    internal string Name = "";
}

internal sealed class GraveyardSnapshot
{
    internal readonly List<GraveInfo> Graves = new List<GraveInfo>();
    internal readonly List<GraveArea> Areas = new List<GraveArea>();
    internal ZoneQuality Yard, Church;
    internal bool YardVisited, ChurchVisited;
    internal string YardZone, ChurchZone;
    internal long Ms;
    // The lowering both readings subtracted.
    internal string ConfigId;
    internal int Lowering;
    internal float LoweringSum;

    internal GraveInfo Get(string uid)
    {
        // Returns the first grave with that uid, or null when none has it.
        return Graves.Find(g => g.UidText == uid);
    }

    // Named by key, so nothing in the view keeps a second spelling of the same list
    internal static readonly string[] AttentionKeys = { "empty", "unburied", "sites", "no_top", "no_fence", "below", "capped", "outside" };

    internal static bool Matches(GraveInfo g, string key)
    {
        // An unknown key matches every grave.
        switch (key)
        {
            case "empty": return g.State == GraveState.Empty;
            case "unburied": return g.State == GraveState.Unburied;
            case "sites": return g.State == GraveState.Site;
            case "no_top": return g.State == GraveState.Grave && g.TopId == null;
            case "no_fence": return g.State == GraveState.Grave && g.FenceId == null;
            // A quality of exactly zero is not counted as below.
            case "below": return g.State == GraveState.Grave && g.Quality < 0f;
            // Only finished graves can be capped, since `Over` is 0 for every other state.
            case "capped": return g.Over > 0;
            case "outside": return !g.Counted;
            default: return true;
        }
    }

    internal int Count(string key)
    {
        int n = 0;
        foreach (GraveInfo g in Graves) if (Matches(g, key)) n++;
        return n;
    }

    // Summed straight.
    internal int OverTotal()
    {
        int n = 0;
        // `Over` is never negative, so the total is never below zero.
        foreach (GraveInfo g in Graves) n += g.Over;
        return n;
    }
}
