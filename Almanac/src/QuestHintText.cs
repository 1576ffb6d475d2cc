/*
 * Answers key lookups for hint text: Has tests membership in a key set, while Get reads from a
 * separate string table.
 */
namespace Almanac {
    internal static partial class QuestHintText {
        private static readonly System.Collections.Generic.HashSet<string> Known;
        private static readonly MelviRix.StringTable Texts;
        /// <summary>
        /// Consults only Known, so a true result says nothing about Texts.
        /// </summary>
        internal static bool Has(string key) {
            return Known.Contains(key);
        }

        internal static string Get(string key) {
            return Texts.Get(key);
        }
    }
}
