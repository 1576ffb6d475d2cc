using System.Collections.Generic;
using MelviRix;

namespace AltaNix;

// Interface texts. Only the English row so far: other languages fall back to it, or to a
// community translation when one is published.
internal static class Strings
{
    internal static string Get(string key) => Texts.Get(key);

    // Entry i of every language row is the text for Keys[i].
    private static readonly string[] Keys = { "hub_desc", "wheel", "sw_color" };

    private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
    {
        ["en"] = new[]
        {
            "The clock stops at 23:30 and waits until you sleep. Click the pause symbol on the time wheel, or pick \"Continue the day\" on the controller wheel, and the day runs on to midnight.",
            "Continue the day",
            "Pause symbol color",
        },
    };

    // Static initializers run in textual order, so this stays below Keys and Table.
    private static readonly StringTable Texts = new StringTable(Keys, Table);
}
