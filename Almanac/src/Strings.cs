/*
 * Holds the Almanac window's player-facing text in eleven languages and hands it out by key. Two
 * static classes, Strings and PageText, each keep a list of key names and a table from language
 * code to an array of translated strings. Each class builds one MelviRix.StringTable from that
 * pair the first time it is used. Their Get and Format members only forward to that table, so the
 * two classes are independent lookups: the same key, such as search_hint, gives different text
 * depending on which class is asked. Every translation array lines up with its key list by
 * position, and any edit has to keep that alignment.
 */
using System.Collections.Generic;
using MelviRix;

namespace Almanac
{
    /// <summary>
    /// Main text store for the window: the description, settings switch labels, section and filter
    /// names, recipe card labels, week, order and notes messages. Callers refer to entries by the
    /// names in Keys. Keys and Table are private and reached only through the StringTable built at
    /// the end of the class, so the lookup rules for language choice and missing entries live in
    /// that type, not here.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Returns the text for key by asking the shared StringTable. What comes back for a key not
        /// in Keys, or for a language code not in Table, is decided inside StringTable and is not
        /// handled here. The first call to Get or Format runs the class's static initialization,
        /// which builds Texts from the already assigned Keys and Table.
        /// </summary>
        internal static string Get(string key) => Texts.Get(key);
        /// <summary>
        /// Passes key and args unchanged to the StringTable. The number of values a key needs can
        /// be read from its strings: f_area, learned, limit, make_n and money_board each hold only
        /// {0}, while makes_perk holds {0} and {1} in every language, so it needs two values.
        /// Translations keep the same indices even where the wording moves them, as in the Polish
        /// "Daje {0}, z twoimi atutami {1}", so one argument order serves all languages. Keys
        /// without placeholders, such as today, can go through Get instead.
        /// </summary>
        internal static string Format(string key, params object[] args) => Texts.Format(key, args);

        /// <summary>
        /// Key names, in the same order as the entries of every array in Table: the string at index
        /// i of a language array belongs to Keys[i]. There are 71 keys, and the English array has
        /// 71 entries in matching order. Worked example: f_area sits at index 19, so the English
        /// array gives "Area: {0}" and the German array gives "Bereich: {0}" for it. Adding,
        /// removing or moving a key means doing the same at the same index in all eleven arrays;
        /// otherwise every later key would show its neighbour's text. tab and wheel are separate
        /// keys even though both read "Almanac" in English.
        /// </summary>
        private static readonly string[] Keys =
        {
            "hub_desc", "sw_pins", "sw_hover", "sw_perks", "tab",
            "sec_recipes", "sec_week", "sec_orders", "sec_notes", "wheel", "off",
            "tip_sections", "search_hint", "f_all", "f_pinned", "f_crafting", "f_buildings", "f_alchemy",
            "f_study", "f_area", "f_perk", "g_desk", "g_town", "not_built", "gone", "nothing",
            "pin", "unpin", "pick_hint", "card_failed", "learned", "makes", "makes_perk",
            "st_blueprint", "crafted_at", "bp_at", "limit", "town_project", "worker_needs", "talent", "back", "needs",
            "any_of", "gather", "show_all", "only_missing", "to_gather", "fuel", "make_n", "not_learned",
            "runes", "makes_here", "used_in", "changed_by",
            "notes_hint", "notes_not_kept", "notes_unsaved", "notes_keyboard",
            "today", "tomorrow", "day_nothing", "day_unknown",
            "board", "traders", "orders_hidden", "slot_empty", "money_board", "overflow", "likes", "pins_more",
            "ready",
        };

        /// <summary>
        /// Maps a lowercase language code, some with a region part such as pt-br or zh-cn, to that
        /// language's array of 71 strings in Keys order. The values are ready to show, apart from
        /// the {0} and {1} placeholders that Format fills. A single language may use the same word
        /// for several keys; for example, tab, wheel and the window title all read "Almanac" in
        /// English. So a change to one key's wording should be made only at that key's index. The
        /// same eleven codes appear in PageText's table, but the two tables are read independently.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["en"] = new[]
            {
                "Recipes, blueprints and where things come from, the week at a glance, your town orders and your own notes, all in this window. Pinned recipes stay on the screen.",
                "Pinned recipes on the screen", "Day icons of the time wheel: show the day's entries (mouse)", "Perk tooltips: what the perk changes",
                "Almanac", "Recipes", "Week", "Orders", "Notes", "Almanac", "The Almanac is switched off (Settings).",
                "Sections", "Search: recipe, item, station or perk", "All", "Pinned", "Crafting", "Buildings", "Alchemy", "To study",
                "Area: {0}", "Changed by: {0}", "Build desk: {0}", "Town", "not built yet", "no longer in the game",
                "Nothing found.", "Pin recipe", "Unpin recipe", "Pick a recipe on the left, or look up an item from your inventory.",
                "This card could not be drawn (see the log).", "Learned: {0}", "Makes {0}", "Makes {0} -> {1} with your perks", "blueprint known", "Crafted at:", "Blueprint at the build desk: {0}", "At most {0}",
                "Town project", "Talent {0}", "Talent", "Back", "Needs", "any of", "Gather for x{0}", "Show all", "Only what's missing", "To gather", "fuel", "make {0}x", "not learned yet", "Runes", "Makes here", "Used in", "Changed by perks",
                "Your own notes for this playthrough.", "Notes can't be kept this session (see the log).", "Notes are kept from this game's first save on.", "Typing needs a keyboard.",
                "today", "tomorrow", "Nothing unlocked for this day yet.", "Not revealed yet.",
                "Board", "Traders", "Your town orders show up here after your first visit to the order board.", "Empty slot: pick an order at the board.", "Money waiting at the board: {0}", "The rewards ready are {0} more than your free gratitude room.", "Gratitude this week", "…and more",
                "ready"
            },
            ["de"] = new[]
            {
                "Rezepte, Blaupausen und woher Dinge kommen, die Woche auf einen Blick, deine Stadtaufträge und deine eigenen Notizen, alles in diesem Fenster. Angeheftete Rezepte bleiben auf dem Bildschirm.",
                "Angeheftete Rezepte auf dem Bildschirm", "Tagessymbole am Zeitrad: Einträge des Tages zeigen (Maus)", "Perk-Tooltips: was der Perk ändert",
                "Almanach", "Rezepte", "Woche", "Aufträge", "Notizen", "Almanach", "Der Almanach ist ausgeschaltet (Einstellungen).",
                "Abschnitte", "Suche: Rezept, Gegenstand, Station oder Perk", "Alle", "Angeheftet", "Herstellen", "Gebäude", "Alchemie", "Zu erforschen",
                "Bereich: {0}", "Geändert durch: {0}", "Bautisch: {0}", "Stadt", "noch nicht gebaut", "nicht mehr im Spiel",
                "Nichts gefunden.", "Rezept anheften", "Rezept lösen", "Wähle links ein Rezept oder schlag einen Gegenstand aus deinem Inventar nach.",
                "Diese Ansicht konnte nicht angezeigt werden (siehe Log).", "Erlernt durch: {0}", "Ergibt {0}", "Ergibt {0} -> {1} mit deinen Perks", "Blaupause bekannt", "Hergestellt bei:", "Blaupause am Bautisch: {0}", "Höchstens {0}",
                "Stadtprojekt", "Talent {0}", "Talent", "Zurück", "Benötigt", "Beliebig:", "Sammeln für x{0}", "Alle zeigen", "Nur Fehlendes", "Zu sammeln", "Brennmaterial", "{0}x herstellen", "noch nicht erlernt", "Runen", "Hier herstellbar", "Verwendet in", "Durch Perks geändert",
                "Deine eigenen Notizen für diesen Durchgang.", "Notizen können in dieser Sitzung nicht gespeichert werden (siehe Log).", "Notizen werden ab dem ersten Speichern dieses Spiels aufbewahrt.", "Zum Schreiben brauchst du eine Tastatur.",
                "heute", "morgen", "Für diesen Tag ist noch nichts freigeschaltet.", "Noch nicht bekannt.",
                "Tafel", "Händler", "Deine Stadtaufträge erscheinen hier nach deinem ersten Besuch an der Auftragstafel.", "Freier Platz: Wähle an der Tafel einen Auftrag.", "An der Tafel wartet Geld: {0}", "Die fertigen Belohnungen übersteigen deinen freien Platz für Dankbarkeit um {0}.", "Dankbarkeit diese Woche", "…und mehr",
                "bereit"
            },
            ["fr"] = new[]
            {
                "Recettes, schémas et provenance des objets, la semaine en un coup d'œil, vos commandes de la Ville et vos propres notes, le tout dans cette fenêtre. Les recettes épinglées restent à l'écran.",
                "Recettes épinglées à l'écran", "Icônes des jours de la roue du temps : programme du jour (souris)", "Infobulles des Talents : ce que le Talent modifie",
                "Almanach", "Recettes", "Semaine", "Commandes", "Notes", "Almanach", "L'Almanach est désactivé (Paramètres).",
                "Sections", "Rechercher : recette, objet, établi ou Talent", "Tout", "Épinglées", "Artisanat", "Bâtiments", "Alchimie", "À étudier",
                "Zone : {0}", "Modifié par : {0}", "Pupitre : {0}", "Ville", "à construire", "n'existe plus dans le jeu",
                "Aucun résultat.", "Épingler la recette", "Désépingler la recette", "Choisissez une recette à gauche, ou consultez un objet de votre inventaire.",
                "Cette fiche n'a pas pu être affichée (voir le log).", "Appris via : {0}", "Donne {0}", "Donne {0} -> {1} avec vos Talents", "schéma connu", "Site de production :", "Schéma au Pupitre : {0}", "{0} au maximum",
                "Projet de la Ville", "Aptitude {0}", "Aptitude", "Retour", "Requis", "au choix :", "À réunir pour x{0}", "Tout afficher", "Ce qui manque", "À réunir", "combustible", "fabriquer {0}x", "à apprendre", "Runes", "On y fabrique", "Utilisé dans", "Modifié par les Talents",
                "Vos notes personnelles pour cette partie.", "Les notes ne peuvent pas être conservées pendant cette session (voir le log).", "Les notes sont conservées à partir de la première sauvegarde de cette partie.", "La saisie nécessite un clavier.",
                "aujourd'hui", "demain", "Rien n'est encore débloqué pour ce jour.", "Pas encore révélé.",
                "Tableau", "Marchands", "Vos commandes de la Ville s'afficheront ici après votre première visite au tableau des commandes.", "Emplacement vide : choisissez une commande au tableau.", "Argent en attente au tableau : {0}", "Les récompenses prêtes dépassent de {0} la gratitude que vous pouvez encore recevoir.", "Gratitude de la semaine", "…et d'autres",
                "au complet"
            },
            ["es"] = new[]
            {
                "Recetas, planos y de dónde sale cada cosa, la semana de un vistazo, tus pedidos de La Ciudad y tus propias notas, todo en esta ventana. Las recetas fijadas se quedan en pantalla.",
                "Recetas fijadas en pantalla", "Iconos de día en la rueda del tiempo: ver lo de ese día (ratón)", "Info emergente de ventajas: qué cambian",
                "Almanaque", "Recetas", "Semana", "Pedidos", "Notas", "Almanaque", "El Almanaque está desactivado (Ajustes).",
                "Secciones", "Buscar: receta, objeto, estación o ventaja", "Todas", "Fijadas", "Fabricación", "Edificios", "Alquimia", "Investigar",
                "Zona: {0}", "Afectadas por: {0}", "Mesa de construcción: {0}", "Ciudad", "aún sin construir", "ya no está en el juego",
                "Sin resultados.", "Fijar receta", "Desfijar receta", "Elige una receta a la izquierda o consulta un objeto de tu inventario.",
                "No se ha podido mostrar esta ficha (consulta el registro).", "Se aprende con: {0}", "Produce {0}", "Produce {0} -> {1} con tus ventajas", "plano conocido", "Se fabrica en:", "Plano en la mesa de construcción: {0}", "Como máximo {0}",
                "Proyecto de La Ciudad", "Talento {0}", "Talento", "Atrás", "Necesita", "cualquier", "Reunir para x{0}", "Mostrar todo", "Solo lo que falta", "Por reunir", "combustible", "fabricar x{0}", "aún sin aprender", "Runas", "Se fabrica aquí", "Ingrediente en", "Afectada por ventajas",
                "Tus propias notas para esta partida.", "Las notas no se pueden conservar en esta sesión (consulta el registro).", "Las notas se conservan a partir del primer guardado de esta partida.", "Para escribir hace falta un teclado.",
                "hoy", "mañana", "Aún no hay nada desbloqueado para este día.", "Aún no se ha revelado.",
                "Tablón", "Comerciantes", "Tus pedidos de La Ciudad aparecerán aquí tras tu primera visita al tablón de pedidos.", "Ranura vacía: elige un pedido en el tablón.", "Dinero pendiente en el tablón: {0}", "Las recompensas listas superan en {0} tu espacio libre de gratitud.", "Gratitud de esta semana", "…y más",
                "lista"
            },
            ["pt-br"] = new[]
            {
                "Receitas, plantas e de onde vêm as coisas, um resumo da semana, seus pedidos do povoado e suas próprias notas, tudo nesta janela. As receitas fixadas ficam na tela.",
                "Receitas fixadas na tela", "Ícones dos dias na roda do tempo: mostrar os eventos do dia (mouse)", "Dicas das vantagens: o que a vantagem altera",
                "Almanaque", "Receitas", "Semana", "Pedidos", "Notas", "Almanaque", "O Almanaque está desligado (Configurações).",
                "Seções", "Buscar: receita, item, estação ou vantagem", "Tudo", "Fixadas", "Produção", "Construções", "Alquimia", "Para estudar",
                "Área: {0}", "Alterado por: {0}", "Mesa de construção: {0}", "Povoado", "ainda não construído", "não existe mais no jogo",
                "Nada encontrado.", "Fixar receita", "Desafixar receita", "Escolha uma receita à esquerda ou consulte um item do seu inventário.",
                "Não foi possível exibir este cartão (veja o log).", "Aprendido: {0}", "Rende {0}", "Rende {0} -> {1} com suas vantagens", "planta conhecida", "Produzido no(a):", "Planta na mesa de construção: {0}", "No máximo {0}",
                "Projeto do povoado", "Talento {0}", "Talento", "Voltar", "Requer", "qualquer", "Reunir para x{0}", "Mostrar tudo", "Só o que falta", "Para reunir", "combustível", "produzir {0}x", "ainda não aprendido", "Runas", "Produz aqui", "Usado em", "Alterado por vantagens",
                "Suas próprias notas para esta partida.", "As notas não podem ser guardadas nesta sessão (veja o log).", "As notas são guardadas a partir do primeiro salvamento deste jogo.", "É preciso um teclado para digitar.",
                "hoje", "amanhã", "Ainda não há nada desbloqueado para este dia.", "Ainda não revelado.",
                "Quadro", "Comerciantes", "Seus pedidos do povoado aparecem aqui depois da sua primeira visita ao quadro de pedidos.", "Espaço vazio: escolha um pedido no quadro.", "Dinheiro aguardando no quadro: {0}", "As recompensas prontas excedem em {0} o seu espaço livre de gratidão.", "Gratidão da semana", "…e mais",
                "pronta"
            },
            ["pl"] = new[]
            {
                "Receptury, projekty i pochodzenie przedmiotów, przegląd tygodnia, zlecenia z miasta i twoje własne notatki, wszystko w tym oknie. Przypięte receptury zostają na ekranie.",
                "Przypięte receptury na ekranie", "Ikony dni na kole czasu: pokaż wpisy dnia (mysz)", "Podpowiedzi atutów: co zmienia atut",
                "Almanach", "Receptury", "Tydzień", "Zlecenia", "Notatki", "Almanach", "Almanach jest wyłączony (Ustawienia).",
                "Sekcje", "Szukaj: receptura, przedmiot, stanowisko lub atut", "Wszystkie", "Przypięte", "Wytwarzanie", "Budynki", "Alchemia", "Do zbadania",
                "Obszar: {0}", "Atut: {0}", "Stół projektowy: {0}", "Miasto", "nie zbudowano", "nie ma już w grze",
                "Nic nie znaleziono.", "Przypnij recepturę", "Odepnij recepturę", "Wybierz recepturę po lewej lub sprawdź przedmiot ze swojego wyposażenia.",
                "Nie udało się wyświetlić tej karty (szczegóły w logu).", "Technologia: {0}", "Daje {0}", "Daje {0}, z twoimi atutami {1}", "projekt znany", "Wykonano przy:", "Projekt na stole projektowym: {0}", "Maksymalnie {0}",
                "Projekt miejski", "Talent {0}", "Talent", "Wstecz", "Potrzebne", "dowolne z:", "Zbierz na x{0}", "Pokaż wszystko", "Tylko brakujące", "Do zebrania", "paliwo", "wykonaj {0}x", "jeszcze nie odblokowano", "Runy", "Wytwarzane tutaj", "Używane w", "Zmieniane przez atuty",
                "Twoje własne notatki do tej rozgrywki.", "W tej sesji nie da się zachować notatek (szczegóły w logu).", "Notatki są zachowywane od pierwszego zapisu tej gry.", "Do pisania potrzebna jest klawiatura.",
                "dziś", "jutro", "Na ten dzień nic jeszcze nie odblokowano.", "Jeszcze nie odkryto.",
                "Tablica", "Kupcy", "Zlecenia z miasta pojawią się tutaj po twojej pierwszej wizycie przy tablicy zleceń.", "Puste miejsce: wybierz zlecenie przy tablicy.", "Pieniądze do odebrania przy tablicy: {0}", "Gotowe nagrody przekraczają o {0} wolne miejsce na wdzięczność.", "Wdzięczność w tym tygodniu", "...i więcej",
                "gotowe"
            },
            ["ru"] = new[]
            {
                "Рецепты, чертежи и откуда что берётся, неделя как на ладони, ваши городские заказы и личные заметки — всё в одном окне. Закреплённые рецепты остаются на экране.",
                "Закреплённые рецепты на экране", "Значки дней на колесе времени: показывать события дня (мышь)", "Подсказки способностей: что они меняют",
                "Альманах", "Рецепты", "Неделя", "Заказы", "Заметки", "Альманах", "Альманах выключен (Настройки).",
                "Разделы", "Поиск: рецепт, предмет, верстак или способность", "Все", "Закреплённые", "Создание", "Постройки", "Алхимия", "Исследовать",
                "Зона: {0}", "Способность: {0}", "Стол строительства: {0}", "Город", "ещё не построено", "больше нет в игре",
                "Ничего не найдено.", "Закрепить рецепт", "Открепить рецепт", "Выберите рецепт слева или пункт «Подробнее» в меню предмета в инвентаре.",
                "Не удалось показать эту карточку (см. лог).", "Технология: {0}", "Получается {0} шт.", "Получается {0} -> {1} шт. с вашими способностями", "чертёж известен", "Создаётся на:", "Чертёж на столе строительства: {0}", "Не более {0}",
                "Городской проект", "Талант {0}", "Талант", "Назад", "Требуется", "любой из:", "Сбор на x{0}", "Показать всё", "Только недостающее", "Всего собрать", "топливо", "создать x{0}", "рецепт не открыт", "Руны", "Здесь создаётся", "Используется в", "Влияющие способности",
                "Ваши личные заметки об этом прохождении.", "В этом сеансе заметки не сохранятся (см. лог).", "Заметки сохраняются с первого сохранения этой игры.", "Для ввода текста нужна клавиатура.",
                "сегодня", "завтра", "На этот день пока ничего не открыто.", "Пока неизвестно.",
                "Доска", "Торговцы", "Ваши городские заказы появятся здесь после первого посещения доски заказов.", "Пусто: выберите заказ у доски.", "Деньги ждут у доски: {0}", "Готовые награды превышают свободное место для благодарности на {0}.", "Благодарность на этой неделе", "...и другие",
                "готово"
            },
            ["tr"] = new[]
            {
                "Tarifler, taslaklar ve eşyaların nereden geldiği, bir bakışta hafta, kasaba siparişlerin ve kendi notların: hepsi bu pencerede. Sabitlediğin tarifler ekranda kalır.",
                "Ekranda sabitlenen tarifler", "Zaman çarkının gün simgeleri: günün etkinliklerini göster (fare)", "Avantaj ipuçları: avantajın neyi değiştirdiği",
                "Almanak", "Tarifler", "Hafta", "Siparişler", "Notlar", "Almanak", "Almanak kapalı (Ayarlar).",
                "Bölümler", "Ara: tarif, eşya, tezgâh veya avantaj", "Tümü", "Sabitlenen", "Üretim", "Binalar", "Simya", "Tetkik",
                "Bölge: {0}", "Etkileyen: {0}", "İnşa masası: {0}", "Kasaba", "henüz inşa edilmedi", "artık oyunda yok",
                "Hiçbir şey bulunamadı.", "Tarifi sabitle", "Sabitlemeyi kaldır", "Soldan bir tarif seç ya da envanterindeki bir eşyaya bak.",
                "Bu kart çizilemedi (log dosyasına bak).", "{0} ile öğrenilir", "{0} adet üretir", "Avantajlarınla {0} -> {1} adet üretir", "taslak biliniyor", "Üretim yeri:", "İnşa masasında taslak: {0}", "En fazla {0}",
                "Kasaba projesi", "Yetenek {0}", "Yetenek", "Geri", "Gerekenler", "herhangi bir", "x{0} için topla", "Tümünü göster", "Sadece eksikler", "Toplanacaklar", "yakıt", "{0} kez üret", "henüz öğrenilmedi", "Rünler", "Burada üretilenler", "Kullanıldığı yerler", "Etkileyen avantajlar",
                "Bu oyun için kendi notların.", "Notlar bu oturumda saklanamıyor (log dosyasına bak).", "Notlar, bu oyunun ilk kaydından itibaren saklanır.", "Yazmak için klavye gerekir.",
                "bugün", "yarın", "Bu gün için henüz açılan bir şey yok.", "Henüz keşfedilmedi.",
                "Pano", "Tüccarlar", "Kasaba siparişlerin, sipariş panosuna ilk uğradıktan sonra burada görünür.", "Boş yuva: panodan bir sipariş seç.", "Panoda bekleyen para: {0}", "Hazır ödüller, minnet için kalan yerden {0} fazla.", "Bu haftaki minnet", "…ve dahası",
                "hazır"
            },
            ["ja"] = new[]
            {
                "レシピ、設計図、アイテムの入手先、ひと目でわかる1週間、町の注文、自分用のメモを、このウィンドウにまとめて表示します。ピン留めしたレシピは画面に表示され続けます。",
                "ピン留めしたレシピを画面に表示", "時間盤の曜日アイコン：その日の予定を表示（マウス）", "パークのツールチップ：パークで変わる内容を表示",
                "アルマナック", "レシピ", "1週間", "注文", "メモ", "アルマナック", "アルマナックはオフになっています（設定）。",
                "セクション", "検索：レシピ、アイテム、設備、パーク", "すべて", "ピン留め", "工作", "建物", "錬金術", "未研究",
                "エリア：{0}", "{0}で変化", "設計台：{0}", "町", "未建設", "ゲームから削除済み",
                "見つかりませんでした。", "レシピをピン留め", "ピン留めを外す", "左のレシピを選ぶか、所持品のアイテムを調べてください。",
                "このカードを表示できませんでした（ログを参照）。", "技術：{0}", "作成数：{0}", "作成数：{0}（パークで{1}）", "設計図あり", "作成場所：", "設計図：{0}の設計台", "上限：{0}",
                "町のプロジェクト", "才能 {0}", "才能", "戻る", "必要なもの", "いずれかの", "x{0}分を集める", "すべて表示", "不足分のみ", "集めるもの", "燃料", "{0}回作成", "未習得", "ルーン", "ここで作れるもの", "使用先", "パークによる変化",
                "このプレイ専用のメモです。", "このセッションではメモを保存できません（ログを参照）。", "メモはこのゲームの最初のセーブから保存されます。", "入力にはキーボードが必要です。",
                "今日", "明日", "この日はまだ何も開放されていません。", "まだ明らかになっていません。",
                "ボード", "貿易商", "注文ボードを初めて訪れると、町の注文がここに表示されます。", "空きスロット：注文ボードで注文を選んでください。", "注文ボードで受け取れるお金：{0}", "受け取れる報酬が、感謝の空き容量を{0}上回っています。", "今週の感謝", "…ほか",
                "作成可能"
            },
            ["ko"] = new[]
            {
                "레시피와 설계도, 아이템 출처, 한눈에 보는 한 주, 마을 납품 주문, 나만의 메모를 모두 이 창에서 볼 수 있습니다. 고정한 레시피는 화면에 계속 표시됩니다.",
                "고정한 레시피를 화면에 표시", "시간 휠의 요일 아이콘: 그날의 항목 표시 (마우스)", "특성 설명: 특성이 바꾸는 내용",
                "연감", "레시피", "주간", "주문", "메모", "연감", "연감이 꺼져 있습니다 (설정).",
                "분류", "검색: 레시피, 아이템, 작업대, 특성", "전체", "고정됨", "제작", "건물", "연금술", "연구 대상",
                "구역: {0}", "특성: {0}", "건설대: {0}", "마을", "아직 건설 안 됨", "더 이상 게임에 없음",
                "찾은 항목이 없습니다.", "레시피 고정", "레시피 고정 해제", "왼쪽에서 레시피를 고르거나, 인벤토리에서 아이템을 찾아보세요.",
                "이 카드를 표시하지 못했습니다 (로그 참고).", "기술: {0}", "{0}개 제작", "{0}개 제작 (특성 적용 시 {1}개)", "설계도 보유", "제작:", "건설대 설계도: {0}", "최대 {0}개",
                "마을 프로젝트", "재능 {0}", "재능", "뒤로", "필요 재료", "임의의", "x{0} 분량 수집", "모두 보기", "부족한 것만", "수집할 재료", "연료", "제작 x{0}", "아직 배우지 않음", "룬", "여기서 제작", "사용처", "영향을 주는 특성",
                "이번 플레이를 위한 나만의 메모.", "이번 세션에는 메모를 보관할 수 없습니다 (로그 참고).", "메모는 이 게임을 처음 저장한 뒤부터 보관됩니다.", "입력하려면 키보드가 필요합니다.",
                "오늘", "내일", "이 날은 아직 잠금 해제된 것이 없습니다.", "아직 공개되지 않았습니다.",
                "게시판", "거래자", "주문 게시판을 처음 방문한 뒤부터 마을 납품 주문이 여기에 표시됩니다.", "빈 슬롯: 게시판에서 주문을 고르세요.", "게시판에서 받을 돈: {0}", "받을 보상이 남은 감사 한도보다 {0} 많습니다.", "이번 주 감사", "…외 더 있음",
                "준비 완료"
            },
            ["zh-cn"] = new[]
            {
                "配方、施工图和物品来源，一周概览，你的小镇订单和你自己的笔记，全都在这个窗口里。固定的配方会一直显示在屏幕上。",
                "在屏幕上显示固定的配方", "时间之轮的日期图标：显示当天内容（鼠标）", "特技提示：显示特技改变了什么",
                "年鉴", "配方", "一周", "订单", "笔记", "年鉴", "年鉴已关闭（见设置）。",
                "栏目", "搜索：配方、物品、工作台或特技", "全部", "已固定", "制作", "建筑", "炼金", "待研究",
                "区域：{0}", "受{0}影响", "建造台：{0}", "小镇", "尚未建造", "已不在游戏中",
                "什么也没找到。", "固定配方", "取消固定", "在左侧选择一个配方，或从物品栏中查阅物品。",
                "无法显示这张卡片（见日志）。", "解锁科技：{0}", "产出{0}", "产出{0}，借助你的特技为{1}", "已有施工图", "制作地点：", "建造台施工图：{0}", "最多{0}个",
                "小镇项目", "天赋等级{0}", "天赋", "返回", "所需材料", "任一", "收集清单（x{0}）", "显示全部", "仅显示缺少的", "共需收集", "燃料", "制作{0}次", "尚未解锁", "符文", "此处可制作", "用于", "受特技影响",
                "你在本局游戏中的个人笔记。", "本次游戏期间无法保存笔记（见日志）。", "从本局游戏首次存档起，笔记才会被保存。", "输入文字需要键盘。",
                "今天", "明天", "这一天还没有解锁任何内容。", "尚未揭晓。",
                "订单板", "商人", "首次查看订单板后，你的小镇订单会显示在这里。", "空栏位：请在订单板选择订单。", "订单板上待领取的钱：{0}", "待领取的奖励比你剩余的谢礼空间多出{0}。", "本周谢礼", "……还有更多",
                "已备齐"
            },
        };

        /// <summary>
        /// Static field initializers run in the order they are written, so Texts has to stay below
        /// Keys and Table. If it were moved above them, the StringTable constructor would receive
        /// null for both, because neither field would be assigned yet when its initializer ran. The
        /// instance is created once, when the class is initialized. Being readonly, it is never
        /// replaced afterwards, so every Get and Format call in this class goes through this same
        /// table.
        /// </summary>
        private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
    }

    /// <summary>
    /// Second, smaller text store with its own keys and languages, holding strings for the section
    /// switch, the item menu, the search box, the card for things the player has not met yet and
    /// the look-up of the hovered item. Its search_hint means "Search the Almanac", while the
    /// search_hint in Strings lists what can be searched. Because each class resolves keys only
    /// against its own list, the shared name does not collide.
    /// </summary>
    internal static class PageText
    {
        /// <summary>
        /// Returns the text for key from this class's own StringTable, never from the one in
        /// Strings, even when the key name exists in both. Unknown keys and language codes are
        /// handled inside StringTable. The first call to Get or Format initializes the class, which
        /// creates Texts after Keys and Table are assigned.
        /// </summary>
        internal static string Get(string key) => Texts.Get(key);
        /// <summary>
        /// Forwards key and args to this class's StringTable. g_in takes two values laid out as
        /// "{0} ({1})". The Japanese and Chinese entries use full-width brackets, so the brackets
        /// and spacing come from the table, and callers pass only the bare values. sw_hoverkey
        /// takes one value, shown in brackets after the sentence in English, and not_known_hint
        /// takes none.
        /// </summary>
        internal static string Format(string key, params object[] args) => Texts.Format(key, args);

        /// <summary>
        /// Seven keys, matched by position with the seven entries of each language array below. For
        /// example, not_known sits at index 4 and pairs with "Not known yet", and not_known_hint at
        /// index 5 pairs with the longer sentence explaining when the entry will appear. As in
        /// Strings, a key can be added or moved only together with a string at the same index in
        /// all eleven arrays.
        /// </summary>
        private static readonly string[] Keys =
        {
            "sw_sections", "sw_item_menu", "search_hint", "g_in", "not_known", "not_known_hint", "sw_hoverkey",
        };

        /// <summary>
        /// Maps the same eleven language codes as Strings' table to arrays of seven strings in Keys
        /// order. The g_in pattern is the same "{0} ({1})" in most languages. Only its bracket
        /// style changes, full-width in Japanese and Chinese, so edits there change layout rather
        /// than wording. A language added here but not in Strings, or the other way round, would be
        /// served by one class and not by the other, since each class reads only its own table.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["en"] = new[]
            {
                "Almanac sections", "Item menu: Look up and Pin recipe", "Search the Almanac", "{0} ({1})", "Not known yet", "You haven't come across this yet. Once you have it, can make it or meet a trader for it, it shows up here.", "Look up the hovered item ({0})",
            },
            ["de"] = new[]
            {
                "Almanach-Bereiche", "Gegenstandsmenü: Nachschlagen und Rezept anheften", "Im Almanach suchen", "{0} ({1})", "Noch unbekannt", "Das ist dir noch nicht begegnet. Sobald du es hast, herstellen kannst oder einen Händler dafür triffst, erscheint es hier.", "Gegenstand unter dem Zeiger nachschlagen ({0})",
            },
            ["fr"] = new[]
            {
                "Sections de l'Almanach", "Menu des objets : Voir dans l'Almanach et Épingler la recette", "Rechercher dans l'Almanach", "{0} ({1})", "Pas encore connu", "Vous ne l'avez pas encore rencontré. Dès que vous l'avez, savez le fabriquer ou rencontrez un marchand qui s'y intéresse, il apparaît ici.", "Consulter l'objet survolé ({0})",
            },
            ["es"] = new[]
            {
                "Secciones del Almanaque", "Menú de objetos: Consultar y Fijar receta", "Buscar en el Almanaque", "{0} ({1})", "Aún no lo conoces", "Todavía no te lo has encontrado. Cuando lo tengas, sepas fabricarlo o conozcas a un comerciante que lo trate, aparecerá aquí.", "Consultar el objeto señalado ({0})",
            },
            ["pt-br"] = new[]
            {
                "Seções do Almanaque", "Menu de itens: Consultar e Fixar receita", "Buscar no Almanaque", "{0} ({1})", "Ainda desconhecido", "Você ainda não encontrou isto. Quando o tiver, souber fabricá-lo ou conhecer um comerciante que negocie com ele, ele aparecerá aqui.", "Consultar o item sob o cursor ({0})",
            },
            ["pl"] = new[]
            {
                "Działy Almanachu", "Menu przedmiotu: Sprawdź i Przypnij recepturę", "Szukaj w Almanachu", "{0} ({1})", "Jeszcze nieznane", "Jeszcze się z tym nie zetknąłeś. Gdy to zdobędziesz, nauczysz się to robić lub poznasz handlarza, który tym handluje, pojawi się tutaj.", "Sprawdź wskazany przedmiot ({0})",
            },
            ["ru"] = new[]
            {
                "Разделы Альманаха", "Меню предмета: «Подробнее» и «Закрепить рецепт»", "Поиск по Альманаху", "{0} ({1})", "Пока неизвестно", "Вы ещё не встречали этого. Как только оно будет у вас, вы научитесь его делать или встретите торговца, который им торгует, оно отобразится здесь.", "Справка о предмете под курсором ({0})",
            },
            ["tr"] = new[]
            {
                "Almanak bölümleri", "Eşya menüsü: Almanak'ta bak ve Tarifi sabitle", "Almanak'ta ara", "{0} ({1})", "Henüz bilinmiyor", "Buna henüz rastlamadın. Elinde olduğunda, yapabildiğinde ya da onunla ilgilenen bir tüccarla tanıştığında burada görünür.", "İmlecin altındaki eşyaya bak ({0})",
            },
            ["ja"] = new[]
            {
                "アルマナックの項目", "アイテムメニュー：「調べる」と「レシピをピン留めする」", "アルマナックを検索", "{0}（{1}）", "まだ知りません", "まだ出会っていません。手に入れるか、作れるようになるか、扱っている商人に会うと、ここに表示されます。", "カーソル下のアイテムを調べる（{0}）",
            },
            ["ko"] = new[]
            {
                "연감 항목", "아이템 메뉴: 찾아보기와 레시피 고정", "연감 검색", "{0} ({1})", "아직 모름", "아직 접한 적이 없습니다. 손에 넣거나, 만들 수 있게 되거나, 취급하는 상인을 만나면 여기에 표시됩니다.", "가리킨 아이템 찾아보기 ({0})",
            },
            ["zh-cn"] = new[]
            {
                "年鉴分栏", "物品菜单：“查阅”和“固定配方”", "搜索年鉴", "{0}（{1}）", "尚未知晓", "你还没有遇到过它。获得它、能够制作它或遇到经营它的商人后，它会显示在这里。", "查询指向的物品（{0}）",
            },
        };

        /// <summary>
        /// Must stay below Keys and Table for the same reason as in Strings: static initializers
        /// run in written order, and an earlier position would pass null for both to the
        /// StringTable constructor. The single readonly instance serves every Get and Format call
        /// made through PageText.
        /// </summary>
        private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
    }
}
