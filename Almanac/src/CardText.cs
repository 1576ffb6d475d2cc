/*
 * Holds the strings of the item detail view in eleven languages and returns them by key: labels
 * such as "Sold by" and "Made at", filter headings with counts, table and list view names, column
 * headers, sort tooltips, the weekly gratitude texts, and the pin and back controls. Keys names
 * each string once. Table gives each language code an array written in the same order as Keys.
 * Both are handed to one MelviRix.StringTable, and Get and Format forward to it. All fields are
 * readonly and set during type initialization, so callers need no setup before their first lookup.
 */
using System.Collections.Generic;

namespace Almanac
{
    /// <summary>
    /// Static, with only readonly fields. The two accessors are thin wrappers, so every rule for
    /// resolving a key or a language code lives in MelviRix.StringTable, not in this class.
    /// </summary>
    internal static class CardText
    {
        /// <summary>
        /// Returns the text stored under key through the shared Texts instance. Use it for entries
        /// without slots, such as "hide", "view_table" or "pin_short". Entries that carry {0} or
        /// {1} go through Format.
        /// </summary>
        internal static string Get(string key) { return Texts.Get(key); }
        /// <summary>
        /// Passes key and args unchanged to Texts.Format, which fills the numbered slots of the
        /// stored text from args. Example: "c_all_studied" with 3 and 10 gives "All: studied 3 /
        /// 10" in English and "Alle: erforscht 3 / 10" in German. "count_title" and "lead" hold no
        /// words, only slots and punctuation, so each language keeps its own form: "{0} ({1})" in
        /// most languages, "{0}（{1}）" in ja and zh-cn, and "{0} :" with a space in fr. Callers
        /// therefore pass bare values and leave the brackets and colon to the translation.
        /// </summary>
        internal static string Format(string key, params object[] args) { return Texts.Format(key, args); }

        /// <summary>
        /// Lookup names in a fixed order. Each language array in Table is written to match this
        /// order entry for entry: position 3 here is "hide", and position 3 below is "Hide",
        /// "Ausblenden", "Masquer" and so on. Adding, removing or moving a key means making the
        /// same change at the same position in every language array. Otherwise every later text
        /// slides onto the wrong key. The English array has one entry per key, 44 in all. Prefixes
        /// group the keys: f_ field labels, c_ filter headings (most with a count slot), col_
        /// column headers, tip_ tooltips, g_ the weekly gratitude line and its explanation.
        /// </summary>
        private static readonly string[] Keys = new[]
        {
            "count_title", "lead", "sold_by", "hide", "show", "f_made_at", "f_learned",
            "f_makes", "f_desk", "f_limit", "f_price",
            "c_can_study", "c_not_studied", "c_known", "c_ready", "c_open", "c_likes",
            "view_table", "view_list",
            "col_item", "col_have", "col_most",
            "tip_count", "tip_total", "tip_have_need", "tip_sort", "tip_sort_by",
            "tip_have", "tip_most",
            "c_all", "c_all_studied", "c_studied", "c_mix",
            "g_left_week", "g_explain",
            "col_you_have", "col_counts", "col_gratitude",
            "tip_counts", "tip_gratitude", "tip_per_piece",
            "pin_short", "unpin_short", "back_to",
        };

        /// <summary>
        /// Maps a language code to that language's texts. The codes are lowercase, and two of them
        /// carry a region: "pt-br" and "zh-cn". The dictionary uses the default string comparer,
        /// which is case-sensitive, so "pt-BR" is a different key here. Each key's translations
        /// must keep the same slot numbers, though a slot may move within the sentence.
        /// "tip_per_piece" is "{0} per piece" in English but "adet başına {0}" in Turkish and
        /// "1個につき{0}" in Japanese. In both, the value still arrives as {0}.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary
            <string, string[]>
        {
            ["en"] = new[] {
                "{0} ({1})", "{0}:", "Sold by", "Hide", "Show", "Made at", "Learned",
                "Makes", "Build desk", "At most", "Base price",
                "Can study now ({0})", "Still to get ({0})", "Known ({0})",
                "Ready ({0})", "Open ({0})", "Gratitude left ({0})",
                "Table", "List",
                "Item", "Have", "Most in",
                "How many lie in each place", "All places together",
                "You have (with you and in this area) / you need",
                "Sorted by this column. Click again to reverse.",
                "Click to sort by this column.",
                "With you, here and in your other areas",
                "Where you keep the most of it",
                "All", "All: studied {0} / {1}", "Studied ({0})", "Mixable ({0})",
                "{0} gratitude left this week",
                "Each good counts up to its number of pieces per week, until the trader's gratitude for the week is used up.",
                "You have", "Still counts", "Gratitude",
                "Pieces that still earn gratitude this week",
                "The gratitude these pieces give, at most what the trader has left this week",
                "{0} per piece",
                "Pin", "Unpin", "Back to: {0}",
            },
            ["de"] = new[] {
                "{0} ({1})", "{0}:", "Verkauft von", "Ausblenden", "Zeigen",
                "Hergestellt bei", "Erlernt durch", "Ergibt", "Bautisch", "Höchstens",
                "Grundpreis",
                "Jetzt erforschbar ({0})", "Noch zu besorgen ({0})", "Bekannt ({0})",
                "Fertig ({0})", "Offen ({0})", "Dankbarkeit übrig ({0})",
                "Tabelle", "Liste",
                "Gegenstand", "Habe", "Am meisten in",
                "Wie viele an jedem Ort liegen", "Alle Orte zusammen",
                "Du hast (dabei und in diesem Bereich) / du brauchst",
                "Nach dieser Spalte sortiert. Noch einmal klicken zum Umkehren.",
                "Klicken, um nach dieser Spalte zu sortieren.",
                "Dabei, hier und in deinen anderen Bereichen",
                "Wo du am meisten davon hast",
                "Alle", "Alle: erforscht {0} / {1}", "Erforscht ({0})", "Mischbar ({0})",
                "noch {0} Dankbarkeit diese Woche",
                "Jede Ware zählt pro Woche bis zu ihrer Stückzahl, bis die Dankbarkeit des Händlers für die Woche aufgebraucht ist.",
                "Du hast", "Zählt noch", "Dankbarkeit",
                "Stück, die diese Woche noch Dankbarkeit bringen",
                "Die Dankbarkeit, die diese Stücke bringen, höchstens was der Händler diese Woche noch hat",
                "{0} pro Stück",
                "Anheften", "Lösen", "Zurück zu: {0}",
            },
            ["fr"] = new[] {
                "{0} ({1})", "{0} :", "Vendu par", "Masquer", "Afficher",
                "Fabriqué à", "Appris via", "Donne", "Pupitre", "Au maximum",
                "Prix de base",
                "À étudier maintenant ({0})", "Encore à obtenir ({0})",
                "Connues ({0})", "Prêtes ({0})", "En cours ({0})",
                "Gratitude restante ({0})",
                "Tableau", "Liste",
                "Objet", "Possédé", "Surtout à",
                "Combien se trouvent à chaque endroit", "Tous les endroits ensemble",
                "Vous avez (sur vous et dans cette zone) / il vous faut",
                "Trié par cette colonne. Cliquez encore pour inverser.",
                "Cliquez pour trier par cette colonne.",
                "Sur vous, ici et dans vos autres zones",
                "Où vous en gardez le plus",
                "Tout", "Tout : étudié {0} / {1}", "Étudiés ({0})", "Faisables ({0})",
                "{0} de gratitude restante cette semaine",
                "Chaque marchandise compte jusqu'à son nombre de pièces par semaine, jusqu'à épuisement de la gratitude hebdomadaire du marchand.",
                "Vous avez", "Compte encore", "Gratitude",
                "Pièces qui rapportent encore de la gratitude cette semaine",
                "La gratitude que rapportent ces pièces, au plus ce qu'il reste au marchand cette semaine",
                "{0} par pièce",
                "Épingler", "Désépingler", "Retour à : {0}",
            },
            ["es"] = new[] {
                "{0} ({1})", "{0}:", "Lo vende", "Ocultar", "Mostrar",
                "Se fabrica en", "Se aprende con", "Produce", "Mesa de construcción",
                "Como máximo", "Precio base",
                "Investigable ya ({0})", "Por conseguir ({0})", "Conocidas ({0})",
                "Listos ({0})", "Abiertos ({0})", "Gratitud restante ({0})",
                "Tabla", "Lista",
                "Objeto", "Tienes", "Más en",
                "Cuántos hay en cada lugar", "Todos los lugares juntos",
                "Tienes (encima y en esta zona) / necesitas",
                "Ordenado por esta columna. Haz clic otra vez para invertir.",
                "Haz clic para ordenar por esta columna.",
                "Encima, aquí y en tus otras zonas",
                "Donde guardas más",
                "Todo", "Todo: investigado {0} / {1}", "Investigados ({0})", "Mezclables ({0})",
                "quedan {0} de gratitud esta semana",
                "Cada mercancía cuenta hasta su número de piezas por semana, hasta agotar la gratitud semanal del vendedor.",
                "Tienes", "Aún cuentan", "Gratitud",
                "Piezas que aún dan gratitud esta semana",
                "La gratitud que dan estas piezas, como mucho lo que le queda al vendedor esta semana",
                "{0} por pieza",
                "Fijar", "Desfijar", "Volver a: {0}",
            },
            ["pt-br"] = new[] {
                "{0} ({1})", "{0}:", "Vendido por", "Ocultar", "Mostrar",
                "Produzido em", "Aprendido", "Rende", "Mesa de construção", "No máximo",
                "Preço base",
                "Pode estudar agora ({0})", "Ainda a obter ({0})", "Conhecidas ({0})",
                "Prontos ({0})", "Abertos ({0})", "Gratidão restante ({0})",
                "Tabela", "Lista",
                "Item", "Tem", "Mais em",
                "Quantos há em cada lugar", "Todos os lugares juntos",
                "Você tem (com você e nesta área) / você precisa",
                "Ordenado por esta coluna. Clique de novo para inverter.",
                "Clique para ordenar por esta coluna.",
                "Com você, aqui e nas suas outras áreas",
                "Onde você guarda mais",
                "Tudo", "Tudo: estudado {0} / {1}", "Estudados ({0})", "Misturáveis ({0})",
                "restam {0} de gratidão nesta semana",
                "Cada mercadoria conta até seu número de peças por semana, até acabar a gratidão semanal do fornecedor.",
                "Você tem", "Ainda contam", "Gratidão",
                "Peças que ainda dão gratidão nesta semana",
                "A gratidão que essas peças dão, no máximo o que resta ao fornecedor nesta semana",
                "{0} por peça",
                "Fixar", "Desafixar", "Voltar para: {0}",
            },
            ["pl"] = new[] {
                "{0} ({1})", "{0}:", "Sprzedaje", "Ukryj", "Pokaż",
                "Wykonywane przy", "Technologia", "Daje", "Stół projektowy",
                "Maksymalnie", "Cena bazowa",
                "Do zbadania teraz ({0})", "Do zdobycia ({0})", "Znane ({0})",
                "Gotowe ({0})", "Otwarte ({0})", "Pozostała wdzięczność ({0})",
                "Tabela", "Lista",
                "Przedmiot", "Masz", "Najwięcej w",
                "Ile leży w każdym miejscu", "Wszystkie miejsca razem",
                "Masz (przy sobie i w tym obszarze) / potrzebujesz",
                "Posortowane według tej kolumny. Kliknij ponownie, aby odwrócić.",
                "Kliknij, aby sortować według tej kolumny.",
                "Przy sobie, tutaj i w innych obszarach",
                "Gdzie masz tego najwięcej",
                "Wszystko", "Wszystko: zbadane {0} / {1}", "Zbadane ({0})", "Gotowe ({0})",
                "zostało {0} wdzięczności w tym tygodniu",
                "Każdy towar liczy się do swojej liczby sztuk na tydzień, dopóki nie wyczerpie się tygodniowa wdzięczność handlarza.",
                "Masz", "Jeszcze się liczy", "Wdzięczność",
                "Sztuki, które w tym tygodniu jeszcze dają wdzięczność",
                "Wdzięczność za te sztuki, najwyżej tyle, ile handlarzowi zostało w tym tygodniu",
                "{0} za sztukę",
                "Przypnij", "Odepnij", "Wróć do: {0}",
            },
            ["ru"] = new[] {
                "{0} ({1})", "{0}:", "Продаёт", "Скрыть", "Показать",
                "Создаётся на", "Технология", "Получается", "Стол строительства",
                "Не более", "Базовая цена",
                "Можно исследовать ({0})", "Ещё добыть ({0})", "Известно ({0})",
                "Готово ({0})", "Открыто ({0})", "Осталось благодарности ({0})",
                "Таблица", "Список",
                "Предмет", "Есть", "Больше всего в",
                "Сколько лежит в каждом месте", "Все места вместе",
                "Есть у вас (с собой и в этой области) / нужно",
                "Отсортировано по этому столбцу. Нажмите ещё раз, чтобы обратить.",
                "Нажмите, чтобы сортировать по этому столбцу.",
                "С собой, здесь и в других ваших областях",
                "Где у вас больше всего",
                "Все", "Все: исследовано {0} / {1}", "Исследовано ({0})", "Готовы ({0})",
                "осталось {0} благодарности на этой неделе",
                "Каждый товар засчитывается до своего числа штук в неделю, пока не исчерпана недельная благодарность купца.",
                "У вас", "Ещё засчитается", "Благодарность",
                "Штуки, которые ещё приносят благодарность на этой неделе",
                "Благодарность за эти штуки, не больше остатка купца на этой неделе",
                "{0} за штуку",
                "Закрепить", "Открепить", "Назад к: {0}",
            },
            ["tr"] = new[] {
                "{0} ({1})", "{0}:", "Satan", "Gizle", "Göster",
                "Üretim yeri", "Teknoloji", "Üretir", "İnşa masası",
                "En fazla", "Taban fiyat",
                "Şimdi tetkik edilebilir ({0})", "Henüz edinilmedi ({0})",
                "Bilinen ({0})", "Hazır ({0})", "Açık ({0})", "Kalan minnet ({0})",
                "Tablo", "Liste",
                "Eşya", "Sende", "En çok",
                "Her yerde kaç tane var", "Tüm yerler birlikte",
                "Sende olan (üzerinde ve bu bölgede) / gereken",
                "Bu sütuna göre sıralandı. Tersine çevirmek için tekrar tıkla.",
                "Bu sütuna göre sıralamak için tıkla.",
                "Üzerinde, burada ve diğer bölgelerinde",
                "En çok nerede tuttuğun",
                "Tümü", "Tümü: tetkik edildi {0} / {1}", "Tetkik edildi ({0})", "Hazır ({0})",
                "bu hafta {0} minnet kaldı",
                "Her mal haftada kendi adet sayısına kadar sayılır; satıcının haftalık minneti bitene dek.",
                "Sende", "Hâlâ sayılır", "Minnet",
                "Bu hafta hâlâ minnet kazandıran adet",
                "Bu adetlerin kazandırdığı minnet, en fazla satıcının bu hafta kalanı kadar",
                "adet başına {0}",
                "Sabitle", "Çöz", "Geri dön: {0}",
            },
            ["ja"] = new[] {
                "{0}（{1}）", "{0}：", "販売者", "隠す", "表示",
                "作成場所", "技術", "作成数", "設計台", "上限",
                "基本価格",
                "今すぐ研究可（{0}）", "未入手（{0}）", "既知（{0}）",
                "準備完了（{0}）", "受注中（{0}）", "残りの感謝（{0}）",
                "表", "リスト",
                "アイテム", "所持", "最多の場所",
                "各場所にある数", "全場所の合計",
                "所持数（手持ちとこのエリア）／必要数",
                "この列で並べ替え中。もう一度クリックで逆順。",
                "クリックでこの列で並べ替え。",
                "手持ち、ここ、その他のエリア",
                "最も多く保管している場所",
                "すべて", "すべて：研究済み {0} / {1}", "研究済み（{0}）", "調合可（{0}）",
                "今週の残りの感謝 {0}",
                "各品物は週ごとに決まった個数まで数えられ、商人の今週の感謝が尽きるまで有効です。",
                "所持", "まだ有効", "感謝",
                "今週まだ感謝がもらえる個数",
                "これらの個数で得られる感謝（最大で商人の今週の残り）",
                "1個につき{0}",
                "ピン留め", "外す", "戻る：{0}",
            },
            ["ko"] = new[] {
                "{0} ({1})", "{0}:", "판매자", "숨기기", "보기",
                "제작 장소", "기술", "제작 수", "건설대", "최대",
                "기본 가격",
                "지금 연구 가능 ({0})", "아직 없음 ({0})", "알고 있음 ({0})",
                "준비됨 ({0})", "진행 중 ({0})", "남은 감사 ({0})",
                "표", "목록",
                "아이템", "보유", "가장 많은 곳",
                "각 장소에 있는 수", "모든 장소 합계",
                "보유(소지품과 이 지역) / 필요",
                "이 열로 정렬됨. 다시 클릭하면 반대로.",
                "클릭하면 이 열로 정렬.",
                "소지품, 여기, 다른 지역",
                "가장 많이 보관한 곳",
                "전체", "전체: 연구 완료 {0} / {1}", "연구 완료 ({0})", "혼합 가능 ({0})",
                "이번 주 남은 감사 {0}",
                "각 물품은 주마다 정해진 개수까지 인정되며, 상인의 이번 주 감사가 다 소진될 때까지입니다.",
                "보유", "아직 인정", "감사",
                "이번 주에 아직 감사를 주는 개수",
                "이 개수로 얻는 감사 (최대 상인의 이번 주 남은 양)",
                "개당 {0}",
                "고정", "해제", "뒤로: {0}",
            },
            ["zh-cn"] = new[] {
                "{0}（{1}）", "{0}：", "出售者", "隐藏", "显示",
                "制作地点", "解锁科技", "产出", "建造台", "最多",
                "基础价格",
                "现在可研究（{0}）", "尚未获得（{0}）", "已知（{0}）",
                "已就绪（{0}）", "进行中（{0}）", "剩余谢礼（{0}）",
                "表格", "列表",
                "物品", "拥有", "最多所在",
                "每个地点的数量", "所有地点合计",
                "拥有（随身和此区域）/ 需要",
                "已按此列排序。再次点击可反向。",
                "点击按此列排序。",
                "随身、此处和你的其他区域",
                "存放最多的地方",
                "全部", "全部：已研究 {0} / {1}", "已研究（{0}）", "可调配（{0}）",
                "本周剩余谢礼 {0}",
                "每种货物每周按其件数计算，直到商贩本周的谢礼用完为止。",
                "拥有", "仍计入", "谢礼",
                "本周仍能带来谢礼的件数",
                "这些件数带来的谢礼（最多为商贩本周剩余）",
                "每件{0}",
                "固定", "取消固定", "返回：{0}",
            },
        };

        /// <summary>
        /// Static readonly fields are initialized in the order they are declared, so this one comes
        /// after Keys and Table. Declared above them, it would be built while both still held null.
        /// Get and Format reach the texts only through this instance.
        /// </summary>
        private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
    }
}
