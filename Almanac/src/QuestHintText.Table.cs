using System.Collections.Generic;

namespace Almanac {
    internal static partial class QuestHintText {
        // The texts of the curated quest hints. That dataset is not part of this build, so the
        // table holds no key and Has is false for every one.
        private static readonly string[] Keys = { };

        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]> {
            ["en"] = new string[0]
        };

        // Known and Texts are set here, after Keys and Table above.
        static QuestHintText() {
            Known = new HashSet<string>(Keys);
            Texts = new MelviRix.StringTable(Keys, Table);
        }
    }
}
