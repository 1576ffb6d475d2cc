using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;

namespace Almanac.UI
{
    // a hit from the almanac's finder: one item of one page, with its label, right-hand
    // text and icon
    internal sealed class SearchHit
    {
        internal string SectionId = "";
        internal string Target = "";
        internal string Label = "";
        internal string Right;
        internal UnityEngine.Sprite Icon;
    }

    // ui: the almanac's finder text helpers (matching and shortening; reads only)
    internal static class SearchText
    {
        /// <summary>
        /// This matches one tag with no angle bracket inside it.
        /// </summary>
        private static readonly Regex Tags =
            new Regex("<[^<>]*>", RegexOptions.Compiled);

        // the readable words of a text: the tags dropped, the spaces folded
        internal static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Tags become spaces, not nothing, so "a<br>b" reads "a b". The regex is skipped when
            // there is no '<'.
            string s = text.IndexOf('<') >= 0 ? Tags.Replace(text, " ") : text;
            return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        }

        // the tag-free, case- and accent-insensitive containment test in the current culture
        internal static bool Matches(string text, string query)
        {
            // An empty text or an empty query never matches.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query)) return false;
            // Only the text is cleaned; tags in the query stay. IgnoreNonSpace lets "cafe" find
            // "Café".
            return CultureInfo.CurrentCulture.CompareInfo.IndexOf(Plain(text), query,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
        }

        // exactly the same text, tags dropped and folded the way the test is
        internal static bool Equal(string text, string query)
        {
            // A null text is unequal. The query must not be null, and it is trimmed but its inner
            // spaces are not folded.
            return text != null && CultureInfo.CurrentCulture.CompareInfo.Compare(
                Plain(text), query.Trim(),
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0;
        }

        // a text cut to at most max characters, with an ellipsis where it was cut
        internal static string Short(string text, int max = 60)
        {
            // The text must not be null. The result can be max+1 long: max 5 turns "abcd efg" into
            // "abcd…".
            return text.Length <= max ? text : text.Substring(0, max).TrimEnd() + "…";
        }
    }
}
