using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.Data
{
    #region What a tag does
    /// <summary>A link tag is a small string: "item:stone_stone_bars". This is what each prefix means.</summary>
    internal static class Lookup
    {
        internal const string ItemArg = "item:";
        internal const string EntryArg = "entry:";
        internal const string PerkArg = "perk:";
        internal const string SectionArg = "section:";
        internal const string UnknownArg = "unknown:";

        internal static string ForItem(string itemId) => ItemArg + itemId;
        /// <summary>
        /// The target is appended after a second colon only when it is given, so "section:a" or
        /// "section:a:b".
        /// </summary>
        internal static string ForSection(string sectionId, string target = null) =>
            SectionArg + sectionId + (string.IsNullOrEmpty(target) ? "" : ":" + target);
        internal static string ForEntry(string key) => EntryArg + key;
        internal static string ForPerk(string perkId) => PerkArg + perkId;

        /// <summary>The one known recipe for an item, alchemy formulas aside: the one whose main output it is first,
        /// then one that is not a factory, then one with a built station. Null when none is known.</summary>
        internal static Entry RecipeFor(string itemId)
        {
            // Scores run from 0 to 130: main output 100, not a factory 20, at least one built
            // station 10. Only a strictly higher score replaces the best, so ties keep the
            // earliest. For example, a factory making it as main output at a built station (110)
            // beats a built non-factory side output (30).
            Entry best = null;
            int bestScore = int.MinValue;
            foreach (Entry e in Recipes.Producing(itemId))
            {
                if (e.Kind == EntryKind.Formula || !Recipes.Known(e)) continue;
                int score = 0;
                if (e.OutputId == itemId) score += 100;
                if (!e.IsFactory) score += 20;
                foreach (string place in e.Places)
                    if (Recipes.StationState(place) == Recipes.Station.Built) { score += 10; break; }
                if (score > bestScore) { best = e; bestScore = score; }
            }
            return best;
        }

        /// <summary>Every known recipe for an item, alchemy formulas aside, with the one RecipeFor picks first.</summary>
        internal static List<Entry> RecipesFor(string itemId)
        {
            // The rest stay in the order Producing gives.
            List<Entry> all = new List<Entry>();
            foreach (Entry e in Recipes.Producing(itemId))
                if (e.Kind != EntryKind.Formula && Recipes.Known(e)) all.Add(e);
            Entry first = RecipeFor(itemId);
            if (first is not null) { all.Remove(first); all.Insert(0, first); }
            return all;
        }
    }
    #endregion

    // ----- Reading what an object is called, with what an item earns, at what building, from what a zone has -----
    #region Names, quality, what a craft makes
    /// <summary>The names of things, kept apart from the screen that shows them: one place that looks up a craft's
    /// name, a building's, an item's, a zone's, and the icons that go with them.</summary>
    internal static class Names
    {
        /// <summary>
        /// The collection is kept once found. While Instance is still null it is asked again on
        /// every call.
        /// </summary>
        private static EasySpritesCollection sprites;
        /// <summary>
        /// Keyed by sprite id. A miss is stored as null too, so that id is not searched again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> fontSprites = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, bool> hasName = new Dictionary<string, bool>(StringComparer.Ordinal);

        // ----- Quality: the star the game draws after a slotted item's name -----
        #region Quality

        // The sprite names in the TMP sprite asset, one per quality from the lowest up.
        private static readonly string[] QualitySprites = { "icon-quality-bronze", "icon-quality-silver", "icon-quality-gold" };
        /// <summary>
        /// A quality whose star is missing is stored as null, so it is looked up only once.
        /// </summary>
        private static readonly Dictionary<int, string> qualityTags = new Dictionary<int, string>();
        #endregion

        // ----- Names are localised; a sprite is picked out of the pack by the same id -----
        #region Names
        /// <summary>One of the game's text icons as a picture: the glyph's slice of the TMP sprite asset that holds it,
        /// copied out as its own sprite and cached, so a caller may hold it. Null when the tag names nothing.</summary>
        internal static Sprite FontSprite(string tag)
        {
            // Quotes around the name are optional. Both `<sprite name="science">` and `<sprite
            // name=science>` give "science".
            Match m = System.Text.RegularExpressions.Regex.Match(tag ?? "", "<sprite name=\"?([^\">]+)\"?");
            if (!m.Success) return null;
            string id = m.Groups[1].Value;
            if (fontSprites.TryGetValue(id, out Sprite cached)) return cached;
            Sprite sprite = null;
            try
            {
                foreach (TMPro.TMP_SpriteAsset asset in Resources.FindObjectsOfTypeAll<TMPro.TMP_SpriteAsset>())
                {
                    int index = asset != null ? asset.GetSpriteIndexFromName(id) : -1;
                    // A null asset gets index -1 and is skipped. The range check keeps the table
                    // lookup inside the character table.
                    if (index < 0 || index >= asset.spriteCharacterTable.Count) continue;

                    // The slice crops from the asset's own sprite sheet.
                    Texture2D whole = asset.spriteSheet as Texture2D;
                    if (whole is null) continue;
                    UnityEngine.TextCore.GlyphRect r = asset.spriteCharacterTable[index].glyph.glyphRect;
                    if (r.width <= 0 || r.height <= 0) continue;
                    // The rectangle is in the sheet's pixels. The pivot is the centre, at 100
                    // pixels per unit.
                    sprite = UnityEngine.Sprite.Create(whole, new Rect(r.x, r.y, r.width, r.height),
                        new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = id;
                    break;
                }
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.names.fontsprite", "A text icon could not be read as a picture; it stays in the text: " + e.Message); }
            fontSprites[id] = sprite;
            Diag.Log($"Text icon '{id}': {(sprite != null ? $"picture {sprite.rect.width}x{sprite.rect.height}" : "missing")}.");
            return sprite;
        }

        /// <summary>The game's star-quality text tag for this quality, resolved once per quality.</summary>
        internal static string QualityTag(int quality)
        {
            // Quality 1, 2 and 3 map to bronze, silver and gold. Anything outside 1 to 3 has no
            // star.
            if (quality < 1 || quality > QualitySprites.Length) return null;
            if (!qualityTags.TryGetValue(quality, out string tag))
            {
                string sprite = QualitySprites[quality - 1];
                tag = null;
                try
                {
                    foreach (TMPro.TMP_SpriteAsset a in Resources.FindObjectsOfTypeAll<TMPro.TMP_SpriteAsset>())
                        if (a != null && a.GetSpriteIndexFromName(sprite) >= 0) { tag = $"<sprite name=\"{sprite}\">"; break; }
                }
                catch (Exception e) { Kit.WarnOnce("Almanac.names.quality", "Looking up the game's quality stars failed; qualities show without a star: " + e.Message); }
                qualityTags[quality] = tag;
                Diag.Log($"Quality star {quality}: sprite '{sprite}' {(tag != null ? "found" : "missing")}.");
            }
            return tag;
        }
        internal static string L(string key)
        {
            // Null for an empty key, a missing key, empty text, or text that is only the key
            // itself. A failure warns once and also gives null.
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                if (!LazyBearTechnology.LLBase.HasL(key)) return null;
                string v = LazyBearTechnology.LLBase.L(key);
                return string.IsNullOrEmpty(v) || v == key ? null : v;
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.names.L", "Reading a game text failed: " + e.Message); return null; }
        }

        internal static ItemDef Item(string id) => string.IsNullOrEmpty(id) ? null : GameBalance.Me.GetDataOrNull<ItemDef>(id);

        /// <summary>Whether this item has a name, cached per id.</summary>
        internal static bool HasItemName(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // Cached per id until ClearNameCache. A language switch must call it, or names found
            // missing stay missing.
            if (!hasName.TryGetValue(id, out bool has)) hasName[id] = has = ItemName(id) != null;
            return has;
        }

        /// <summary>Forgets every answer HasItemName has cached, for the switch of language.</summary>
        internal static void ClearNameCache() => hasName.Clear();

        /// <summary>An item's name, with the game's quality star after it when the item has one.</summary>
        internal static string ItemLabel(string id)
        {
            string name = ItemName(id);
            ItemDef def = name is null ? null : Item(id);
            // Only items whose quality type is Strength get a star after the name.
            if (def is null || def.qualityType != ItemDef.QualityType.Strength) return name;
            string stars = QualityTag(def.quality);
            return stars is null ? name : name + " " + stars;
        }

        /// <summary>The name for an alternative: the one thing itself, or every distinct member's name joined for
        /// something with no single name - a criterion rather than an item (a rune of a colour, any roof beam).</summary>
        internal static string GroupLabel(List<string> members)
        {
            List<string> names = new List<string>();
            foreach (string id in members)
            {
                string n = ItemName(id);
                if (n is not null && !names.Contains(n)) names.Add(n);
            }
            // Names are deduplicated, so members sharing a name count once. For example, three
            // distinct names give the "any_of" text, then the first two names, then "/ …".
            return names.Count switch
            {
                0 => "?",
                1 => names[0],
                // Two read as a list; more show the first two and an ellipsis.
                _ => Strings.Get("any_of") + " " + (names.Count == 2 ? names[0] + " / " + names[1] : names[0] + " / " + names[1] + " / …")
            };
        }

        /// <summary>The first member that has a name, for a card showing one item.</summary>
        internal static string FirstMember(List<string> members) => members.Find(m => ItemName(m) is not null);

        /// <summary>One item's display name, with the quality suffix folded off when the full id has no name.</summary>
        internal static string ItemName(string id)
        {
            ItemDef def = Item(id);
            if (def is null) return null;
            string name = L(def.id);
            // A Strength-quality id such as "x:3" with no text of its own falls back to the text
            // for "x".
            if (name is null && def.qualityType == ItemDef.QualityType.Strength)
                name = L(def.id.Split(':')[0]);
            return name;
        }

        /// <summary>The first thing a craft makes, resolving a star group to its first member.</summary>
        internal static string MainOutput(CraftDefBase craft)
        {
            // A fuel craft's product rides in the second output group.
            OutputItems output = craft.outputItems;
            // A fuel craft uses its finish outputs only when those hold chance outputs. Otherwise
            // it keeps the normal outputs.
            if (craft is CraftDef fuel && fuel.isFuelCraft && craft.addItemsToWgoOnFinish.chanceOutputItems.Count > 0)
                output = craft.addItemsToWgoOnFinish;
            if (output.chanceOutputItems.Count > 0) return OutputId(output.chanceOutputItems[0]);
            if (output.groupChanceOutputItems.Count > 0 && output.groupChanceOutputItems[0].chanceItems.Count > 0)
                return OutputId(output.groupChanceOutputItems[0].chanceItems[0]);
            return null;
        }

        internal static string OutputId(ChanceOutputItem o)
        {
            if (o.isStarGroup)
            {
                // A star group resolves to the first member in the game's cache. It gives null
                // when the group is not cached or is empty.
                if (!GameBalance.Me.starGroupItemsCache.TryGetValue(o.id, out List<ItemDef> members) || members.Count == 0) return null;
                return members[0].id;
            }
            return string.IsNullOrEmpty(o.id) ? null : o.id;
        }

        /// <summary>A craft's name, the localisation of the thing it makes.</summary>
        internal static string CraftName(CraftDefBase craft) => ItemName(MainOutput(craft)) ?? L(craft.id);
        /// <summary>A building's name. A building still holds its plain id.</summary>
        internal static string BuildingName(BuildingDef def) => L(def.id);

        /// <summary>A town project's name. These hold the plain ids too.</summary>
        internal static string TownBuildingName(TownBuildingDef def) => L(def.id);

        /// <summary>A station's name, the localisation of its id; null when the game has none.</summary>
        internal static string StationName(string stationId) => L(stationId);

        /// <summary>A zone's name: its own 'wz_' localisation, or else its builder's.</summary>
        internal static string AreaName(string zoneId)
        {
            if (string.IsNullOrEmpty(zoneId)) return null;
            // A zone may have no definition or no builder; L returns null for that.
            return L("wz_" + zoneId) ?? L(GameBalance.Me.GetDataOrNull<WorldZoneDef>(zoneId)?.builderId);
        }

        /// <summary>The study table's name, the localisation of its id.</summary>
        internal static string DeskName(string deskId) => L(deskId);
        #endregion
        #endregion

        // ----- Icons -----
        #region Icons
        /// <summary>A sprite from the game's collection by its id, or null.</summary>
        internal static Sprite Sprite(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                // The ??= keeps a found collection and retries only while none has been found.
                sprites ??= EasySpritesCollection.Instance;
                return sprites != null && sprites.HasSprite(name) ? sprites.GetSprite(name) : null;
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.names.sprite", "Reading a game sprite failed: " + e.Message); return null; }
        }

        internal static Sprite ItemIcon(string id) => Sprite(Item(id)?.iconId);

        /// <summary>The name of the game's item placeholder icon, read once from GameConsts, with a known fallback.</summary>
        private static string standInName;

        /// <summary>The sprite an icon-less item falls back to - the game's item placeholder. Null when that is unavailable too.</summary>
        internal static Sprite StandIn()
        {
            if (standInName is null)
            {
                // The fallback is set before the lookup, so a failure leaves the known name. The
                // lookup runs only once.
                standInName = "i_placeholder";
                try
                {
                    // The constant may sit in GameConsts itself or in one of its nested types.
                    foreach (Type t in new[] { typeof(GameConsts) }.Concat(typeof(GameConsts).GetNestedTypes()))
                        if (t.GetField("PLACEHOLDER_ITEM_ICON", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetRawConstantValue() is string s && s.Length > 0)
                        { standInName = s; break; }
                }
                catch (Exception e) { Kit.WarnOnce("Almanac.names.standin", "The game's placeholder icon name could not be read; using the known one: " + e.Message); }
            }
            return Sprite(standInName);
        }

        /// <summary>The item's icon, or the game's placeholder for an item that has none of its own.</summary>
        internal static Sprite ItemIconOrStandIn(string id) => ItemIcon(id) ?? StandIn();

        /// <summary>A building's icon: the drawing of what it builds, or the blueprint placeholder.</summary>
        internal static Sprite BuildingIcon(BuildingDef def) =>
            Sprite(def.BuildResultIcon) ?? Sprite("i_b_blueprint_placeholder");

        /// <summary>The station's icon: its craft icon, else its building sprite, else the hammer placeholder.</summary>
        internal static Sprite StationIcon(string stationId)
        {
            WGODef factory = GameBalance.Me.GetDataOrNull<WGODef>(stationId);
            // The craft icon comes first, then "i_b_" plus the station id, then the hammer. A
            // station with no definition starts at the second.
            return Sprite(factory?.craftIconId) ?? Sprite("i_b_" + stationId) ?? Sprite("i_b_hammer");
        }
        #endregion
    }
}
