/*
 * Holds the zombie card's display strings in eleven languages and routes every lookup through one
 * MelviRix.StringTable built from them. Keys names each string once. Table maps each language code
 * to a plain array of translations with no keys of its own, so a translation belongs to a key only
 * by its position. Get and Format forward to that shared Texts instance, and callers never touch
 * the arrays directly. The three static fields depend on each other and must stay in their
 * declared order, because C# initialises static fields from top to bottom.
 */
using MelviRix;

namespace Almanac;

/// <summary>
/// All owner-facing strings of the zombie card, with English fallbacks.
/// </summary>
internal static class ZombieCardText
{
    /// <summary>
    /// Hands the key straight to Texts and returns what the table gives back. What a key missing
    /// from Keys, or a language missing from Table, produces is decided inside StringTable, not
    /// here. Use it for strings without placeholders, such as "f_status" (English "Status") or
    /// "w_nobody" (English "nobody"), because no arguments are passed along.
    /// </summary>
    internal static string Get(string key) => Texts.Get(key);
    /// <summary>
    /// Forwards the key and args unchanged to Texts.Format, for strings that contain {0}-style
    /// placeholders. The meaning of each argument index is fixed per key, not by word order. For
    /// "b_free", English reads "{0} of {1} slots free" while Turkish reads "{1} yuvadan {0} boş",
    /// so a caller passing (3, 8) puts the free count in {0} and the total in {1} in every
    /// language. Swapping a call's arguments therefore breaks all translations at once, while a
    /// translator may move placeholders freely.
    /// </summary>
    internal static string Format(string key, params object[] args) => Texts.Format(key, args);

    /// <summary>
    /// Key identifiers in table order: a key's index here is the index of its text in every Table
    /// array. The list has 62 keys, so "f_status" is index 0 and matches "Status", and "tip_item"
    /// is index 61 and matches "Open this item's card" in the English array. A new key must go in
    /// at the same position here and in each language array. Otherwise every later string shifts
    /// onto the wrong key without any error. Removing a key needs the same care. Each identifier
    /// should appear only once, or two indices would share one name.
    /// </summary>
    private static readonly string[] Keys =
    {
        // Field names.
        "f_status", "f_job", "f_where", "f_station", "f_tool", "f_weapon",
        "f_armor", "f_collar", "f_skulls", "f_points", "f_squad",
        // Values that would otherwise be numbers on their own.
        "v_inactive", "v_attack", "v_power", "v_holds",
        // Equipment and talents.
        "e_title", "t_talents",
        "t_mastery", "t_tool_adds",
        // Perk rows.
        "p_learned_n", "p_learned", "p_inactive", "p_canbuy", "p_need_pts", "p_need_slot",
        "p_need_parent", "p_unknown", "p_none", "perks_in_window",
        // Body.
        "b_body", "b_organs", "b_missing", "b_mistake", "b_better", "b_needs_collar",
        "b_swap_note", "b_also", "b_pocket", "b_carried", "b_free",
        // "Who can work where".
        "w_fits", "w_here", "w_speed", "w_top", "w_needs_m", "w_needs_tool",
        "w_nobody", "w_keeper", "w_unknown", "w_none", "w_tip_row", "w_tip_top", "w_tip_here",
        // Resurrect.
        "r_ready", "r_of", "r_one_more",
        "r_collars", "r_bodies", "r_morgue", "r_none",
        "r_no_collar",
        "tip_item",
    };

    /// <summary>
    /// Translations keyed by language code, each read position by position against Keys rather than
    /// by name. Because nothing but order links a text to its key, an array that is one entry short
    /// or long misplaces every string after the gap. Identical texts under different keys are
    /// expected and must stay separate entries. Examples are Korean "없음" for both "b_missing" and
    /// "w_nobody", and French "Corps" for both "b_body" and "r_bodies". Merging them would shift
    /// the rest. Placeholder numbers must survive translation even when words move. For
    /// "w_needs_m", English "needs {0} {1}, has {2}" and Chinese "需要{0}{1}，现有{2}" keep all three
    /// slots. Codes are lowercase, and only "pt-br" and "zh-cn" carry a region suffix.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Table =
        new System.Collections.Generic.Dictionary<string, string[]>
    {
        ["en"] = new[] {
            "Status", "Job", "Where", "Station", "Tool", "Weapon", "Armor", "Collar", "Skulls", "Points", "Squad",
            "{0}, {1} inactive", "attack {0}", "+{0} squad power", "holds {0}",
            "Equipment", "Talents", "Mastery", "tool +{0}", "{0} learned",
            "Learned", "Learned, inactive (needs a red skull)", "Can buy", "Needs {0} more {1}",
            "Needs a free perk slot {0}", "Learn {0} first", "Not known yet", "No perks to show for this talent.",
            "Perks are bought in the zombie's own window: walk to it and use {0}.",
            "Body", "Organs", "missing", "a surgeon's mistake", "Better ones you own",
            "needs a better collar", "Organs are swapped at an autopsy table.",
            "Also in the body", "Pocket", "Carried", "{0} of {1} slots free",
            "Who fits", "Workers here", "x{0} speed", "top quality {0}", "needs {0} {1}, has {2}",
            "needs a tool: {0}", "nobody", "you", "a worker not listed",
            "None of your zombies can work this yet.",
            "At {0}: mastery {1}, the recipe asks {2}.",
            "A zombie never fails a step, so it always makes a star recipe's top quality.",
            "Every station of this blueprint in your areas and who works it.",
            "Ready to raise", "{0} of {1}", "Raising one more: {0} / {1}",
            "Collars", "Bodies", "Morgue", "No bodies in your morgue, on your tables or with you.",
            "no collar holds it", "Open this item's card",
        },
        ["de"] = new[] {
            "Status", "Arbeit", "Wo", "Station", "Werkzeug", "Waffe", "Rüstung", "Halsband", "Schädel", "Punkte", "Trupp",
            "{0}, {1} inaktiv", "Angriff {0}", "+{0} Truppstärke", "hält {0}",
            "Ausrüstung", "Talente", "Meisterschaft", "Werkzeug +{0}", "{0} gelernt",
            "Gelernt", "Gelernt, inaktiv (braucht einen roten Schädel)", "Kann gekauft werden", "Braucht noch {0} {1}",
            "Braucht einen freien Perk-Platz {0}", "Erst {0} lernen", "Noch unbekannt", "Für dieses Talent gibt es keine Perks zu zeigen.",
            "Perks kauft man im Fenster des Zombies selbst: Geh zu ihm und nutze {0}.",
            "Körper", "Organe", "fehlt", "ein Fehler des Chirurgen", "Bessere, die du hast",
            "braucht ein besseres Halsband", "Organe werden an einem Seziertisch getauscht.",
            "Außerdem im Körper", "Tasche", "Getragen", "{0} von {1} Plätzen frei",
            "Wer passt", "Arbeiter hier", "x{0} Tempo", "beste Qualität {0}", "braucht {0} {1}, hat {2}",
            "braucht ein Werkzeug: {0}", "niemand", "du", "ein nicht gelisteter Arbeiter",
            "Noch keiner deiner Zombies kann das.",
            "An {0}: Meisterschaft {1}, das Rezept verlangt {2}.",
            "Ein Zombie verfehlt nie einen Schritt, darum erreicht er bei einem Sternrezept immer die beste Qualität.",
            "Jede Station dieses Bauplans in deinen Gebieten und wer dort arbeitet.",
            "Bereit zum Erwecken", "{0} von {1}", "Noch einen erwecken: {0} / {1}",
            "Halsbänder", "Leichen", "Leichenhalle", "Keine Leichen in deiner Leichenhalle, auf deinen Tischen oder bei dir.",
            "kein Halsband hält sie", "Die Karte dieses Gegenstands öffnen",
        },
        ["fr"] = new[] {
            "État", "Travail", "Où", "Poste", "Outil", "Arme", "Armure", "Collier", "Crânes", "Points", "Escadron",
            "{0}, {1} inactifs", "attaque {0}", "+{0} de puissance d'escadron", "tient {0}",
            "Équipement", "Aptitudes", "Maîtrise", "outil +{0}", "{0} appris",
            "Appris", "Appris, inactif (il faut un crâne rouge)", "Peut l'acheter", "Il faut encore {0} {1}",
            "Il faut un emplacement de talent libre {0}", "Apprenez d'abord {0}", "Pas encore connu", "Aucun talent à afficher pour cette aptitude.",
            "Les talents s'achètent dans la fenêtre du zombie : allez le voir et utilisez {0}.",
            "Corps", "Organes", "manquant", "une erreur de chirurgien", "Meilleurs que vous possédez",
            "il faut un meilleur collier", "Les organes s'échangent sur une table d'autopsie.",
            "Aussi dans le corps", "Poche", "Porté", "{0} emplacements libres sur {1}",
            "Qui convient", "Ouvriers ici", "vitesse x{0}", "qualité max {0}", "il faut {0} {1}, a {2}",
            "il faut un outil : {0}", "personne", "vous", "un ouvrier non listé",
            "Aucun de vos zombies ne peut encore faire ceci.",
            "À {0} : maîtrise {1}, la recette demande {2}.",
            "Un zombie ne rate jamais une étape : il obtient toujours la qualité max d'une recette à étoiles.",
            "Chaque poste de ce plan dans vos zones et qui y travaille.",
            "Prêts à ressusciter", "{0} sur {1}", "En ressusciter un de plus : {0} / {1}",
            "Colliers", "Corps", "Morgue", "Aucun corps dans votre morgue, sur vos tables ou sur vous.",
            "aucun collier ne le tient", "Ouvrir la fiche de cet objet",
        },
        ["es"] = new[] {
            "Estado", "Trabajo", "Dónde", "Puesto", "Herramienta", "Arma", "Armadura", "Collar", "Calaveras", "Puntos", "Escuadrón",
            "{0}, {1} inactivas", "ataque {0}", "+{0} de poder de escuadrón", "aguanta {0}",
            "Equipo", "Talentos", "Maestría", "herramienta +{0}", "{0} aprendidas",
            "Aprendida", "Aprendida, inactiva (falta una calavera roja)", "Se puede comprar", "Faltan {0} {1}",
            "Falta un hueco de ventaja libre {0}", "Primero aprende {0}", "Aún desconocida", "No hay ventajas que mostrar para este talento.",
            "Las ventajas se compran en la ventana del propio zombi: ve hasta él y usa {0}.",
            "Cuerpo", "Órganos", "falta", "un error del cirujano", "Mejores que tienes",
            "necesita un collar mejor", "Los órganos se cambian en una mesa de autopsias.",
            "También en el cuerpo", "Bolsillo", "Cargado", "{0} de {1} huecos libres",
            "Quién sirve", "Trabajadores aquí", "velocidad x{0}", "calidad máxima {0}", "necesita {0} {1}, tiene {2}",
            "necesita una herramienta: {0}", "nadie", "tú", "un trabajador no listado",
            "Ninguno de tus zombis puede hacer esto aún.",
            "En {0}: maestría {1}, la receta pide {2}.",
            "Un zombi nunca falla un paso, así que siempre logra la calidad máxima de una receta con estrellas.",
            "Cada puesto de este plano en tus zonas y quién trabaja en él.",
            "Listos para resucitar", "{0} de {1}", "Resucitar uno más: {0} / {1}",
            "Collares", "Cuerpos", "Morgue", "No hay cuerpos en tu morgue, en tus mesas ni contigo.",
            "ningún collar lo aguanta", "Abrir la ficha de este objeto",
        },
        ["pt-br"] = new[] {
            "Estado", "Trabalho", "Onde", "Estação", "Ferramenta", "Arma", "Armadura", "Coleira", "Caveiras", "Pontos", "Grupo",
            "{0}, {1} inativas", "ataque {0}", "+{0} de poder do grupo", "suporta {0}",
            "Equipamento", "Talentos", "Maestria", "ferramenta +{0}", "{0} aprendidas",
            "Aprendida", "Aprendida, inativa (precisa de uma caveira vermelha)", "Pode comprar", "Faltam {0} {1}",
            "Precisa de um espaço de vantagem livre {0}", "Aprenda {0} primeiro", "Ainda desconhecida", "Nenhuma vantagem para mostrar neste talento.",
            "As vantagens são compradas na janela do próprio zumbi: vá até ele e use {0}.",
            "Corpo", "Órgãos", "faltando", "um erro do cirurgião", "Melhores que você tem",
            "precisa de uma coleira melhor", "Os órgãos são trocados em uma mesa de autópsia.",
            "Também no corpo", "Bolso", "Carregado", "{0} de {1} espaços livres",
            "Quem serve", "Trabalhadores aqui", "velocidade x{0}", "qualidade máxima {0}", "precisa de {0} {1}, tem {2}",
            "precisa de uma ferramenta: {0}", "ninguém", "você", "um trabalhador não listado",
            "Nenhum dos seus zumbis pode fazer isso ainda.",
            "Em {0}: maestria {1}, a receita pede {2}.",
            "Um zumbi nunca erra uma etapa, então sempre alcança a qualidade máxima de uma receita com estrelas.",
            "Cada estação desta planta nas suas áreas e quem trabalha nela.",
            "Prontos para ressuscitar", "{0} de {1}", "Ressuscitar mais um: {0} / {1}",
            "Coleiras", "Corpos", "Necrotério", "Nenhum corpo no seu necrotério, nas suas mesas ou com você.",
            "nenhuma coleira o suporta", "Abrir a ficha deste item",
        },
        ["pl"] = new[] {
            "Stan", "Praca", "Gdzie", "Stanowisko", "Narzędzie", "Broń", "Pancerz", "Obroża", "Czaszki", "Punkty", "Oddział",
            "{0}, nieaktywne: {1}", "atak {0}", "+{0} siły oddziału", "mieści {0}",
            "Wyposażenie", "Talenty", "Mistrzostwo", "narzędzie +{0}", "nauczone: {0}",
            "Nauczony", "Nauczony, nieaktywny (brak czerwonej czaszki)", "Można kupić", "Brakuje {0} {1}",
            "Potrzebne wolne miejsce na atut {0}", "Najpierw naucz się: {0}", "Jeszcze nieznany", "Brak atutów do pokazania dla tego talentu.",
            "Atuty kupuje się w oknie samego zombie: podejdź do niego i użyj {0}.",
            "Ciało", "Organy", "brak", "błąd chirurga", "Lepsze, które masz",
            "wymaga lepszej obroży", "Organy wymienia się na stole sekcyjnym.",
            "Również w ciele", "Kieszeń", "Niesione", "Wolne miejsca: {0} z {1}",
            "Kto pasuje", "Pracownicy tutaj", "szybkość x{0}", "najwyższa jakość {0}", "potrzeba {0} {1}, ma {2}",
            "potrzebne narzędzie: {0}", "nikt", "ty", "pracownik spoza listy",
            "Żaden z twoich zombie jeszcze tego nie zrobi.",
            "{0}: mistrzostwo {1}, przepis wymaga {2}.",
            "Zombie nigdy nie myli się w kroku, więc zawsze osiąga najwyższą jakość przepisu z gwiazdkami.",
            "Każde stanowisko z tego planu w twoich obszarach i kto przy nim pracuje.",
            "Gotowe do wskrzeszenia", "{0} z {1}", "Wskrzeszenie jeszcze jednego: {0} / {1}",
            "Obroże", "Ciała", "Kostnica", "Brak ciał w twojej kostnicy, na stołach ani przy tobie.",
            "żadna obroża go nie utrzyma", "Otwórz kartę tego przedmiotu",
        },
        ["ru"] = new[] {
            "Состояние", "Работа", "Где", "Станция", "Инструмент", "Оружие", "Броня", "Ошейник", "Черепа", "Очки", "Отряд",
            "{0}, неактивных: {1}", "атака {0}", "+{0} к силе отряда", "держит {0}",
            "Снаряжение", "Таланты", "Навык", "инструмент +{0}", "выучено: {0}",
            "Выучена", "Выучена, неактивна (нужен красный череп)", "Можно купить", "Не хватает {0} {1}",
            "Нужна свободная ячейка способности {0}", "Сначала выучите: {0}", "Пока неизвестна", "Для этого таланта нет способностей.",
            "Способности покупаются в окне самого зомби: подойдите к нему и нажмите {0}.",
            "Тело", "Органы", "нет", "ошибка хирурга", "Лучше, из ваших",
            "нужен ошейник получше", "Органы меняют на столе для вскрытия.",
            "Также в теле", "Карман", "Несёт", "Свободно ячеек: {0} из {1}",
            "Кто подходит", "Рабочие здесь", "скорость x{0}", "лучшее качество {0}", "нужно {0} {1}, есть {2}",
            "нужен инструмент: {0}", "никого", "вы", "рабочий не из списка",
            "Пока никто из ваших зомби не может это делать.",
            "{0}: навык {1}, рецепт требует {2}.",
            "Зомби никогда не ошибается на шаге, поэтому всегда достигает лучшего качества рецепта со звёздами.",
            "Все станции по этому чертежу в ваших областях и кто на них работает.",
            "Готовы к воскрешению", "{0} из {1}", "Воскресить ещё одного: {0} / {1}",
            "Ошейники", "Тела", "Морг", "Нет тел в морге, на ваших столах или у вас.",
            "ни один ошейник не выдержит", "Открыть карточку этого предмета",
        },
        ["tr"] = new[] {
            "Durum", "İş", "Nerede", "İstasyon", "Alet", "Silah", "Zırh", "Tasma", "Kafatasları", "Puanlar", "Birlik",
            "{0}, {1} etkin değil", "saldırı {0}", "+{0} birlik gücü", "taşır: {0}",
            "Teçhizat", "Yetenekler", "Ustalık", "alet +{0}", "{0} öğrenildi",
            "Öğrenildi", "Öğrenildi, etkin değil (kırmızı kafatası gerekli)", "Satın alınabilir", "{0} {1} daha gerekli",
            "Boş bir avantaj yuvası gerekli {0}", "Önce {0} öğren", "Henüz bilinmiyor", "Bu yetenek için gösterilecek avantaj yok.",
            "Avantajlar zombinin kendi penceresinden alınır: Yanına git ve {0} kullan.",
            "Beden", "Organlar", "eksik", "cerrah hatası", "Sende olan daha iyileri",
            "daha iyi bir tasma gerekli", "Organlar otopsi masasında değiştirilir.",
            "Bedende ayrıca", "Cep", "Taşınan", "{1} yuvadan {0} boş",
            "Kim uygun", "Burada çalışanlar", "x{0} hız", "en iyi kalite {0}", "{0} {1} gerekli, {2} var",
            "alet gerekli: {0}", "kimse", "sen", "listede olmayan bir işçi",
            "Zombilerinden hiçbiri bunu henüz yapamıyor.",
            "{0}: ustalık {1}, tarif {2} istiyor.",
            "Zombi hiçbir adımı kaçırmaz, bu yüzden yıldızlı bir tarifte hep en iyi kaliteye ulaşır.",
            "Bölgelerindeki bu plana ait her istasyon ve orada kimin çalıştığı.",
            "Diriltmeye hazır", "{1} içinden {0}", "Bir tane daha diriltmek: {0} / {1}",
            "Tasmalar", "Cesetler", "Morg", "Morgunda, masalarında ya da üzerinde ceset yok.",
            "hiçbir tasma taşıyamaz", "Bu eşyanın kartını aç",
        },
        ["ja"] = new[] {
            "状態", "仕事", "場所", "作業台", "道具", "武器", "防具", "首輪", "ドクロ", "ポイント", "部隊",
            "{0}、無効{1}", "攻撃{0}", "部隊戦力+{0}", "許容{0}",
            "装備", "才能", "習熟度", "道具+{0}", "習得{0}",
            "習得済み", "習得済み・無効（赤いドクロが必要）", "購入可能", "あと{0}{1}必要",
            "パークの空き枠が必要{0}", "先に{0}を習得", "まだ不明", "この才能に表示できるパークはありません。",
            "パークはゾンビ本人のウィンドウで購入します：そばまで行き{0}を使ってください。",
            "体", "臓器", "なし", "外科医のミス", "手持ちのより良いもの",
            "より良い首輪が必要", "臓器は検死台で交換します。",
            "体の中のその他", "ポケット", "運搬中", "空き{0} / {1}枠",
            "適任者", "ここの作業員", "速度x{0}", "最高品質{0}", "{0}{1}が必要、現在{2}",
            "道具が必要：{0}", "なし", "あなた", "一覧にない作業員",
            "まだこれを作業できるゾンビはいません。",
            "{0}：習熟度{1}、レシピは{2}を要求。",
            "ゾンビは工程を失敗しないので、星付きレシピでは常に最高品質になります。",
            "この設計図の作業台（あなたのエリア内）とそこで働く者。",
            "蘇生可能", "{0} / {1}", "もう1体蘇生すると：{0} / {1}",
            "首輪", "死体", "死体安置所", "安置所にも台の上にも手元にも死体がありません。",
            "合う首輪がない", "このアイテムのカードを開く",
        },
        ["ko"] = new[] {
            "상태", "일", "위치", "작업대", "도구", "무기", "갑옷", "목줄", "해골", "포인트", "분대",
            "{0}, 비활성 {1}", "공격 {0}", "분대 전투력 +{0}", "허용 {0}",
            "장비", "재능", "숙달", "도구 +{0}", "{0}개 습득",
            "습득함", "습득함, 비활성(빨간 해골 필요)", "구매 가능", "{0} {1} 더 필요",
            "빈 특성 슬롯 필요 {0}", "먼저 {0} 습득", "아직 모름", "이 재능에 표시할 특성이 없습니다.",
            "특성은 좀비의 창에서 구매합니다. 좀비에게 가서 {0}을(를) 사용하세요.",
            "몸", "장기", "없음", "외과의의 실수", "가진 더 좋은 것",
            "더 좋은 목줄 필요", "장기는 부검대에서 교체합니다.",
            "몸에 있는 그 밖의 것", "주머니", "운반 중", "빈 슬롯 {0} / {1}",
            "적임자", "여기 일꾼", "속도 x{0}", "최고 품질 {0}", "{0} {1} 필요, 현재 {2}",
            "도구 필요: {0}", "없음", "당신", "목록에 없는 일꾼",
            "아직 이 일을 할 수 있는 좀비가 없습니다.",
            "{0}: 숙달 {1}, 레시피 요구 {2}.",
            "좀비는 단계를 실패하지 않으므로 별 레시피에서 항상 최고 품질을 냅니다.",
            "당신의 지역에 있는 이 설계도의 모든 작업대와 일하는 좀비.",
            "부활 준비됨", "{0} / {1}", "하나 더 부활하면: {0} / {1}",
            "목줄", "시체", "영안실", "영안실, 테이블, 손에 시체가 없습니다.",
            "맞는 목줄 없음", "이 아이템의 카드 열기",
        },
        ["zh-cn"] = new[] {
            "状态", "工作", "位置", "岗位", "工具", "武器", "护甲", "项圈", "骷髅", "点数", "小队",
            "{0}，{1}个未生效", "攻击 {0}", "小队战力+{0}", "容纳 {0}",
            "装备", "天赋", "精通", "工具+{0}", "已学 {0}",
            "已学", "已学，未生效（需要红骷髅）", "可购买", "还差 {0}{1}",
            "需要空闲特技栏 {0}", "先学 {0}", "尚未知晓", "这个天赋没有可显示的特技。",
            "特技要在僵尸自己的窗口中购买：走到它身边并使用{0}。",
            "身体", "器官", "缺失", "外科医生的失误", "你拥有的更好器官",
            "需要更好的项圈", "器官在验尸台上更换。",
            "身体里的其他物品", "口袋", "携带", "空闲栏位 {0} / {1}",
            "合适人选", "此处工人", "速度x{0}", "最高品质{0}", "需要{0}{1}，现有{2}",
            "需要工具：{0}", "无人", "你", "未列出的工人",
            "你的僵尸还没有能做这个的。",
            "{0}：精通{1}，配方要求{2}。",
            "僵尸从不失误，因此星级配方总能达到最高品质。",
            "你各区域中此蓝图的每个岗位及其工人。",
            "可以复活", "{0} / {1}", "再复活一个：{0} / {1}",
            "项圈", "尸体", "停尸房", "停尸房、台子上和你身上都没有尸体。",
            "没有能容纳它的项圈", "打开这个物品的卡片",
        },
    };

    /// <summary>
    /// Built once from Keys and Table, and the only path through which Get and Format reach any
    /// string. C# runs static field initialisers in the order they are written. This field must
    /// therefore stay below both Keys and Table, or the constructor would receive null for them
    /// when the class is first used. Adding a language means adding an array to Table only. Keys
    /// and this constructor call stay the same, provided the new array follows the same order and
    /// length.
    /// </summary>
    private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
}
