/*
 * Builds, once the game balance is loaded, an index of which talent perks change which recipe
 * entries, crops, gather drops and stat limits, and turns it into short tooltip lines and a list
 * for the recipe filter. Build first walks the serialized fields of entries, growing crafts, world
 * objects and stats by reflection, collecting every formula that reads a resource through PPar or
 * WorkerPar, grouped by resource name. BuildPerk then matches each talent's set and added
 * resources against those reads, evaluates the affected formulas without and with the talent's
 * values, and records its onAdd wrapper calls by running them in a capturing expression context.
 * The queries that read the index reach EnsureBuilt, directly or through Info, before touching the
 * static dictionaries. The visibility-dependent answers use a fresh Shown cache per call, and
 * tooltip lines are capped at three and never repeated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Expressive;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;

namespace Almanac.Data
{
    /// The talents in the tree, reduced to what the Almanac can show about each: the resources their own changes set or add, the formulas that
    /// read those resources, the entries and crops the talent changes, the numbers before and after, and the calls its <c>onAdd</c> expressions make.
    /// Built once from the loaded balance; a formula that cannot be evaluated quietly says nothing.
    internal static class Perks
    {
        /// <summary>The three lines a talent tooltip reserves for its own changes, the carrier line included.</summary>
        private const int MaxLines = 3;

        /// <summary>The world value the world-reading formulas are probed with besides zero.</summary>
        private const float Probe = 5f;

        /// <summary>
        /// Keyed by perk id, holding only the talents that passed Build's filters; a perk missing
        /// here makes Info return null, so IsTalentPerk is false for it.
        /// </summary>
        private static readonly Dictionary<string, PerkInfo> perks = new Dictionary<string, PerkInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Resource name to every PPar or WorkerPar read found in any indexed formula; it is filled
        /// before any talent is built, because BuildPerk looks reads up by the talent's resource
        /// names.
        /// </summary>
        private static readonly Dictionary<string, List<Read>> readsByRes = new Dictionary<string, List<Read>>(StringComparer.Ordinal);
        /// <summary>
        /// Perk id to the entries whose craft lists that perk in linkedPerks; BuildPerk consults it
        /// only for talents whose Linked flag is set.
        /// </summary>
        private static readonly Dictionary<string, List<Entry>> linkedEntries = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
        /// <summary>
        /// Perk id to the growing crafts that name the perk in their own linkedPerks or in a
        /// planting's.
        /// </summary>
        private static readonly Dictionary<string, List<CraftDef>> linkedCrops = new Dictionary<string, List<CraftDef>>(StringComparer.Ordinal);
        /// <summary>
        /// Growing craft id to its plantings; a growing craft with no planting has no key here, and
        /// Shown.Crop then reports it as not shown.
        /// </summary>
        private static readonly Dictionary<string, List<CraftDef>> plantingOf = new Dictionary<string, List<CraftDef>>(StringComparer.Ordinal);
        /// <summary>
        /// Reverse index from entry key to the talents that change or unlock it, filled from each
        /// talent's Entries and Unlocks.
        /// </summary>
        private static readonly Dictionary<string, List<PerkDef>> perksOfEntry = new Dictionary<string, List<PerkDef>>(StringComparer.Ordinal);

        /// <summary>
        /// Set before Build runs, so a build that throws is not attempted again this session.
        /// </summary>
        private static bool built;
        /// <summary>
        /// Build time and read count feed only the diagnostic log line.
        /// </summary>
        private static float buildMs;
        private static int readCount;
        /// <summary>
        /// Null when the constant cannot be read; CarrierLine then detects the overhead change
        /// through the calls alone.
        /// </summary>
        private static string overheadKey;
        /// <summary>
        /// Created on first use by CaptureContext and reused for every talent.
        /// </summary>
        private static Context captureContext;
        /// <summary>
        /// The only function names registered in the capture context, so these are the only calls a
        /// talent can record.
        /// </summary>
        private static readonly string[] CapturedFunctions =
            { "IncreasePlayerInventory", "UnlockCraft", "WZAddAdditionalQuality", "SetOverheadStackLimit", "IncreaseOverheadStackLimit" };
        /// <summary>
        /// Non-null only during a single Evaluate in Capture; outside that window the registered
        /// functions find null and record nothing.
        /// </summary>
        private static List<Call> capturing;
        /// <summary>
        /// Both getters are looked up once; gettersRead keeps that lookup and its warning to a
        /// single attempt even when they come back null.
        /// </summary>
        private static MethodInfo limitGetter;
        private static MethodInfo extraGetter;
        private static bool gettersRead;
        /// <summary>
        /// The last font passed to UseFont; the arrow and ellipsis keep their ASCII spellings until
        /// UseFont runs.
        /// </summary>
        private static TMP_FontAsset glyphFont;
        private static string arrow = "->";
        private static string ellipsis = "...";

        /// <summary>
        /// Walk's callback: the expression, the name of the field that holds it, and the object
        /// owning that field.
        /// </summary>
        private delegate void Found(LazyExpressionBase expression, string field, object parent);

        /// What a formula's number is: a station's yield count or chance, a recipe's ingredient count, a stat's max or min.
        private enum NumberKind { None, Yield, Cost, Max, Min, Chance }
        /// <summary>
        /// Which game object a read came from; it decides which Read field is filled and how
        /// Shown.Passes filters the read.
        /// </summary>
        private enum Source { Entry, Crop, Gather, Stat }

        private const int MaxDepth = 8; // declared fields to descend: deep enough for chanceOutputs and the rest

        /// <summary>
        /// A perk counts as a talent exactly when Build indexed it.
        /// </summary>
        internal static bool IsTalentPerk(PerkDef perk) { return Info(perk) != null; }

        internal static bool IsZombiePerk(PerkDef perk) { return Info(perk) is PerkInfo p && p.Zombie; }

        /// <summary>Whether the player owns the perk, by the save's active perks.</summary>
        internal static bool Owns(string perkId)
        {
            // The match is by id, so a perk listed twice among the active perks still answers
            // true.
            if (string.IsNullOrEmpty(perkId)) return false;
            foreach (var perk in OwnedPerks()) if (perk != null && perk.id == perkId) return true;

            return false;
        }

        /// <summary>The resources a talent's own changes set or add.</summary>
        internal static IReadOnlyCollection<string> ResourceNamesOf(PerkDef perk) { return (IReadOnlyCollection<string>)Info(perk)?.Res.Keys ?? Array.Empty<string>(); }

        /// <summary>The recipe keys a talent may change, by formula and by unlock.</summary>
        internal static HashSet<string> EntriesChangedBy(PerkDef perk)
        {
            // A key that is both changed by formula and unlocked by a call appears once, since the
            // result is a set.
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            if (Info(perk) is PerkInfo info) { result.UnionWith(info.Entries.Keys); result.UnionWith(info.Unlocks); }

            return result;
        }

        /// <summary>The number of known entries the talent changes or unlocks; 0 before a game.</summary>
        internal static int KnownChangedCount(PerkDef perk) { return Info(perk) is PerkInfo info && Gates.InGame ? KnownChangedCount(info, new Shown()) : 0; }

        /// <summary>
        /// Counts known formula-changed entries, then known unlocks not already counted; with
        /// Entries {a, b}, Unlocks {b, c} and all three known, the result is 3.
        /// </summary>
        private static int KnownChangedCount(PerkInfo info, Shown shown)
        {
            int count = 0;
            foreach (string key in info.Entries.Keys)
            {
                Entry entry = Recipes.Get(key);
                if (entry != null && shown.Known(entry)) ++count;
            }

            foreach (string key in info.Unlocks)
            {
                Entry entry = Recipes.Get(key);
                if (entry != null && !info.Entries.ContainsKey(key) && shown.Known(entry)) ++count;
            }

            return count;
        }

        /// <summary>Whether a perk changes the entry only through the worker's reads.</summary>
        internal static bool WorkerOnly(PerkDef perk, string entryKey)
        {
            PerkInfo info = Info(perk);
            // A zombie talent never reports worker-only; for other talents the stored flag is true
            // only when every read that tied the talent to the entry was a WorkerPar read.
            return info != null && !info.Zombie && info.Entries.TryGetValue(entryKey, out bool workerOnly) && workerOnly;
        }

        /// <summary>The talents whose formulas change an entry's numbers, or that unlock it; empty when none, or before a game.</summary>
        internal static IReadOnlyList<PerkDef> PerksChanging(string entryKey)
        {
            EnsureBuilt();
            // The stored list itself is returned, cast to a read-only view.
            return perksOfEntry.TryGetValue(entryKey, out List<PerkDef> perks) ? (IReadOnlyList<PerkDef>)perks : Array.Empty<PerkDef>();
        }

        /// <summary>The owned talents whose own tooltips show their changes, for the recipe list's talent filter.</summary>
        internal static List<PerkDef> FilterPerks()
        {
            List<PerkDef> result = new List<PerkDef>();
            // The filter depends on the save's owned perks, so it stays empty outside a game.
            if (!Gates.InGame) return result;

            EnsureBuilt();
            Shown shown = new Shown();
            foreach (var perk in OwnedPerks())
            {
                // Keeps talents that are indexed, not a zombie's, not hidden, localized, not
                // already added (the active perk list may repeat an id), and that change at least
                // one known entry.
                if (perk != null && perks.TryGetValue(perk.id, out PerkInfo info) && !info.Zombie && !info.Def.isHidden
                    && Names.L(info.Def.id) != null && !result.Contains(info.Def) && KnownChangedCount(info, shown) > 0)
                    result.Add(info.Def);
            }

            // Sorted by localized name in the current culture, the order a player reads them in.
            result.Sort((a, b) => string.Compare(Names.L(a.id), Names.L(b.id), StringComparison.CurrentCulture));
            return result;
        }

        /// <summary>The short lines a talent's tooltip adds under its own text: its carrier and call lines, its recipes and crops lines, then number
        /// lines while any line is still free. Nothing before a game.</summary>
        internal static List<string> TooltipLines(PerkDef perk)
        {
            List<string> lines = new List<string>(MaxLines);
            // Info runs before the game check, so the index is built even when the answer is
            // empty.
            if (Info(perk) is not PerkInfo info || !Gates.InGame) return lines;

            Shown shown = new Shown();
            bool owned = Owns(info.Def.id);
            // A zombie talent gets neither the carrier line nor call lines; BuildPerk never
            // captured its calls.
            if (!info.Zombie)
            {
                AddLine(lines, CarrierLine(info, owned));
                foreach (Call call in info.Calls) AddLine(lines, CallLine(call));
            }

            AddLine(lines, RecipesLine(info, shown));
            AddLine(lines, CropsLine(info, shown));
            // Number lines only take the slots left; with a carrier line and a recipes line
            // already added, one number line fits.
            if (lines.Count < MaxLines)
                foreach (string line in NumberLines(info, shown, MaxLines - lines.Count)) AddLine(lines, line);

            return lines;
        }

        /// <summary>
        /// Empty lines, lines past the cap and exact duplicates are dropped quietly.
        /// </summary>
        private static void AddLine(List<string> lines, string line) { if (!string.IsNullOrEmpty(line) && lines.Count < MaxLines && !lines.Contains(line)) lines.Add(line); }

        private static PerkInfo Info(PerkDef perk)
        {
            // A perk without an id can never be in the index, so the build is not triggered for
            // it.
            if (perk == null || string.IsNullOrEmpty(perk.id)) return null;

            EnsureBuilt();
            return perks.TryGetValue(perk.id, out PerkInfo info) ? info : null;
        }

        /// <summary>The save's active perks; empty before a game.</summary>
        private static IEnumerable<PerkData> OwnedPerks()
        {
            // Any missing link in the chain from the game instance to the active perks yields an
            // empty sequence instead of null.
            IEnumerable<PerkData> active = MainGame.Instance != null ? MainGame.Instance.GameSave?.perkSystemData?.activePerks : null;
            return active ?? Array.Empty<PerkData>();
        }

        internal static void EnsureBuilt()
        {
            if (built || GameBalance.Me == null) return; // the balance settles after initialization

            built = true;
            float start = Time.realtimeSinceStartup;
            // On failure the talent, read and entry indexes are cleared, so every query answers
            // empty rather than from a half-built state.
            try { Build(); }
            catch (Exception e) { Kit.Log.LogError("Building the perk index failed; perk tooltips and the perk filter stay empty this session. " + e); perks.Clear(); readsByRes.Clear(); perksOfEntry.Clear(); }
            buildMs = (Time.realtimeSinceStartup - start) * 1000f;
            Diag.Log($"Perk index: {perks.Count} talent perks, {readCount} perk reads in {readsByRes.Count} resources, {buildMs:0} ms.");
        }

        private static void Build()
        {
            GameBalance balance = GameBalance.Me;

            // The resource the extra overhead slots are stored in.
            overheadKey = ReadConst(typeof(LazyConsts), "EXTRA_OVERHEAD_KEY");

            // Every formula of an entry that reads a perk resource, grouped by that resource; and the entries linked to a perk.
            foreach (Entry entry in Recipes.All)
            {
                // Picks the object whose fields hold the entry's formulas; any kind other than
                // craft, building or town project is walked through entry.Formula.
                object output = entry.Kind == EntryKind.Craft ? (object)entry.Craft
                    : entry.Kind == EntryKind.Building ? (object)entry.Building
                    : entry.Kind == EntryKind.TownProject ? (object)entry.Town
                    : (object)entry.Formula;
                if (output != null)
                    Index(output, Source.Entry, r => r.Entry = entry);

                // Only craft entries carry linkedPerks, so links are recorded for crafts alone.
                if (entry.Craft != null)
                    foreach (string perkId in entry.Craft.linkedPerks) AddTo(linkedEntries, perkId, entry);
            }

            // Stations by the object they replace, then each growing craft with the plantings that grow it.
            Dictionary<string, List<CraftDef>> stationed = new Dictionary<string, List<CraftDef>>(StringComparer.Ordinal);
            // Station crafts keyed by the world object they replace; a growing craft's craftsIn
            // ids are matched against these keys to find its plantings.
            foreach (CraftDef station in balance.craftDefs)
                if (!string.IsNullOrEmpty(station.replaceWgoId)) AddTo(stationed, station.replaceWgoId, station);

            foreach (CraftDef growing in balance.gardenGrowingCrafts.Values)
            {
                List<CraftDef> plantings = new List<CraftDef>();
                foreach (string stationId in growing.craftsIn)
                    if (stationed.TryGetValue(stationId, out List<CraftDef> list)) plantings.AddRange(list);

                // A growing craft with no planting is skipped entirely: it is not indexed, not
                // linked, and never shown.
                if (plantings.Count == 0) continue;

                plantingOf[growing.id] = plantings;
                Index(growing, Source.Crop, r => r.Crop = growing);
                // A perk linked on the growing craft itself or on any of its plantings links the
                // growing craft.
                foreach (string perkId in growing.linkedPerks) AddTo(linkedCrops, perkId, growing);
                foreach (CraftDef planting in plantings)
                    foreach (string perkId in planting.linkedPerks) AddTo(linkedCrops, perkId, growing);
            }

            // A gather's drop chances, numbers only.
            foreach (WGODef wgo in balance.wgoDefs)
                if (wgo.deathChanceItems != null)
                    Index(wgo.deathChanceItems, Source.Gather, r => r.Gather = wgo, true);

            // A stat's max and min, numbers only.
            foreach (GameResSystemDef stat in balance.gameResSystemDefs)
                Index(stat, Source.Stat, r => r.Stat = stat, true);

            // Every level-up's linked perk, and whether all of its level-ups are a zombie's.
            Dictionary<string, bool> linked = new Dictionary<string, bool>(StringComparer.Ordinal);
            // The flag stays true only while every level-up naming the perk is a zombie's: zombie,
            // then non-zombie, then zombie gives true, false, false, since once false the left
            // operand stays false.
            foreach (var levelUp in balance.talentLevelUpDefs)
                if (!string.IsNullOrEmpty(levelUp.linkedPerk))
                    linked[levelUp.linkedPerk] = (!linked.TryGetValue(levelUp.linkedPerk, out bool known) || known) && levelUp.isZombiePerk;

            foreach (var pair in linked)
            {
                PerkDef def = balance.GetDataOrNull<PerkDef>(pair.Key);
                // Profession perks and fertilizer perks are left out, so they never get tooltip
                // lines or filter entries.
                if (def == null || def.perkType == PerkType.Profession || def.IsFertilizerPerk || !string.IsNullOrEmpty(def.fertilizerItemId)) continue;

                PerkInfo info = BuildPerk(def, pair.Value);
                perks[def.id] = info;
                // The reverse index is filled after the talent's Entries and Unlocks are complete,
                // including linked entries and captured unlocks.
                foreach (string key in info.Entries.Keys) AddTo(perksOfEntry, key, def);
                foreach (string key in info.Unlocks) AddTo(perksOfEntry, key, def);
            }
        }

        /// <summary>Indexes every perk-resource read of every <see cref="LazyExpressionBase"/> reachable from a game object.</summary>
        private static void Index(object root, Source source, Action<Read> link, bool numbersOnly = false)
        {
            // Reference identity guards against walking the same object twice through shared
            // references.
            HashSet<object> seen = new HashSet<object>(RefEq.Instance);
            Walk(root, string.Empty, root, 0, seen, (expression, field, parent) =>
            {
                // A cheap text test skips any formula without "Par(" before its reads are parsed.
                if (Expr.Raw(expression).IndexOf("Par(", StringComparison.Ordinal) < 0) return;

                NumberKind kind = KindOf(field, parent, out string itemId);
                // For gathers and stats only formulas that yield a recognized number matter; for
                // entries and crops a read with no number still links the talent.
                if (numbersOnly && kind == NumberKind.None) return;

                // One read per function and name pair in each formula: "PPar(a) + PPar(a) * 2"
                // gives one read, while PPar(a) and WorkerPar(a) give two. The newline separates
                // the pair in the key.
                HashSet<string> seenRead = new HashSet<string>(StringComparer.Ordinal);
                foreach (var (function, name) in Expr.ReadsOf(expression))
                {
                    if (function == "PPar" || function == "WorkerPar")
                    {
                        if (!seenRead.Add(function + "\n" + name)) continue;

                        Read read = new Read { Source = source, Function = function, Expression = expression, Kind = kind, ItemId = itemId };
                        link(read);
                        // Reads are grouped by resource name, so a talent touching that resource
                        // finds every formula reading it.
                        AddTo(readsByRes, name, read);
                        ++readCount;
                    }
                }
            });
        }

        private static NumberKind KindOf(string field, object parent, out string itemId)
        {
            itemId = null;

            // A station's yield counts and chances, named for the item they hand out.
            if (parent is ChanceOutputItem output)
            {
                itemId = Names.OutputId(output);
                // Any other field inside an output item, such as an item id, yields no number but
                // still sets itemId.
                return field == "count" ? NumberKind.Yield : field == "chance" ? NumberKind.Chance : NumberKind.None;
            }

            // A recipe's ingredient count, named for the ingredient.
            if (parent is NeedItemData need)
            {
                itemId = need.id;
                // Only the ingredient count is a number; the ingredient id becomes the label.
                return field == "count" ? NumberKind.Cost : NumberKind.None;
            }

            // A stat's max and min formulas.
            return parent is GameResSystemDef
                ? field == "max" ? NumberKind.Max : field == "min" ? NumberKind.Min : NumberKind.None
                : NumberKind.None;
        }

        private static PerkInfo BuildPerk(PerkDef def, bool zombie)
        {
            PerkInfo info = new PerkInfo(def, zombie);

            // setGameResOnAdd sets the resources to their values; addGameResOnAdd adds them.
            AddRes(info, def.setGameResOnAdd, true); AddRes(info, def.addGameResOnAdd, false);
            // Linked is true when any of the four direct fields is nonzero; only then do the
            // linkedPerks lists of crafts and crops count as this talent's changes.
            info.Linked = def.craftMasteryBonus != 0 || def.craftTotalProgressTicksBonus != 0 || Mathf.Abs(def.energyAdd) > 0.0001f || Mathf.Abs(def.insanityAdd) > 0.0001f;

            HashSet<object> numbered = new HashSet<object>(RefEq.Instance); // an expression shared by recipes is evaluated once
            foreach (string res in info.Res.Keys)
            {
                // A resource no indexed formula reads adds nothing here.
                if (!readsByRes.TryGetValue(res, out List<Read> reads)) continue;

                foreach (Read read in reads)
                {
                    if (zombie && read.Function != "WorkerPar") continue; // a zombie's changes come through the worker reads alone

                    if (read.Source == Source.Entry)
                    {
                        bool workerOnly = read.Function == "WorkerPar";
                        // The worker-only flag is combined across reads: WorkerPar then PPar gives
                        // true, then true && false, so false.
                        info.Entries[read.Entry.Key] = info.Entries.TryGetValue(read.Entry.Key, out bool known) ? known && workerOnly : workerOnly;
                    }
                    else if (read.Source == Source.Crop)
                    {
                        // Crops keeps first-seen order without duplicates; CropsByRead marks crops
                        // reached through a formula, which CropsLine uses to pick its wording.
                        if (!info.Crops.Contains(read.Crop)) info.Crops.Add(read.Crop);
                        info.CropsByRead.Add(read.Crop);
                    }

                    // The expression is marked as numbered before TryNumbers runs, so a shared
                    // formula that cannot be evaluated is not tried again for another entry.
                    if (read.Kind != NumberKind.None && numbered.Add(read.Expression) && TryNumbers(info, read, out float without, out float with, out bool delta))
                        info.Numbers.Add(new Number(read, without, with, delta));
                }
            }

            // Linked entries and crops: the perk changes them whether or not its formulas read them, and they bring no number.
            if (info.Linked)
            {
                if (linkedEntries.TryGetValue(def.id, out List<Entry> entries))
                    foreach (Entry entry in entries) info.Entries[entry.Key] = !info.Entries.TryGetValue(entry.Key, out bool known) || known;

                if (linkedCrops.TryGetValue(def.id, out List<CraftDef> crops))
                    foreach (CraftDef crop in crops) if (!info.Crops.Contains(crop)) info.Crops.Add(crop);
            }

            // Zombie talents skip Capture, so they never have calls or unlocks.
            if (!zombie) Capture(info);
            return info;
        }

        private static void AddRes(PerkInfo info, GameRes res, bool set)
        {
            if (res == null) return;

            // Values smaller than 0.0001 in size are ignored. Set overwrites and add accumulates:
            // because the set list is applied first, set x = 2 then add x = 3 leaves 5, with x
            // still in SetRes.
            foreach (GameResAtom atom in res.List)
                if (atom != null && !string.IsNullOrEmpty(atom.type) && Mathf.Abs(atom.value) >= 0.0001f)
                {
                    info.Res[atom.type] = set ? atom.value : (info.Res.TryGetValue(atom.type, out float cur) ? cur : 0f) + atom.value;
                    if (set) info.SetRes.Add(atom.type);
                }
        }

        /// <summary>The evaluated numbers of a read's expression without the talent and with it, plus whether the pair is a change alone; nothing when
        /// they are equal or when the expression cannot be evaluated. A formula that reads the world is shown only as a change that is the same with the
        /// world at zero and at the probe value.</summary>
        private static bool TryNumbers(PerkInfo info, Read r, out float without, out float with, out bool delta)
        {
            // Every path that returns false leaves the outputs at zero.
            without = with = 0f; delta = false;

            bool weather = false;
            foreach (var (function, _) in Expr.ReadsOf(r.Expression))
                if (function == "WGOPar" || function == "WorldPar") { weather = true; break; }

            // With no world read, "without" evaluates with every read at zero and "with" feeds in
            // the talent's resources: for "2 + PPar(x)" with x = 1 that is 2 and 3.
            if (!weather) return Expr.TryEval(r.Expression, Expr.Zero, out without) && Expr.TryEval(r.Expression, PerkLookup(info, 0f), out with) && !Same(without, with);

            // A chance that reads the world has no sound change of its own.
            if (r.Kind == NumberKind.Chance) return false;

            // Four evaluations: world at 0 and at Probe, each without and with the talent. For
            // "WGOPar(w) * 2 + PPar(x)" with x = 1 they give 0 and 1, then 10 and 11, so the
            // change is +1 at both.
            if (!Expr.TryEval(r.Expression, WorldLookup(0f), out float dryWorld) || !Expr.TryEval(r.Expression, PerkLookup(info, 0f), out float dryPerk)
                || !Expr.TryEval(r.Expression, WorldLookup(Probe), out float wetWorld) || !Expr.TryEval(r.Expression, PerkLookup(info, Probe), out float wetPerk))
                return false;

            float diff = dryPerk - dryWorld;
            // If the talent's effect scales with the world, the two differences disagree and
            // nothing is shown; a zero difference is also dropped.
            if (Same(diff, 0f) || !Same(diff, wetPerk - wetWorld)) return false;

            with = diff; delta = true; return true;
        }

        /// <summary>
        /// A zombie talent's resources reach only WorkerPar reads; every unknown function and name
        /// reads as 0.
        /// </summary>
        private static Expr.Lookup PerkLookup(PerkInfo info, float world) => (function, name) =>
            function == "WGOPar" || function == "WorldPar" ? world
            : function == "WorkerPar" || (function == "PPar" && !info.Zombie) ? (info.Res.TryGetValue(name, out float value) ? value : 0f)
            : 0f;

        /// <summary>
        /// The baseline for world-reading formulas: the world value fed in, every perk read at
        /// zero.
        /// </summary>
        private static Expr.Lookup WorldLookup(float world) => (function, _) => function == "WGOPar" || function == "WorldPar" ? world : 0f;

        /// <summary>
        /// Tolerance shared by every float comparison here, matching the threshold AddRes uses.
        /// </summary>
        private static bool Same(float a, float b) { return Mathf.Abs(a - b) < 0.0001f; }

        // ------------------------------------------------------------------ calls the talent makes

        /// <summary>The wrapper calls among a talent's onAdd expressions ("IncreasePlayerInventory(100)"); evaluated against capturing functions, those names only.</summary>
        private static void Capture(PerkInfo info)
        {
            if (info.Def.onAddExpressions == null) return;

            foreach (LazyExpression expression in info.Def.onAddExpressions)
            {
                // An empty onAdd expression is skipped without parsing.
                string text = Expr.Raw(expression);
                if (text.Length == 0) continue;

                List<Call> calls = new List<Call>();
                try
                {
                    Expression probe = new Expression(text, CaptureContext());
                    _ = probe.ReferencedVariables;
                    // capturing is assigned just before Evaluate and reset in finally, so the
                    // registered functions append to this expression's list only.
                    capturing = calls;
                    probe.Evaluate();
                }
                catch { calls.Clear(); }
                finally { capturing = null; }

                foreach (Call call in calls)
                {
                    info.Calls.Add(call);
                    // Only unlocks of crafts that exist as recipe entries count as unlocks, and
                    // they are stored under the entry key.
                    if (call.Function == "UnlockCraft" && call.Args.Length > 0)
                    {
                        string key = Convert.ToString(call.Args[0], CultureInfo.InvariantCulture) ?? string.Empty;
                        if (Recipes.Get(Entry.KeyOf(EntryKind.Craft, key)) != null) info.Unlocks.Add(Entry.KeyOf(EntryKind.Craft, key));
                    }
                }
            }
        }

        private static Context CaptureContext()
        {
            if (captureContext != null) return captureContext;

            // Each registered function evaluates its arguments, records the name with the values,
            // and returns true, so expressions that chain these calls keep evaluating.
            Context context = new Context(ExpressiveOptions.None);
            foreach (string name in CapturedFunctions)
            {
                string captured = name; // copied into the delegate below, which outlives this loop
                context.RegisterFunction(captured, (pars, values) =>
                {
                    object[] args = new object[pars.Length];
                    for (int k = 0; k < pars.Length; k++) args[k] = pars[k].Evaluate(values);

                    capturing?.Add(new Call(captured, args));
                    return true;
                }, true);
            }

            return captureContext = context;
        }

        private static string RecipesLine(PerkInfo info, Shown shown)
        {
            int all = 0, granted = 0;
            // all counts known changed entries; granted counts those whose stored flag is true.
            foreach (var pair in info.Entries) { Entry entry = Recipes.Get(pair.Key); if (entry != null && shown.Known(entry)) { ++all; if (pair.Value) ++granted; } }
            if (all <= 0) return null;

            // The self wording is used only when every known entry carries the true flag and the
            // talent is not a zombie's.
            return PerksText.Format(!info.Zombie && granted == all ? "perk_changes_self" : "perk_changes", all);
        }

        private static string CropsLine(PerkInfo info, Shown shown)
        {
            HashSet<string> visible = new HashSet<string>(StringComparer.Ordinal); // two growing periods of the same plant count once
            // Crops are keyed by their joined station list, so growing crafts with the same
            // craftsIn count once.
            foreach (CraftDef crop in info.Crops) if (shown.Crop(crop)) visible.Add(string.Join("|", crop.craftsIn));
            if (visible.Count == 0) return null;

            // fromOwn holds when no visible crop was reached through a formula, that is when every
            // shown crop came from a link.
            bool fromOwn = !info.Zombie && info.Crops.TrueForAll(c => !shown.Crop(c) || !info.CropsByRead.Contains(c));
            // This one talent gets the harvest wording, but only when the named patch fix is on.
            if (fromOwn && info.Def.id == "perk_green_thumb" && PatchGreenThumbHarvest()) return PerksText.Format("perk_crops_self_harvest", visible.Count);

            return PerksText.Format(fromOwn ? "perk_crops_self" : "perk_crops", visible.Count);
        }

        /// <summary>Whether the Talents patch's green thumb harvest fix is on.</summary>
        private static bool PatchGreenThumbHarvest() { return PatchState.FixOn("Talents", "GreenThumbHarvest"); }

        /// <summary>The number lines for the changes on visible entries, crops and gathers: one per kind and label, in kind order, then the groups
        /// with more changes first; at most two pairs each, the most common first.</summary>
        private static List<string> NumberLines(PerkInfo info, Shown shown, int max)
        {
            Dictionary<string, Group> groups = new Dictionary<string, Group>(StringComparer.Ordinal);
            foreach (Number number in info.Numbers)
            {
                // Numbers for entries, crops or gathers the player cannot see are skipped; stats
                // always pass.
                if (!shown.Passes(number.Read)) continue;

                string label = LabelOf(number.Read), pair = PairOf(number);
                // A number without a readable label or a printable pair is dropped.
                if (label == null || pair == null) continue;

                // One group per kind and label: two cost changes to the same ingredient share a
                // line.
                string key = number.Read.Kind + "\n" + label;
                if (!groups.TryGetValue(key, out Group group)) groups[key] = group = new Group { Kind = number.Read.Kind, Label = label };

                ++group.Count;
                // Pairs keeps first-seen order, PairCounts counts repeats of each pair.
                if (group.PairCounts.TryGetValue(pair, out int paired)) group.PairCounts[pair] = paired + 1;
                else { group.PairCounts[pair] = 1; group.Pairs.Add(pair); }
            }

            List<Group> sorted = new List<Group>(groups.Values);
            // Kinds follow the enum order Yield, Cost, Max, Min, Chance; within a kind, larger
            // groups first, then label by ordinal order.
            sorted.Sort((a, b) => a.Kind != b.Kind ? a.Kind.CompareTo(b.Kind) : a.Count != b.Count ? b.Count.CompareTo(a.Count) : string.CompareOrdinal(a.Label, b.Label));

            List<string> lines = new List<string>();
            foreach (Group group in sorted)
            {
                if (lines.Count >= max) break;

                group.Pairs.Sort((a, b) => group.PairCounts[b].CompareTo(group.PairCounts[a]));
                // With "1 -> 2" three times, "2 -> 3" once and "+1" once, the line shows the first
                // two by count and then the ellipsis.
                string pairs = group.Pairs.Count <= 2 ? string.Join(", ", group.Pairs) : string.Join(", ", group.Pairs.GetRange(0, 2)) + " " + Ellipsis;
                // Groups of kind None never form, since only numbered reads produce Numbers, so
                // any remaining kind is Chance.
                string key = group.Kind == NumberKind.Yield ? "perk_yield" : group.Kind == NumberKind.Cost ? "perk_cost" : group.Kind == NumberKind.Max ? "perk_max"
                    : group.Kind == NumberKind.Min ? "perk_min" : "perk_chance";
                lines.Add(PerksText.Format(key, group.Label, pairs));
            }

            return lines;
        }

        private static string LabelOf(Read r)
        {
            // A stat is labelled by its resource's localized name first, then by its own id's.
            if (r.Source == Source.Stat) return r.Stat is { } stat ? Names.L(stat.ResId) ?? Names.L(stat.id) : null;

            // Items prefer their item name, then a localized string for the id.
            return Names.ItemName(r.ItemId) ?? Names.L(r.ItemId);
        }

        private static string PairOf(Number n)
        {
            switch (n.Read.Kind)
            {
                case NumberKind.Yield: case NumberKind.Cost:
                    if (n.Delta)
                    {
                        // Counts are truncated toward zero: a change of 0.5 becomes 0 and is
                        // dropped, and 2.7 becomes 2.
                        int change = (int)n.With;
                        if (change == 0) return null;

                        return (change > 0 ? "+" : "-") + Math.Abs(change).ToString(CultureInfo.InvariantCulture);
                    }

                    int without = (int)n.Without, with = (int)n.With;
                    // A change that vanishes after truncation, such as 2.2 to 2.8, prints nothing.
                    if (without == with) return null;

                    return without.ToString(CultureInfo.InvariantCulture) + " " + Arrow + " " + with.ToString(CultureInfo.InvariantCulture);
                case NumberKind.Chance:
                    // Only chances within 0 to 1 without a world reading are shown as percentages.
                    if (n.Delta || n.Without < 0f || n.Without > 1f || n.With < 0f || n.With > 1f) return null;

                    return Percent(n.Without) + " " + Arrow + " " + Percent(n.With);
                default:
                    // Max, min and any other kind keep up to two decimals, with the sign written
                    // out for a change.
                    if (n.Delta) return (n.With > 0f ? "+" : "-") + Plain(Mathf.Abs(n.With));

                    return Plain(n.Without) + " " + Arrow + " " + Plain(n.With);
            }
        }

        /// <summary>
        /// 0.25 becomes "25%".
        /// </summary>
        private static string Percent(float chance) { return Mathf.RoundToInt(chance * 100f).ToString(CultureInfo.InvariantCulture) + "%"; }

        /// <summary>Arrows, commas and units are translated; the numbers are not.</summary>
        private static string Plain(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        private static string CarrierLine(PerkInfo info, bool owned)
        {
            // The talent touches the overhead limit through the overhead resource or through
            // either overhead call.
            bool known = overheadKey != null && info.Res.ContainsKey(overheadKey);
            foreach (Call call in info.Calls)
                known |= call.Function == "SetOverheadStackLimit" || call.Function == "IncreaseOverheadStackLimit";
            if (!known || !TryOverhead(out int limit, out int extra)) return null;

            // An owned perk's change is already in the limit; otherwise the limit is shown as the perk would leave it.
            int shown = limit;
            if (!owned)
            {
                // The perk's own resource change, then its onAdd calls in their order.
                float without = extra;
                if (overheadKey != null && info.Res.TryGetValue(overheadKey, out float perk))
                    without = info.SetRes.Contains(overheadKey) ? perk : without + perk;
                foreach (Call call in info.Calls)
                {
                    // A set call replaces the running extra with its value minus one; an increase
                    // call adds its truncated value. Values below 1 or not above 0 are ignored.
                    if (call.Function == "SetOverheadStackLimit" && TryNumber(call, 0, out float value) && value >= 1f) without = (int)value - 1;
                    else if (call.Function == "IncreaseOverheadStackLimit" && TryNumber(call, 0, out float bump) && bump > 0f) without += (int)bump;
                }

                shown = limit - extra + Mathf.Max(0, (int)without);
            }

            // A non-positive limit prints no line.
            if (shown <= 0) return null;

            // When the talent changes nothing the line shows a single number, otherwise the new
            // limit beside the current one.
            return shown == limit ? PerksText.Format("perk_carry", shown) : PerksText.Format("perk_carry_now", shown, limit);
        }

        /// <summary>The overhead limit and its current extra part, read through the player data's own getters.</summary>
        private static bool TryOverhead(out int limit, out int extra)
        {
            limit = extra = 0;
            var pd = MainGame.PlayerData;
            // Outside a game there is no player data, so no carrier line.
            if (pd == null) return false;

            if (!gettersRead) // resolved once
            {
                gettersRead = true;
                limitGetter = AccessTools.PropertyGetter(typeof(PlayerData), "OverheadStackLimit");
                extraGetter = AccessTools.PropertyGetter(typeof(PlayerData), "ExtraOverhead");
                if (limitGetter == null || extraGetter == null) Kit.WarnOnce("Almanac.perks.overhead", "The game's overhead limit getters are missing (game update?): no Carrier line.");
            }
            if (limitGetter == null || extraGetter == null) return false;

            // The values come from the game's own property getters and are converted to int.
            limit = Convert.ToInt32(limitGetter.Invoke(pd, null), CultureInfo.InvariantCulture);
            extra = Convert.ToInt32(extraGetter.Invoke(pd, null), CultureInfo.InvariantCulture);
            return true;
        }

        private static string CallLine(Call call)
        {
            switch (call.Function)
            {
                case "IncreasePlayerInventory":
                    // Slot counts are truncated; a count below 1 prints nothing.
                    return TryNumber(call, 0, out float slots) && slots >= 1f ? PerksText.Format("perk_inventory", (int)slots) : null;
                case "UnlockCraft":
                {
                    string key = call.Args.Length == 0 ? "" : Convert.ToString(call.Args[0], CultureInfo.InvariantCulture) ?? "";
                    CraftDef def = key.Length > 0 ? GameBalance.Me.GetDataOrNull<CraftDef>(key) : null;
                    // The recipe entry's name is preferred; otherwise the craft's name from the
                    // balance; with neither, no line.
                    string name = Recipes.Get(Entry.KeyOf(EntryKind.Craft, key))?.Name ?? (def != null ? Names.CraftName(def) : null);
                    return name == null ? null : PerksText.Format("perk_unlocks", name);
                }
                case "WZAddAdditionalQuality":
                {
                    string zone = call.Args.Length == 0 ? "" : Convert.ToString(call.Args[0], CultureInfo.InvariantCulture) ?? "";
                    string area = Names.AreaName(zone);
                    string icon = zone.Length > 0 ? GameBalance.Me.GetDataOrNull<WorldZoneDef>(zone)?.qualityIcon : null;
                    // The zone needs a name, a quality icon and a nonzero truncated amount; the
                    // icon goes in as a TextMeshPro sprite tag followed by the signed amount.
                    return area == null || string.IsNullOrEmpty(icon) || !TryNumber(call, 1, out float amount) || (int)amount == 0 ? null
                        : PerksText.Format("perk_zone", area,
                            "<sprite name=\"" + icon + "\">" + ((int)amount > 0 ? "+" : "-") + Math.Abs((int)amount).ToString(CultureInfo.InvariantCulture));
                }
                default:
                    return null;
            }
        }

        private static bool TryNumber(Call call, int index, out float value)
        {
            value = 0f;
            // A missing or null argument fails rather than reading as zero.
            if (index >= call.Args.Length || call.Args[index] == null) return false;
            object arg = call.Args[index];
            // String arguments are parsed with the invariant culture; anything else goes through
            // Convert, where a failing conversion returns false.
            if (arg is string s) return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

            try { value = Convert.ToSingle(arg, CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }

        /// <summary>The arrow and ellipsis for the active UI font, or their ASCII spellings where it lacks them.</summary>
        internal static string Arrow { get { return arrow; } }

        internal static string Ellipsis { get { return ellipsis; } }

        /// <summary>Picks the two glyphs for a font: any glyph it lacks falls back to ASCII.</summary>
        internal static void UseFont(TMP_FontAsset font)
        {
            // The same font is not checked twice.
            if (font == null || font == glyphFont) return;

            glyphFont = font;
            arrow = HasGlyph(font, '→') ? "→" : "->";
            ellipsis = HasGlyph(font, '…') ? "…" : "...";
        }

        /// <summary>
        /// A font that throws on the lookup is treated as lacking the glyph.
        /// </summary>
        private static bool HasGlyph(TMP_FontAsset font, char c) { try { return font.HasCharacter(c, true, false); } catch { return false; } }

        // ------------------------------------------------------------------ walking

        private static void Walk(object o, string field, object parent, int depth, HashSet<object> seen, Found found)
        {
            // Depth grows with every field and list step; an expression is still reported when
            // reached at the limit.
            if (o == null || depth > MaxDepth) return;

            // An expression is reported and not walked into, so formulas nested inside formulas
            // are not reached.
            if (o is LazyExpressionBase expression) { found(expression, field, parent); return; }

            Type type = o.GetType();
            // Value types are not tracked, since boxing makes each copy a new object.
            if (!type.IsValueType && !seen.Add(o)) return; // identity, not .Equals

            // List items are walked under the list's own field name and owner, so a list of
            // expressions reports the list's field; an item object becomes the parent of its own
            // fields.
            if (o is IList list) { for (int i = 0; i < list.Count; i++) Walk(list[i], field, parent, depth + 1, seen, found); return; }

            foreach (FieldInfo info in FieldsOf(type)) Walk(info.GetValue(o), info.Name, o, depth + 1, seen, found);
        }

        /// <summary>
        /// Per-type field cache; non-game types cache an empty array, so Walk stops at them.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new Dictionary<Type, FieldInfo[]>();
        private static readonly Assembly GameAssembly = typeof(CraftDef).Assembly;
        private static readonly Assembly LazyAssembly = typeof(LazyExpressionBase).Assembly;

        private static FieldInfo[] FieldsOf(Type t)
        {
            if (fieldsOf.TryGetValue(t, out FieldInfo[] cached)) return cached;

            List<FieldInfo> result = new List<FieldInfo>();
            if (IsGameType(t))
                for (Type c = t; c != null && c != typeof(object); c = c.BaseType)
                    foreach (FieldInfo info in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!info.IsNotSerialized && (info.IsPublic || info.IsDefined(typeof(SerializeField), false)) && MayHoldFormulas(info.FieldType, 0)) result.Add(info);

            cached = result.ToArray();
            fieldsOf[t] = cached;
            return cached;
        }

        private static bool IsGameType(Type t)
        {
            // Types from the game's assembly or the expression library's, excluding Unity objects.
            return (t.Assembly == GameAssembly || t.Assembly == LazyAssembly) && !typeof(UnityEngine.Object).IsAssignableFrom(t);
        }

        private static bool MayHoldFormulas(Type t, int depth)
        {
            if (typeof(LazyExpressionBase).IsAssignableFrom(t)) return true;

            // Balance definitions, resource bags, dictionaries and Unity objects are cut off, so
            // the walk does not wander from one definition into others it references; type nesting
            // stops past depth 3.
            if (depth > 3 || t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(UnityEngine.Object).IsAssignableFrom(t)
                || typeof(BalanceBaseObject).IsAssignableFrom(t) || typeof(GameRes).IsAssignableFrom(t) || typeof(IDictionary).IsAssignableFrom(t))
                return false;

            if (t.IsArray) { Type element = t.GetElementType(); return element != null && MayHoldFormulas(element, depth + 1); }

            // Lists count only with a single generic argument that may hold formulas; any other
            // enumerable is rejected below.
            if (typeof(IList).IsAssignableFrom(t)) return t.IsGenericType && t.GetGenericArguments().Length == 1 && MayHoldFormulas(t.GetGenericArguments()[0], depth + 1);

            return !typeof(IEnumerable).IsAssignableFrom(t) && IsGameType(t);
        }

        private static void AddTo<T>(Dictionary<string, List<T>> map, string key, T value)
        {
            if (!map.TryGetValue(key, out List<T> list)) { list = new List<T>(); map[key] = list; }
            // A value already in the list is not added again, so each map holds unique items per
            // key.
            if (!list.Contains(value)) list.Add(value);
        }

        private static string ReadConst(Type type, string name)
        {
            try
            {
                FieldInfo field = AccessTools.Field(type, name);
                // A const is read from metadata, otherwise the static field's value; a missing
                // field or a non-string or empty value warns once and yields null.
                object value = field?.IsLiteral == true ? field.GetRawConstantValue() : field?.GetValue(null);
                if (!(value is string text) || string.IsNullOrEmpty(text))
                {
                    Kit.WarnOnce("Almanac.perks.const." + name, "The game's " + type.Name + "." + name + " is missing (game update?): its perk line is off.");
                    return null;
                }

                return text;
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.perks.const." + name, "Reading " + type.Name + "." + name + " failed: " + e.Message); return null; }
        }

        // ------------------------------------------------------------------ types

        private sealed class Read
        {
            /// <summary>
            /// Only the one of Entry, Crop, Gather or Stat matching Source is set.
            /// </summary>
            internal Source Source;
            internal string Function = "";
            internal Entry Entry;
            internal CraftDef Crop;
            internal WGODef Gather;
            internal GameResSystemDef Stat;
            internal LazyExpressionBase Expression;
            internal NumberKind Kind;
            /// <summary>
            /// The id of the output item or ingredient the number belongs to; null for stats.
            /// </summary>
            internal string ItemId;
        }

        private sealed class Number
        {
            internal readonly Read Read;
            /// <summary>
            /// The evaluated values without and with the talent; when Delta is set, Without stays
            /// zero.
            /// </summary>
            internal readonly float Without, With;
            internal readonly bool Delta; // With is a change alone, from a formula that reads the world
            internal Number(Read read, float without, float with, bool delta) { Read = read; Without = without; With = with; Delta = delta; }
        }

        private sealed class Call
        {
            internal readonly string Function;
            /// <summary>
            /// Argument values as the expression evaluated them, which may be numbers or strings.
            /// </summary>
            internal readonly object[] Args;
            internal Call(string function, object[] args) { Function = function; Args = args; }
        }

        private sealed class PerkInfo
        {
            internal readonly PerkDef Def;
            internal readonly bool Zombie;
            internal bool Linked;
            /// <summary>
            /// Resource name to the value the talent leaves; SetRes names the resources it sets
            /// rather than adds.
            /// </summary>
            internal readonly Dictionary<string, float> Res = new Dictionary<string, float>(StringComparer.Ordinal);
            internal readonly HashSet<string> SetRes = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Entry key to the flag BuildPerk combines: true when the entry is reached only
            /// through WorkerPar reads or only through a link.
            /// </summary>
            internal readonly Dictionary<string, bool> Entries = new Dictionary<string, bool>(StringComparer.Ordinal);
            /// <summary>
            /// Craft entry keys gained through UnlockCraft calls.
            /// </summary>
            internal readonly HashSet<string> Unlocks = new HashSet<string>(StringComparer.Ordinal);
            internal readonly List<CraftDef> Crops = new List<CraftDef>();
            internal readonly HashSet<CraftDef> CropsByRead = new HashSet<CraftDef>();
            internal readonly List<Number> Numbers = new List<Number>();
            /// <summary>
            /// The captured calls in the order their expressions ran.
            /// </summary>
            internal readonly List<Call> Calls = new List<Call>();
            internal PerkInfo(PerkDef def, bool zombie) { Def = def; Zombie = zombie; }
        }

        /// <summary>Visibility checks, each evaluated once per use: known entries, crops with a known planting at an available station, gathers in visited zones.</summary>
        private sealed class Shown
        {
            /// <summary>
            /// Entries are cached by reference, crops and gathers by id.
            /// </summary>
            private readonly Dictionary<Entry, bool> entries = new Dictionary<Entry, bool>();
            private readonly Dictionary<string, bool> crops = new Dictionary<string, bool>(StringComparer.Ordinal);
            private readonly Dictionary<string, bool> gathers = new Dictionary<string, bool>(StringComparer.Ordinal);

            internal bool Known(Entry e)
            {
                if (!entries.TryGetValue(e, out bool known)) entries[e] = known = Recipes.Known(e);
                return known;
            }

            /// <summary>A crop shows when a known planting of it has an available station.</summary>
            internal bool Crop(CraftDef growing)
            {
                if (crops.TryGetValue(growing.id, out bool result)) return result;

                result = false;
                // A crop shows when one of its plantings is a known craft and any of that
                // planting's stations is available; the first match ends the search.
                if (plantingOf.TryGetValue(growing.id, out List<CraftDef> plantings))
                    foreach (CraftDef planting in plantings)
                    {
                        if (Gates.CraftKnown(planting)) foreach (string station in planting.craftsIn) if (Recipes.StationAvailable(station)) { result = true; break; }
                        if (result) break;
                    }

                crops[growing.id] = result;
                return result;
            }

            internal bool Gather(WGODef wgo)
            {
                // A gather shows when its object exists in a zone the player has visited.
                if (!gathers.TryGetValue(wgo.id, out bool seen)) gathers[wgo.id] = seen = Gates.ExistsInVisitedZone(wgo.id);
                return seen;
            }

            internal bool Passes(Read r)
            {
                switch (r.Source)
                {
                    case Source.Entry: return r.Entry != null && Known(r.Entry);
                    case Source.Crop: return r.Crop != null && Crop(r.Crop);
                    case Source.Gather: return r.Gather != null && Gather(r.Gather);
                    default: return true; // stats are never filtered
                }
            }
        }

        private sealed class Group
        {
            /// <summary>
            /// Count is how many numbers fell into the group; Pairs and PairCounts hold the
            /// distinct printed pairs and how often each appeared.
            /// </summary>
            internal NumberKind Kind;
            internal int Count;
            internal string Label = "";
            internal readonly List<string> Pairs = new List<string>();
            internal readonly Dictionary<string, int> PairCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Compares and hashes by reference, so objects that override Equals are still told apart
        /// during the walk.
        /// </summary>
        private sealed class RefEq : IEqualityComparer<object> { internal static readonly RefEq Instance = new RefEq(); public bool Equals(object x, object y) { return x == y; } public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); } }
    }
}
