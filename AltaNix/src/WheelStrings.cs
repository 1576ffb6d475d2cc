using System.Collections.Generic;

namespace MelviRix;

// The strings of the Settings and the Almanac claim wheel: the hints and the
// texts of the settings that are read out on the way in.
internal static class WheelStrings
{
    // The body art atlas sprite names, parallel to Strings.HubLabels.
    internal static readonly string[] HubIconSprites =
        { "i_bronze_gear", "i_b_alchemy_gear", "i_journal_keeper", "i_notebook" };

    /// <summary>
    /// Every translation spells the button "L3", so each one gets the glyph. Every occurrence is
    /// replaced.
    /// </summary>
    internal static string Hint() => Texts.Get("hint")
        // The glyph the player actually holds L3 on; never send them looking
        // for a glyph the wheel does not show.
        .Replace("L3", L3Glyph());

    internal static string Unavailable() => Texts.Get("unavailable");

    // The L3 / LS glyph from the game's own icon library, falling back to the
    // plain text "L3".
    internal static string L3Glyph()
    {
        // Any exception from the icon library also yields "L3", so building the hint never throws.
        try
        {
            string iconId = ControllerIconLibrary.GetIconId(LazyBearTechnology.GameKey.LeftStick, (GameKeyIconType)null, true);
            // An icon id with an empty name attribute would show nothing, so the plain text stands
            // in.
            if (string.IsNullOrEmpty(iconId) || iconId.Contains("name=\"\"")) return "L3";
            return iconId.Trim();
        }
        catch { return "L3"; }
    }

    /// <summary>
    /// Each language array in Table lists its texts in this order: index 0 is "hint", index 1 is
    /// "unavailable".
    /// </summary>
    private static readonly string[] Keys =
        { "hint", "unavailable" };

    private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
    {
        { "en", new[]
        {
            "Point with a stick, release L3 to open",
            "Not available right now",
        } },
        { "de", new[]
        {
            "Mit einem Stick zeigen, L3 loslassen zum Öffnen",
            "Gerade nicht verfügbar",
        } },
        { "fr", new[]
        {
            "Visez avec un stick, relâchez L3 pour ouvrir",
            "Indisponible pour le moment",
        } },
        { "es", new[]
        {
            "Apunta con un stick y suelta L3 para abrir",
            "No disponible ahora",
        } },
        { "pt-br", new[]
        {
            "Aponte com um analógico e solte L3 para abrir",
            "Indisponível agora",
        } },
        { "pl", new[]
        {
            "Wskaż gałką i puść L3, aby otworzyć",
            "Teraz niedostępne",
        } },
        { "ru", new[]
        {
            "Наведите стиком и отпустите L3, чтобы открыть",
            "Сейчас недоступно",
        } },
        { "tr", new[]
        {
            "Bir çubukla seç, açmak için L3'ü bırak",
            "Şu anda kullanılamaz",
        } },
        { "ja", new[]
        {
            "スティックで選び、L3を離して開く",
            "今は使えません",
        } },
        { "ko", new[]
        {
            "스틱으로 가리키고 L3를 놓으면 열립니다",
            "지금은 사용할 수 없습니다",
        } },
        { "zh-cn", new[]
        {
            "用摇杆指向，松开 L3 即可打开",
            "暂时无法使用",
        } },
    };

    /// <summary>
    /// Static initialisers run in textual order. This must stay below Keys and Table, or it would
    /// be built from nulls.
    /// </summary>
    private static readonly StringTable Texts = new StringTable(Keys, Table);
}
