/*
 * Supplies the short labels and format patterns of the sources panel in each carried language. A
 * caller passes a key from the fixed key list to Get for a plain label or to Format for a pattern
 * with arguments. Both calls go through one StringTable built from the key list and the
 * per-language arrays. GameOr first asks the game for its own wording of a word and uses these
 * labels only when the game has none.
 */
using MelviRix;
using System.Collections.Generic;

namespace Almanac.Data
{
    // The little "words of the sources panel". Same shape as EpisodeText: one ordered key array,
    // one table per language, English as the fallback a key resolves to when a translation is
    // missing or the game does not carry that language.
    internal static class SourcesText
    {
        // English is the canonical order

        private static readonly string[] Keys =
        {
            "src_hdr_from", "src_hdr_bought", "src_hdr_uses", "src_hdr_study", "src_none",
            "src_crafted", "src_traders", "src_fishing", "src_orders", "src_alchemy",
            "src_farm", "src_autopsy", "src_pocket", "src_burial", "src_gather",
            "src_battle",  "src_prayer", "src_container", "src_with", "src_sometimes",
            "src_not_built", "src_from", "src_more", "src_stock", "src_sold_out",
            "src_next_tier", "src_fuel", "src_decompose", "src_not_studied", "src_order",
            "src_on_board", "src_done_week", "src_battle_potion", "src_battle_gear"
        };

        /// <summary>
        /// Each language array pairs with Keys by position, so every array must hold 34 entries in
        /// the same order as Keys; a new key has to go at the same index in Keys and in every
        /// array, or every label after it shifts onto the wrong key. Patterns may reorder their
        /// placeholders: src_fuel is "{0}: {1} {2} = {3} {4}" in English but "{0}：{2} x{1} = {4}
        /// x{3}" in Japanese, so with the arguments A, B, C, D, E Japanese prints C before B and E
        /// before D. Callers must therefore always pass arguments in the English order. src_from
        /// and src_next_tier both read "from {0}" in English but differ in German ("aus" and "ab"),
        /// so the two keys are not interchangeable.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            // Used when the game carries a language no one here translated.
            ["en"] = new string[]
            {
                "Comes from", "Bought by", "Other uses", "To study", "No known source",
                "Crafted at", "Traders", "Fishing", "Orders", "Alchemy",
                "Farm", "Autopsy", "Corpse pockets", "Burial", "Gathered",
                "Battle rewards", "Prayer reward", "Inside", "with {0}", "sometimes",
                "not built yet", "from {0}", "+{0} more", "{0} in stock", "sold out",
                "from {0}", "{0}: {1} {2} = {3} {4}", "Decompose on the Study Table: {0} {1}", "Study: not complete", "{0} wants {1}",
                "on the board", "done this week", "Usable in battles", "Fighting equipment"
            },

            ["de"] = new string[]
            {
                "Herkunft", "Ankauf durch", "Weitere Verwendung", "Zu erforschen", "Keine bekannte Quelle",
                "Hergestellt bei", "Händler", "Angeln", "Aufträge", "Alchemie",
                "Anbau", "Autopsie", "Taschen der Leichen", "Bestattung", "Gesammelt",
                "Kampfbelohnungen", "Gebetsbelohnung", "Enthalten in", "mit {0}", "manchmal",
                "noch nicht gebaut", "aus {0}", "+{0} weitere", "{0} auf Lager", "ausverkauft",
                "ab {0}", "{0}: {1} {2} = {3} {4}", "Zerlegen am Forschungstisch: {0} {1}", "Forschung: nicht abgeschlossen", "{0} möchte {1}",
                "an der Tafel", "diese Woche erledigt", "In Kämpfen nutzbar", "Kampfausrüstung"
            },

            ["fr"] = new string[]
            {
                "Provenance", "Acheteurs", "Autres usages", "À étudier", "Aucune source connue",
                "Site de production", "Marchands", "Pêche", "Commandes", "Alchimie",
                "Agriculture", "Autopsie", "Poches des cadavres", "Inhumation", "Récolte",
                "Récompenses de bataille", "Récompense de prière", "Contenu de", "avec {0}", "parfois",
                "à construire", "à partir de {0}", "+{0} autres", "{0} en stock", "rupture de stock",
                "dès le {0}", "{0} : {1} {2} = {3} {4}", "Décomposer sur la Table d'Études : {0} {1}", "Étude : inachevée", "{0} en veut {1}",
                "au tableau", "honorée cette semaine", "Utilisable lors des batailles", "Équipement de combat"
            },

            ["es"] = new string[]
            {
                "Se obtiene de", "Lo compran", "Otros usos", "Por investigar", "Sin origen conocido",
                "Se fabrica en", "Comerciantes", "Pesca", "Pedidos", "Alquimia",
                "Huerto", "Autopsia", "Bolsillos de cadáveres", "Enterramiento", "Recolección",
                "Recompensas de combate", "Recompensa de plegaria", "Dentro de", "junto con {0}", "a veces",
                "aún sin construir", "a partir de {0}", "+{0} más", "{0} en stock", "agotado",
                "desde {0}", "{0}: {1} {2} = {3} {4}", "Descomponer en la mesa de estudio: {0} {1}", "Investigación: sin completar", "{0} quiere {1}",
                "en el tablón", "completado esta semana", "Se puede usar en combate", "Equipo de combate"
            },

            ["pt-br"] = new string[]
            {
                "Vem de", "Comprado por", "Outros usos", "Para estudar", "Sem origem conhecida",
                "Produzido no(a)", "Comerciantes", "Pesca", "Pedidos", "Alquimia",
                "Horta", "Autópsia", "Bolsos de cadáveres", "Sepultamento", "Coleta",
                "Recompensas de batalha", "Recompensa de oração", "Contido em", "com {0}", "às vezes",
                "ainda não construído", "a partir de {0}", "+{0} mais", "{0} em estoque", "esgotado",
                "a partir do {0}", "{0}: {1} {2} = {3} {4}", "Decompor na Mesa de Estudo: {0} {1}", "Estudo: incompleto", "{0} quer {1}",
                "no quadro", "concluído nesta semana", "Utilizável em batalhas", "Equipamento de combate"
            },

            ["pl"] = new string[]
            {
                "Skąd zdobyć", "Kto kupuje", "Inne zastosowania", "Do zbadania", "Brak znanego źródła",
                "Wykonano przy", "Kupcy", "Wędkarstwo", "Zlecenia", "Alchemia",
                "Uprawa", "Autopsja", "Kieszenie zwłok", "Pochówek", "Zbieranie",
                "Nagrody po bitwach", "Nagroda za modlitwę", "Wewnątrz", "razem z: {0}", "czasami",
                "jeszcze nie zbudowano", "ze składników: {0}", "+{0} więcej", "na stanie: {0}", "wyprzedane",
                "{0} i wyżej", "{0}: {1} {2} = {3} {4}", "Rozłóż na stole badawczym: {0} {1}", "Zbadanie: nie ukończono", "{0} zamawia {1}",
                "na tablicy", "zrealizowane w tym tygodniu", "Do użycia w bitwach", "Ekwipunek bojowy"
            },

            ["ru"] = new string[]
            {
                "Откуда берётся", "Покупают", "Другое применение", "Исследовать", "Источник неизвестен",
                "Создаётся на", "Торговцы", "Рыбалка", "Заказы", "Алхимия",
                "Ферма", "Вскрытие", "Карманы трупов", "Погребение", "Добывается",
                "Награды за битвы", "Награда за молитву", "Внутри", "при создании: {0}", "иногда",
                "ещё не построено", "из: {0}", "и ещё {0}", "в наличии: {0}", "распродано",
                "{0} и выше", "{0}: {1} {2} = {3} {4}", "Преобразовав на столе для исследований, вы получите: {0} {1}", "Исследование: не завершено", "{0} просит {1} шт.",
                "на доске", "выполнен на этой неделе", "Можно использовать в битвах", "Боевое снаряжение"
            },

            ["tr"] = new string[]
            {
                "Nereden gelir", "Satın alanlar", "Diğer kullanımlar", "Tetkik", "Bilinen kaynak yok",
                "Üretim yeri", "Tüccarlar", "Balıkçılık", "Siparişler", "Simya",
                "Çiftlik", "Otopsi", "Ceset cepleri", "Defin", "Toplanır",
                "Savaş ödülleri", "Dua ödülü", "İçinden çıkar", "{0} ile birlikte", "bazen",
                "henüz inşa edilmedi", "({0} ile)", "+{0} daha", "stokta {0}", "tükendi",
                "{0} itibarıyla", "{0}: {1} {2} = {3} {4}", "Tetkik Masası'nda ayrıştır: {0} {1}", "Tetkik: tamamlanmadı", "{0} {1} adet istiyor",
                "panoda", "bu hafta tamamlandı", "Savaşlarda kullanılabilir", "Savaş ekipmanı"
            },

            ["ja"] = new string[]
            {
                "入手先", "買い取り先", "その他の使い道", "未研究", "判明している入手先はありません",
                "作成場所", "貿易商", "釣り", "注文", "錬金術",
                "畑", "解剖", "死体のポケット", "埋葬", "採集",
                "戦闘の報酬", "祈りの報酬", "開けて入手", "{0}と一緒に", "時々",
                "未建設", "{0}から", "ほか{0}", "在庫{0}", "売り切れ",
                "{0}から", "{0}：{2} x{1} = {4} x{3}", "研究テーブルで腐敗化させて入手可：{0} {1}", "研究：未完了", "{0}が{1}個必要",
                "ボードに掲示中", "今週は完了", "戦闘で使用可能", "戦闘用の装備"
            },

            ["ko"] = new string[]
            {
                "얻는 곳", "팔 수 있는 곳", "기타 용도", "연구 대상", "알려진 출처 없음",
                "제작", "거래자", "낚시", "주문", "연금술",
                "재배", "부검", "시체 주머니", "매장", "채집",
                "전투 보상", "기도 보상", "들어 있는 곳", "{0} 제작 시", "가끔",
                "아직 건설 안 됨", "({0} 사용)", "외 {0}개", "재고 {0}개", "품절",
                "{0}부터", "{0}: {2} {1} = {4} {3}", "연구 작업대에서 분해: {1} {0}", "연구: 미완료", "{0}에게 {1}개 납품",
                "게시판에 있음", "이번 주 완료", "전투에서 사용 가능", "전투 장비"
            },

            ["zh-cn"] = new string[]
            {
                "来源", "收购者", "其他用途", "待研究", "没有已知来源",
                "制作地点", "商人", "钓鱼", "订单", "炼金",
                "农田", "尸检", "尸体口袋", "埋葬", "采集",
                "战斗奖励", "祈祷奖励", "内含于", "随{0}产出", "偶尔",
                "尚未建造", "用{0}", "另有{0}个", "库存{0}", "已售完",
                "{0}起出售", "{0}：{2}x{1} = {4}x{3}", "可在研究台上分解获得：{1}x{0}", "研究：未完成", "{0}需要{1}个",
                "在订单板上", "本周已完成", "可在战斗中使用", "战斗装备"
            }
        };

        /// <summary>
        /// Static field initializers run in the order they are written, so this line must stay
        /// below Keys and Table; placed above them, it would be built while both are still null.
        /// </summary>
        private static readonly StringTable Texts = new StringTable(Keys, Table);

        /// <summary>
        /// Returns the plain label for a key in the game's current language, with no argument
        /// substitution, so placeholders such as {0} remain in the text.
        /// </summary>
        internal static string Get(string key)
        {
            // The language choice and the fallback to English happen inside the shared table, so
            // this wrapper holds no state of its own.
            return Texts.Get(key);
        }

        /// <summary>
        /// Looks up a pattern by key and fills in its placeholders from the arguments. For example,
        /// src_more with 3 gives "+3 more" in English and "+3 weitere" in German. Arguments are
        /// matched to the placeholder numbers, not to the order in which they appear in the text,
        /// so the language tables can move them around.
        /// </summary>
        internal static string Format(string key, params object[] args)
        {
            // The params array is passed through unchanged, so a call with no arguments hands over
            // an empty array.
            return Texts.Format(key, args);
        }

        // The game's own wording whenever it writes this word somewhere, otherwise our book's
        internal static string GameOr(string gameKey, string key)
        {
            // The null-coalescing operator only falls back when the game's lookup returns null.
            // For example, a gameKey the game translates yields its own word, while an unknown one
            // yields this table's label for the key, such as "Fishing" for src_fishing in English.
            return Names.L(gameKey) ?? Get(key);
        }
    }
}
