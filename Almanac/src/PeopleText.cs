/*
 * Gives display names, in eleven languages, to thirteen fixed people keys, and answers whether a
 * key is one of them. Keys and each language row are parallel arrays: entry i of a row names
 * Keys[i]. Has checks Known, a set copy of Keys, while Get goes to Texts, which is built from Keys
 * and Table together.
 */
namespace Almanac;

using System.Collections.Generic;

// Localised names for the people the game's own tables don't name; MelviRix.StringTable handles
// the lookup.
internal static class PeopleText
{
    /// <summary>
    /// The match is exact and case-sensitive, so "npc_Captain" returns false.
    /// </summary>
    internal static bool Has(string key) => Known.Contains(key);

    internal static string Get(string key) => Texts.Get(key);

    /// <summary>
    /// The order of this list sets the position of each name in every row. For example,
    /// "npc_red_eye" is ninth, so it pairs with "Old God" in the "en" row.
    /// </summary>
    private static readonly string[] Keys =
    [
        "npc_captain", "npc_dig", "npc_donkey", "npc_goddess_statue", "npc_irishperson_01",
        "npc_monk_01", "npc_old_bandit_01", "npc_old_bandit_02", "npc_red_eye",
        "npc_town_barracks_mercenary_1", "npc_village_guard_01", "npc_wispy",
        "npc_young_count"
    ];

    /// <summary>
    /// Each row holds thirteen names, one per key. A new key needs a name added at the same
    /// position in every row.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        ["en"]    = ["Captain", "Digus", "Donkey", "Goddess", "Refugees", "Monk", "Hans", "Sven", "Old God", "Mercenaries", "Guards", "Fairy", "Davy the Dagger"],
        ["de"]    = ["Kapitän", "Digus", "Esel", "Göttin", "Flüchtlinge", "Mönch", "Hans", "Sven", "Alter Gott", "Söldner", "Wachen", "Fee", "Davy der Dolch"],
        ["fr"]    = ["Capitaine", "Digus", "Âne", "Déesse", "Réfugiés", "Moine", "Hans", "Sven", "Ancien Dieu", "Mercenaires", "Gardes", "Fée", "Davy la Dague"],
        ["es"]    = ["Capitán", "Digus", "Asno", "Diosa", "Refugiados", "Monje", "Hans", "Sven", "Vieja Deidad", "Mercenarios", "Guardias", "Hada", "Davey Dagas"],
        ["pt-br"] = ["Capitão", "Digus", "Burro", "Deusa", "Refugiados", "Monge", "Anselmo", "Arnaldo", "Deus Antigo", "Mercenários", "Guardas", "Fada", "Orlando, Olha a Faca"],
        ["pl"]    = ["Kapitan", "Digus", "Osioł", "Bogini", "Uchodźcy", "Mnich", "Hans", "Sven", "Pradawny bóg", "Najemnicy", "Strażnicy", "Wróżka", "Dźgający Davy"],
        ["ru"]    = ["Капитан", "Дигус", "Ослик", "Богиня", "Беженцы", "Монах", "Ганс", "Свен", "Старый Бог", "Наёмники", "Стражники", "Фея", "Дейви Кинжал"],
        ["tr"]    = ["Kaptan", "Digus", "Eşek", "Tanrıça", "Sığınmacılar", "Keşiş", "Hans", "Sven", "Kadim Tanrı", "Paralı askerler", "Muhafızlar", "Peri", "Hançer Davy"],
        ["ja"]    = ["船長", "ディガス", "ロバ", "女神", "難民", "修道士", "ハンス", "スヴェン", "古い神", "傭兵", "警備兵", "妖精", "ダガーの達人デイヴィー"],
        ["ko"]    = ["선장님", "디거스", "당나귀", "여신", "난민들", "수도승", "한스", "스벤", "옛 신", "용병들", "경비병들", "요정", "단검잡이 데비"],
        ["zh-cn"] = ["船长", "迪格斯", "毛驴", "女神", "难民", "修士", "汉斯", "斯文", "古神", "雇佣兵", "守卫", "精灵", "匕首戴维"],
    };

    /// <summary>
    /// Static fields initialise in the order they are written, so this must stay below Keys. If it
    /// were moved above, Keys would still be null when the set is built.
    /// </summary>
    private static readonly HashSet<string> Known = new(Keys);

    /// <summary>
    /// This is also declared after Keys and Table so that both are filled before the string table
    /// is built from them.
    /// </summary>
    private static readonly MelviRix.StringTable Texts = new(Keys, Table);
}
