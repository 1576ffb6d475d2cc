/*
 * Provides, in eleven languages, the strings for show/hide filter toggles, a shown-of-total line,
 * field labels, an ingredient search prompt and a summary of what a trader would buy. Keys fixes
 * the order, and Table holds one matching array per language. Get and Format forward to a
 * MelviRix.StringTable built from the two.
 */
using System.Collections.Generic;

namespace Almanac
{
    internal static class GapText
    {
        /// <summary>
        /// Returns the text under key unchanged. The b_ toggle labels and field names such as
        /// "yields" or "grows_here" need no arguments.
        /// </summary>
        internal static string Get(string key) { return Texts.Get(key); }
        /// <summary>
        /// Example: "shown_of" with 5 and 20 gives "Shown 5 of 20". The Turkish, Japanese, Korean
        /// and Chinese texts write {1} before {0}, so args stay in the same order (shown count
        /// first) whatever the sentence shape.
        /// </summary>
        internal static string Format(string key, params object[] args) { return Texts.Format(key, args); }

        /// <summary>
        /// The English array has one entry per key, 14 in all. A key added here needs a text at the
        /// same position in every language array.
        /// </summary>
        private static readonly string[] Keys = new[]
        {
            "b_food", "b_build", "b_potions", "b_built", "b_not_built", "shown_of",
            "f_in_world", "yields", "grows_here", "t_science",
            "in_area",
            "a_search", "have_n", "worth",
        };

        /// <summary>
        /// "worth" takes four values, and the English text uses {1} twice. The Russian text uses
        /// {1} only once, and the Turkish one opens with it. The same four args serve every
        /// language.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table =
            new Dictionary<string, string[]>
        {
            ["en"] = new[] { "Show: food", "Show: building materials", "Show: alchemy products",
                "Show: built", "Show: not built yet", "Shown {0} of {1}",
                "In the world", "Yields", "Grows here", "In the Study Table",
                "{0} ({1})", "Search: potion or ingredient", "have {0}",
                "You own {0} things {1} buys, about {2}; {1} has {3}.", },
            ["de"] = new[] { "Zeige: Nahrung", "Zeige: Baumaterial", "Zeige: Alchemie-Erzeugnisse",
                "Zeige: gebaut", "Zeige: noch nicht gebaut", "{0} von {1} gezeigt",
                "In der Welt", "Ergibt", "Wächst hier", "Im Forschungstisch",
                "{0} ({1})", "Suche: Trank oder Zutat", "habe {0}",
                "Du hast {0} Dinge, die {1} kauft, etwa {2}; {1} hat {3}.", },
            ["fr"] = new[] { "Voir : nourriture", "Voir : matériaux de construction",
                "Voir : produits d'alchimie", "Voir : construit", "Voir : pas encore construit",
                "{0} affichés sur {1}", "Dans le monde", "Donne", "Pousse ici",
                "Dans la Table d'Études", "{0} ({1})", "Recherche : potion ou ingrédient",
                "possédé {0}", "Vous possédez {0} objets que {1} achète, environ {2} ; {1} a {3}.", },
            ["es"] = new[] { "Ver: comida", "Ver: materiales de construcción", "Ver: productos de alquimia",
                "Ver: construido", "Ver: aún sin construir", "Se muestran {0} de {1}",
                "En el mundo", "Produce", "Crece aquí", "En la mesa de investigación",
                "{0} ({1})", "Buscar: poción o ingrediente", "tienes {0}",
                "Tienes {0} cosas que compra {1}, unos {2}; {1} tiene {3}.", },
            ["pt-br"] = new[] { "Mostrar: comida", "Mostrar: materiais de construção", "Mostrar: produtos de alquimia",
                "Mostrar: construído", "Mostrar: ainda não construído", "Mostrando {0} de {1}",
                "No mundo", "Rende", "Cresce aqui", "Na Mesa de Estudos",
                "{0} ({1})", "Buscar: poção ou ingrediente", "tem {0}",
                "Você tem {0} coisas que {1} compra, cerca de {2}; {1} tem {3}.", },
            ["pl"] = new[] { "Pokaż: jedzenie", "Pokaż: materiały budowlane", "Pokaż: wyroby alchemiczne",
                "Pokaż: zbudowane", "Pokaż: jeszcze niezbudowane", "Pokazano {0} z {1}",
                "W świecie", "Daje", "Rośnie tutaj", "W stole badawczym",
                "{0} ({1})", "Szukaj: mikstura lub składnik", "masz {0}",
                "Masz {0} rzeczy, które kupuje {1}, około {2}; {1} ma {3}.", },
            ["ru"] = new[] { "Показать: еда", "Показать: стройматериалы", "Показать: алхимические изделия",
                "Показать: построено", "Показать: ещё не построено", "Показано {0} из {1}",
                "В мире", "Даёт урожай", "Растёт здесь", "В столе исследований",
                "{0} ({1})", "Поиск: зелье или ингредиент", "есть {0}",
                "У вас {0} вещей, которые покупает {1}, примерно на {2}; у торговца {3}.", },
            ["tr"] = new[] { "Göster: yiyecek", "Göster: inşaat malzemeleri", "Göster: simya ürünleri",
                "Göster: inşa edildi", "Göster: henüz inşa edilmedi", "{1} içinden {0} gösteriliyor",
                "Dünyada", "Verir", "Burada yetişir", "Tetkik Masasında",
                "{0} ({1})", "Ara: iksir veya malzeme", "sende {0}",
                "{1} tüccarının aldığı {0} eşyan var, yaklaşık {2}; tüccarın parası {3}.", },
            ["ja"] = new[] { "表示：食べ物", "表示：建材", "表示：錬金術の生成物",
                "表示：建設済み", "表示：未建設", "{1}件中{0}件を表示",
                "設置数", "収穫物", "ここで育つもの", "研究台の中",
                "{0}（{1}）", "検索：ポーションまたは材料", "所持 {0}",
                "{1}が買い取る品を{0}個所持、約{2}。{1}の所持金は{3}。", },
            ["ko"] = new[] { "보기: 음식", "보기: 건축 자재", "보기: 연금술 제품",
                "보기: 건설됨", "보기: 아직 건설 안 함", "{1}개 중 {0}개 표시",
                "월드에 있는 수", "수확물", "여기서 자라는 것", "연구 테이블 안",
                "{0} ({1})", "검색: 물약 또는 재료", "보유 {0}",
                "{1}이(가) 사는 물건 {0}개 보유, 약 {2}. {1}의 돈: {3}.", },
            ["zh-cn"] = new[] { "显示：食物", "显示：建筑材料", "显示：炼金产物",
                "显示：已建造", "显示：尚未建造", "显示 {1} 个中的 {0} 个",
                "世界中数量", "产出", "可在此种植", "研究台中",
                "{0}（{1}）", "搜索：药水或材料", "拥有 {0}",
                "你有 {0} 件{1}收购的物品，约值 {2}；{1}有 {3}。", },
        };

        /// <summary>
        /// Declared last so that Keys and Table are already set when this initializer runs.
        /// </summary>
        private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
    }
}
