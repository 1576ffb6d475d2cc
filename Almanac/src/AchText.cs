/*
 * Holds the Achievements page's texts in eleven languages and hands them out through Get and
 * Format, which pass their arguments straight to one StringTable. That table is built from two
 * pieces: Keys, which names each text once, and Table, which maps a language code such as "en" or
 * "pt-br" to an array of translations. Keys' own comment says each array follows the order of
 * Keys, so a text is tied to its key only by its index. The StringTable is created once, during
 * static initialization, and nothing here changes it afterwards.
 */
namespace Almanac;
using MelviRix;
/// <summary>
/// Texts of the Achievements page.
/// </summary>
internal static class AchText
{
    /// <summary>The text of key in the chosen language.</summary>
    internal static string Get(string key) => Texts.Get(key);
    /// <summary>The text of key, with args inserted into its placeholders.</summary>
    internal static string Format(string key, params object[] args) => Texts.Format(key, args);

    /// <summary>The keys, in the order of each language's array.</summary>
    private static readonly string[] Keys =
    {
        // the page
        "sec", "show_all", "hide_secret", "c_all", "c_earned", "c_not", "c_progress",
        // hints
        "tip_c_all", "tip_c_earned", "tip_c_not", "tip_c_progress",
        // the status column
        "st_earned", "st_steam", "st_not",
        // the progress column
        "progress",
        // a secret one the player has not earned
        "secret_name", "secret_desc", "tag_secret",
        // hints on the status and the description column
        "tip_save_earned", "tip_save_progress", "tip_save_not", "tip_steam_earned", "tip_steam_not", "tip_steam_none", "tip_per_save", "tip_show_all",
        "steam_none", "none", "not_in_game"
    };

    /// <summary>The texts of the Achievements page.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Table = new()
    {
        ["en"] = new[]
        {
            "Achievements", "Show all", "Hide secret ones",
            "All ({0}): earned {1}", "Earned ({0})", "Not earned ({0})", "In progress ({0})",
            "Every achievement of the game.", "Earned in this save or on Steam.", "Not earned yet.", "Counting achievements you've started in this save.",
            "Earned", "Earned on Steam", "Not earned", "{0} / {1}",
            "???", "Secret: you'll see it once you earn it.", "(secret)",
            "In this save: earned", "In this save: {0} / {1}", "In this save: not earned",
            "On Steam: earned", "On Steam: not earned", "Steam: not available",
            "Counts are kept per save.", "Shows the names and descriptions of secret achievements you haven't earned yet.",
            "Steam isn't available: only what this save earned is shown.", "Nothing here.", "Load a save to see your achievements."
        },
        ["de"] = new[]
        {
            "Errungenschaften", "Alle zeigen", "Geheime verbergen",
            "Alle ({0}): {1} erreicht", "Erreicht ({0})", "Nicht erreicht ({0})", "Begonnen ({0})",
            "Alle Errungenschaften des Spiels.", "In diesem Spielstand oder auf Steam erreicht.", "Noch nicht erreicht.", "Zähl-Errungenschaften, die du in diesem Spielstand begonnen hast.",
            "Erreicht", "Auf Steam erreicht", "Nicht erreicht", "{0} / {1}",
            "???", "Geheim: Du siehst sie, sobald du sie erreichst.", "(geheim)",
            "In diesem Spielstand: erreicht", "In diesem Spielstand: {0} / {1}", "In diesem Spielstand: nicht erreicht",
            "Auf Steam: erreicht", "Auf Steam: nicht erreicht", "Steam: nicht verfügbar",
            "Zählungen gelten je Spielstand.", "Zeigt Namen und Beschreibungen geheimer Errungenschaften, die du noch nicht erreicht hast.",
            "Steam ist nicht verfügbar: Gezeigt wird nur, was dieser Spielstand erreicht hat.", "Hier ist nichts.", "Lade einen Spielstand, um deine Errungenschaften zu sehen."
        },
        ["fr"] = new[]
        {
            "Succès", "Tout afficher", "Masquer les secrets",
            "Tous ({0}) : {1} obtenus", "Obtenus ({0})", "Non obtenus ({0})", "En cours ({0})",
            "Tous les succès du jeu.", "Obtenus dans cette sauvegarde ou sur Steam.", "Pas encore obtenus.", "Succès à compteur commencés dans cette sauvegarde.",
            "Obtenu", "Obtenu sur Steam", "Non obtenu", "{0} / {1}",
            "???", "Secret : vous le verrez une fois obtenu.", "(secret)",
            "Dans cette sauvegarde : obtenu", "Dans cette sauvegarde : {0} / {1}", "Dans cette sauvegarde : non obtenu",
            "Sur Steam : obtenu", "Sur Steam : non obtenu", "Steam : indisponible",
            "Les compteurs sont propres à chaque sauvegarde.", "Affiche le nom et la description des succès secrets que vous n'avez pas encore obtenus.",
            "Steam n'est pas disponible : seul ce que cette sauvegarde a obtenu est affiché.", "Rien ici.", "Chargez une sauvegarde pour voir vos succès."
        },
        ["es"] = new[]
        {
            "Logros", "Mostrar todo", "Ocultar secretos",
            "Todos ({0}): {1} conseguidos", "Conseguidos ({0})", "No conseguidos ({0})", "En curso ({0})",
            "Todos los logros del juego.", "Conseguidos en esta partida o en Steam.", "Aún no conseguidos.", "Logros con contador que has empezado en esta partida.",
            "Conseguido", "Conseguido en Steam", "No conseguido", "{0} / {1}",
            "???", "Secreto: lo verás cuando lo consigas.", "(secreto)",
            "En esta partida: conseguido", "En esta partida: {0} / {1}", "En esta partida: no conseguido",
            "En Steam: conseguido", "En Steam: no conseguido", "Steam: no disponible",
            "Los contadores son de cada partida.", "Muestra el nombre y la descripción de los logros secretos que aún no has conseguido.",
            "Steam no está disponible: solo se muestra lo conseguido en esta partida.", "Aquí no hay nada.", "Carga una partida para ver tus logros."
        },
        ["pt-br"] = new[]
        {
            "Conquistas", "Mostrar tudo", "Ocultar secretas",
            "Todas ({0}): {1} obtidas", "Obtidas ({0})", "Não obtidas ({0})", "Em andamento ({0})",
            "Todas as conquistas do jogo.", "Obtidas neste jogo salvo ou na Steam.", "Ainda não obtidas.", "Conquistas com contador que você começou neste jogo salvo.",
            "Obtida", "Obtida na Steam", "Não obtida", "{0} / {1}",
            "???", "Secreta: você a verá quando obtê-la.", "(secreta)",
            "Neste jogo salvo: obtida", "Neste jogo salvo: {0} / {1}", "Neste jogo salvo: não obtida",
            "Na Steam: obtida", "Na Steam: não obtida", "Steam: indisponível",
            "As contagens valem para cada jogo salvo.", "Mostra os nomes e as descrições das conquistas secretas que você ainda não obteve.",
            "A Steam não está disponível: só aparece o que este jogo salvo obteve.", "Nada aqui.", "Carregue um jogo salvo para ver suas conquistas."
        },
        ["pl"] = new[]
        {
            "Osiągnięcia", "Pokaż wszystkie", "Ukryj tajne",
            "Wszystkie ({0}): zdobyte {1}", "Zdobyte ({0})", "Niezdobyte ({0})", "W toku ({0})",
            "Wszystkie osiągnięcia gry.", "Zdobyte w tym zapisie lub na Steamie.", "Jeszcze niezdobyte.", "Osiągnięcia z licznikiem rozpoczęte w tym zapisie.",
            "Zdobyte", "Zdobyte na Steamie", "Niezdobyte", "{0} / {1}",
            "???", "Tajne: zobaczysz je, gdy je zdobędziesz.", "(tajne)",
            "W tym zapisie: zdobyte", "W tym zapisie: {0} / {1}", "W tym zapisie: niezdobyte",
            "Na Steamie: zdobyte", "Na Steamie: niezdobyte", "Steam: niedostępny",
            "Liczniki są osobne dla każdego zapisu.", "Pokazuje nazwy i opisy tajnych osiągnięć, których jeszcze nie zdobyłeś.",
            "Steam jest niedostępny: widać tylko to, co zdobyto w tym zapisie.", "Nic tu nie ma.", "Wczytaj zapis, aby zobaczyć swoje osiągnięcia."
        },
        ["ru"] = new[]
        {
            "Достижения", "Показать все", "Скрыть тайные",
            "Все ({0}): получено {1}", "Получены ({0})", "Не получены ({0})", "В процессе ({0})",
            "Все достижения игры.", "Получены в этом сохранении или в Steam.", "Ещё не получены.", "Достижения со счётчиком, начатые в этом сохранении.",
            "Получено", "Получено в Steam", "Не получено", "{0} / {1}",
            "???", "Тайное: вы увидите его, когда получите.", "(тайное)",
            "В этом сохранении: получено", "В этом сохранении: {0} / {1}", "В этом сохранении: не получено",
            "В Steam: получено", "В Steam: не получено", "Steam: недоступен",
            "Счётчики ведутся отдельно для каждого сохранения.", "Показывает названия и описания тайных достижений, которые вы ещё не получили.",
            "Steam недоступен: показано только то, что получено в этом сохранении.", "Здесь ничего нет.", "Загрузите сохранение, чтобы увидеть свои достижения."
        },
        ["tr"] = new[]
        {
            "Başarımlar", "Tümünü göster", "Gizlileri sakla",
            "Tümü ({0}): {1} kazanıldı", "Kazanılan ({0})", "Kazanılmayan ({0})", "Devam eden ({0})",
            "Oyunun tüm başarımları.", "Bu kayıtta veya Steam'de kazanıldı.", "Henüz kazanılmadı.", "Bu kayıtta başladığın sayaçlı başarımlar.",
            "Kazanıldı", "Steam'de kazanıldı", "Kazanılmadı", "{0} / {1}",
            "???", "Gizli: kazandığında göreceksin.", "(gizli)",
            "Bu kayıtta: kazanıldı", "Bu kayıtta: {0} / {1}", "Bu kayıtta: kazanılmadı",
            "Steam'de: kazanıldı", "Steam'de: kazanılmadı", "Steam: kullanılamıyor",
            "Sayaçlar her kayıt için ayrı tutulur.", "Henüz kazanmadığın gizli başarımların adlarını ve açıklamalarını gösterir.",
            "Steam kullanılamıyor: yalnızca bu kayıtta kazanılanlar gösteriliyor.", "Burada bir şey yok.", "Başarımlarını görmek için bir kayıt yükle."
        },
        ["ja"] = new[]
        {
            "実績", "すべて表示", "秘密を隠す",
            "すべて（{0}）：獲得 {1}", "獲得済み（{0}）", "未獲得（{0}）", "進行中（{0}）",
            "ゲームのすべての実績。", "このセーブかSteamで獲得済み。", "まだ獲得していない実績。", "このセーブで進めているカウント型の実績。",
            "獲得済み", "Steamで獲得済み", "未獲得", "{0} / {1}",
            "???", "秘密：獲得すると表示されます。", "（秘密）",
            "このセーブ：獲得済み", "このセーブ：{0} / {1}", "このセーブ：未獲得",
            "Steam：獲得済み", "Steam：未獲得", "Steam：利用不可",
            "カウントはセーブごとに記録されます。", "まだ獲得していない秘密の実績の名前と説明を表示します。",
            "Steamを利用できません：このセーブで獲得したものだけを表示しています。", "ここには何もありません。", "セーブをロードすると実績が表示されます。"
        },
        ["ko"] = new[]
        {
            "도전 과제", "모두 보기", "비밀 숨기기",
            "전체 ({0}): {1}개 달성", "달성 ({0})", "미달성 ({0})", "진행 중 ({0})",
            "게임의 모든 도전 과제.", "이 저장 파일 또는 Steam에서 달성.", "아직 달성하지 못함.", "이 저장 파일에서 시작한 횟수형 도전 과제.",
            "달성", "Steam에서 달성", "미달성", "{0} / {1}",
            "???", "비밀: 달성하면 볼 수 있습니다.", "(비밀)",
            "이 저장 파일: 달성", "이 저장 파일: {0} / {1}", "이 저장 파일: 미달성",
            "Steam: 달성", "Steam: 미달성", "Steam: 사용 불가",
            "횟수는 저장 파일마다 따로 기록됩니다.", "아직 달성하지 못한 비밀 도전 과제의 이름과 설명을 보여 줍니다.",
            "Steam을 사용할 수 없음: 이 저장 파일에서 달성한 것만 표시합니다.", "여기에는 아무것도 없습니다.", "저장 파일을 불러오면 도전 과제가 표시됩니다."
        },
        ["zh-cn"] = new[]
        {
            "成就", "显示全部", "隐藏秘密成就",
            "全部（{0}）：已获得 {1}", "已获得（{0}）", "未获得（{0}）", "进行中（{0}）",
            "游戏中的所有成就。", "在此存档或 Steam 上获得。", "尚未获得。", "你在此存档中已开始的计数成就。",
            "已获得", "已在 Steam 上获得", "未获得", "{0} / {1}",
            "???", "秘密：获得后即可看到。", "（秘密）",
            "此存档：已获得", "此存档：{0} / {1}", "此存档：未获得",
            "Steam：已获得", "Steam：未获得", "Steam：不可用",
            "计数按存档分别记录。", "显示你尚未获得的秘密成就的名称和描述。",
            "Steam 不可用：只显示此存档获得的成就。", "这里什么都没有。", "载入存档以查看你的成就。"
        }
    };

    /// <summary>
    /// This declaration must stay below Keys and Table. Static field initializers run in textual
    /// order, so placed above them it would receive two nulls. Keys has 29 entries and the en array
    /// has 29 strings in the same order. For example, index 14 pairs "progress" with "{0} / {1}",
    /// and index 15 pairs "secret_name" with "???". Adding, removing or moving a key therefore
    /// means making the same change at the same index in every language array. Otherwise every
    /// later text in that language shifts onto the wrong key.
    /// </summary>
    private static readonly StringTable Texts = new(Keys, Table);
}
