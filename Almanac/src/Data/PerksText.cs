/*
 * Supplies localized text for perk descriptions: a fixed list of fifteen keys and, for each
 * language code, an array of fifteen format strings that line up with those keys by position. Both
 * are handed to a MelviRix.StringTable when the class is first used. The two internal methods only
 * forward to that table, so all lookup and formatting behavior lives there. Callers pass one of
 * the keys, and with Format also the values for the {0} and {1} placeholders in the matching
 * string.
 */
using System.Collections.Generic;

namespace Almanac.Data
{
    /// <summary>
    /// All three fields are static readonly and are set once, in declaration order, when the class
    /// is first used. Nothing in this class changes them afterward.
    /// </summary>
    internal static class PerksText
    {
        /// <summary>
        /// The position of each key is the contract: the string at index i in every language array
        /// is the text for Keys[i]. To add a key, append it here and append a text at the same
        /// index in every language array. Inserting a key in the middle shifts every following text
        /// onto the wrong key. For example, perk_carry_now is at index 9 (zero-based), which in
        /// English is "Carry up to {0} items on your head (now {1})".
        /// </summary>
        private static readonly string[] Keys = {
            "perk_changes", "perk_changes_self", "perk_crops", "perk_yield", "perk_cost",
            "perk_chance", "perk_max", "perk_min", "perk_carry", "perk_carry_now",
            "perk_inventory", "perk_unlocks", "perk_zone",
            "perk_crops_self", "perk_crops_self_harvest"
        };

        /// <summary>
        /// Keyed by lowercase language codes, some with a region ("pt-br", "zh-cn"), using the
        /// default case-sensitive string comparer. Each array must keep exactly fifteen entries.
        /// Word order differs by language (Russian puts {0} after a colon, Japanese wraps it in a
        /// counter), so a translation may move a placeholder but must keep its number. perk_yield
        /// and perk_zone have the same "{0}: {1}" text in each language, using the local colon
        /// style such as " : " in French or "：" in Japanese and Chinese, but they remain separate
        /// keys.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["en"] = new[] {
                "Changes {0} of your recipes", "Changes {0} of your recipes, only when you craft them yourself",
                "Changes {0} of your crops", "{0}: {1}", "{0} needed: {1}", "{0} chance: {1}",
                "{0} max: {1}", "{0} min: {1}", "Carry up to {0} items on your head",
                "Carry up to {0} items on your head (now {1})", "+{0} inventory slots",
                "Unlocks the recipe: {0}", "{0}: {1}",
                "Changes {0} of your crops, only when you plant them yourself",
                "Changes {0} of your crops, only when you plant or harvest them yourself"
            },

            ["de"] = new[] {
                "Ändert {0} deiner Rezepte", "Ändert {0} deiner Rezepte, nur wenn du sie selbst herstellst",
                "Ändert {0} deiner Feldfrüchte", "{0}: {1}", "Bedarf an {0}: {1}", "Chance auf {0}: {1}",
                "{0} max.: {1}", "{0} min.: {1}", "Trage bis zu {0} Gegenstände auf dem Kopf",
                "Trage bis zu {0} Gegenstände auf dem Kopf (jetzt {1})", "+{0} Inventarplätze",
                "Schaltet das Rezept frei: {0}", "{0}: {1}",
                "Ändert {0} deiner Feldfrüchte, nur wenn du sie selbst pflanzt",
                "Ändert {0} deiner Feldfrüchte, nur wenn du sie selbst pflanzt oder erntest"
            },

            ["fr"] = new[] {
                "Modifie {0} de vos recettes", "Modifie {0} de vos recettes, seulement quand vous les fabriquez vous-même",
                "Modifie {0} de vos cultures", "{0} : {1}", "{0} nécessaire : {1}", "Chance ({0}) : {1}",
                "{0} max : {1}", "{0} min : {1}", "Permet de porter jusqu'à {0} objets au-dessus de votre tête",
                "Permet de porter jusqu'à {0} objets au-dessus de votre tête (actuellement {1})", "+{0} emplacements d'inventaire",
                "Débloque la recette : {0}", "{0} : {1}",
                "Modifie {0} de vos cultures, seulement quand vous les plantez vous-même",
                "Modifie {0} de vos cultures, seulement quand vous les plantez ou récoltez vous-même"
            },

            ["es"] = new[] {
                "Cambia {0} de tus recetas", "Cambia {0} de tus recetas, solo cuando las fabricas tú",
                "Cambia {0} de tus cultivos", "{0}: {1}", "Coste de {0}: {1}", "Probabilidad de {0}: {1}",
                "Máximo de {0}: {1}", "Mínimo de {0}: {1}", "Llevas hasta {0} objetos sobre la cabeza",
                "Llevas hasta {0} objetos sobre la cabeza (ahora {1})", "+{0} ranuras de inventario",
                "Desbloquea la receta: {0}", "{0}: {1}",
                "Cambia {0} de tus cultivos, solo cuando los plantas tú",
                "Cambia {0} de tus cultivos, solo cuando los plantas o cosechas tú"
            },

            ["pt-br"] = new[] {
                "Altera {0} das suas receitas", "Altera {0} das suas receitas, só quando você mesmo as produz",
                "Altera {0} das suas plantações", "{0}: {1}", "Custo de {0}: {1}", "Chance de {0}: {1}",
                "{0} máx.: {1}", "{0} mín.: {1}", "Carregue até {0} itens na sua cabeça",
                "Carregue até {0} itens na sua cabeça (agora {1})", "+{0} espaços no inventário",
                "Desbloqueia a receita: {0}", "{0}: {1}",
                "Altera {0} das suas plantações, só quando você mesmo as planta",
                "Altera {0} das suas plantações, só quando você mesmo as planta ou colhe"
            },

            ["pl"] = new[] {
                "Zmienia {0} z twoich receptur", "Zmienia {0} z twoich receptur, tylko gdy wykonujesz je samodzielnie",
                "Zmienia {0} z twoich upraw", "{0}: {1}", "{0}: potrzeba {1}", "{0}: szansa {1}",
                "{0}: maks. {1}", "{0}: min. {1}", "Możesz nosić na głowie do {0} przedmiotów",
                "Możesz nosić na głowie do {0} przedmiotów (teraz {1})", "Miejsca w wyposażeniu: +{0}",
                "Odblokowuje recepturę: {0}", "{0}: {1}",
                "Zmienia {0} z twoich upraw, tylko gdy sadzisz je samodzielnie",
                "Zmienia {0} z twoich upraw, tylko gdy sadzisz lub zbierasz je samodzielnie"
            },

            ["ru"] = new[] {
                "Меняет ваши рецепты: {0}", "Меняет ваши рецепты: {0}, только если вы создаёте их сами",
                "Меняет ваши растения: {0}", "{0}: {1}", "{0}, нужно: {1}", "{0}, вероятность: {1}",
                "{0}, макс.: {1}", "{0}, мин.: {1}", "Носите на голове до {0} предметов",
                "Носите на голове до {0} предметов (сейчас {1})", "Ячейки инвентаря: +{0}",
                "Открывает рецепт: {0}", "{0}: {1}",
                "Меняет ваши растения: {0}, только если вы сажаете их сами",
                "Меняет ваши растения: {0}, только если вы сажаете или собираете их сами"
            },

            ["tr"] = new[] {
                "Tariflerinden {0} tanesini değiştirir", "Tariflerinden {0} tanesini değiştirir, yalnızca kendin ürettiğinde",
                "Mahsullerinden {0} tanesini değiştirir", "{0}: {1}", "Gereken {0}: {1}", "{0} ihtimali: {1}",
                "{0} (en fazla): {1}", "{0} (en az): {1}", "Başının üstünde en fazla {0} eşya taşırsın",
                "Başının üstünde en fazla {0} eşya taşırsın (şu an {1})", "+{0} envanter yuvası",
                "Tarifin kilidini açar: {0}", "{0}: {1}",
                "Mahsullerinden {0} tanesini değiştirir, yalnızca kendin ektiğinde",
                "Mahsullerinden {0} tanesini değiştirir, yalnızca kendin ektiğinde veya hasat ettiğinde"
            },

            ["ja"] = new[] {
                "レシピ{0}件に影響", "レシピ{0}件に影響（自分で作る時のみ）",
                "作物{0}種類に影響", "{0}：{1}", "必要な{0}：{1}", "{0}の確率：{1}",
                "最大{0}：{1}", "最小{0}：{1}", "頭の上に最大{0}個まで載せて運べる",
                "頭の上に最大{0}個まで載せて運べる（現在{1}個）", "所持品スロット+{0}",
                "レシピを開放：{0}", "{0}：{1}",
                "作物{0}種類に影響（自分で植える時のみ）",
                "作物{0}種類に影響（自分で植える・収穫する時のみ）"
            },

            ["ko"] = new[] {
                "내 레시피 {0}개에 적용", "내 레시피 {0}개에 적용 (직접 제작할 때만)",
                "내 농작물 {0}종에 적용", "{0}: {1}", "{0} 필요량: {1}", "{0} 확률: {1}",
                "최대 {0}: {1}", "최소 {0}: {1}", "머리에 아이템을 최대 {0}개까지 얹고 다닙니다",
                "머리에 아이템을 최대 {0}개까지 얹고 다닙니다 (현재 {1}개)", "인벤토리 슬롯 +{0}",
                "레시피 잠금 해제: {0}", "{0}: {1}",
                "내 농작물 {0}종에 적용 (직접 심을 때만)", "내 농작물 {0}종에 적용 (직접 심거나 수확할 때만)"
            },

            ["zh-cn"] = new[] {
                "改变你的{0}个配方", "改变你的{0}个配方，仅在你亲自制作时生效",
                "改变你的{0}种作物", "{0}：{1}", "所需{0}：{1}", "{0}几率：{1}",
                "{0}最多：{1}", "{0}最少：{1}", "头上最多可顶{0}件物品",
                "头上最多可顶{0}件物品（当前{1}）", "物品栏栏位+{0}",
                "解锁配方：{0}", "{0}：{1}",
                "改变你的{0}种作物，仅在你亲自种植时生效",
                "改变你的{0}种作物，仅在你亲自种植或收获时生效"
            }
        };

        /// <summary>
        /// This line must stay below Keys and Table. Static field initializers run in textual
        /// order, so placing it first would pass null for both to the constructor.
        /// </summary>
        private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
        /// <summary>
        /// Returns whatever the table holds for the key. What happens with an unknown key or an
        /// unlisted language is decided by StringTable, not here.
        /// </summary>
        internal static string Get(string key) => Texts.Get(key);
        /// <summary>
        /// Forwards the args array unchanged, so supply one value per placeholder in the chosen
        /// text. For perk_carry_now, the English text takes the limit as {0} and the current count
        /// as {1}, so the call is Format("perk_carry_now", limit, current).
        /// </summary>
        internal static string Format(string key, params object[] args) => Texts.Format(key, args);
    }
}
