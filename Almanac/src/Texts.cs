/*
 * Holds three static tables of localized interface strings: blocked-route messages, on-screen
 * keyboard prompts and walk-to-waypoint menu entries. Each table is keyed by a language code such
 * as "en" or "pt-br". Every class pairs a key list with a dictionary of per-language string rows
 * and hands both to a MelviRix.StringTable, built once when the class is initialized. Get and
 * Format then forward straight to that object. All three classes cover the same eleven language
 * codes, and each row has exactly one string per key.
 */
using System;
using System.Collections.Generic;

namespace Almanac;

// Strings for the blocked-route line.
internal static class RouteText
{
    // Keys present in every language, in the order of each row.
    private static readonly string[] Keys = new[]
    {
        "blocked", "blocked_short", "need_item", "need_mastery", "need_tool", "sep",
        "blocked_at", "unreachable", "unreachable_story", "unreachable_means",
        "tool_1", "tool_2", "tool_3", "tool_4",
        "blocked_free", "blocked_plain", "tool_any", "blocked_at_free",
    };

    /// <summary>
    /// Each row lines up with Keys by position, so adding a key means inserting a string at the
    /// same position in all eleven rows. For example, tool_3 is position 12, which is "Pickaxe" in
    /// en and "Pioche" in fr. Placeholder indices stay the same across languages even where word
    /// order changes: blocked_at is "Blocked at {0}: needs {1}" in en but "{0}で通行不可：{1}が必要" in ja,
    /// so one argument list fits every row. The sep entry is ", " in most rows but "、" in ja and
    /// zh-cn, so joining with sep rather than a literal comma keeps those languages right.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        ["en"] = new[] { "Blocked: needs {0}", "Needs: {0}", "{0} {1}/{2}", "{0} mastery {1}/{2}", "{0} {1}/{2}", ", ",
                         "Blocked at {0}: needs {1}",
                         "Can't be reached yet.", "Can't be reached yet: the way opens later in the story.",
                         "Can't be reached yet: clearing the way needs {0}.",
                         "Axe", "Shovel", "Pickaxe", "Hammer",
                         "Blocked: clear it to get through", "The way is blocked.", "Tool", "Blocked at {0}: clear it to get through" },
        ["de"] = new[] { "Versperrt: braucht {0}", "Braucht: {0}", "{0} {1}/{2}", "Meisterschaft {0} {1}/{2}", "{0} {1}/{2}", ", ",
                         "Versperrt bei {0}: braucht {1}",
                         "Noch nicht erreichbar.", "Noch nicht erreichbar: Der Weg öffnet sich später in der Geschichte.",
                         "Noch nicht erreichbar: Den Weg freizumachen braucht {0}.",
                         "Axt", "Schaufel", "Spitzhacke", "Hammer",
                         "Versperrt: räum es weg, um durchzukommen", "Der Weg ist versperrt.", "Werkzeug", "Versperrt bei {0}: räum es weg, um durchzukommen" },
        ["fr"] = new[] { "Bloqué : il faut {0}", "Il faut : {0}", "{0} {1}/{2}", "Maîtrise {0} {1}/{2}", "{0} {1}/{2}", ", ",
                         "Bloqué par {0} : il faut {1}",
                         "Pas encore accessible.", "Pas encore accessible : le chemin s'ouvrira plus tard dans l'histoire.",
                         "Pas encore accessible : dégager le chemin demande {0}.",
                         "Hache", "Pelle", "Pioche", "Marteau",
                         "Bloqué : dégagez-le pour passer", "Le chemin est bloqué.", "Outil", "Bloqué par {0} : dégagez-le pour passer" },
        ["es"] = new[] { "Bloqueado: hace falta {0}", "Hace falta: {0}", "{0} {1}/{2}", "Maestría {0} {1}/{2}", "{0} {1}/{2}", ", ",
                         "Bloqueado por {0}: hace falta {1}",
                         "Aún no se puede llegar.", "Aún no se puede llegar: el camino se abrirá más adelante en la historia.",
                         "Aún no se puede llegar: despejar el camino requiere {0}.",
                         "Hacha", "Pala", "Pico", "Martillo",
                         "Bloqueado: despéjalo para pasar", "El camino está bloqueado.", "Herramienta", "Bloqueado por {0}: despéjalo para pasar" },
        ["pt-br"] = new[] { "Bloqueado: precisa de {0}", "Precisa de: {0}", "{0} {1}/{2}", "Maestria {0} {1}/{2}", "{0} {1}/{2}", ", ",
                         "Bloqueado por {0}: precisa de {1}",
                         "Ainda não dá para chegar.", "Ainda não dá para chegar: o caminho se abre mais adiante na história.",
                         "Ainda não dá para chegar: liberar o caminho requer {0}.",
                         "Machado", "Pá", "Picareta", "Martelo",
                         "Bloqueado: libere-o para passar", "O caminho está bloqueado.", "Ferramenta", "Bloqueado por {0}: libere-o para passar" },
        ["pl"] = new[] { "Zablokowane: potrzeba {0}", "Potrzeba: {0}", "{0} {1}/{2}", "Mistrzostwo {0} {1}/{2}", "{0} {1}/{2}", ", ",
                         "Zablokowane ({0}): potrzeba {1}",
                         "Jeszcze nie da się tam dojść.", "Jeszcze nie da się tam dojść: droga otworzy się później w historii.",
                         "Jeszcze nie da się tam dojść: oczyszczenie drogi wymaga: {0}.",
                         "Siekiera", "Łopata", "Kilof", "Młotek",
                         "Zablokowane: usuń przeszkodę, aby przejść", "Droga jest zablokowana.", "Narzędzie", "Zablokowane ({0}): usuń przeszkodę, aby przejść" },
        ["ru"] = new[] { "Путь закрыт: нужно {0}", "Нужно: {0}", "{0} {1}/{2}", "Мастерство {0} {1}/{2}", "{0} {1}/{2}", ", ",
                         "Путь закрыт ({0}): нужно {1}",
                         "Пока туда не попасть.", "Пока туда не попасть: путь откроется позже по сюжету.",
                         "Пока туда не попасть: чтобы расчистить путь, нужно {0}.",
                         "Топор", "Лопата", "Кирка", "Молот",
                         "Путь закрыт: расчистите его, чтобы пройти", "Путь перекрыт.", "Инструмент", "Путь закрыт ({0}): расчистите его, чтобы пройти" },
        ["tr"] = new[] { "Kapalı: gereken {0}", "Gereken: {0}", "{0} {1}/{2}", "Ustalık {0} {1}/{2}", "{0} {1}/{2}", ", ",
                         "Kapalı ({0}): gereken {1}",
                         "Henüz ulaşılamıyor.", "Henüz ulaşılamıyor: yol hikâyede daha sonra açılacak.",
                         "Henüz ulaşılamıyor: yolu açmak için gereken {0}.",
                         "Balta", "Kürek", "Kazma", "Çekiç",
                         "Kapalı: geçmek için engeli kaldır", "Yol kapalı.", "Alet", "Kapalı ({0}): geçmek için engeli kaldır" },
        ["ja"] = new[] { "通行不可：{0}が必要", "必要：{0}", "{0} {1}/{2}", "熟練度{0} {1}/{2}", "{0} {1}/{2}", "、",
                         "{0}で通行不可：{1}が必要",
                         "まだたどり着けません。", "まだたどり着けません：道は物語の先で開きます。",
                         "まだたどり着けません：道を開くには{0}が必要です。",
                         "斧", "シャベル", "つるはし", "ハンマー",
                         "通行不可：取り除けば通れます", "道がふさがれています。", "道具", "{0}で通行不可：取り除けば通れます" },
        ["ko"] = new[] { "막힘: {0} 필요", "필요: {0}", "{0} {1}/{2}", "숙련도 {0} {1}/{2}", "{0} {1}/{2}", ", ",
                         "{0}에서 막힘: {1} 필요",
                         "아직 갈 수 없습니다.", "아직 갈 수 없습니다: 이야기가 더 진행되면 길이 열립니다.",
                         "아직 갈 수 없습니다: 길을 트려면 다음이 필요합니다: {0}.",
                         "도끼", "삽", "곡괭이", "망치",
                         "막힘: 치우면 지나갈 수 있습니다", "길이 막혀 있습니다.", "도구", "{0}에서 막힘: 치우면 지나갈 수 있습니다" },
        ["zh-cn"] = new[] { "道路受阻：需要{0}", "需要：{0}", "{0} {1}/{2}", "{0}熟练度 {1}/{2}", "{0} {1}/{2}", "、",
                         "道路受阻于{0}：需要{1}",
                         "暂时无法到达。", "暂时无法到达：道路会在之后的剧情中开启。",
                         "暂时无法到达：清理道路需要{0}。",
                         "斧头", "铲子", "镐", "锤子",
                         "道路受阻：清除后即可通过", "道路受阻。", "工具", "道路受阻于{0}：清除后即可通过" },
    };

    /// <summary>
    /// Must stay below Keys and Table. Static field initializers run in textual order, so moving
    /// this line above them would hand the constructor two null references.
    /// </summary>
    private static readonly MelviRix.StringTable Texts = new(Keys, Table);

    /// <summary>
    /// Forwards to the shared table. What a missing key or an unlisted language yields is decided
    /// inside StringTable, not here.
    /// </summary>
    internal static string Get(string key) => Texts.Get(key);
    /// <summary>
    /// Used for entries with placeholders, such as need_item with three arguments filling "{0}
    /// {1}/{2}". In need_mastery the label moves around between languages, as in en "{0} mastery
    /// {1}/{2}" versus de "Meisterschaft {0} {1}/{2}", but the argument order stays the same.
    /// </summary>
    internal static string Format(string key, params object[] args) => Texts.Format(key, args);

    // Whether a key is one of this table's keys.
    internal static bool Has(string key) => Array.IndexOf(Keys, key) >= 0;
}

// On-screen keyboard messages.
internal static class PadText
{
    // Keys present in every language, in the order of each row.
    private static readonly string[] Keys = new[]
    {
        "kb_none", "kb_search", "notes_steam",
    };

    /// <summary>
    /// Three strings per row, in key order. kb_search is a short label, while kb_none and
    /// notes_steam are full sentences. None of them has a placeholder, which is why this class
    /// offers Get but no Format.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        ["en"] = new[] { "Type with a keyboard: Steam's on-screen keyboard opens only in Big Picture mode or on Steam Deck.", "Search the Almanac", "Select the notes to write with Steam's keyboard." },
        ["de"] = new[] { "Mit einer Tastatur tippen: Die Bildschirmtastatur von Steam öffnet sich nur im Big-Picture-Modus oder auf dem Steam Deck.", "Im Almanach suchen", "Wähle die Notizen aus, um mit der Tastatur von Steam zu schreiben." },
        ["fr"] = new[] { "Tapez avec un clavier : le clavier virtuel de Steam ne s'ouvre qu'en mode Big Picture ou sur Steam Deck.", "Rechercher dans l'Almanach", "Sélectionnez les notes pour écrire avec le clavier de Steam." },
        ["es"] = new[] { "Escribe con un teclado: el teclado en pantalla de Steam solo se abre en el modo Big Picture o en Steam Deck.", "Buscar en el Almanaque", "Selecciona las notas para escribir con el teclado de Steam." },
        ["pt-br"] = new[] { "Digite com um teclado: o teclado virtual da Steam só abre no modo Big Picture ou no Steam Deck.", "Pesquisar no Almanaque", "Selecione as notas para escrever com o teclado da Steam." },
        ["pl"] = new[] { "Pisz na klawiaturze: klawiatura ekranowa Steam otwiera się tylko w trybie Big Picture lub na Steam Decku.", "Szukaj w Almanachu", "Wybierz notatki, aby pisać klawiaturą Steam." },
        ["ru"] = new[] { "Вводите текст с клавиатуры: экранная клавиатура Steam открывается только в режиме Big Picture или на Steam Deck.", "Поиск в Альманахе", "Выберите заметки, чтобы писать с клавиатуры Steam." },
        ["tr"] = new[] { "Klavyeyle yazın: Steam'in ekran klavyesi yalnızca Big Picture modunda veya Steam Deck'te açılır.", "Almanakta ara", "Steam klavyesiyle yazmak için notları seçin." },
        ["ja"] = new[] { "キーボードで入力してください。Steamのスクリーンキーボードは、Big PictureモードかSteam Deckでのみ開きます。", "アルマナックを検索", "メモを選ぶと、Steamのキーボードで書けます。" },
        ["ko"] = new[] { "키보드로 입력하세요. Steam 화면 키보드는 Big Picture 모드나 Steam Deck에서만 열립니다.", "연감 검색", "메모를 선택하면 Steam 키보드로 쓸 수 있습니다." },
        ["zh-cn"] = new[] { "请用键盘输入：Steam 屏幕键盘只在大屏幕模式或 Steam Deck 上打开。", "搜索年鉴", "选择笔记即可用 Steam 键盘书写。" },
    };

    /// <summary>
    /// Has the same ordering constraint as in RouteText: it must follow Keys and Table, which are
    /// set first only because they appear earlier in the class.
    /// </summary>
    private static readonly MelviRix.StringTable Texts = new(Keys, Table);

    /// <summary>
    /// Returns the entry for a key with no argument step, since no PadText string contains a
    /// placeholder.
    /// </summary>
    internal static string Get(string key) => Texts.Get(key);
}

// Walk-to-here menu entries.
internal static class WalkText
{
    // Keys present in every language, in the order of each row.
    private static readonly string[] Keys = new[]
    {
        "walk", "stop", "hold", "no_way", "sw",
    };

    /// <summary>
    /// Two entries take one argument each: hold puts {0} after a colon, and sw puts {0} in
    /// parentheses, which are full-width in ja and zh-cn. The entries walk, stop and no_way are
    /// plain text with no placeholders.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        ["en"] = new[] { "Walk to waypoint", "Stop walking", "Hold: {0}", "No way there yet", "Walk to the waypoint ({0})" },
        ["de"] = new[] { "Zum Wegpunkt gehen", "Stehen bleiben", "Halten: {0}", "Noch kein Weg dorthin", "Zum Wegpunkt gehen ({0})" },
        ["fr"] = new[] { "Aller au repère", "Arrêter de marcher", "Maintenir : {0}", "Pas encore de chemin", "Aller au repère ({0})" },
        ["es"] = new[] { "Ir al marcador", "Dejar de caminar", "Mantener: {0}", "Aún no hay camino", "Ir al marcador ({0})" },
        ["pt-br"] = new[] { "Ir ao marcador", "Parar de andar", "Segurar: {0}", "Ainda não há caminho", "Ir ao marcador ({0})" },
        ["pl"] = new[] { "Idź do znacznika", "Zatrzymaj się", "Przytrzymaj: {0}", "Na razie brak drogi", "Idź do znacznika ({0})" },
        ["ru"] = new[] { "Идти к метке", "Остановиться", "Удерживать: {0}", "Пути туда пока нет", "Идти к метке ({0})" },
        ["tr"] = new[] { "İşarete yürü", "Yürümeyi bırak", "Basılı tut: {0}", "Henüz oraya yol yok", "İşarete yürü ({0})" },
        ["ja"] = new[] { "マーカーへ歩く", "歩くのをやめる", "長押し：{0}", "まだ道がありません", "マーカーへ歩く（{0}）" },
        ["ko"] = new[] { "표시로 걷기", "걷기 멈추기", "길게 누르기: {0}", "아직 갈 길이 없음", "표시로 걷기 ({0})" },
        ["zh-cn"] = new[] { "走向路标", "停止行走", "按住：{0}", "暂时没有路", "走向路标（{0}）" },
    };

    /// <summary>
    /// Declared after Keys and Table for the same textual-order reason as in the other two classes;
    /// moving it higher would pass nulls to the constructor.
    /// </summary>
    private static readonly MelviRix.StringTable Texts = new(Keys, Table);

    /// <summary>
    /// Suited to walk, stop and no_way, which contain no placeholders and need no arguments.
    /// </summary>
    internal static string Get(string key) => Texts.Get(key);
    /// <summary>
    /// Suited to hold and sw, each of which has a single {0} slot, so callers pass one argument,
    /// for example the text shown after "Hold: " or inside the parentheses of the sw entry.
    /// </summary>
    internal static string Format(string key, params object[] args) => Texts.Format(key, args);
}
