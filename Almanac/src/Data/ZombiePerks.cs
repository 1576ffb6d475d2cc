using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelviRix;
using LazyBearTechnology;

namespace Almanac.Data;

/// <summary>
/// One listed perk of a zombie's branch: the game's state, the panel's state, and the first
/// blocking reason.
/// </summary>
internal sealed class PerkRow
{
    internal TalentLevelUpDef Def;
    internal TalentLevelUpDef.State Game;
    internal string Name, PerkId;
    internal PerkState State;
    internal int MasteryAdd;
    internal int Cost;
    internal int Missing;                   // points still missing in the def's column
    internal string Parent;                 // the first parent not studied yet
    internal string Sphere = "";
}

/// <summary>
/// <para>A zombie's perks, in the game's states:</para>
/// <code>
///   studied      the zombie's talentData[talent].studiedLevelUps   (disabled: in disabledTalentLevelUps)
///   hidden       Knowledge.hiddenTalentLevelUps                     never listed
///   unknown      Knowledge.unknownTalentLevelUps                    listed without a name
///   available    parents studied (Or: one suffices), points and a free slot
///   locked       everything else, with the first reason
/// </code>
/// </summary>
internal static class ZombiePerks
{
    /// <summary>
    /// Keyed by talent id and filled on first request; nothing here clears it.
    /// </summary>
    private static readonly Dictionary<string, List<TalentLevelUpDef>> defsByTalent =
        new(System.StringComparer.Ordinal);

    /// <summary>A talent's zombie perk defs.</summary>
    internal static List<TalentLevelUpDef> Defs(string talent)
    {
        if (!defsByTalent.TryGetValue(talent, out var list))
        {
            list = new List<TalentLevelUpDef>();
            // A talent with no zombie perks caches an empty list, so it is not scanned again.
            foreach (var d in GameBalance.Me.talentLevelUpDefs)
                if (d is { isZombiePerk: true } && d.talentId == talent) list.Add(d);
            defsByTalent[talent] = list;
        }
        return list;
    }

    /// <summary>
    /// The branch is matched by its definition id. Entries not linked to a TalentDef cast to null
    /// and never match.
    /// </summary>
    private static ZombieTalentData Branch(ZombieWgoData z, string talent)
        => z.talentData?.Find(x => x is not null && (x as ObjectLinkedToDefinition<TalentDef>)?.id == talent);

    private static bool Studied(ZombieTalentData branch, string id)
        => branch?.studiedLevelUps is not null && branch.studiedLevelUps.Contains(id);

    /// <summary>The game's state of a def for a zombie: studied beats hidden beats unknown; then
    /// available when parents, points and a free slot allow it, else locked.</summary>
    internal static TalentLevelUpDef.State Mirror(ZombieInfo z, TalentLevelUpDef def)
    {
        var branch = Branch(z.Data, def.talentId);
        // Studied is checked first, so a studied perk shows even if it is also listed as hidden or
        // unknown.
        if (Studied(branch, def.id)) return TalentLevelUpDef.State.Studied;
        var k = Gates.Knowledge;
        if (k?.hiddenTalentLevelUps != null && k.hiddenTalentLevelUps.Contains(def.id))
            return TalentLevelUpDef.State.Hidden;
        if (k?.unknownTalentLevelUps != null && k.unknownTalentLevelUps.Contains(def.id))
            return TalentLevelUpDef.State.Unknown;

        // The checks run in the same order For uses to pick the reason: parents, then points, then
        // slot.
        if (ParentsDone(branch, def) && EnoughPoints(z, def) && FreeSlot(z))
            return TalentLevelUpDef.State.Available;
        return TalentLevelUpDef.State.Locked;
    }

    private static bool ParentsDone(ZombieTalentData branch, TalentLevelUpDef def)
    {
        // With no parents, an Or lock is never met while an all-parents lock always is.
        if (def.lockType == TalentLevelUpDef.LockType.Or)
        {
            // if lock type is or, then it's enough to check any parent - if it already studied.
            foreach (var p in def.parents)
                if (Studied(branch, p)) return true;
            return false;
        }
        
        // if lock type not or - then we need to have all parents already studied.
        foreach (var p in def.parents)
            if (!Studied(branch, p)) return false;
        return true;
    }

    /// <summary>Enough tech points in the def's column.</summary>
    private static bool EnoughPoints(ZombieInfo z, TalentLevelUpDef def) => Missing(z, def) == 0;

    /// <summary>How many points of def's one filled tech column are missing (0 when covered) — the
    /// same column EnoughPoints checks.</summary>
    private static int Missing(ZombieInfo z, TalentLevelUpDef def)
        => def.techRed > 0 ? System.Math.Max(0, def.techRed - z.TechRed)
         : def.techBlue > 0 ? System.Math.Max(0, def.techBlue - z.TechBlue)
         : def.techGreen > 0 ? System.Math.Max(0, def.techGreen - z.TechGreen) : 0;

    /// <summary>One free perk slot: fewer perks used than red slots.</summary>
    private static bool FreeSlot(ZombieInfo z) => z.PerksUsed < z.Red;

    /// <summary>The column a def takes: red, else blue, else green ("" for none).</summary>
    private static string SphereOf(TalentLevelUpDef def)
        => def.techRed > 0 ? "tech_red"
         : def.techBlue > 0 ? "tech_blue"
         : def.techGreen > 0 ? "tech_green" : "";

    /// <summary>A zombie's branch, all perks but the hidden ones.</summary>
    internal static List<PerkRow> For(ZombieInfo z, string talent)
    {
        var rows = new List<PerkRow>();
        try
        {
            var branch = Branch(z.Data, talent);
            foreach (var def in Defs(talent))
            {
                var state = Mirror(z, def);
                // Hidden perks are left out of the list entirely.
                if (state == TalentLevelUpDef.State.Hidden) continue;
                var row = new PerkRow
                {
                    Def = def,
                    Game = state,
                    MasteryAdd = def.talentValueAdd,
                    Cost = def.ZombieTechPoints,
                    Sphere = SphereOf(def),
                    PerkId = string.IsNullOrEmpty(def.linkedPerk) ? null : def.linkedPerk,
                };
                switch (state)
                {
                    case TalentLevelUpDef.State.Studied:
                        // A disabled perk is a studied one that is also in the zombie's
                        // disabledTalentLevelUps.
                        row.State = z.Data.disabledTalentLevelUps != null
                                    && z.Data.disabledTalentLevelUps.Contains(def.id)
                            ? PerkState.Inactive
                            : PerkState.Learned;
                        break;
                    case TalentLevelUpDef.State.Unknown:
                        row.State = PerkState.Unknown;
                        break;
                    case TalentLevelUpDef.State.Available:
                        row.State = PerkState.CanBuy;
                        break;
                    // Covers Locked. Parents and points are tested in Mirror's order, and a free
                    // slot is the only reason left when both pass.
                    default:
                        if (!ParentsDone(branch, def))
                        {
                            row.State = PerkState.NeedParent;
                            // The first unstudied parent in list order. For an Or lock all parents
                            // are unstudied here, so this is simply the first one.
                            row.Parent = def.parents.Find(
                                p => !Studied(branch, p));
                        }
                        else if (!EnoughPoints(z, def))
                        {
                            row.State = PerkState.NeedPoints;
                            row.Missing = Missing(z, def);
                        }
                        else row.State = PerkState.NeedSlot;
                        break;
                }
                // Unknown perks keep no name so the panel doesn't reveal them.
                row.Name = row.State == PerkState.Unknown ? null : NameOf(def);
                rows.Add(row);
            }
        }
        catch (System.Exception exception)
        {
            // A failure returns the rows built so far.
            Kit.WarnOnce("Almanac.zombies.perks",
                "Reading a zombie's perks failed: " + exception.Message);
        }
        return rows;
    }

    /// <summary>
    /// The linked perk's name comes first, falling back to the def id's name when the linked perk
    /// has none.
    /// </summary>
    internal static string NameOf(TalentLevelUpDef def)
        => def.linkedPerk is { Length: > 0 } l ? Names.L(l) ?? Names.L(def.id) : Names.L(def.id);

    /// <summary>The name shown for a parent; "?" while the parent is unknown or hidden.</summary>
    internal static string ParentName(string parentId)
    {
        var k = Gates.Knowledge;
        // && binds tighter than ||, so each list is tested on its own.
        if (k?.unknownTalentLevelUps != null && k.unknownTalentLevelUps.Contains(parentId)
            || k?.hiddenTalentLevelUps != null && k.hiddenTalentLevelUps.Contains(parentId))
            return "?";
        var def = ((GameBalanceBase)GameBalance.Me).GetDataOrNull<TalentLevelUpDef>(parentId);
        // "?" also when the parent is not in the balance or has no name.
        return def == null ? "?" : NameOf(def) ?? "?";
    }

    /// <summary>How many perks a zombie could learn now, over all talents (0 without a free
    /// slot).</summary>
    internal static int CountAvailable(ZombieInfo z)
    {
        int n = 0;
        try
        {
            // Same test as FreeSlot, done once up front to skip the scan. Hidden and unknown perks
            // never count, since Mirror returns those before Available.
            if (z.PerksUsed >= z.Red) return 0;     // no open slot
            foreach (var talent in Zombies.Talents())
            foreach (var def in Defs(talent))
                if (Mirror(z, def) == TalentLevelUpDef.State.Available) n++;
        }
        catch (System.Exception exception)
        {
            Kit.WarnOnce("Almanac.zombies.perks", "Reading a zombie's perks failed: " + exception.Message);
        }
        return n;
    }
}
