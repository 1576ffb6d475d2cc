/*
 * Holds the Alchemy tab's frame strings as a list of keys plus one string array per language, and
 * wraps them in a StringTable that Get and Format read from. Each language array lines up with
 * Keys by position, so a key's index picks its text in every language. Text with {0} or {1}
 * placeholders is meant for Format; the other keys are read with Get.
 */
using System.Collections.Generic;
using MelviRix;

namespace Almanac.Data;

/// <summary>
/// The Alchemy tab's own frame text in eleven languages.
/// </summary>
internal static class AlchemyText {
    /// <summary>
    /// The order here is the contract: the key at position n names the nth string of every language
    /// array. To add a key, append it here and add a string at that same position in all eleven
    /// arrays, or the later texts shift onto the wrong keys.
    /// </summary>
    static readonly string[] Keys = {
        "show_new", "hide_new", "g_can", "g_known", "g_new",
        "r_mixes", "r_can", "mixes_of",
        "st_ready", "st_fetch", "st_missing", "st_new"
    };

    /// <summary>
    /// Each array holds twelve strings, grouped five, three and four per line to match the three
    /// lines of Keys. In mixes_of, {0} is the count found and {1} the total, and every language
    /// keeps that order, so callers pass found before total.
    /// </summary>
    static readonly Dictionary<string, string[]> Table = new() {
        ["en"] = new[] {
            "Show undiscovered", "Hide undiscovered", "Can mix now", "Known potions", "Not discovered yet",
            "Mixes found: {0}", "Ready to mix: {0}", "Mixes ({0} found, {1} in all)",
            "Ready to mix", "Fetch from other areas", "Missing ingredients", "{0} · not discovered yet"
        },
        ["de"] = new[] {
            "Unentdeckte zeigen", "Unentdeckte ausblenden", "Jetzt mischbar", "Bekannte Tränke", "Noch nicht entdeckt",
            "Gefundene Mischungen: {0}", "Jetzt mischbar: {0}", "Mischungen ({0} gefunden, {1} insgesamt)",
            "Bereit zum Mischen", "Aus anderen Bereichen holen", "Zutaten fehlen", "{0} · noch nicht entdeckt"
        },
        ["fr"] = new[] {
            "Afficher les inconnus", "Masquer les inconnus", "Mélangeable maintenant", "Potions connues", "Pas encore découvert",
            "Mélanges trouvés : {0}", "Prêts à mélanger : {0}", "Mélanges ({0} trouvés, {1} au total)",
            "Prêt à mélanger", "À chercher dans d'autres zones", "Ingrédients manquants", "{0} · pas encore découvert"
        },
        ["es"] = new[] {
            "Mostrar no descubiertos", "Ocultar no descubiertos", "Se puede mezclar ya", "Pociones conocidas", "Aún no descubierto",
            "Mezclas encontradas: {0}", "Listas para mezclar: {0}", "Mezclas ({0} encontradas, {1} en total)",
            "Listo para mezclar", "Traer de otras zonas", "Faltan ingredientes", "{0} · aún no descubierta"
        },
        ["pt-br"] = new[] {
            "Mostrar não descobertos", "Ocultar não descobertos", "Dá para misturar agora", "Poções conhecidas", "Ainda não descoberto",
            "Misturas encontradas: {0}", "Prontas para misturar: {0}", "Misturas ({0} encontradas, {1} no total)",
            "Pronto para misturar", "Buscar em outras áreas", "Faltam ingredientes", "{0} · ainda não descoberta"
        },
        ["pl"] = new[] {
            "Pokaż nieodkryte", "Ukryj nieodkryte", "Można zmieszać teraz", "Znane mikstury", "Jeszcze nieodkryte",
            "Znalezione mieszanki: {0}", "Gotowe do zmieszania: {0}", "Mieszanki (znalezione: {0}, wszystkie: {1})",
            "Gotowe do zmieszania", "Przynieś z innych obszarów", "Brakuje składników", "{0} · jeszcze nieodkryta"
        },
        ["ru"] = new[] {
            "Показать неоткрытые", "Скрыть неоткрытые", "Можно смешать сейчас", "Известные зелья", "Ещё не открыто",
            "Найдено смесей: {0}", "Можно смешать: {0}", "Смеси (найдено {0}, всего {1})",
            "Можно смешать", "Принести из других зон", "Не хватает ингредиентов", "{0} · ещё не открыта"
        },
        ["tr"] = new[] {
            "Keşfedilmemişleri göster", "Keşfedilmemişleri gizle", "Şimdi karıştırılabilir", "Bilinen iksirler", "Henüz keşfedilmedi",
            "Bulunan karışımlar: {0}", "Karıştırmaya hazır: {0}", "Karışımlar ({0} bulundu, toplam {1})",
            "Karıştırmaya hazır", "Diğer bölgelerden getir", "Eksik malzemeler", "{0} · henüz keşfedilmedi"
        },
        ["ja"] = new[] {
            "未発見を表示", "未発見を隠す", "今すぐ調合できる", "既知の薬", "未発見",
            "発見した調合：{0}", "今すぐ調合可：{0}", "調合（発見 {0}／全 {1}）",
            "今すぐ調合できる", "他のエリアから取ってくる", "材料が足りない", "{0}・未発見"
        },
        ["ko"] = new[] {
            "미발견 표시", "미발견 숨기기", "지금 혼합 가능", "알고 있는 물약", "아직 발견하지 못함",
            "찾은 혼합법: {0}개", "지금 혼합 가능: {0}개", "혼합법 (발견 {0}개, 전체 {1}개)",
            "지금 혼합 가능", "다른 구역에서 가져오기", "재료 부족", "{0} · 아직 발견하지 못함"
        },
        ["zh-cn"] = new[] {
            "显示未发现", "隐藏未发现", "现在可调配", "已知药剂", "尚未发现",
            "已发现配方：{0}", "现在可调配：{0}", "配方（已发现 {0}，共 {1}）",
            "现在可调配", "从其他区域取来", "缺少材料", "{0}·尚未发现"
        }
    };

    /// <summary>
    /// Static field initializers run in textual order, so this line must stay below Keys and Table;
    /// placed above them, it would be built from two null references.
    /// </summary>
    static readonly StringTable Texts = new(Keys, Table);

    /// <summary>
    /// Suited to the keys with no placeholder, such as show_new or st_ready.
    /// </summary>
    internal static string Get(string key) => Texts.Get(key);
    /// <summary>
    /// For r_mixes, r_can and st_new, which take one argument, and for mixes_of, which takes two.
    /// </summary>
    internal static string Format(string key, params object[] args) => Texts.Format(key, args);
}
