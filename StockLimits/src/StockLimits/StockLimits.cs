using MelviRix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace StockLimits
{
    /// <summary>
    /// Why a workplace recipe is paused: stock of its product reached its limit.
    /// </summary>
    internal readonly struct PauseReason
    {
        /// <summary>
        /// AllItems is null for a single capped output. It holds every output of the recipe when
        /// all of them are in surplus.
        /// </summary>
        internal PauseReason(OutputInfo item, int stock, int limit, List<OutputInfo> allItems = null)
        {
            Item = item;
            Stock = stock;
            Limit = limit;
            AllItems = allItems;
        }

        internal readonly OutputInfo Item;
        internal readonly int Stock;
        internal readonly int Limit;
        internal readonly List<OutputInfo> AllItems;

        internal string StatusText()
        {
            return Strings.Format("paused", Outputs.ItemName(Item));
        }

        internal string TooltipText()
        {
            if (AllItems == null)
            {
                return Strings.Format("queue_tt", Outputs.ItemName(Item), Stock, Limit);
            }

            // Two outputs are named; any other count is given as a number.
            return AllItems.Count == 2
                ? Strings.Format("all_two", Outputs.ItemName(AllItems[0]), Outputs.ItemName(AllItems[1]))
                : Strings.Format("all_many", AllItems.Count);
        }
    }

    /// <summary>
    /// The pause gate.
    /// </summary>
    internal static class Gate
    {
        /// <summary>
        /// True when the limits hold this recipe of the workplace back.
        /// </summary>
        internal static bool IsPaused(WgoData workplace, RecipeOutputs recipe, out PauseReason reason)
        {
            return Check(workplace, recipe, out reason) == Verdict.Pause;
        }

        /// <summary>
        /// Decides what the limits say about a recipe, in one pass over its outputs:
        ///   Pause   - a limited output reached its cap and is to be paused, or cannot be trimmed;
        ///   Surplus - every output is limited and at its cap, and all of them are to be trimmed;
        ///   Run     - anything else.
        /// </summary>
        internal static Verdict Check(WgoData workplace, RecipeOutputs recipe, out PauseReason reason)
        {
            reason = default;
            // With the Gate switch off, no world zone or no worker, the limits never hold anything
            // back.
            if (!Safety.IsOn("Gate") || workplace.WorldZoneData == null || Workplaces.WorkerOf(workplace) == null)
            {
                return Verdict.Run;
            }

            string workplaceKey = Workplaces.KeyOf(workplace);
            // Quick exit for workplaces without any row.
            if (!LimitStore.HasAny(workplaceKey))
            {
                return Verdict.Run;
            }

            bool anyUncapped = false;
            PauseReason wanted = default;
            bool wantedSet = false;
            for (int i = 0; i < recipe.Items.Count; i++)
            {
                OutputInfo item = recipe.Items[i];
                LimitSetting setting = LimitStore.Get(workplaceKey, item.ItemId);
                // A missing row reads as default, which is off. anyUncapped turns true once any output
                // is unlimited or under its cap, and that rules out Surplus.
                if (!setting.On)
                {
                    anyUncapped = true;
                    continue;
                }

                int stock = StockCounter.Count(workplace.WorldZoneData, item.ItemId).Total;
                // A limit of 0 is reached at once, since a stock of 0 is not below 0.
                if (stock < setting.Limit)
                {
                    anyUncapped = true;
                    continue;
                }

                PauseReason found = new PauseReason(item, stock, setting.Limit, null);
                // One capped output that is set to pause, or cannot be trimmed, pauses the whole
                // recipe at once, whatever the other outputs say.
                if (!setting.Destroy || !item.Trimmable)
                {
                    reason = found;
                    return Verdict.Pause;
                }

                // The first capped, trimmable output becomes the reason shown.
                if (!wantedSet)
                {
                    wanted = found;
                    wantedSet = true;
                }
            }

            // Surplus needs every output capped and trimmable. A recipe with no outputs runs.
            if (!anyUncapped && wantedSet)
            {
                reason = new PauseReason(wanted.Item, wanted.Stock, wanted.Limit, recipe.Items);
                return Verdict.Surplus;
            }

            return Verdict.Run;
        }

        /// <summary>
        /// True when any recipe of the workplace is paused.
        /// </summary>
        internal static bool AnyPaused(WgoData workplace, out PauseReason reason)
        {
            reason = default;
            List<RecipeOutputs> recipes = Workplaces.Recipes(workplace);
            for (int i = 0; i < recipes.Count; i++)
            {
                if (IsPaused(workplace, recipes[i], out reason))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any recipe of the workplace is in surplus.
        /// </summary>
        internal static bool AnySurplus(WgoData workplace, out PauseReason reason)
        {
            reason = default;
            List<RecipeOutputs> recipes = Workplaces.Recipes(workplace);
            for (int i = 0; i < recipes.Count; i++)
            {
                // Recipes with a Pause verdict do not count here.
                if (Check(workplace, recipes[i], out reason) == Verdict.Surplus)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// One limit row in the sidecar. On false means the limit is switched off; such a row
    /// is only kept while it still carries the destroy switch or a recipe.
    /// </summary>
    internal readonly struct LimitSetting
    {
        internal LimitSetting(int limit, bool destroy, bool on, string recipe = null)
        {
            // An off setting never carries a number, and an empty recipe is stored as null, so
            // IsOff and the file treat both the same way.
            Limit = on ? limit : 0;
            Destroy = destroy;
            On = on;
            Recipe = string.IsNullOrEmpty(recipe) ? null : recipe;
        }

        internal readonly int Limit;
        internal readonly bool Destroy;
        internal readonly bool On;

        // The recipe the limit belongs to; null covers every recipe of the workplace.
        internal readonly string Recipe;

        internal bool IsOff
        {
            // A setting with nothing left in it. Set and Deserialize drop such rows instead of
            // storing them.
            get { return !On && !Destroy && Recipe == null; }
        }
    }

    /// <summary>
    /// The limit table: a setting per workplace key and item, kept in a SlotSidecar next to the save.
    ///
    ///   # Stock Limits settings, format 3
    ///   # workplace GUID &lt;TAB&gt; item &lt;TAB&gt; limit or off &lt;TAB&gt; pause|destroy [ &lt;TAB&gt; recipe]
    ///
    /// The fifth column is optional: the recipe the row belongs to. A row without one covers every recipe.
    /// </summary>
    internal static class LimitStore
    {
        private const string FormatPrefix = "# Stock Limits settings, format ";

        private const int FormatVersion = 3;
        private const int LegacyFormatVersion = 1;

        private static readonly Dictionary<(string Workplace, string Family), LimitSetting> settings = new Dictionary<(string, string), LimitSetting>();
        /// <summary>
        /// Workplaces with at least one row. It is rebuilt after every change, so HasAny stays a
        /// set lookup.
        /// </summary>
        private static readonly HashSet<string> workplacesWithSettings = new HashSet<string>();
        internal static int Version { get; private set; }

        internal static int LoadCount { get; private set; }

        private static SlotSidecar store;

        internal static float LastChangeTime { get; private set; } = -100f;

        internal static void Init()
        {
            store = new SlotSidecar(".tsv",
                new Func<string>(Serialize), new Action<string>(Deserialize), new Action(Clear),
                new Func<string, string>(LegacyPayload));
            store.Loaded += new Action<string>(OnLoaded);
        }

        internal static bool HasAny(string workplace)
        {
            return workplacesWithSettings.Contains(workplace);
        }

        internal static bool IsEmpty
        {
            get { return workplacesWithSettings.Count == 0; }
        }

        internal static List<string> WorkplaceKeys()
        {
            // A copy, so callers may change the table while walking the list.
            return new List<string>(workplacesWithSettings);
        }

        internal static LimitSetting Get(string workplace, string family)
        {
            return settings.TryGetValue((workplace, family), out LimitSetting setting) ? setting : default;
        }

        internal static List<(string Family, LimitSetting Setting)> For(string workplace)
        {
            List<(string Family, LimitSetting Setting)> list = new List<(string, LimitSetting)>();
            foreach (KeyValuePair<(string Workplace, string Family), LimitSetting> pair in settings)
            {
                if (pair.Key.Workplace == workplace)
                {
                    list.Add((pair.Key.Family, pair.Value));
                }
            }

            return list;
        }

        internal static void Set(string workplace, string family, LimitSetting setting)
        {
            LastChangeTime = Time.realtimeSinceStartup;
            if (setting.IsOff)
            {
                settings.Remove((workplace, family));
            }
            else
            {
                settings[(workplace, family)] = setting;
            }

            RebuildIndex();
            Version++;
        }

        internal static void Clear()
        {
            // LoadCount goes up on every clear of the table.
            LoadCount++;
            settings.Clear();
            RebuildIndex();
            Version++;
        }

        private static void OnLoaded(string slotName)
        {
            if (settings.Count > 0)
            {
                Plugin.Log.LogInfo($"Loaded {settings.Count} limit setting(s) for save slot '{slotName}'.");
            }
            else if (store != null && !store.Blocked && !store.ForeignFile)
            {
                Plugin.Log.LogInfo($"No limits stored for save slot '{slotName}'.");
            }
        }

        private static string Serialize()
        {
            // Settings of workplaces that no longer exist are dropped at save.
            List<(string Workplace, string Family)> gone = new List<(string, string)>();
            // Keys are collected first, because removing from a dictionary while enumerating it
            // throws.
            foreach ((string Workplace, string Family) key in settings.Keys)
            {
                if (MainGame.WorldData.GetWgoData(new SGuid(key.Workplace)) == null)
                {
                    gone.Add(key);
                }
            }

            foreach ((string Workplace, string Family) key in gone)
            {
                settings.Remove(key);
            }

            if (gone.Count > 0)
            {
                RebuildIndex();
                Version++;
                Plugin.Log.LogInfo($"Dropped {gone.Count} setting(s) of workplaces that no longer exist.");
            }

            // Null when nothing is left to write.
            return settings.Count == 0 ? null : Format();
        }

        private static string Format()
        {
            StringBuilder text = new StringBuilder();
            // Invariant culture keeps the numbers the same under every system locale. Fields are
            // split on tabs and rows on newlines, so no key or recipe may contain either.
            text.Append(FormatPrefix).Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');

            text.Append("# workplace GUID <TAB> item <TAB> limit (a number, 0 included) or off <TAB> pause|destroy [<TAB> recipe]\n");
            foreach (KeyValuePair<(string Workplace, string Family), LimitSetting> pair in settings)
            {
                text.Append(pair.Key.Workplace).Append('\t').Append(pair.Key.Family).Append('\t')
                    .Append(pair.Value.On ? pair.Value.Limit.ToString(CultureInfo.InvariantCulture) : "off").Append('\t')
                    .Append(pair.Value.Destroy ? "destroy" : "pause");
                if (pair.Value.Recipe != null)
                {
                    text.Append('\t').Append(pair.Value.Recipe);
                }

                text.Append('\n');
            }

            return text.ToString();
        }

        private static void Deserialize(string payload)
        {
            int format = LegacyFormatVersion;
            // Splitting on '\n' and trimming '\r' reads LF and CRLF files alike. Rows before any
            // header are read as format 1, and a header applies to the rows after it.
            string[] lines = payload.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#')
                {
                    if (TryReadFormat(line, out int foundFormat))
                    {
                        // A newer build's rows cannot be read by these rules.
                        if (foundFormat > FormatVersion)
                        {
                            throw new InvalidDataException($"settings format {foundFormat} is from a newer version of {Kit.Name}");
                        }

                        format = foundFormat;
                    }

                    continue;
                }

                string[] field = line.Split('\t');
                // Rows with fewer than four columns, or with a limit that is neither off nor a
                // whole number, are skipped.
                if (field.Length < 4)
                {
                    continue;
                }

                int limit = 0;
                bool turnedOn;
                // Example: "0" in a format 1 file means off, but in format 3 it is a limit of 0,
                // which caps at once. "-5" becomes 0.
                if (field[2] == "off")
                {
                    turnedOn = false;
                }
                else if (int.TryParse(field[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out limit))
                {
                    // A negative limit is read as zero.
                    limit = Math.Max(0, limit);

                    // Before format 3, "0" was the off marker.
                    turnedOn = format >= 3 || limit > 0;
                }
                else
                {
                    continue;
                }

                // Any fourth column other than destroy means pause. A later row for the same
                // workplace and item replaces an earlier one.
                LimitSetting setting = new LimitSetting(limit, field[3] == "destroy", turnedOn, field.Length > 4 ? field[4].Trim() : null);
                if (!setting.IsOff)
                {
                    settings[(field[0], field[1])] = setting;
                }
            }

            RebuildIndex();
            Version++;
        }

        // A format 1 file is handed back as it is, so the load reads it and the next save
        // writes the current format; anything else gives null.
        private static string LegacyPayload(string text)
        {
            int newline = text.IndexOf('\n');
            // Only the first line is checked.
            return TryReadFormat((newline < 0 ? text : text.Substring(0, newline)).Trim(), out int format) && format == LegacyFormatVersion
                ? text : null;
        }

        // Reads the format number from a header line.
        private static bool TryReadFormat(string line, out int format)
        {
            format = 0;
            // Ordinal matching keeps the culture from changing the result.
            return line.StartsWith(FormatPrefix, StringComparison.Ordinal)
                && int.TryParse(line.Substring(FormatPrefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out format);
        }

        private static void RebuildIndex()
        {
            workplacesWithSettings.Clear();
            foreach ((string Workplace, string Family) key in settings.Keys)
            {
                workplacesWithSettings.Add(key.Workplace);
            }
        }
    }
}
