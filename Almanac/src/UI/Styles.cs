using TMPro;
using UnityEngine;

namespace Almanac.UI
{
    // ui: shared text style names; a count below the one required gets the short style
    internal static class Styles
    {
        internal const string Text = "small_font-regular_text_1";
        internal const string Dim = "small_font-regular_text_3";
        internal const string Short = "small_font-regular_text_not_enough";
        internal const string Done = "tiny_font-regular_text_6";

        /// <summary>
        /// For example, 2 of 3 gets Short, while 3 of 3, or more, gets Done. A need of 0 always
        /// gives Done.
        /// </summary>
        internal static string ForCount(int have, int need)
        {
            return have < need ? Short : Done;
        }

        internal const string Title = "small_font_bold-sub_header_1";
        internal const string Highlight = "small_font_bold-sub_header_2";
    }
}
