/*
 * Serves a mod's UI texts from per-language rows addressed by fixed keys, falling back cell by
 * cell to the English row. The constructor maps keys to column positions and normalizes the
 * language codes of the rows. Get picks and caches the row for the game's current language through
 * Row and Pick, then passes the text through Translate. Translate asks a lookup published in the
 * AppDomain only when a non-English language had no row of its own and fell back to English. It
 * caches each answer per language.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Diagnostics;
using LazyBearTechnology;

namespace MelviRix
{
    /// <summary>
    /// A small per-mod string table: one row of texts per language, keyed by fixed lookup keys, with the
    /// English row as fallback. For other languages, community translations published in the AppDomain
    /// take precedence when they are present.
    /// </summary>
    internal sealed class StringTable
    {
        private const string Fallback = "en";

        /// <summary>
        /// Maps each key to its column: keys ["title", "hint"] give title 0 and hint 1. A duplicate
        /// key keeps its later position.
        /// </summary>
        private readonly Dictionary<string, int> index;
        private readonly Dictionary<string, string[]> table = new Dictionary<string, string[]>();
        private readonly string[] english;
        private readonly string prefix;
        private readonly Dictionary<string, string> translated = new Dictionary<string, string>();

        /// <summary>
        /// rowLanguage is the raw game language the cached row was picked for. The translated cache
        /// is valid only while translatedLanguage equals it.
        /// </summary>
        private string rowLanguage;
        private string[] row;
        /// <summary>
        /// False only when a non-English language fell back to the English row, the one case in
        /// which Translate asks the external lookup.
        /// </summary>
        private bool rowIsOwn = true;
        private string translatedLanguage;

        /// <summary>
        /// Shared by every table in the mod. After one throw, externalFailed stays set and the
        /// lookup is never read again.
        /// </summary>
        private static Func<string, string, string> external;
        private static bool externalFailed;

        /// <summary>Not inlined, so that TableName finds the calling class two frames up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal StringTable(string[] keys, Dictionary<string, string[]> table)
        {
            index = new Dictionary<string, int>(keys.Length);
            for (int n = 0; n < keys.Length; n++) index[keys[n]] = n;

            // Normalizing makes "pt_BR" and "PT-br" both "pt-br"; two keys that normalize alike
            // keep the later row.
            foreach (var pair in table) this.table[Normalize(pair.Key)] = pair.Value;
            if (!this.table.TryGetValue(Fallback, out var row)) throw new ArgumentException("A text table needs an \"en\" row.", nameof(table));
            english = row;
            this.row = english;
            // Fixed at construction: a table built in a class named Options gets "ui.Options.", so
            // TranslationKey("title") is "ui.Options.title".
            prefix = "ui." + TableName();
        }

        /// <summary>The game's current language, lower-cased and dash-separated, fallen back to "en".</summary>
        internal static string CurrentLanguage => Normalize(LLBase.CurrentLang ?? Fallback);

        internal string Get(string key)
        {
            // An unknown key comes back unchanged as the text.
            if (!index.TryGetValue(key, out var n)) return key;

            var current = Row();
            // A short row or an empty cell falls back to English: with a German row ["Hallo"], key
            // index 1 reads english[1].
            var builtIn = n < current.Length ? current[n] : null;
            if (string.IsNullOrEmpty(builtIn)) builtIn = n < english.Length ? english[n] : key;
            return Translate(key, builtIn);
        }

        internal string TranslationKey(string key) => prefix + key;

        private string Translate(string key, string builtIn)
        {
            var lookup = rowIsOwn ? null : Lookup();
            if (lookup == null) return builtIn;

            // The cache is keyed by text key only, so it is emptied whenever the row language
            // changes.
            if (rowLanguage != translatedLanguage)
            {
                translated.Clear();
                translatedLanguage = rowLanguage;
            }

            if (translated.TryGetValue(key, out var value)) return value;

            // An empty answer keeps the built-in text. That result is cached too, so the lookup
            // runs at most once per key and language.
            var result = builtIn;
            try
            {
                var text = lookup(prefix + key, builtIn);
                if (!string.IsNullOrEmpty(text)) result = text;
            }
            catch (Exception e)
            {
                externalFailed = true;
                external = null;
                Kit.WarnOnce("MelviRix.text.external",
                    "Community translations could not be read; " + Kit.Name + " uses its own texts. " + e.Message);
            }

            translated[key] = result;
            return result;
        }

        private static Func<string, string, string> Lookup()
        {
            // While nothing is published and nothing has thrown, every uncached Translate call
            // reads the AppDomain slot again, so a lookup published later is still found. An empty
            // Kit.Guid turns this off.
            if (external == null && !externalFailed && Kit.Guid.Length > 0)
                external = AppDomain.CurrentDomain.GetData("melvirix.text." + Kit.Guid) as Func<string, string, string>;
            return external;
        }

        /// <summary>Namespace for community translations: the calling class's name + "." ("" for a class
        /// named Strings or when it cannot be found).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string TableName()
        {
            try
            {
                // Frame 0 is TableName and frame 1 the constructor, so frame 2 is the code that
                // built the table. Both methods are NoInlining to keep that count.
                var type = new StackFrame(2, false).GetMethod()?.DeclaringType;
                var name = type?.Name ?? "";
                return name.Length == 0 || name == "Strings" ? "" : name + ".";
            }
            catch (Exception) { return ""; }
        }

        internal string Format(string key, params object[] args) => string.Format(Get(key), args);

        private string[] Row()
        {
            var language = LLBase.CurrentLang ?? Fallback;
            // The comparison uses the raw language, so a change of game language re-picks the row
            // on the next Get.
            if (language != rowLanguage)
            {
                rowLanguage = language;
                row = Pick(Normalize(language));
                // "en" and any "en-…" language count as own even though they use the English row.
                rowIsOwn = row != english || Normalize(language) == Fallback || Normalize(language).StartsWith("en-");
            }
            return row;
        }

        /// <summary>Exact language first, then the base language ("pt" for "pt-BR"), then English.</summary>
        private string[] Pick(string language)
        {
            if (table.TryGetValue(language, out var row)) return row;
            // For "pt-br" with no exact row, the base "pt" matches a "pt" row or any "pt-…" row,
            // whichever the dictionary yields first.
            var dash = language.IndexOf('-');
            var baseLanguage = dash < 0 ? language : language.Substring(0, dash);
            foreach (var pair in table) if (pair.Key == baseLanguage || pair.Key.StartsWith(baseLanguage + "-")) return pair.Value;
            return english;
        }

        private static string Normalize(string language) => language.ToLowerInvariant().Replace('_', '-');
    }
}
