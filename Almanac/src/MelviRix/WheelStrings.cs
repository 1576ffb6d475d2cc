/*
 * Supplies the wheel's hint and unavailable texts from a per-language table through StringTable.
 * In the hint, the controller reference is replaced by the game's left-stick glyph when one can be
 * obtained.
 */
using System.Collections.Generic;
using LazyBearTechnology;

namespace MelviRix
{
    // The wheel's own wording per language. The hint swaps "L3" for the game's own glyph of the left stick.
    internal static class WheelStrings
    {
        /// <summary>
        /// The order here fixes each column, so every language array holds the hint at index 0 and
        /// the unavailable text at index 1.
        /// </summary>
        private static readonly string[] Keys =
            {
                "hint",
                "unavailable",
            };

        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["en"] = new[] { "Point with a stick, release L3 to open", "Not available right now" },
            ["de"] = new[] { "Mit einem Stick zeigen, L3 loslassen zum Öffnen", "Gerade nicht verfügbar" },
            ["fr"] = new[] { "Visez avec un stick, relâchez L3 pour ouvrir", "Indisponible pour le moment" },
            ["es"] = new[] { "Apunta con un stick y suelta L3 para abrir", "No disponible ahora" },
            ["pt-br"] = new[] { "Aponte com um analógico e solte L3 para abrir", "Indisponível agora" },
            ["pl"] = new[] { "Wskaż gałką i puść L3, aby otworzyć", "Teraz niedostępne" },
            ["ru"] = new[] { "Наведите стиком и отпустите L3, чтобы открыть", "Сейчас недоступно" },
            ["tr"] = new[] { "Bir çubukla seç, açmak için L3'ü bırak", "Şu anda kullanılamaz" },
            ["ja"] = new[] { "スティックで選び、L3を離して開く", "今は使えません" },
            ["ko"] = new[] { "스틱으로 가리키고 L3를 놓으면 열립니다", "지금은 사용할 수 없습니다" },
            ["zh-cn"] = new[] { "用摇杆指向，松开 L3 即可打开", "暂时无法使用" },
        };

        private static readonly StringTable Texts = new StringTable(Keys, Table);

        /// <summary>
        /// Replace swaps every "L3" in the translated text, so each translation must contain it
        /// literally for the glyph to appear.
        /// </summary>
        internal static string Hint() => Texts.Get("hint").Replace("L3", L3Glyph());

        internal static string Unavailable() => Texts.Get("unavailable");

        internal static string L3Glyph()
        {
            try
            {
                var html = ControllerIconLibrary.GetIconId(GameKey.LeftStick) ?? "";
                // An empty id, or one carrying an empty name attribute, counts as no glyph. Like
                // any exception from the icon library, it falls back to the plain text "L3".
                return html.Length == 0 || html.Contains("name=\"\"") ? "L3" : html.Trim();
            }
            catch { return "L3"; }
        }

        internal static readonly string[] HubIconSprites =
            {
                "i_bronze_gear",
                "i_b_alchemy_gear",
                "i_journal_keeper",
                "i_notebook",
            };
    }
}
