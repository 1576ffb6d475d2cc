/*
 * Holds the text for the trader card on the almanac page in every supported language and hands it
 * out by key. Keys lists the lookup names, and Table maps each language code to an array of
 * strings written in the same order, so a key is tied to its words by position, not by name. Both
 * go once into a MelviRix.StringTable during type initialization, and Get and Format pass every
 * request to that table. Nothing here is changed after that, so callers only ever read.
 */
using MelviRix;

namespace Almanac
//<summary>Player-facing words for the trader card, one place and eleven
//languages.</summary>
{
  /// <summary>
  /// Static and internal, so one shared set of strings serves the whole assembly and no instance is
  /// ever made. Keys, Table and Texts are private, which leaves Get and Format as the only way in;
  /// any other code that needs card text goes through them and never indexes the arrays itself.
  /// </summary>
  internal static class TraderText
  {
    /// <summary>
    /// Hands the key straight to Texts and returns what it gives back, in whichever language the
    /// table picks. Use it for entries without placeholders, such as "max_tier", "col_price" or
    /// "rises_title". What comes back for a name that is not in Keys is decided inside StringTable,
    /// not here.
    /// </summary>
    internal static string Get(string key) { return Texts.Get(key); }

    /// <summary>
    /// Looks the key up the same way and has Texts fill the placeholders in the found string from
    /// args. The number of placeholders differs by key. "tier_of" carries {0} and {1}, so a call
    /// such as Format("tier_of", 2, 5) is meant to read "Tier 2 of 5" in English. "coins",
    /// "income", "new_n" and "goods_n" carry only {0}. The translations move the placeholder
    /// around, as Polish "towary: {0}" against English "{0} goods", so callers should pass values
    /// here rather than join text pieces themselves.
    /// </summary>
    internal static string Format(string key, params object[] args) { return Texts.Format(key, args); }

    /// <summary>
    /// Lookup names for every text on the card, in a fixed order that each language array in Table
    /// repeats. The p_ entries are headings that carry a count, the col_ entries are short column
    /// headings, the tip_ entries are longer explanations, and the rise_ entries describe how a
    /// tier rises. There are 43 names, and the English array holds 43 strings. For example, index 2
    /// here is "tier_of", and index 2 in English is "Tier {0} of {1}". Adding, removing or moving a
    /// name means the same edit at the same place in every language array. Otherwise every later
    /// key in that language lands on the wrong words.
    /// </summary>
    private static readonly string[] Keys =
    {
      //The trader card on the almanac page: the other traders and one trader's card.
      "others_title", "open_tip", "tier_of", "coins", "income", "tip_coins", "tip_income", "not_met",
      "p_tiers", "p_sells", "p_buys", "p_gratitude", "p_orders",
      "col_tier", "col_sells", "col_buys", "col_orders", "col_day", "col_stock", "col_price", "now", "new_n",
      "goods_n", "tip_col_sells", "tip_col_buys", "tip_col_grat", "tip_col_orders", "tip_col_day",
      "tip_later", "tip_stock", "tip_price_sell", "tip_price_buy", "tip_grat_buy",
      "rises_title", "rise_shop", "rise_cost", "rise_done", "rise_open", "rise_quest_unnamed",
      "rise_story", "max_tier", "no_sells", "no_buys",
    };

    /// <summary>
    /// Maps a language code to that language's strings, one array per language, each in the order
    /// of Keys. The dictionary uses its default comparer, which is ordinal, so a lookup against it
    /// matches the codes only exactly as written here, all in lower case, such as "pt-br" and
    /// "zh-cn". Several translations reword a line to fit their grammar. For example, the Polish,
    /// Russian and Korean "not_met" and "rise_shop" entries put {0} in parentheses after a word for
    /// trader instead of using it as a plain name. A translation may move a placeholder. It should
    /// not use an index the English entry lacks, because callers supply arguments to match the
    /// English text.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Table = new System.Collections.Generic.Dictionary<string, string[]>()
    {
      ["en"] = new[]
      {
        "Other traders you've met", "Show {0}'s card", "Tier {0} of {1}", "Has {0}", "+{0} a day",
        "The trader's money now. A sale can't bring more than this.",
        "Added every night. Part of it goes into buying stock back.",
        "Trade with {0} once to see the tiers, coins and what they buy and sell.",
        "Tiers", "Sells ({0})", "Buys ({0})", "Gratitude", "Orders ({0})",
        "Tier", "Sells", "Buys", "Orders", "Per day", "In stock", "Price", "now", "+{0}",
        "{0} goods",
        "New goods the trader sells from this tier on",
        "Goods the trader buys at this tier",
        "The most gratitude you can earn from this trader per week, and how many goods count",
        "Town orders this trader gives at this tier",
        "Money the trader gets each night",
        "Shown once the trader reaches this tier.",
        "How many the trader has now. Stock refills a little each night.",
        "The price of the next one. It goes up as the stock runs low.",
        "What one more brings. It drops as the trader's stock grows, and is never more than the base price.",
        "The gratitude one piece brings while this good still counts this week",
        "How the tier rises",
        "Upgrade the shop: talk to {0}.",
        "The next upgrade needs:",
        "{0}: done",
        "{0}: in progress",
        "A quest you finished",
        "More through your quests.",
        "Highest tier.",
        "Sells nothing at this tier.",
        "Buys nothing at this tier.",
      },

      ["de"] = new[]
      {
        "Weitere Händler, die du kennst", "{0} zeigen", "Rang {0} von {1}", "Hat {0}", "+{0} pro Tag",
        "Das Geld des Händlers jetzt. Mehr kann ein Verkauf nicht einbringen.",
        "Kommt jede Nacht dazu. Ein Teil davon geht in den Rückkauf von Waren.",
        "Handle einmal mit {0}, um Ränge, Geld, Ankauf und Verkauf zu sehen.",
        "Ränge", "Verkauft ({0})", "Kauft ({0})", "Dankbarkeit", "Aufträge ({0})",
        "Rang", "Verkauft", "Kauft", "Aufträge", "Pro Tag", "Vorrat", "Preis", "jetzt", "+{0}",
        "{0} Waren",
        "Neue Waren, die der Händler ab diesem Rang verkauft",
        "Waren, die der Händler auf diesem Rang kauft",
        "Die meiste Dankbarkeit, die du pro Woche bei diesem Händler bekommen kannst, und wie viele Waren zählen",
        "Stadtaufträge, die dieser Händler auf diesem Rang vergibt",
        "Geld, das der Händler jede Nacht bekommt",
        "Wird gezeigt, sobald der Händler diesen Rang erreicht.",
        "Wie viele der Händler jetzt hat. Der Vorrat füllt sich jede Nacht ein wenig auf.",
        "Der Preis des nächsten Stücks. Er steigt, wenn der Vorrat knapp wird.",
        "Was ein weiteres Stück bringt. Es sinkt, wenn der Vorrat des Händlers wächst, und ist nie mehr als der Grundpreis.",
        "Die Dankbarkeit für ein Stück, solange diese Ware diese Woche noch zählt",
        "Wie der Rang steigt",
        "Baue den Laden aus: Sprich mit {0}.",
        "Der nächste Ausbau braucht:",
        "{0}: erledigt",
        "{0}: läuft",
        "Eine Aufgabe, die du abgeschlossen hast",
        "Mehr über deine Aufgaben.",
        "Höchster Rang.",
        "Verkauft auf diesem Rang nichts.",
        "Kauft auf diesem Rang nichts.",
      },

      ["fr"] = new[]
      {
        "Autres marchands rencontrés", "Voir la fiche : {0}", "Rang {0} sur {1}", "Possède {0}", "+{0} par jour",
        "L'argent du marchand en ce moment. Une vente ne peut pas rapporter plus.",
        "Ajouté chaque nuit. Une partie sert à racheter du stock.",
        "Commercez une fois avec {0} pour voir les rangs, l'argent et ce qui est acheté et vendu.",
        "Rangs", "Vend ({0})", "Achète ({0})", "Gratitude", "Commandes ({0})",
        "Rang", "Vend", "Achète", "Commandes", "Par jour", "En stock", "Prix", "actuel", "+{0}",
        "{0} marchandises",
        "Nouvelles marchandises vendues à partir de ce rang",
        "Marchandises achetées à ce rang",
        "La gratitude maximale que ce marchand peut vous rapporter par semaine, et combien de marchandises comptent",
        "Commandes de la ville que ce marchand donne à ce rang",
        "L'argent que le marchand reçoit chaque nuit",
        "Affiché quand le marchand atteint ce rang.",
        "Combien le marchand en a maintenant. Le stock se remplit un peu chaque nuit.",
        "Le prix du prochain. Il monte quand le stock baisse.",
        "Ce que rapporte un de plus. Cela baisse quand le stock du marchand augmente, et jamais plus que le prix de base.",
        "La gratitude que rapporte une pièce tant que cette marchandise compte encore cette semaine",
        "Comment le rang augmente",
        "Améliorez la boutique : parlez à {0}.",
        "La prochaine amélioration demande :",
        "{0} : terminée",
        "{0} : en cours",
        "Une quête que vous avez terminée",
        "D'autres via vos quêtes.",
        "Rang maximal.",
        "Ne vend rien à ce rang.",
        "N'achète rien à ce rang.",
      },

      ["es"] = new[]
      {
        "Otros vendedores que conoces", "Ver la ficha: {0}", "Rango {0} de {1}", "Tiene {0}", "+{0} al día",
        "El dinero del vendedor ahora. Una venta no puede darte más que esto.",
        "Se suma cada noche. Una parte se va en recomprar mercancía.",
        "Comercia una vez con {0} para ver los rangos, el dinero y lo que compra y vende.",
        "Rangos", "Vende ({0})", "Compra ({0})", "Gratitud", "Pedidos ({0})",
        "Rango", "Vende", "Compra", "Pedidos", "Por día", "Existencias", "Precio", "actual", "+{0}",
        "{0} mercancías",
        "Mercancías nuevas que vende a partir de este rango",
        "Mercancías que compra en este rango",
        "La gratitud máxima que puedes obtener de este vendedor por semana, y cuántas mercancías cuentan",
        "Pedidos del pueblo que da este vendedor en este rango",
        "El dinero que recibe el vendedor cada noche",
        "Se muestra cuando el vendedor alcanza este rango.",
        "Cuántos tiene ahora el vendedor. Las existencias se reponen un poco cada noche.",
        "El precio del siguiente. Sube a medida que se agotan las existencias.",
        "Lo que da uno más. Baja a medida que crecen las existencias del vendedor y nunca supera el precio base.",
        "La gratitud que da una pieza mientras esta mercancía aún cuenta esta semana",
        "Cómo sube el rango",
        "Mejora la tienda: habla con {0}.",
        "La próxima mejora necesita:",
        "{0}: hecho",
        "{0}: en curso",
        "Una misión que terminaste",
        "Más con tus misiones.",
        "Rango máximo.",
        "No vende nada en este rango.",
        "No compra nada en este rango.",
      },

      ["pt-br"] = new[]
      {
        "Outros fornecedores que você conheceu", "Ver a ficha: {0}", "Nível {0} de {1}", "Tem {0}", "+{0} por dia",
        "O dinheiro do fornecedor agora. Uma venda não pode render mais que isso.",
        "Somado toda noite. Parte vai para recomprar estoque.",
        "Negocie uma vez com {0} para ver os níveis, o dinheiro e o que compra e vende.",
        "Níveis", "Vende ({0})", "Compra ({0})", "Gratidão", "Pedidos ({0})",
        "Nível", "Vende", "Compra", "Pedidos", "Por dia", "Em estoque", "Preço", "atual", "+{0}",
        "{0} mercadorias",
        "Mercadorias novas que vende a partir deste nível",
        "Mercadorias que compra neste nível",
        "A gratidão máxima que você pode obter deste fornecedor por semana, e quantas mercadorias contam",
        "Pedidos do povoado que este fornecedor dá neste nível",
        "O dinheiro que o fornecedor recebe toda noite",
        "Mostrado quando o fornecedor chega a este nível.",
        "Quantos o fornecedor tem agora. O estoque se repõe um pouco toda noite.",
        "O preço do próximo. Sobe conforme o estoque acaba.",
        "O que mais um rende. Cai conforme o estoque do fornecedor cresce e nunca passa do preço base.",
        "A gratidão que uma peça dá enquanto esta mercadoria ainda conta nesta semana",
        "Como o nível sobe",
        "Melhore a loja: fale com {0}.",
        "A próxima melhoria precisa de:",
        "{0}: concluída",
        "{0}: em andamento",
        "Uma missão que você concluiu",
        "Mais pelas suas missões.",
        "Nível máximo.",
        "Não vende nada neste nível.",
        "Não compra nada neste nível.",
      },

      ["pl"] = new[]
      {
        "Inni poznani handlarze", "Pokaż kartę: {0}", "Poziom {0} z {1}", "Ma {0}", "+{0} dziennie",
        "Pieniądze handlarza teraz. Sprzedaż nie przyniesie więcej.",
        "Dochodzi co noc. Część idzie na odkupienie towaru.",
        "Pohandluj raz z tym handlarzem ({0}), aby zobaczyć poziomy, pieniądze oraz to, co kupuje i sprzedaje.",
        "Poziomy", "Sprzedaje ({0})", "Kupuje ({0})", "Wdzięczność", "Zlecenia ({0})",
        "Poziom", "Sprzedaje", "Kupuje", "Zlecenia", "Dziennie", "W zapasie", "Cena", "teraz", "+{0}",
        "towary: {0}",
        "Nowe towary, które handlarz sprzedaje od tego poziomu",
        "Towary, które handlarz kupuje na tym poziomie",
        "Najwięcej wdzięczności, jaką możesz zdobyć u tego handlarza w tygodniu, i ile towarów się liczy",
        "Zlecenia miasta, które ten handlarz daje na tym poziomie",
        "Pieniądze, które handlarz dostaje co noc",
        "Widoczne, gdy handlarz osiągnie ten poziom.",
        "Ile handlarz ma teraz. Zapas trochę się uzupełnia co noc.",
        "Cena następnej sztuki. Rośnie, gdy zapas się kończy.",
        "Ile da jeszcze jedna sztuka. Spada, gdy zapas handlarza rośnie, i nigdy nie przekracza ceny bazowej.",
        "Wdzięczność za jedną sztukę, dopóki ten towar liczy się w tym tygodniu",
        "Jak rośnie poziom",
        "Rozbuduj sklep: porozmawiaj z handlarzem ({0}).",
        "Następna rozbudowa wymaga:",
        "{0}: zrobione",
        "{0}: w toku",
        "Ukończone zadanie",
        "Więcej przez twoje zadania.",
        "Najwyższy poziom.",
        "Na tym poziomie nic nie sprzedaje.",
        "Na tym poziomie nic nie kupuje.",
      },

      ["ru"] = new[]
      {
        "Другие знакомые торговцы", "Карточка: {0}", "Уровень {0} из {1}", "Деньги: {0}", "+{0} в день",
        "Деньги торговца сейчас. Продажа не принесёт больше.",
        "Добавляются каждую ночь. Часть уходит на выкуп товара.",
        "Поторгуйте хотя бы раз с этим торговцем ({0}), чтобы увидеть уровни, деньги и что он покупает и продаёт.",
        "Уровни", "Продаёт ({0})", "Покупает ({0})", "Благодарность", "Заказы ({0})",
        "Уровень", "Продаёт", "Покупает", "Заказы", "В день", "В наличии", "Цена", "сейчас", "+{0}",
        "товаров: {0}",
        "Новые товары, которые торговец продаёт с этого уровня",
        "Товары, которые торговец покупает на этом уровне",
        "Наибольшая благодарность, которую можно получить от этого торговца за неделю, и сколько товаров засчитывается",
        "Городские заказы, которые этот торговец даёт на этом уровне",
        "Деньги, которые торговец получает каждую ночь",
        "Видно, когда торговец достигнет этого уровня.",
        "Сколько сейчас у торговца. Запас понемногу пополняется каждую ночь.",
        "Цена следующей штуки. Растёт, когда запас кончается.",
        "Сколько принесёт ещё одна штука. Падает, когда запас торговца растёт, и не выше базовой цены.",
        "Благодарность за одну штуку, пока этот товар засчитывается на этой неделе",
        "Как растёт уровень",
        "Улучшите лавку: поговорите с торговцем ({0}).",
        "Для следующего улучшения нужно:",
        "{0}: выполнено",
        "{0}: в процессе",
        "Выполненное задание",
        "Ещё через ваши задания.",
        "Наивысший уровень.",
        "На этом уровне ничего не продаёт.",
        "На этом уровне ничего не покупает.",
      },

      ["tr"] = new[]
      {
        "Tanıdığın diğer tüccarlar", "Kartı göster: {0}", "Kademe {0}/{1}", "Parası: {0}", "günde +{0}",
        "Tüccarın şu anki parası. Bir satış bundan fazlasını getiremez.",
        "Her gece eklenir. Bir kısmı mal geri almaya gider.",
        "Kademeleri, parayı ve neler alıp sattığını görmek için bu tüccarla bir kez ticaret yap ({0}).",
        "Kademeler", "Satar ({0})", "Alır ({0})", "Minnet", "Siparişler ({0})",
        "Kademe", "Satar", "Alır", "Siparişler", "Günlük", "Stokta", "Fiyat", "şimdi", "+{0}",
        "{0} mal",
        "Tüccarın bu kademeden itibaren sattığı yeni mallar",
        "Tüccarın bu kademede aldığı mallar",
        "Bu tüccardan haftada kazanabileceğin en fazla minnet ve kaç malın sayıldığı",
        "Bu tüccarın bu kademede verdiği kasaba siparişleri",
        "Tüccarın her gece aldığı para",
        "Tüccar bu kademeye ulaşınca gösterilir.",
        "Tüccarda şu an kaç tane var. Stok her gece biraz dolar.",
        "Bir sonrakinin fiyatı. Stok azaldıkça artar.",
        "Bir tane daha ne getirir. Tüccarın stoku arttıkça düşer ve asla taban fiyatı geçmez.",
        "Bu mal bu hafta hâlâ sayıldığı sürece bir adedin getirdiği minnet",
        "Kademe nasıl yükselir",
        "Dükkânı geliştir: tüccarla konuş ({0}).",
        "Sonraki geliştirme için gerekenler:",
        "{0}: tamamlandı",
        "{0}: sürüyor",
        "Tamamladığın bir görev",
        "Görevlerinle daha fazlası.",
        "En yüksek kademe.",
        "Bu kademede hiçbir şey satmıyor.",
        "Bu kademede hiçbir şey almıyor.",
      },

      ["ja"] = new[]
      {
        "出会ったほかの商人", "{0}のカードを表示", "ステージ {0}/{1}", "所持金 {0}", "1日 +{0}",
        "商人の今の所持金。1回の取引でこれ以上は得られません。",
        "毎晩加算されます。一部は在庫の買い戻しに使われます。",
        "{0}と一度取引すると、ステージ、所持金、売買する品が見られます。",
        "ステージ", "販売（{0}）", "買取（{0}）", "感謝", "注文（{0}）",
        "ステージ", "販売", "買取", "注文", "1日", "在庫", "価格", "現在", "+{0}",
        "{0}品",
        "このステージから販売される新しい品",
        "このステージで買い取る品",
        "この商人から1週間に得られる感謝の上限と、対象になる品の数",
        "この商人がこのステージで出す町の注文",
        "商人が毎晩受け取るお金",
        "商人がこのステージに達すると表示されます。",
        "商人の今の在庫数。在庫は毎晩少しずつ補充されます。",
        "次の1個の価格。在庫が減るほど上がります。",
        "もう1個売ったときの額。商人の在庫が増えるほど下がり、基本価格を超えることはありません。",
        "今週この品がまだ対象のあいだ、1個で得られる感謝",
        "ステージの上げ方",
        "店を改築：{0}に話しかける。",
        "次の改築に必要なもの：",
        "{0}：完了",
        "{0}：進行中",
        "完了したクエスト",
        "ほかはクエストを進めると。",
        "最高ステージ。",
        "このステージでは何も販売しません。",
        "このステージでは何も買い取りません。",
      },

      ["ko"] = new[]
      {
        "만난 다른 상인", "{0} 카드 보기", "티어 {0}/{1}", "보유 금액 {0}", "하루 +{0}",
        "상인이 지금 가진 돈. 한 번 판매로 이보다 더 받을 수 없습니다.",
        "매일 밤 더해집니다. 일부는 재고를 다시 사는 데 쓰입니다.",
        "상인({0})과 한 번 거래하면 티어, 돈, 사고파는 물건을 볼 수 있습니다.",
        "티어", "판매 ({0})", "구매 ({0})", "감사", "주문 ({0})",
        "티어", "판매", "구매", "주문", "하루", "재고", "가격", "현재", "+{0}",
        "물품 {0}개",
        "이 티어부터 파는 새 물품",
        "이 티어에서 사는 물품",
        "이 상인에게서 일주일에 얻을 수 있는 최대 감사와 인정되는 물품 수",
        "이 상인이 이 티어에서 주는 마을 주문",
        "상인이 매일 밤 받는 돈",
        "상인이 이 티어에 도달하면 표시됩니다.",
        "상인이 지금 가진 수. 재고는 매일 밤 조금씩 채워집니다.",
        "다음 하나의 가격. 재고가 줄수록 오릅니다.",
        "하나 더 팔 때 받는 돈. 상인의 재고가 늘수록 내려가며 기본 가격을 넘지 않습니다.",
        "이번 주에 이 물품이 아직 인정되는 동안 하나당 얻는 감사",
        "티어 올리는 법",
        "가게 증축: 상인({0})에게 말을 거세요.",
        "다음 증축에 필요한 것:",
        "{0}: 완료",
        "{0}: 진행 중",
        "완료한 퀘스트",
        "나머지는 퀘스트로.",
        "최고 티어.",
        "이 티어에서는 아무것도 팔지 않습니다.",
        "이 티어에서는 아무것도 사지 않습니다.",
      },

      ["zh-cn"] = new[]
      {
        "你遇到的其他商人", "查看{0}的卡片", "等级 {0}/{1}", "现有 {0}", "每天 +{0}",
        "商人现在的钱。一次出售不能得到比这更多的钱。",
        "每晚增加。其中一部分用于回购库存。",
        "与{0}交易一次即可看到等级、金钱以及买卖的物品。",
        "等级", "出售（{0}）", "收购（{0}）", "谢礼", "订单（{0}）",
        "等级", "出售", "收购", "订单", "每天", "库存", "价格", "当前", "+{0}",
        "{0}种货物",
        "从此等级起出售的新货物",
        "此等级收购的货物",
        "每周可从此商人获得的谢礼上限，以及计入的货物数量",
        "此商人在此等级发布的镇上订单",
        "商人每晚获得的钱",
        "商人达到此等级后显示。",
        "商人现在的数量。库存每晚会补充一些。",
        "下一件的价格。库存越少越贵。",
        "再卖一件能得到的钱。商人的库存越多越低，且不会超过基础价格。",
        "本周此货物仍计入时，每件带来的谢礼",
        "等级如何提升",
        "扩建店铺：与{0}交谈。",
        "下次扩建需要：",
        "{0}：已完成",
        "{0}：进行中",
        "你完成的任务",
        "其余通过你的任务。",
        "最高等级。",
        "此等级不出售任何东西。",
        "此等级不收购任何东西。",
      },
    };

    /// <summary>
    /// Built from Keys and Table. C# runs static field initializers in the order they appear in the
    /// class, so this field has to stay below both of them. Placed above, it would be built while
    /// Keys and Table were still null. Get and Format read only this field, never Keys or Table
    /// directly, so every lookup goes through the single table made here.
    /// </summary>
    private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
  }
}
