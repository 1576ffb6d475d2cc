/*
 * Holds the texts for quest hints, known-bug notes and the quest overview and pin list controls in
 * eleven languages, and answers lookups for them by a short string key. The key list and the
 * per-language arrays are passed together to one MelviRix.StringTable when the class is first
 * used. Both public methods forward to that one shared instance and add no logic of their own.
 * Callers use Get for fixed text and Format for text with {0} and {1} slots. The shown code never
 * writes to any of these fields after initialization, so every call reads the same data.
 */
using System.Collections.Generic;

namespace Almanac;

/// <summary>
/// The class is static, so it has no instances and no per-caller state. Its three static fields are
/// set up once by the runtime on first use of the type. Because the class is internal, only code in
/// the same assembly can ask for these texts. Any text the assembly needs from this set goes
/// through Get or Format, so a key string used by a caller must appear in Keys below.
/// </summary>
internal static class HintText
{
    /// <summary>
    /// Returns the text stored for key by passing it straight to the shared table. This method adds
    /// no check of its own. The choice of language, and the result for a key that is not in Keys,
    /// are left entirely to Texts. Use this method for entries without slots, such as "ov_none",
    /// whose English entry is "No quest in progress.". An entry that does hold slots, such as
    /// "talk_plain", comes back with "{0}" still in it unless it is fetched through Format instead.
    /// </summary>
    internal static string Get(string key) => Texts.Get(key);

    /// <summary>
    /// Forwards the key and arguments to the shared table for texts that hold numbered slots. Pass
    /// arguments in slot-number order, not in the order they are read in the sentence, because
    /// translations move the slots. For example, "talk_now" puts {0} before {1} in English ("Talk
    /// to {0}, who is in {1} right now."), but the Turkish and Japanese entries place {1} first.
    /// The same call with (name, area) fits every language. Elements may be null because the array
    /// is declared object?[].
    /// </summary>
    internal static string Format(string key, params object?[] args) => Texts.Format(key, args);

    /// <summary>
    /// Holds 40 lookup keys, grouped by the comments inside. The language arrays in Table hold no
    /// keys of their own; each one lists its 40 texts in exactly this order, so position is the
    /// only link from a text to its key. For example, "ov_open" is at index 23, and the English
    /// text at index 23 is "{0} open". The last key, "sw_lists_home", is at index 39. To add or
    /// remove a key, change the text at the same index in all eleven arrays, or every later entry
    /// in a language will line up with the wrong key.
    /// </summary>
    private static readonly string[] Keys =
    {
        "title", "title_next", "lead_step", "next",
        "talk_now", "talk_plain", "trig_sleep", "trig_fight", "trig_build",
        "patch", "patch_off", "bug_prayer", "bug_built_early", "bug_retreat",
        "bug_gunter", "bug_weekday", "bug_corpses", "bug_on_ground", "bug_lost_item",
        "sw_hints", "bug_doctor_blockage", "bug_albert_lab", "bug_table",
        // Quest overview window.
        "ov_open", "ov_more", "ov_show", "ov_hide", "ov_none", "sw_overlay",
        // Quest overview window and the wheel slice.
        "wheel_pq", "tip_unfold", "tip_fold", "tip_open",
        // Position and size of the pin list and quest list.
        "tip_fold_list", "tip_unfold_list", "pq_move", "pq_resize", "pq_put", "pq_cancel",
        // Reset the pinned-block layout.
        "sw_lists_home",
    };

    /// <summary>
    /// Maps a language code to that language's 40 texts, in Keys order. The codes are lowercase,
    /// and two carry a region part: "pt-br" and "zh-cn". The dictionary is created with the default
    /// string comparer, which matches exactly and case-sensitively, so "pt-BR" is a different key
    /// from "pt-br". Several languages wrap {0} in their own quotation marks, such as „{0}“, « {0}
    /// » and «{0}». An argument passed in for those slots should therefore be bare text. Different
    /// keys may share a text: "title" and "lead_step" both read "How to progress" in English.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        ["en"] = new[]
        {
            "How to progress", "How it goes on", "How to progress", "Next step",
            "Talk to {0}, who is in {1} right now.", "Talk to {0}.",
            "Sleep in your bed when you are tired. The story goes on when you wake up.",
            "Win the battle {0}.", "Build the {0}.",
            "",
            "That fix is switched off in your Unofficial Patch settings.",
            "The {0} is gone, so this sermon can never be held. This is a known game bug, and our Unofficial Patch mod puts a new one into your bag when you load the save.",
            "This was built before the quest asked for it, so the game never counts it. This is a known game bug, and our Unofficial Patch mod finishes the step when you load the save.",
            "After Retreat the battle stays gone until you load your save again. Our Unofficial Patch mod offers it again right away.",
            "{0} is stuck in the tower because of a known game bug. Walk to the boat at the main pier anyway, the visit still counts. Our Unofficial Patch mod sends him back to the boat.",
            "Today repeats yesterday's weekday because the game skipped a midnight, so today's events don't happen. This is a known game bug, and our Unofficial Patch mod repairs it when you load the save.",
            "Your corpses lost a level because an upgrade finished while a blessing was running. This is a known game bug, and our Unofficial Patch mod gives the level back when you load the save.",
            "The {0} is lying on the ground where you got it. Free a slot in your bag and walk to it, then it flies into your bag. If it fell out of reach, our Unofficial Patch mod puts it into your bag when you load the save.",
            "The {0} seems to be gone. Look in your chests first. If it is really lost, our Unofficial Patch mod puts it back into your bag when you load the save.",
            "Quest hints on the quest cards: what to do next, where to go and where to get things",
            "The {0} by the ladder was cleared before this step began, so the game never counts it. This is a known game bug, and our Unofficial Patch mod finishes the step the next time you climb down the ladder in your house.",
            "{0} is stuck in his locked lab because of a known game bug, so you can't show him the {1}. Our Unofficial Patch mod sends him back to the tower.",
            "The special table in the lab was switched off by a known game bug, so the zombie can't be placed on it. Our Unofficial Patch mod makes it usable again when you load the save.",
            "{0} open", "{0} more in the Almanac", "Show on screen", "Hide from screen",
            "No quest in progress.", "Quest overview on the screen",
            "Pins / {0}", "Unfold", "Fold", "Open in the Almanac",
            "Fold the list", "Unfold the list",
            "Move", "Resize", "Put down", "Cancel",
            "Pin list and quest list in their default place",
        },

        ["de"] = new[]
        {
            "So kommst du weiter", "Wie es weitergeht", "So kommst du weiter", "Nächster Schritt",
            "Sprich mit {0}, zurzeit im Bereich {1}.", "Sprich mit {0}.",
            "Schlaf in deinem Bett, wenn du müde bist. Die Geschichte geht weiter, wenn du aufwachst.",
            "Gewinne die Schlacht „{0}“.", "Baue „{0}“.",
            "",
            "Diese Korrektur ist in den Einstellungen von Unofficial Patch abgeschaltet.",
            "Der Gegenstand „{0}“ ist verschwunden, deshalb kann diese Predigt nie gehalten werden. Das ist ein bekannter Fehler des Spiels, und unsere Mod Unofficial Patch legt dir ein neues Exemplar ins Inventar, wenn du den Spielstand lädst.",
            "Das wurde gebaut, bevor die Aufgabe es verlangt hat, darum zählt das Spiel es nie. Das ist ein bekannter Fehler des Spiels, und unsere Mod Unofficial Patch schließt diesen Schritt ab, wenn du den Spielstand lädst.",
            "Nach einem Rückzug bleibt die Schlacht verschwunden, bis du deinen Spielstand neu lädst. Unsere Mod Unofficial Patch bietet sie sofort wieder an.",
            "{0} steckt wegen eines bekannten Fehlers des Spiels im Turm fest. Geh trotzdem zum Boot am Hauptkai, der Besuch zählt auch so. Unsere Mod Unofficial Patch schickt ihn zurück zum Boot.",
            "Heute ist noch einmal der Wochentag von gestern, weil das Spiel eine Mitternacht übersprungen hat. Die heutigen Ereignisse finden deshalb nicht statt. Das ist ein bekannter Fehler des Spiels, und unsere Mod Unofficial Patch behebt das, wenn du den Spielstand lädst.",
            "Deine Leichen haben eine Stufe verloren, weil eine Verbesserung fertig wurde, während ein Segen wirkte. Das ist ein bekannter Fehler des Spiels, und unsere Mod Unofficial Patch gibt dir die Stufe zurück, wenn du den Spielstand lädst.",
            "Der Gegenstand „{0}“ liegt dort auf dem Boden, wo du ihn bekommen hast. Mach in deinem Inventar einen Platz frei und geh hin, dann fliegt er hinein. Ist er außer Reichweite gefallen, legt ihn dir unsere Mod Unofficial Patch ins Inventar, wenn du den Spielstand lädst.",
            "Der Gegenstand „{0}“ scheint verschwunden zu sein. Sieh zuerst in deinen Kisten nach. Ist er wirklich weg, legt ihn dir unsere Mod Unofficial Patch wieder ins Inventar, wenn du den Spielstand lädst.",
            "Aufgabenhinweise auf den Aufgabenkarten, damit du weißt, was als Nächstes zu tun ist, wohin es geht und wo du Dinge bekommst",
            "Das Hindernis „{0}“ an der Leiter wurde weggeräumt, bevor dieser Schritt begann, darum zählt das Spiel es nie. Das ist ein bekannter Fehler des Spiels, und unsere Mod Unofficial Patch schließt den Schritt ab, wenn du das nächste Mal die Leiter in deinem Haus hinuntersteigst.",
            "{0} steckt wegen eines bekannten Fehlers des Spiels in seinem verschlossenen Labor fest, darum kannst du ihm den Gegenstand „{1}“ nicht zeigen. Unsere Mod Unofficial Patch schickt ihn zurück in den Turm.",
            "Der Spezialtisch im Labor wurde durch einen bekannten Fehler des Spiels abgeschaltet, darum lässt sich der Zombie nicht darauf legen. Unsere Mod Unofficial Patch macht ihn wieder benutzbar, wenn du den Spielstand lädst.",
            "{0} offen", "{0} weitere im Almanach", "Auf dem Bildschirm zeigen", "Vom Bildschirm nehmen",
            "Keine Aufgabe in Arbeit.", "Aufgabenübersicht auf dem Bildschirm",
            "Pins / {0}", "Aufklappen", "Zuklappen", "Im Almanach öffnen",
            "Liste zuklappen", "Liste aufklappen",
            "Verschieben", "Größe ändern", "Ablegen", "Abbrechen",
            "Merkliste und Questliste an ihrem Standardplatz",
        },

        ["fr"] = new[]
        {
            "Pour avancer", "La suite", "Pour avancer", "Étape suivante",
            "Parlez à {0}, actuellement dans la zone {1}.", "Parlez à {0}.",
            "Dormez dans votre lit quand vous êtes fatigué. L'histoire continue à votre réveil.",
            "Remportez la bataille « {0} ».", "Construisez « {0} ».",
            "",
            "Cette correction est désactivée dans les paramètres d'Unofficial Patch.",
            "L'objet « {0} » a disparu, ce sermon ne pourra donc jamais être prêché. C'est un bug connu du jeu, et notre mod Unofficial Patch place un nouvel exemplaire dans votre inventaire au chargement de la sauvegarde.",
            "Ceci a été construit avant que la quête ne le demande, le jeu ne le prend donc jamais en compte. C'est un bug connu du jeu, et notre mod Unofficial Patch termine cette étape au chargement de la sauvegarde.",
            "Après une retraite, la bataille ne réapparaît que lorsque vous rechargez votre sauvegarde. Notre mod Unofficial Patch la propose de nouveau tout de suite.",
            "{0} est coincé dans la tour à cause d'un bug connu du jeu. Allez quand même jusqu'au bateau du Quai Principal, la visite est bien prise en compte. Notre mod Unofficial Patch le renvoie au bateau.",
            "Aujourd'hui, c'est encore le jour de la semaine d'hier, car le jeu a sauté un passage à minuit, et les événements du jour n'ont donc pas lieu. C'est un bug connu du jeu, et notre mod Unofficial Patch corrige cela au chargement de la sauvegarde.",
            "Vos cadavres ont perdu un niveau, car une amélioration s'est terminée pendant qu'une bénédiction était active. C'est un bug connu du jeu, et notre mod Unofficial Patch vous rend ce niveau au chargement de la sauvegarde.",
            "L'objet « {0} » est par terre, là où vous l'avez obtenu. Libérez un emplacement dans votre inventaire et approchez-vous, il s'envolera alors dans votre inventaire. S'il est tombé hors de portée, notre mod Unofficial Patch le place dans votre inventaire au chargement de la sauvegarde.",
            "L'objet « {0} » semble avoir disparu. Regardez d'abord dans vos coffres. S'il est vraiment perdu, notre mod Unofficial Patch le remet dans votre inventaire au chargement de la sauvegarde.",
            "Indices sur les fiches de quête, pour savoir quoi faire ensuite, où aller et où trouver les choses",
            "L'obstacle « {0} » près de l'échelle a été dégagé avant le début de cette étape, le jeu ne le prend donc jamais en compte. C'est un bug connu du jeu, et notre mod Unofficial Patch termine l'étape la prochaine fois que vous descendez l'échelle de votre maison.",
            "{0} est coincé dans son labo verrouillé à cause d'un bug connu du jeu, vous ne pouvez donc pas lui montrer l'objet « {1} ». Notre mod Unofficial Patch le renvoie dans la tour.",
            "La table spéciale du labo a été désactivée par un bug connu du jeu, le zombie ne peut donc pas y être placé. Notre mod Unofficial Patch la rend de nouveau utilisable au chargement de la sauvegarde.",
            "{0} en cours", "{0} de plus dans l'Almanach", "Afficher à l'écran", "Retirer de l'écran",
            "Aucune quête en cours.", "Aperçu des quêtes à l'écran",
            "Épingles / {0}", "Déplier", "Replier", "Ouvrir dans l'Almanach",
            "Replier la liste", "Déplier la liste",
            "Déplacer", "Redimensionner", "Poser", "Annuler",
            "Liste épinglée et liste des quêtes à leur place par défaut",
        },

        ["es"] = new[]
        {
            "Cómo avanzar", "Cómo sigue", "Cómo avanzar", "Siguiente paso",
            "Habla con {0}, que ahora está en la zona {1}.", "Habla con {0}.",
            "Duerme en tu cama cuando estés cansado. La historia sigue al despertar.",
            "Gana la batalla «{0}».", "Construye «{0}».",
            "",
            "Esa corrección está desactivada en los ajustes de Unofficial Patch.",
            "El objeto «{0}» ha desaparecido, así que este sermón nunca se podrá dar. Es un error conocido del juego, y nuestro mod Unofficial Patch te pone uno nuevo en el inventario al cargar la partida.",
            "Esto se construyó antes de que la misión lo pidiera, así que el juego nunca lo cuenta. Es un error conocido del juego, y nuestro mod Unofficial Patch completa este paso al cargar la partida.",
            "Tras una retirada, la batalla desaparece hasta que vuelves a cargar la partida. Nuestro mod Unofficial Patch la ofrece de nuevo enseguida.",
            "{0} está atrapado en la torre por un error conocido del juego. Ve de todos modos al barco del muelle principal, la visita cuenta igual. Nuestro mod Unofficial Patch lo devuelve al barco.",
            "Hoy se repite el día de la semana de ayer porque el juego se saltó una medianoche, así que los eventos de hoy no tienen lugar. Es un error conocido del juego, y nuestro mod Unofficial Patch lo arregla al cargar la partida.",
            "Tus cadáveres han perdido un nivel porque una mejora terminó mientras había una bendición activa. Es un error conocido del juego, y nuestro mod Unofficial Patch te devuelve ese nivel al cargar la partida.",
            "El objeto «{0}» está en el suelo, donde lo conseguiste. Libera un hueco en tu inventario y acércate, entonces irá volando a tu inventario. Si cayó fuera de tu alcance, nuestro mod Unofficial Patch lo pone en tu inventario al cargar la partida.",
            "El objeto «{0}» parece haber desaparecido. Busca primero en tus cofres. Si de verdad se ha perdido, nuestro mod Unofficial Patch lo devuelve a tu inventario al cargar la partida.",
            "Pistas en las fichas de misión, para saber qué hacer después, adónde ir y dónde conseguir las cosas",
            "El obstáculo «{0}» junto a la escalera se despejó antes de que empezara este paso, así que el juego nunca lo cuenta. Es un error conocido del juego, y nuestro mod Unofficial Patch completa el paso la próxima vez que bajes por la escalera de tu casa.",
            "{0} está atrapado en su laboratorio cerrado por un error conocido del juego, así que no puedes enseñarle el objeto «{1}». Nuestro mod Unofficial Patch lo devuelve a la torre.",
            "La mesa especial del laboratorio se desactivó por un error conocido del juego, así que no se puede colocar el zombi en ella. Nuestro mod Unofficial Patch la vuelve a hacer utilizable al cargar la partida.",
            "{0} abiertas", "{0} más en el Almanaque", "Mostrar en pantalla", "Quitar de la pantalla",
            "Ninguna misión en curso.", "Resumen de misiones en pantalla",
            "Fijadas / {0}", "Desplegar", "Plegar", "Abrir en el Almanaque",
            "Plegar la lista", "Desplegar la lista",
            "Mover", "Cambiar tamaño", "Soltar", "Cancelar",
            "Lista fijada y lista de misiones en su lugar predeterminado",
        },

        ["pt-br"] = new[]
        {
            "Como avançar", "O que vem a seguir", "Como avançar", "Próximo passo",
            "Fale com {0}, que agora está na área {1}.", "Fale com {0}.",
            "Durma na sua cama quando estiver cansado. A história continua quando você acordar.",
            "Vença a batalha “{0}”.", "Construa “{0}”.",
            "",
            "Essa correção está desativada nas configurações do Unofficial Patch.",
            "O item “{0}” sumiu, então este sermão nunca poderá ser realizado. É um bug conhecido do jogo, e o nosso mod Unofficial Patch coloca um novo no seu inventário quando você carregar o jogo salvo.",
            "Isso foi construído antes de a missão pedir, então o jogo nunca o conta. É um bug conhecido do jogo, e o nosso mod Unofficial Patch conclui esse passo quando você carregar o jogo salvo.",
            "Depois de recuar, a batalha some até você carregar o jogo salvo de novo. O nosso mod Unofficial Patch a oferece outra vez na hora.",
            "{0} está preso na torre por causa de um bug conhecido do jogo. Vá mesmo assim até o barco no Cais Principal, a visita conta do mesmo jeito. O nosso mod Unofficial Patch o manda de volta para o barco.",
            "Hoje se repete o dia da semana de ontem porque o jogo pulou uma meia-noite, então os eventos de hoje não acontecem. É um bug conhecido do jogo, e o nosso mod Unofficial Patch corrige isso quando você carregar o jogo salvo.",
            "Seus cadáveres perderam um nível porque uma melhoria terminou enquanto uma bênção estava ativa. É um bug conhecido do jogo, e o nosso mod Unofficial Patch devolve esse nível quando você carregar o jogo salvo.",
            "O item “{0}” está no chão, onde você o recebeu. Libere um espaço no seu inventário e vá até ele, então ele voa para o seu inventário. Se ele caiu fora de alcance, o nosso mod Unofficial Patch o coloca no seu inventário quando você carregar o jogo salvo.",
            "O item “{0}” parece ter sumido. Procure primeiro nos seus baús. Se ele estiver mesmo perdido, o nosso mod Unofficial Patch o coloca de volta no seu inventário quando você carregar o jogo salvo.",
            "Dicas nas fichas das missões, para saber o que fazer em seguida, aonde ir e onde conseguir as coisas",
            "O obstáculo “{0}” perto da escada foi removido antes de este passo começar, então o jogo nunca o conta. É um bug conhecido do jogo, e o nosso mod Unofficial Patch conclui o passo na próxima vez que você descer a escada da sua casa.",
            "{0} está preso no laboratório trancado dele por causa de um bug conhecido do jogo, então você não consegue mostrar o item “{1}” para ele. O nosso mod Unofficial Patch o manda de volta para a torre.",
            "A mesa especial do laboratório foi desativada por um bug conhecido do jogo, então o zumbi não pode ser colocado nela. O nosso mod Unofficial Patch a deixa utilizável de novo quando você carregar o jogo salvo.",
            "{0} abertas", "Mais {0} no Almanaque", "Mostrar na tela", "Tirar da tela",
            "Nenhuma missão em andamento.", "Resumo de missões na tela",
            "Fixadas / {0}", "Expandir", "Recolher", "Abrir no Almanaque",
            "Recolher a lista", "Expandir a lista",
            "Mover", "Redimensionar", "Soltar", "Cancelar",
            "Lista fixada e lista de missões no lugar padrão",
        },

        ["pl"] = new[]
        {
            "Co robić dalej", "Ciąg dalszy", "Co robić dalej", "Następny krok",
            "Porozmawiaj z postacią {0}, obecnie w obszarze „{1}”.", "Porozmawiaj z postacią {0}.",
            "Idź spać do swojego łóżka, gdy będziesz zmęczony. Historia potoczy się dalej, gdy się obudzisz.",
            "Wygraj bitwę „{0}”.", "Zbuduj obiekt „{0}”.",
            "",
            "Ta poprawka jest wyłączona w ustawieniach Unofficial Patch.",
            "Przedmiot „{0}” zniknął, więc tego kazania nie da się już nigdy wygłosić. To znany błąd gry, a nasz mod Unofficial Patch dodaje nowy egzemplarz do twojego wyposażenia po wczytaniu zapisu.",
            "Zbudowano to, zanim misja o to poprosiła, więc gra nigdy tego nie zalicza. To znany błąd gry, a nasz mod Unofficial Patch kończy ten krok po wczytaniu zapisu.",
            "Po wycofaniu się bitwa znika, dopóki ponownie nie wczytasz zapisu. Nasz mod Unofficial Patch od razu udostępnia ją znowu.",
            "{0} utknął w wieży z powodu znanego błędu gry. Mimo to idź do łodzi przy głównym pirsie, wizyta i tak się liczy. Nasz mod Unofficial Patch odsyła go z powrotem do łodzi.",
            "Dziś powtarza się wczorajszy dzień tygodnia, bo gra pominęła północ, więc dzisiejsze wydarzenia nie mają miejsca. To znany błąd gry, a nasz mod Unofficial Patch naprawia to po wczytaniu zapisu.",
            "Twoje zwłoki straciły jeden poziom, bo ulepszenie zakończyło się w czasie trwania błogosławieństwa. To znany błąd gry, a nasz mod Unofficial Patch przywraca ten poziom po wczytaniu zapisu.",
            "Przedmiot „{0}” leży na ziemi tam, gdzie go dostałeś. Zwolnij miejsce w wyposażeniu i podejdź do niego, a sam wleci do wyposażenia. Jeśli spadł poza zasięg, nasz mod Unofficial Patch umieszcza go w twoim wyposażeniu po wczytaniu zapisu.",
            "Przedmiot „{0}” chyba zniknął. Najpierw zajrzyj do swoich skrzyń. Jeśli naprawdę przepadł, nasz mod Unofficial Patch umieszcza go z powrotem w twoim wyposażeniu po wczytaniu zapisu.",
            "Wskazówki na kartach misji, by wiedzieć, co robić dalej, dokąd iść i gdzie zdobyć rzeczy",
            "Przeszkodę „{0}” przy drabinie usunięto, zanim zaczął się ten krok, więc gra nigdy jej nie zalicza. To znany błąd gry, a nasz mod Unofficial Patch kończy ten krok, gdy następnym razem zejdziesz po drabinie w swoim domu.",
            "{0} utknął w swoim zamkniętym laboratorium z powodu znanego błędu gry, więc nie możesz mu pokazać przedmiotu „{1}”. Nasz mod Unofficial Patch odsyła go z powrotem do wieży.",
            "Specjalny stół w laboratorium został wyłączony przez znany błąd gry, więc nie da się na nim położyć zombie. Nasz mod Unofficial Patch przywraca go do użytku po wczytaniu zapisu.",
            "Otwarte: {0}", "Jeszcze {0} w Almanachu", "Pokaż na ekranie", "Usuń z ekranu",
            "Brak misji w toku.", "Przegląd misji na ekranie",
            "Przypięte / {0}", "Rozwiń", "Zwiń", "Otwórz w Almanachu",
            "Zwiń listę", "Rozwiń listę",
            "Przesuń", "Zmień rozmiar", "Upuść", "Anuluj",
            "Lista przypięta i lista zadań na domyślnym miejscu",
        },

        ["ru"] = new[]
        {
            "Что делать дальше", "Что будет дальше", "Что делать дальше", "Следующий шаг",
            "Поговорите с персонажем {0}, сейчас в зоне «{1}».", "Поговорите с персонажем {0}.",
            "Когда устанете, поспите в своей кровати. Сюжет продолжится, когда вы проснётесь.",
            "Победите в бою «{0}».", "Постройте объект «{0}».",
            "",
            "Это исправление отключено в настройках Unofficial Patch.",
            "Предмет «{0}» пропал, поэтому эту проповедь уже никогда не провести. Это известная ошибка игры, и наш мод Unofficial Patch кладёт новый экземпляр в ваш инвентарь при загрузке сохранения.",
            "Постройка появилась раньше, чем её потребовало задание, поэтому игра её не засчитывает. Это известная ошибка игры, и наш мод Unofficial Patch завершает этот шаг при загрузке сохранения.",
            "После отступления бой пропадает, пока вы снова не загрузите сохранение. Наш мод Unofficial Patch сразу же предлагает его снова.",
            "{0} застрял в башне из-за известной ошибки игры. Всё равно идите к лодке у главного причала, визит засчитается. Наш мод Unofficial Patch отправляет его обратно к лодке.",
            "Сегодня повторяется вчерашний день недели, потому что игра пропустила полночь, и сегодняшние события не происходят. Это известная ошибка игры, и наш мод Unofficial Patch исправляет это при загрузке сохранения.",
            "Ваши трупы потеряли один уровень, потому что улучшение завершилось во время действия благословения. Это известная ошибка игры, и наш мод Unofficial Patch возвращает этот уровень при загрузке сохранения.",
            "Предмет «{0}» лежит на земле там, где вы его получили. Освободите ячейку в инвентаре и подойдите к нему, тогда он сам прилетит в инвентарь. Если он упал вне досягаемости, наш мод Unofficial Patch кладёт его в ваш инвентарь при загрузке сохранения.",
            "Предмет «{0}», похоже, пропал. Сначала проверьте свои сундуки. Если он действительно потерян, наш мод Unofficial Patch возвращает его в ваш инвентарь при загрузке сохранения.",
            "Подсказки на карточках заданий, чтобы знать, что делать дальше, куда идти и где что взять",
            "Препятствие «{0}» у лестницы убрали раньше, чем начался этот шаг, поэтому игра его не засчитывает. Это известная ошибка игры, и наш мод Unofficial Patch завершит этот шаг, когда вы в следующий раз спуститесь по лестнице в своём доме.",
            "{0} застрял в своей запертой лаборатории из-за известной ошибки игры, поэтому вы не можете показать ему предмет «{1}». Наш мод Unofficial Patch отправляет его обратно в башню.",
            "Особый стол в лаборатории отключён из-за известной ошибки игры, поэтому на него нельзя положить зомби. Наш мод Unofficial Patch снова делает его доступным при загрузке сохранения.",
            "Открыто: {0}", "Ещё {0} в Альманахе", "Показать на экране", "Убрать с экрана",
            "Нет заданий в процессе.", "Обзор заданий на экране",
            "Закреплённое / {0}", "Развернуть", "Свернуть", "Открыть в Альманахе",
            "Свернуть список", "Развернуть список",
            "Переместить", "Изменить размер", "Поставить", "Отмена",
            "Закреплённые рецепты и список заданий на обычном месте",
        },

        ["tr"] = new[]
        {
            "Nasıl ilerlenir", "Hikâyenin devamı", "Nasıl ilerlenir", "Sonraki adım",
            "Şu an {1} bölgesinde bulunan {0} ile konuş.", "{0} ile konuş.",
            "Yorulduğunda yatağında uyu. Uyandığında hikâye devam eder.",
            "“{0}” savaşını kazan.", "{0} inşa et.",
            "",
            "Bu düzeltme Unofficial Patch ayarlarında kapalı.",
            "“{0}” eşyası kaybolduğu için bu vaaz hiçbir zaman verilemez. Bu, oyunun bilinen bir hatası. Unofficial Patch modumuz, kaydı yüklediğinde envanterine yenisini koyar.",
            "Bu yapı görev istemeden önce inşa edildiği için oyun onu hiç saymıyor. Bu, oyunun bilinen bir hatası. Unofficial Patch modumuz, kaydı yüklediğinde bu adımı tamamlar.",
            "Geri çekildikten sonra savaş, kaydını yeniden yükleyene kadar ortadan kaybolur. Unofficial Patch modumuz onu hemen yeniden sunar.",
            "{0}, oyunun bilinen bir hatası yüzünden kulede mahsur kaldı. Ana İskele'deki tekneye yine de git, ziyaret sayılır. Unofficial Patch modumuz onu tekneye geri gönderir.",
            "Oyun bir gece yarısını atladığı için haftanın günü değişmedi ve bugün dünün tekrarı oldu, bu yüzden bugünün olayları gerçekleşmiyor. Bu, oyunun bilinen bir hatası. Unofficial Patch modumuz, kaydı yüklediğinde bunu onarır.",
            "Bir kutsama sürerken bir geliştirme tamamlandığı için cesetlerin bir seviye kaybetti. Bu, oyunun bilinen bir hatası. Unofficial Patch modumuz, kaydı yüklediğinde seviyeyi geri verir.",
            "“{0}” eşyası, onu aldığın noktada yerde duruyor. Envanterinde bir yuva boşalt ve yanına yürü, o zaman envanterine uçar. Erişemeyeceğin bir yere düştüyse Unofficial Patch modumuz, kaydı yüklediğinde onu envanterine koyar.",
            "“{0}” eşyası kaybolmuş görünüyor. Önce sandıklarına bak. Gerçekten kaybolduysa Unofficial Patch modumuz, kaydı yüklediğinde onu envanterine geri koyar.",
            "Görev kartlarında görev ipuçları, sırada ne yapacağını, nereye gideceğini ve neyi nereden bulacağını bilmen için",
            "Merdivenin yanındaki “{0}”, bu adım başlamadan önce temizlendiği için oyun onu hiç saymıyor. Bu, oyunun bilinen bir hatası. Unofficial Patch modumuz, evindeki merdivenden bir sonraki inişinde bu adımı tamamlar.",
            "{0}, oyunun bilinen bir hatası yüzünden kilitli laboratuvarında mahsur kaldı, bu yüzden ona “{1}” eşyasını gösteremiyorsun. Unofficial Patch modumuz onu kuleye geri gönderir.",
            "Laboratuvardaki özel masa, oyunun bilinen bir hatası yüzünden kapatıldı, bu yüzden zombi üzerine konamıyor. Unofficial Patch modumuz, kaydı yüklediğinde masayı yeniden kullanılabilir yapar.",
            "{0} açık", "Almanak'ta {0} tane daha", "Ekranda göster", "Ekrandan kaldır",
            "Devam eden görev yok.", "Ekranda görev özeti",
            "Sabitler / {0}", "Aç", "Kapat", "Almanak'ta aç",
            "Listeyi kapat", "Listeyi aç",
            "Taşı", "Boyutlandır", "Bırak", "İptal",
            "Sabitlenen liste ve görev listesi varsayılan yerinde",
        },

        ["ja"] = new[]
        {
            "進め方", "この後の展開", "進め方", "次のステップ",
            "今は{1}にいる{0}と話してください。", "{0}と話してください。",
            "疲れたら自分のベッドで寝てください。目覚めると物語が進みます。",
            "戦闘「{0}」に勝利してください。", "{0}を建設してください。",
            "",
            "この修正は「Unofficial Patch」の設定でオフになっています。",
            "{0}がなくなったため、この説教は二度と行えません。これはゲームの既知のバグです。セーブをロードすると、私たちのMOD「Unofficial Patch」が新しいものを所持品に入れます。",
            "これはクエストで求められる前に建てられたため、ゲームに数えられていません。これはゲームの既知のバグです。セーブをロードすると、私たちのMOD「Unofficial Patch」がこのステップを完了させます。",
            "「逃げる」を選ぶと、セーブをロードし直すまでその戦闘が消えたままになります。私たちのMOD「Unofficial Patch」は、その戦闘をすぐにまた選べるようにします。",
            "ゲームの既知のバグのため、{0}が塔から出られなくなっています。それでも主要桟橋の船まで歩いて行ってください。それで訪問したことになります。私たちのMOD「Unofficial Patch」は彼を船に戻します。",
            "ゲームが真夜中を一度飛ばしたため、今日も昨日と同じ曜日になり、今日のイベントが起きません。これはゲームの既知のバグです。セーブをロードすると、私たちのMOD「Unofficial Patch」がこれを直します。",
            "祝福の効果が続いている間にアップグレードが完了したため、死体のレベルが一つ下がりました。これはゲームの既知のバグです。セーブをロードすると、私たちのMOD「Unofficial Patch」がレベルを元に戻します。",
            "{0}は、手に入れた場所の地面に落ちています。所持品の枠を一つ空けてから近づくと、所持品に飛んできます。手の届かない場所に落ちた場合は、セーブをロードすると私たちのMOD「Unofficial Patch」が所持品に入れます。",
            "{0}がなくなったようです。まずは収納の中を確認してください。本当になくなっていたら、セーブをロードすると私たちのMOD「Unofficial Patch」が所持品に戻します。",
            "クエストカードに、次にやること、行き先、物の入手先を示すクエストヒントを表示",
            "はしごのそばの{0}がこのステップの開始前に撤去されたため、ゲームに数えられていません。これはゲームの既知のバグです。次に家のはしごを降りると、私たちのMOD「Unofficial Patch」がこのステップを完了させます。",
            "ゲームの既知のバグのため、{0}が施錠された研究室から出られず、{1}を見せることができません。私たちのMOD「Unofficial Patch」は彼を塔に戻します。",
            "ゲームの既知のバグのため、研究室の特別な台が使えなくなり、ゾンビを置けません。セーブをロードすると、私たちのMOD「Unofficial Patch」が台を再び使えるようにします。",
            "進行中 {0}", "アルマナックにあと{0}件", "画面に表示", "画面から外す",
            "進行中のクエストはありません。", "画面のクエスト一覧",
            "ピン留め／{0}", "開く", "閉じる", "アルマナックで開く",
            "リストを閉じる", "リストを開く",
            "移動", "サイズ変更", "置く", "キャンセル",
            "ピン留めリストとクエストリストを初期位置に",
        },

        ["ko"] = new[]
        {
            "진행 방법", "이후 전개", "진행 방법", "다음 단계",
            "지금 {1}에 있는 {0}에게 말을 거세요.", "{0}에게 말을 거세요.",
            "피곤하면 침대에서 잠을 자세요. 잠에서 깨면 이야기가 이어집니다.",
            "'{0}' 전투에서 승리하세요.", "{0} 건설을 완료하세요.",
            "",
            "이 수정은 Unofficial Patch 설정에서 꺼져 있습니다.",
            "{0} 아이템이 사라져서 이 설교를 할 수 없게 되었습니다. 이것은 알려진 게임 버그이며, 저희 모드 Unofficial Patch가 저장 파일을 불러올 때 새것을 인벤토리에 넣어 줍니다.",
            "퀘스트가 요구하기 전에 지어서 게임에서 집계되지 않습니다. 이것은 알려진 게임 버그이며, 저희 모드 Unofficial Patch가 저장 파일을 불러올 때 이 단계를 완료해 줍니다.",
            "퇴각하면 저장 파일을 다시 불러올 때까지 전투가 사라집니다. 저희 모드 Unofficial Patch는 전투를 바로 다시 열어 줍니다.",
            "알려진 게임 버그 때문에 {0}의 발이 탑에 묶여 있습니다. 그래도 주 부두의 배까지 걸어가세요. 방문은 그대로 인정됩니다. 저희 모드 Unofficial Patch는 그를 배로 돌려보냅니다.",
            "게임이 자정을 한 번 건너뛰어서 오늘도 어제와 같은 요일이 되었고, 오늘의 이벤트가 일어나지 않습니다. 이것은 알려진 게임 버그이며, 저희 모드 Unofficial Patch가 저장 파일을 불러올 때 고쳐 줍니다.",
            "축복 효과가 지속되는 동안 업그레이드가 끝나서 시체의 레벨이 하나 내려갔습니다. 이것은 알려진 게임 버그이며, 저희 모드 Unofficial Patch가 저장 파일을 불러올 때 레벨을 되돌려 줍니다.",
            "{0} 아이템이 받은 자리의 땅에 떨어져 있습니다. 인벤토리에 한 칸을 비우고 그쪽으로 걸어가면 인벤토리로 날아옵니다. 손이 닿지 않는 곳에 떨어졌다면 저희 모드 Unofficial Patch가 저장 파일을 불러올 때 인벤토리에 넣어 줍니다.",
            "{0} 아이템이 사라진 것 같습니다. 먼저 상자를 확인하세요. 정말 잃어버렸다면 저희 모드 Unofficial Patch가 저장 파일을 불러올 때 인벤토리에 다시 넣어 줍니다.",
            "퀘스트 카드에 다음에 할 일, 갈 곳, 물건을 구할 곳을 알려 주는 퀘스트 힌트 표시",
            "사다리 옆의 {0}이(가) 이 단계가 시작되기 전에 치워져서 게임에서 집계되지 않습니다. 이것은 알려진 게임 버그이며, 다음에 집의 사다리를 내려가면 저희 모드 Unofficial Patch가 이 단계를 완료해 줍니다.",
            "알려진 게임 버그 때문에 {0}이(가) 잠긴 실험실에 갇혀 있어서 {1}을(를) 보여 줄 수 없습니다. 저희 모드 Unofficial Patch는 그를 탑으로 돌려보냅니다.",
            "알려진 게임 버그 때문에 실험실의 특별한 탁자가 꺼져서 좀비를 올려놓을 수 없습니다. 저희 모드 Unofficial Patch가 저장 파일을 불러올 때 탁자를 다시 사용할 수 있게 해 줍니다.",
            "진행 중 {0}", "연감에 {0}개 더", "화면에 표시", "화면에서 숨기기",
            "진행 중인 퀘스트가 없습니다.", "화면 퀘스트 개요",
            "고정 / {0}", "펼치기", "접기", "연감에서 열기",
            "목록 접기", "목록 펼치기",
            "이동", "크기 조절", "놓기", "취소",
            "고정 목록과 퀘스트 목록을 기본 위치에",
        },

        ["zh-cn"] = new[]
        {
            "如何推进", "后续发展", "如何推进", "下一步",
            "与{0}交谈，对方目前在{1}。", "与{0}交谈。",
            "累了就在你的床上睡觉。醒来后剧情会继续。",
            "赢得战斗“{0}”。", "建造{0}。",
            "",
            "这项修复已在 Unofficial Patch 的设置中关闭。",
            "{0}不见了，因此这场布道永远无法举行。这是游戏的已知错误，我们的模组 Unofficial Patch 会在你载入存档时把一个新的放进你的物品栏。",
            "它在任务要求之前就建好了，所以游戏一直不计入。这是游戏的已知错误，我们的模组 Unofficial Patch 会在你载入存档时完成这一步。",
            "选择“撤退”后，这场战斗会消失，直到你重新载入存档才会再出现。我们的模组 Unofficial Patch 会立刻让它重新出现。",
            "由于游戏的已知错误，{0}被困在了塔里。不过还是请走到主码头的船边，这次拜访照样算数。我们的模组 Unofficial Patch 会把他送回船边。",
            "由于游戏跳过了一次午夜，今天的星期与昨天相同，因此今天的事件不会发生。这是游戏的已知错误，我们的模组 Unofficial Patch 会在你载入存档时修复它。",
            "由于在祝福生效期间完成了一项升级，你的尸体降了一级。这是游戏的已知错误，我们的模组 Unofficial Patch 会在你载入存档时把这一级还给你。",
            "{0}掉在了你得到它的那个地方的地上。在物品栏中空出一格，然后走过去，它就会飞进你的物品栏。如果它掉到了够不着的地方，我们的模组 Unofficial Patch 会在你载入存档时把它放进你的物品栏。",
            "{0}似乎不见了。先去你的箱子里找找。如果真的丢了，我们的模组 Unofficial Patch 会在你载入存档时把它放回你的物品栏。",
            "在任务卡片上显示任务提示，告诉你下一步做什么、去哪里以及在哪里获得东西",
            "梯子旁的{0}在这一步开始之前就被清除了，所以游戏一直不计入。这是游戏的已知错误，我们的模组 Unofficial Patch 会在你下次爬下家里的梯子时完成这一步。",
            "由于游戏的已知错误，{0}被困在上锁的实验室里，所以你无法给他看{1}。我们的模组 Unofficial Patch 会把他送回塔里。",
            "由于游戏的已知错误，实验室里的特殊台子被关闭了，无法把丧尸放上去。我们的模组 Unofficial Patch 会在你载入存档时让它重新可用。",
            "进行中 {0}", "年鉴中还有 {0} 条", "在屏幕上显示", "从屏幕上移除",
            "没有进行中的任务。", "屏幕上的任务概览",
            "固定 / {0}", "展开", "收起", "在年鉴中打开",
            "收起列表", "展开列表",
            "移动", "调整大小", "放下", "取消",
            "固定列表和任务列表位于默认位置",
        },
    };

    /// <summary>
    /// This is the single table that both Get and Format read. It must stay declared after Keys and
    /// Table. C# runs static field initializers in the order they appear in the text, so at this
    /// point both arrays are already assigned. If this line moved above them, the constructor would
    /// receive null for both. If the constructor throws, the runtime raises a
    /// TypeInitializationException, and HintText then cannot be used for the rest of the process.
    /// </summary>
    private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
}
