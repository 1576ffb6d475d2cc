/*
 * Supplies the strings of the chests tab in eleven languages, looked up by key: column headers and
 * their tooltips, the area filter, find and waypoint buttons, slot counts, a contents heading and
 * the empty-state messages. It uses the same pattern as CardText. Keys fixes the order, Table
 * holds one array per language code written in that order, and Get and Format forward to a single
 * MelviRix.StringTable built from the two.
 */
using System.Collections.Generic;

namespace Almanac
{
    /// <summary>The Chests tab.</summary>
    internal static class ChestText
    {
        /// <summary>
        /// Returns the plain text under key, for example "find", "contents" or "empty". Keys whose
        /// text holds slots, such as "numbered" or "slots", belong with Format.
        /// </summary>
        internal static string Get(string key) { return Texts.Get(key); }
        /// <summary>
        /// Fills the numbered slots of the text under key from args. Example: "slots" with 12 and
        /// 20 gives "12 / 20 slots" in English and "Miejsca: 12 / 20" in Polish. The first value is
        /// the used count in every language, matching the "Slots in use / all slots" tooltip.
        /// "hit_item" is "{0}: {1} {2}" and takes three values.
        /// </summary>
        internal static string Format(string key, params object[] args) { return Texts.Format(key, args); }

        /// <summary>
        /// Key order that every array in Table follows. The trailing notes show the English pattern
        /// of keys whose text is made mostly of slots. "storage" and "col_storage" are separate
        /// keys even though several languages give them the same word. This lets one language
        /// translate the column header differently from the standalone label. The English array has
        /// one entry per key, 26 in all.
        /// </summary>
        private static readonly string[] Keys = new[]
        {
            "sec_chests", "col_storage", "col_area", "col_kinds", "col_fill", "col_top",
            "tip_kinds", "tip_fill", "tip_top",
            "all_areas",
            "area_count",             // "{0} ({1})"
            "numbered",               // "{0} {1}", e.g. "Storage 4"
            "storage", "find", "row_clear", "clear_wp",
            "tip_find", "tip_row_clear", "tip_clear_wp",
            "slots", "slots_open",    // "{0} / {1} slots", "{0} slots used"
            "contents", "empty", "none", "hit_item",
            "tip_most_chest",
        };

        /// <summary>
        /// Per-language texts, tied by position to Keys. Punctuation lives inside each translation:
        /// ja and zh-cn use full-width brackets in "all_areas" and "area_count" and a full-width
        /// colon in "hit_item". pl and ru turn "slots" and "slots_open" into a leading label with a
        /// colon. For this reason, even pure patterns like "numbered" are stored per language.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table =
            new Dictionary<string, string[]>
        {
            ["en"] = new[] { "Chests", "Storage", "Area", "Items", "Fill", "Holds most",
                "How many different items lie in it", "Slots in use / all slots",
                "What it holds the most of", "All areas ({0})", "{0} ({1})", "{0} {1}",
                "Storage", "Find", "Clear", "Clear waypoint",
                "Shows the way to it on the screen. The Almanac closes so you can walk there.",
                "This is your waypoint. Press to remove it.",
                "Removes the waypoint from the screen.", "{0} / {1} slots", "{0} slots used",
                "Contents", "It's empty.", "You have no storage in the areas you have visited yet.",
                "{0}: {1} {2}", "The storage that holds the most of it", },
            ["de"] = new[] { "Kisten", "Lager", "Bereich", "Sorten", "Belegt", "Am meisten",
                "Wie viele verschiedene Gegenstände darin liegen", "Belegte Plätze / alle Plätze",
                "Wovon es am meisten enthält", "Alle Bereiche ({0})", "{0} ({1})", "{0} {1}",
                "Lager", "Finden", "Löschen", "Wegpunkt löschen",
                "Zeigt dir auf dem Bildschirm den Weg dorthin. Der Almanach schließt sich, damit du hingehen kannst.",
                "Das ist dein Wegpunkt. Drücken, um ihn zu entfernen.",
                "Entfernt den Wegpunkt vom Bildschirm.", "{0} / {1} Plätze", "{0} Plätze belegt",
                "Inhalt", "Leer.", "In den Bereichen, die du besucht hast, hast du noch kein Lager.",
                "{0}: {1} {2}", "Das Lager, das am meisten davon enthält", },
            ["fr"] = new[] { "Coffres", "Rangement", "Zone", "Objets", "Rempli", "Surtout",
                "Combien d'objets différents s'y trouvent", "Emplacements occupés / tous les emplacements",
                "Ce qu'il contient le plus", "Toutes les zones ({0})", "{0} ({1})", "{0} {1}",
                "Rangement", "Trouver", "Effacer", "Effacer le repère",
                "Montre le chemin à l'écran. L'Almanach se ferme pour que vous puissiez y aller.",
                "C'est votre repère. Appuyez pour l'enlever.",
                "Enlève le repère de l'écran.", "{0} / {1} emplacements", "{0} emplacements occupés",
                "Contenu", "C'est vide.", "Vous n'avez encore aucun rangement dans les zones visitées.",
                "{0} : {1} {2}", "Le rangement qui en contient le plus", },
            ["es"] = new[] { "Cofres", "Almacén", "Zona", "Objetos", "Lleno", "Lo que más hay",
                "Cuántos objetos distintos hay dentro", "Huecos ocupados / todos los huecos",
                "Lo que más contiene", "Todas las zonas ({0})", "{0} ({1})", "{0} {1}",
                "Almacén", "Localizar", "Quitar", "Quitar marcador",
                "Muestra el camino en la pantalla. El Almanaque se cierra para que puedas ir allí.",
                "Este es tu marcador. Pulsa para quitarlo.",
                "Quita el marcador de la pantalla.", "{0} / {1} huecos", "{0} huecos ocupados",
                "Contenido", "Está vacío.", "Aún no tienes almacenes en las zonas que has visitado.",
                "{0}: {1} {2}", "El almacén que más tiene de esto", },
            ["pt-br"] = new[] { "Baús", "Depósito", "Área", "Itens", "Ocupado", "Mais tem",
                "Quantos itens diferentes há dentro", "Espaços ocupados / todos os espaços",
                "Do que ele tem mais", "Todas as áreas ({0})", "{0} ({1})", "{0} {1}",
                "Depósito", "Localizar", "Tirar", "Tirar marcador",
                "Mostra o caminho na tela. O Almanaque fecha para você ir até lá.",
                "Este é o seu marcador. Pressione para tirá-lo.",
                "Tira o marcador da tela.", "{0} / {1} espaços", "{0} espaços ocupados",
                "Conteúdo", "Está vazio.", "Você ainda não tem depósitos nas áreas que visitou.",
                "{0}: {1} {2}", "O depósito que tem mais disso", },
            ["pl"] = new[] { "Skrzynie", "Schowek", "Obszar", "Rodzaje", "Zajęte", "Najwięcej",
                "Ile różnych przedmiotów w nim leży", "Zajęte miejsca / wszystkie miejsca",
                "Czego ma w sobie najwięcej", "Wszystkie obszary ({0})", "{0} ({1})", "{0} {1}",
                "Schowek", "Znajdź", "Usuń", "Usuń znacznik",
                "Pokazuje drogę na ekranie. Almanach się zamyka, żebyś mógł tam pójść.",
                "To twój znacznik. Naciśnij, aby go usunąć.",
                "Usuwa znacznik z ekranu.", "Miejsca: {0} / {1}", "Zajęte miejsca: {0}",
                "Zawartość", "Pusto.", "W odwiedzonych obszarach nie masz jeszcze żadnego schowka.",
                "{0}: {1} {2}", "Schowek, w którym jest tego najwięcej", },
            ["ru"] = new[] { "Сундуки", "Хранилище", "Зона", "Виды", "Занято", "Больше всего",
                "Сколько разных предметов лежит внутри", "Занятые ячейки / все ячейки",
                "Чего в нём больше всего", "Все зоны ({0})", "{0} ({1})", "{0} {1}",
                "Хранилище", "Найти", "Убрать", "Убрать метку",
                "Показывает путь на экране. Альманах закроется, чтобы вы могли туда пойти.",
                "Это ваша метка. Нажмите, чтобы убрать её.",
                "Убирает метку с экрана.", "Ячейки: {0} / {1}", "Занято ячеек: {0}",
                "Содержимое", "Пусто.", "В посещённых зонах у вас пока нет хранилищ.",
                "{0}: {1} {2}", "Хранилище, где этого больше всего", },
            ["tr"] = new[] { "Sandıklar", "Depo", "Bölge", "Çeşit", "Dolu", "En çok",
                "İçinde kaç farklı eşya var", "Dolu yuvalar / tüm yuvalar",
                "En çok neyi tutuyor", "Tüm bölgeler ({0})", "{0} ({1})", "{0} {1}",
                "Depo", "Bul", "Kaldır", "İşareti kaldır",
                "Yolu ekranda gösterir. Oraya yürüyebilmen için Almanak kapanır.",
                "Bu senin işaretin. Kaldırmak için bas.",
                "İşareti ekrandan kaldırır.", "{0} / {1} yuva", "{0} yuva dolu",
                "İçindekiler", "Boş.", "Gittiğin bölgelerde henüz deponu yok.",
                "{0}: {1} {2}", "Bundan en çok bulunan depo", },
            ["ja"] = new[] { "収納", "収納", "エリア", "種類", "使用", "最も多い物",
                "中にある品の種類の数", "使用中の枠 / 全ての枠",
                "最も多く入っている物", "全エリア（{0}）", "{0}（{1}）", "{0} {1}",
                "収納", "探す", "解除", "マーカー解除",
                "画面に道順を表示します。歩いて行けるようにアルマナックは閉じます。",
                "これが今のマーカーです。押すと解除します。",
                "画面からマーカーを消します。", "{0} / {1} 枠", "{0} 枠使用",
                "中身", "空です。", "訪れたエリアにはまだ収納がありません。",
                "{0}：{1} {2}", "これが最も多く入っている収納", },
            ["ko"] = new[] { "상자", "보관함", "구역", "종류", "사용", "가장 많은 것",
                "안에 있는 서로 다른 물건의 수", "사용 중인 칸 / 전체 칸",
                "가장 많이 들어 있는 것", "모든 구역 ({0})", "{0} ({1})", "{0} {1}",
                "보관함", "찾기", "해제", "표시 해제",
                "화면에 가는 길을 보여 줍니다. 걸어갈 수 있도록 연감이 닫힙니다.",
                "현재 목적지 표시입니다. 누르면 해제됩니다.",
                "화면에서 목적지 표시를 지웁니다.", "{0} / {1}칸", "{0}칸 사용 중",
                "내용물", "비어 있습니다.", "방문한 구역에 아직 보관함이 없습니다.",
                "{0}: {1} {2}", "이것이 가장 많이 들어 있는 보관함", },
            ["zh-cn"] = new[] { "箱子", "储物", "区域", "种类", "占用", "最多的物品",
                "里面有多少种不同的物品", "已用格子 / 全部格子",
                "里面最多的物品", "全部区域（{0}）", "{0}（{1}）", "{0} {1}",
                "储物", "寻找", "清除", "清除路标",
                "在屏幕上指出去那里的路。年鉴会关闭，方便你走过去。",
                "这是你当前的路标。按下即可清除。",
                "从屏幕上清除路标。", "{0} / {1} 格", "已用 {0} 格",
                "内容", "是空的。", "你去过的区域里还没有储物处。",
                "{0}：{1} {2}", "存放此物最多的储物处", },
        };

        /// <summary>
        /// Comes after Keys and Table because static readonly fields initialize in declaration
        /// order. Placed earlier, it would receive null for both.
        /// </summary>
        private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
    }
}
