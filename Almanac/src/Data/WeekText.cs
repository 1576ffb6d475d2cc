/*
 * Holds the localized labels and instructions of the week window: six day names, an "open until"
 * phrase, a range format, an answer format, a list separator, an "or" format, and the texts of the
 * weekly events, in ten languages. `Keys` gives the column order, and each language's array in
 * `Table` is read by position against it. Both are wrapped once in a `StringTable`, and `Get` and
 * `Format` only forward to that instance. `Has` and `HasOwnRow` answer membership questions
 * without looking any text up. A value equal to `GameOwn` ("=") marks an entry that has no text of
 * its own here; the Russian row uses it for `week_say_pr_machine`.
 */
namespace Almanac.Data {
    using System;
    using System.Collections.Generic;
    using MelviRix;

    /// <summary>
    /// Labels of the week window: the day names, the opening time, the date range, the separators
    /// and the texts of the weekly events, one row per language.
    /// </summary>
    internal static class WeekText {
        // ---------------------------------------------------------------- schema

        // The values of each language are read by position in this list. Only ever add on the end
        // of a line and on the end of this list.
        private static readonly string[] Keys = new string[] {
            "week_day_gluttony", "week_day_sloth", "week_day_lust", "week_day_envy", "week_day_pride", "week_day_wrath",
            /*  6 */ "week_open_until",   // "Open now, until {0}"
            /*  7 */ "week_window",       // "{0} - {1}"
            /*  8 */ "week_answer",       // "{0}: {1}"
            /*  9 */ "week_sep",          // ", "
            /* 10 */ "week_or",           // "{0} or {1}"
            "week_looters", "week_davy", "week_new_people", "week_scrolls", "week_nun",
            "week_agatha", "week_say_pr_machine", "week_say_goddess", "week_say_resurrection"
        };

        /// <summary>
        /// Maps a language code to one row of texts. Each row has twenty entries, matching the
        /// twenty entries of `Keys` in the same order, so an entry inserted in the middle of a row
        /// shifts every later key of that language onto the wrong text. Placeholders are
        /// positional, so a translation may reorder them: the Polish looters line uses {2} before
        /// {0}. Texts contain inline sprite tags such as `&lt;sprite name="day_lust"&gt;`; these
        /// tags, and their quoted names, must stay intact in every language.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]> {
            ["en"]    = new string[] { "Gluttony", "Sloth", "Lust", "Envy", "Pride", "Wrath", "Open now, until {0}", "{0} - {1}", "{0}: {1}", ", ", "{0} or {1}",
                                       "Order goods from the looters: talk to {0} at the {1} and pay with {2} ({3}).",
                                       "Davy the Dagger",
                                       "Rebuild destroyed houses in town to get {0}. Deliver them to {1} at the {2} every <sprite name=\"day_lust\"> to attract new people: this raises <sprite name=\"reputation-citizens\"> and your maximum <sprite name=\"happiness\"> limit.",
                                       "Green Scrolls",
                                       "Corpse delivery: tell {0} at the {1} how many corpses the donkey should bring you this week ({2}).",
                                       "Agatha, the Nun",
                                       "Place Newspapers and Charged Hypno Devices on the PR Machine every <sprite name=\"day_gluttony\"> to increase your zombie limit for the week.",
                                       "Every <sprite name=\"day_envy\"> new blue crystals appear near the Goddess statue: collect them.",
                                       "During <sprite name=\"day_envy\"> the Resurrection Lab is powered. Use the Resurrection Device to bring zombies back to life."},
            ["de"]    = new string[] { "Völlerei", "Trägheit", "Lust", "Neid", "Hochmut", "Zorn", "Jetzt geöffnet, bis {0}", "{0} - {1}", "{0}: {1}", ", ", "{0} oder {1}",
                                       "Waren bei den Plünderern bestellen: Sprich mit {0} im {1} und bezahle mit {2} ({3}).",
                                       "Davey dem Dolch",
                                       "Baue zerstörte Häuser in der Stadt wieder auf, um {0} zu erhalten. Bringe sie jeden <sprite name=\"day_lust\"> zu {1} im {2}, um neue Einwohner anzulocken: Das erhöht deinen <sprite name=\"reputation-citizens\"> und dein maximales <sprite name=\"happiness\">.",
                                       "grüne Schriftrollen",
                                       "Leichenlieferung: Sag {0} an der {1}, wie viele Leichen dir der Esel diese Woche bringen soll ({2}).",
                                       "Agatha, der Nonne",
                                       "Lege Zeitungen und aufgeladene Hypno-Geräte jeden <sprite name=\"day_gluttony\"> auf die PR-Maschine, um dein Zombie-Limit für die Woche zu erhöhen.",
                                       "Jeden <sprite name=\"day_envy\"> erscheinen neue blaue Kristalle in der Nähe der Göttinnenstatue: Sammle sie ein.",
                                       "Während <sprite name=\"day_envy\"> ist das Auferstehungslabor mit Strom versorgt. Nutze das Wiederbelebungsgerät, um Zombies wieder zum Leben zu erwecken."},
            ["fr"]    = new string[] { "Gourmandise", "Paresse", "Luxure", "Jalousie", "Orgueil", "Colère", "Ouvert maintenant, jusqu'à {0}", "{0} - {1}", "{0} : {1}", ", ", "{0} ou {1}",
                                       "Commander des marchandises aux Pillards : parlez à {0} au {1} et payez en {2} ({3}).",
                                       "Davy la Dague",
                                       "Réhabilitez les maisons détruites de la Ville pour obtenir des {0}. Livrez-les à {1} au {2} tous les <sprite name=\"day_lust\"> pour attirer de nouveaux citoyens : cela augmente la <sprite name=\"reputation-citizens\"> et votre limite maximale de <sprite name=\"happiness\">.",
                                       "Parchemins Verts",
                                       "Livraison de corps : indiquez à {0}, au {1}, combien de cadavres l'Âne doit vous apporter cette semaine ({2}).",
                                       "Agatha, la Nonne",
                                       "Placez des Journaux et des Hypno-Bidules Chargés sur la Machine de RP tous les <sprite name=\"day_gluttony\"> afin d'augmenter votre limite de zombies pour la semaine.",
                                       "Tous les <sprite name=\"day_envy\">, de nouveaux Cristaux Bleus apparaissent près de la statue de la Déesse : récoltez-les.",
                                       "Chaque <sprite name=\"day_envy\">, le Labo de Résurrection est alimenté en énergie. Utilisez le Dispositif de Résurrection afin de ramener des zombies à la vie."},
            ["es"]    = new string[] { "Gula", "Pereza", "Lujuria", "Envidia", "Orgullo", "Ira", "Abierto ahora, hasta las {0}", "{0} - {1}", "{0}: {1}", ", ", "{0} o {1}",
                                       "Encarga mercancía a los saqueadores: habla con {0} en el {1} y paga con {2} ({3}).",
                                       "Davey Dagas",
                                       "Restaura las casas destruidas de La Ciudad para conseguir {0}. Llévaselos a {1}, en el {2}, cada <sprite name=\"day_lust\"> para atraer gente nueva: esto aumenta tu <sprite name=\"reputation-citizens\"> y el límite máximo de <sprite name=\"happiness\">.",
                                       "pergaminos verdes",
                                       "Entrega de cadáveres: dile a {0}, en el {1}, cuántos cadáveres debe traerte el asno esta semana ({2}).",
                                       "Ágata, la monja",
                                       "Pon periódicos y dispositivos de hipnosis cargados en la máquina de RR. PP. cada <sprite name=\"day_gluttony\"> para aumentar tu límite de zombis de la semana.",
                                       "Cada <sprite name=\"day_envy\"> aparecen nuevos cristales azules cerca de la estatua de la diosa: recógelos.",
                                       "Durante los <sprite name=\"day_envy\">, el laboratorio de resurrección tendrá corriente. Usa el dispositivo de resurrección para traer a los zombis de vuelta a la vida."},
            ["pt-br"] = new string[] { "Gula", "Preguiça", "Luxúria", "Inveja", "Orgulho", "Ira", "Aberto agora, até {0}", "{0} - {1}", "{0}: {1}", ", ", "{0} ou {1}",
                                       "Encomende mercadorias dos saqueadores: fale com {0}, no {1}, e pague com {2} ({3}).",
                                       "Orlando, Olha a Faca",
                                       "Restaure as casas destruídas do povoado para obter {0}. Entregue-os à {1}, no {2}, todo <sprite name=\"day_lust\"> para atrair gente nova: isso aumenta <sprite name=\"reputation-citizens\"> e o seu limite máximo de <sprite name=\"happiness\">.",
                                       "Pergaminhos de residência",
                                       "Entrega de corpos: diga à {0}, na {1}, quantos corpos o Burro deve trazer para você nesta semana ({2}).",
                                       "Agatha, a Freira",
                                       "Coloque Jornais e Dispositivos Hipnóticos Carregados na Máquina de RP todo <sprite name=\"day_gluttony\"> para aumentar o seu limite de zumbis da semana.",
                                       "Todo <sprite name=\"day_envy\"> surgem novos cristais azuis perto da estátua da Deusa: colete-os.",
                                       "Durante <sprite name=\"day_envy\">, o Laboratório de Ressurreição recebe energia. Use o Dispositivo de Ressurreição para trazer zumbis de volta à vida."},
            ["pl"]    = new string[] { "Obżarstwo", "Lenistwo", "Nieczystość", "Zazdrość", "Pycha", "Gniew", "Teraz otwarte, do {0}", "{0} - {1}", "{0}: {1}", ", ", "{0} lub {1}",
                                       "Zamawiaj towary u grabieżców: zanieś {2} {0} w klubie portowym i wybierz zamówienie ({3}).",
                                       "Dźgającemu Davy'emu",
                                       "Odbudowuj zniszczone domy w mieście, aby zdobywać {0}. W każdy <sprite name=\"day_lust\"> oddawaj je w klubie portowym, gdzie {1} sprowadza za nie nowych ludzi: to zwiększa <sprite name=\"reputation-citizens\"> i maksymalne <sprite name=\"happiness\">.",
                                       "zielone zwoje",
                                       "Dostawa zwłok: udaj się na {1} i powiedz {0}, ile zwłok ma ci w tym tygodniu przywieźć osioł ({2}).",
                                       "zakonnicy Agacie",
                                       "Umieszczaj gazety i naładowane hipnourządzenia na maszynie do redukcji paniki w każdy <sprite name=\"day_gluttony\">, by zwiększyć limit zombie na cały tydzień.",
                                       "W każdy <sprite name=\"day_envy\"> w pobliżu świątyni bogini pojawiają się nowe niebieskie kryształy: zbierz je.",
                                       "W <sprite name=\"day_envy\"> laboratorium do wskrzeszania jest zasilane. Użyj urządzenia do wskrzeszania, by wskrzeszać zombie."},
            ["ru"]    = new string[] { "Чревоугодие", "Уныние", "Похоть", "Зависть", "Гордыня", "Гнев", "Сейчас открыто до {0}", "с {0} до {1}", "{0}: {1}", ", ", "{0} или {1}",
                                       "Заказ товаров у мародёров: отнесите {2} {0} в «{1}» и выберите заказ ({3}).",
                                       "Дейви Кинжалу",
                                       "Восстанавливайте разрушенные дома в городе, чтобы получать {0}. Каждую неделю в этот день — <sprite name=\"day_lust\"> — относите их в «{2}», где их принимает {1}, чтобы привлечь новых жителей: это увеличивает значение показателя <sprite name=\"reputation-citizens\"> и максимальный уровень показателя <sprite name=\"happiness\">.",
                                       "зелёные свитки",
                                       "Доставка трупов: приходите на {1} и скажите {0}, сколько трупов Ослик должен привезти вам на этой неделе ({2}).",
                                       "монашке Агате",
                                       "=",
                                       "Каждый раз в день <sprite name=\"day_envy\"> возле статуи Богини появляются новые синие кристаллы: соберите их.",
                                       "Зал воскрешения снабжается энергией только в день <sprite name=\"day_envy\">. Используйте устройство для воскрешения, чтобы вернуть зомби к жизни."},
            ["tr"]    = new string[] { "Oburluk", "Tembellik", "Şehvet", "Kıskançlık", "Kibir", "Öfke", "Şu an açık, kapanış {0}", "{0} - {1}", "{0}: {1}", ", ", "{0} veya {1}",
                                       "Yağmacılardan mal sipariş et: {1}'ndeki {0} ile konuş ve {2} ile öde ({3}).",
                                       "Hançer Davy",
                                       "{0} almak için Kasaba'daki yıkık evleri onar. Yeni insanlar çekmek için bunları her <sprite name=\"day_lust\"> günü {2}'ndeki {1}'ya götür: bu, <sprite name=\"reputation-citizens\"> ve maksimum <sprite name=\"happiness\"> sınırını artırır.",
                                       "Yeşil Parşömen",
                                       "Ceset teslimatı: {1}'ndaki {0}'ya, eşeğin bu hafta sana kaç ceset getirmesi gerektiğini söyle ({2}).",
                                       "Rahibe Agatha",
                                       "Haftalık zombi sınırını artırmak için her <sprite name=\"day_gluttony\"> günü PR Makinesi'ne Gazete ve Şarjlı Hipnomatik yerleştir.",
                                       "Her <sprite name=\"day_envy\"> günü Tanrıça heykelinin yakınında yeni mavi kristaller belirir: onları topla.",
                                       "<sprite name=\"day_envy\"> süresince Diriltme Laboratuvarı'nda elektrik bulunur. Diriltme Cihazını kullanarak zombileri hayata döndür."},
            ["ja"]    = new string[] { "暴食", "怠惰", "色欲", "嫉妬", "傲慢", "憤怒", "現在利用可能（{0}まで）", "{0}～{1}", "{0}：{1}", "、", "{0}、または{1}",
                                       "泥棒に品物を依頼する：{1}にいる{0}に話しかけ、{2}で支払う（{3}）。",
                                       "ダガーの達人デイヴィー",
                                       "町の壊れた家を修復すると、{0}がもらえる。それを毎週<sprite name=\"day_lust\">に{2}にいる{1}に届けると、新しい住民がやってきて、<sprite name=\"reputation-citizens\"> が上がり、<sprite name=\"happiness\"> の上限も増える。",
                                       "グリーンの巻物",
                                       "死体の配達：{1}にいる{0}に、今週ロバに運ばせる死体の数を伝える（{2}）。",
                                       "修道女のアガサ",
                                       "毎週<sprite name=\"day_gluttony\">、PR マシンに新聞とチャージした催眠装置を配置することで、その週のゾンビ上限を上げることができる。",
                                       "毎週<sprite name=\"day_envy\">に女神像の近くに新しい青いクリスタルが現れる。集めよう。",
                                       "<sprite name=\"day_envy\">には復活ラボに電力が供給される。復活装置を使ってゾンビを生き返らせよう。"},
            ["ko"]    = new string[] { "식탐", "나태", "욕망", "질투", "오만", "분노", "지금 가능, {0}까지", "{0} ~ {1}", "{0}: {1}", ", ", "{0} 또는 {1}",
                                       "약탈자에게 물품 주문: {1}에 있는 {0}에게 말을 걸고 {2}로 지불하세요({3}).",
                                       "단검잡이 데비",
                                       "마을의 파괴된 집을 복원하면 {0}를 얻을 수 있습니다. <sprite name=\"day_lust\">마다 {2}에 있는 {1}에게 두루마리를 배달하여 새로운 주민을 불러들이세요. 그러면 <sprite name=\"reputation-citizens\">을(를) 올리고 <sprite name=\"happiness\"> 최대 한도를 높일 수 있습니다.",
                                       "녹색 두루마리",
                                       "시체 운반: {1}에 있는 {0}에게 이번 주에 당나귀가 가져다줄 시체의 수를 알려 주세요({2}).",
                                       "수녀 애거서",
                                       "주간 좀비 한도를 늘리려면 <sprite name=\"day_gluttony\">마다 PR 장치에 신문과 충전된 최면 장치를 배치하세요.",
                                       "<sprite name=\"day_envy\">마다 여신상 근처에 새로운 푸른 수정이 나타납니다. 수정을 획득하세요.",
                                       "<sprite name=\"day_envy\"> 동안 부활 실험실에 전력이 공급됩니다. 부활 장치로 좀비를 부활시키세요."},
            ["zh-cn"] = new string[] { "暴食", "怠惰", "色欲", "嫉妒", "傲慢", "愤怒", "开放中，直到{0}", "{0}至{1}", "{0}：{1}", "、", "{0}或{1}",
                                       "向劫掠者订购物品：与{1}的{0}交谈，并用{2}支付（{3}）。",
                                       "匕首戴维",
                                       "修复镇上被毁的房屋即可获得{0}。每隔<sprite name=\"day_lust\">把它们交给{2}的{1}，即可吸引新居民：这会提升<sprite name=\"reputation-citizens\">，并提高你的<sprite name=\"happiness\">上限。",
                                       "绿卷轴",
                                       "尸体运送：告诉{1}的{0}，本周毛驴要给你送来多少具尸体（{2}）。",
                                       "修女阿加莎",
                                       "每隔<sprite name=\"day_gluttony\">将报纸和充能催眠装置放到恐慌消减机上，即可提升本周僵尸上限。",
                                       "每逢<sprite name=\"day_envy\">，女神雕像附近都会出现新的蓝色水晶，记得收集。",
                                       "在<sprite name=\"day_envy\">期间，复活实验室会通电。使用复活装置将僵尸复活。"}
        };

        // ---------------------------------------------------------------- implementation

        private static readonly HashSet<string> KeySet = new HashSet<string>(Keys, StringComparer.Ordinal);
        /// <summary>
        /// Static field initializers run in textual order, so `Keys` and `Table` must stay declared
        /// above `KeySet` and `Texts`. Otherwise these two would be built from null arrays.
        /// `KeySet` uses ordinal comparison, so `Has` matches keys only by exact case and spelling;
        /// "Week_Sep" is not a member.
        /// </summary>
        private static readonly StringTable Texts = new StringTable(Keys, Table);

        /// <summary>Sentinel value for the strings that already exist with this text otherwise.</summary>
        internal const string GameOwn = "=";

        /// <summary>Whether the key is one of this table's.</summary>
        internal static bool Has(string key) => KeySet.Contains(key);

        /// <summary>Whether the active language has its own row in this table.</summary>
        internal static bool HasOwnRow => Table.ContainsKey(StringTable.CurrentLanguage);

        /// <summary>
        /// Returns the text for `key` in the active language by delegating to the shared
        /// `StringTable`. Callers can test `Has(key)` first to learn whether the key belongs to
        /// this table at all.
        /// </summary>
        internal static string Get(string key) => Texts.Get(key);
        /// <summary>
        /// Fills the placeholders of the text for `key` with `args` in order. For example,
        /// `Format("week_window", "8:00", "18:00")` gives "8:00 - 18:00" with the English row, "с
        /// 8:00 до 18:00" with the Russian one and "8:00～18:00" with the Japanese one.
        /// `week_looters` references {0} through {3}, so it expects four arguments.
        /// `week_new_people` and `week_nun` reference {0} through {2}, so they expect three.
        /// </summary>
        internal static string Format(string key, params object[] args) => Texts.Format(key, args);
    }
}
