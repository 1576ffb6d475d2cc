using System;
using System.Collections.Generic;
using System.Diagnostics;
using Almanac.UI;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.Data;

internal static class Chests
{
    // Rebuilt when the window opens and when the loaded game changes.
    static ChestIndex current;
    static int builtShowing = -1;
    static MainGame builtGame;

    // Item keeps its properties in a non-public field, so it is read through a field reference.
    static AccessTools.FieldRef<Item, Dictionary<Type, SerializedItemProperty>> propertiesRef;
    static bool propertiesFailed;

    const string PlainChest = "chest";
    const string ChestWindowIcon = "comm-header_2-type_icon-simple_chest";

    static readonly Dictionary<string, string> textNames = new Dictionary<string, string>(StringComparer.Ordinal);
    static string textLanguage = "";

    // Kept only while the Almanac window is open. Otherwise a fresh index is taken each time and not stored.
    internal static ChestIndex Current
    {
        get
        {
            if (!AlmanacPage.IsShown)
            {
                return Take();
            }
            // A change of the shown page or of the loaded game makes the kept index stale, so it
            // is taken again.
            if (current == null || builtShowing != AlmanacPage.Showing || builtGame != MainGame.Instance)
            {
                current = Take();
                builtShowing = AlmanacPage.Showing;
                builtGame = MainGame.Instance;
            }
            return current;
        }
    }

    /// <summary>
    /// Drops the kept index, so the next read while the window is open takes a new one.
    /// </summary>
    internal static void Reset()
    {
        current = null;
        builtShowing = -1;
        builtGame = null;
    }

    internal static ChestIndex Take()
    {
        ChestIndex result = new ChestIndex();
        // Outside a game the index is empty and BuildMs is not set.
        if (!Gates.InGame)
        {
            return result;
        }

        // The timing covers the whole read, numbering and ordering included, and is set even when
        // the read fails.
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            PlayerData player = MainGame.PlayerData;
            WorldData world = MainGame.WorldData;

            // Each container is read once. The player's own inventory is marked as seen so it is never read as a storage.
            HashSet<Item> seen = new HashSet<Item>();
            Item held = player.inventory?.Data;
            if (held != null)
            {
                seen.Add(held);
            }

            WorldZoneData here = player.CurrentWorldZoneData;
            // Without an area name the current zone is not read at all.
            string hereName = here != null ? Names.AreaName(here.id) : null;
            // Storages in the current zone. Those that point at another object's inventory are read through that
            // object; a storage reached twice is counted once.
            if (here != null && hereName != null)
            {
                List<WgoData> own = new List<WgoData>();
                List<WgoData> referring = new List<WgoData>();
                foreach (SGuid guid in here.wgoDataList)
                {
                    WgoData data = world.GetWgoData(guid);
                    // Only storages that have slots and open in the multi-inventory are listed.
                    if (data?.Definition == null || data.Definition.inventorySize == 0 || !data.Definition.OpenInMultiInventory)
                    {
                        continue;
                    }
                    (data.Definition.hasRefToOtherWgoInventory ? referring : own).Add(data);
                }
                // Plain storages are added before the ones that refer to another inventory.
                string area = hereName;
                // Only plain storages go into this set, but storages reached through a reference
                // are named against it too.
                HashSet<string> sameZone = DistinctIds(own);
                foreach (WgoData data in own)
                {
                    AddChest(result, data, here, area, true, sameZone, seen);
                }
                foreach (WgoData data in referring)
                {
                    // When the referenced object is missing, the storage's own inventory is read
                    // instead. The seen set drops a second reference to one inventory, and a
                    // reference to a plain storage already read.
                    WgoData target = world.GetWgoData(data.Definition.refToOtherWgoInventory) ?? data;
                    AddChest(result, target, here, area, true, sameZone, seen);
                }
            }

            // Other visited container zones that a builder made: only their own storages are read.
            HashSet<string> visited = Gates.Visited();
            foreach (GameSceneData scene in world.gameSceneDataList)
            {
                foreach (WorldZoneData zone in scene.worldZones)
                {
                    // The current zone was read above. Unvisited, non-container and empty zones
                    // are passed over.
                    if (ReferenceEquals(zone, here) || !zone.IsContainer || !visited.Contains(zone.id) || zone.MultiInventoryWgoDatas == null || zone.MultiInventoryWgoDatas.Count == 0)
                    {
                        continue;
                    }
                    WorldZoneDef builder = GameBalance.Me.GetDataOrNull<WorldZoneDef>(zone.id);
                    string where = Names.AreaName(zone.id);
                    if (builder == null || string.IsNullOrEmpty(builder.builderId) || where == null)
                    {
                        continue;
                    }
                    List<WgoData> own = new List<WgoData>();
                    foreach (WgoData data in zone.MultiInventoryWgoDatas)
                    {
                        // In these zones, storages that refer to another inventory are left out.
                        if (data?.Definition != null && !data.Definition.hasRefToOtherWgoInventory)
                        {
                            own.Add(data);
                        }
                    }
                    HashSet<string> sameZone = DistinctIds(own);
                    foreach (WgoData data in own)
                    {
                        AddChest(result, data, zone, where, false, sameZone, seen);
                    }
                }
            }

            // Number runs first because Order breaks ties by the number it sets.
            Number(result);
            Order(result);
        }
        catch (Exception ex)
        {
            // Storages added before the failure stay in the index, but they are not numbered or
            // ordered.
            Kit.WarnOnce("Almanac.chests", "Reading your storages failed; the per-chest rows may be incomplete: " + ex.Message);
        }
        result.BuildMs = (float)clock.Elapsed.TotalMilliseconds;
        return result;
    }

    // The distinct storage ids among a zone's storages.
    static HashSet<string> DistinctIds(List<WgoData> list)
    {
        HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (WgoData data in list)
        {
            ids.Add(data.id);
        }
        return ids;
    }

    static void AddChest(ChestIndex index, WgoData wgo, WorldZoneData zone, string area, bool here, HashSet<string> zoneIds, HashSet<Item> seen)
    {
        Item root = wgo.Inventory?.Data;
        // The inventory is marked as seen before the null check, so a root without an inventory is
        // never tried again either.
        if (root == null || !seen.Add(root) || root.Inventory == null)
        {
            return;
        }

        ChestInfo info = new ChestInfo
        {
            Uid = wgo.UniqueId,
            WgoId = wgo.id,
            ZoneId = zone.id,
            Area = area,
            Here = here,
            Position = wgo.Position,
            BaseName = BaseNameOf(wgo.id, zone, zoneIds),
        };
        foreach (Item item in root.Inventory)
        {
            if (item == null || item.IsEmpty)
            {
                continue;
            }
            // Used counts only the storage's occupied slots. A bag's contents add to the item
            // totals but not to Used.
            info.Used++;
            Count(info.Items, item.id, item.Count);
            // A bag kept in a storage counts toward that storage; a bag already read is not read twice.
            if (item.IsBag && item.Inventory != null && seen.Add(item))
            {
                foreach (Item inner in item.Inventory)
                {
                    if (inner != null && !string.IsNullOrEmpty(inner.id))
                    {
                        Count(info.Items, inner.id, inner.Count);
                    }
                }
            }
        }
        // Slots 0 stands for a storage that grows, not for one with no room.
        info.Slots = AutoExpands(root) ? 0 : root.InventorySize;
        // A storage with no slots and nothing in it has no contents to report and nothing to grow into.
        if (info.Slots == 0 && info.Used == 0 && !AutoExpands(root))
        {
            return;
        }

        foreach (KeyValuePair<string, int> item in info.Items)
        {
            // ByItem gets one entry per item id in this storage, holding the total kept here.
            if (!index.ByItem.TryGetValue(item.Key, out List<(ChestInfo, int)> list))
            {
                list = new List<(ChestInfo, int)>();
                index.ByItem[item.Key] = list;
            }
            list.Add((info, item.Value));
        }
        index.Add(info);
    }

    static void Count(Dictionary<string, int> into, string id, int n)
    {
        // An empty id is dropped. Counts for one id add up, so stacks of 5 and 3 give 8.
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        into[id] = (into.TryGetValue(id, out int total) ? total : 0) + n;
    }

    // A storage that grows as it fills (AutoExpandSerializedItemProperty) has no fixed slot count.
    static bool AutoExpands(Item container)
    {
        // After one failure the field is not tried again, and every storage reads as fixed-size.
        if (propertiesFailed)
        {
            return false;
        }
        try
        {
            if (propertiesRef == null)
            {
                // The field reference is made once and then reused.
                propertiesRef = AccessTools.FieldRefAccess<Item, Dictionary<Type, SerializedItemProperty>>("properties");
            }
            Dictionary<Type, SerializedItemProperty> properties = propertiesRef(container);
            return properties != null && properties.ContainsKey(typeof(AutoExpandSerializedItemProperty));
        }
        catch (Exception ex)
        {
            propertiesFailed = true;
            Kit.WarnOnce("Almanac.chests.expand", "A storage's growing slots could not be read; it shows its current slots: " + ex.Message);
            return false;
        }
    }

    // The storage's own translated name; failing that, when the zone holds one kind of storage, the name of
    // the builder that made the zone; otherwise a plain word for a storage.
    static string BaseNameOf(string wgoId, WorldZoneData zone, HashSet<string> zoneIds)
    {
        string language = Recipes.Language;
        // A change of language drops every cached name.
        if (textLanguage != language)
        {
            textNames.Clear();
            textLanguage = language;
        }
        // A name is read once per language.
        if (!textNames.TryGetValue(wgoId, out string read))
        {
            // A null answer is stored as well, so a storage with no translation is not looked up
            // again until the language changes.
            read = Names.L(wgoId);
            textNames[wgoId] = read;
        }
        if (read != null)
        {
            return read;
        }
        // The builder's name is used only when the zone holds one distinct storage id, so
        // different kinds of storage never share it.
        if (zoneIds.Count == 1)
        {
            WorldZoneDef def = GameBalance.Me.GetDataOrNull<WorldZoneDef>(zone.id);
            if (def?.builderId != null)
            {
                string shared = Names.DeskName(def.builderId);
                if (shared != null)
                {
                    return shared;
                }
            }
        }
        return ChestText.Get("storage");
    }

    // Storages sharing a name in one area are numbered by position: higher z first, then lower x, then by id,
    // with positions rounded to a quarter unit.
    static void Number(ChestIndex index)
    {
        Dictionary<string, List<ChestInfo>> groups = new Dictionary<string, List<ChestInfo>>(StringComparer.Ordinal);
        foreach (ChestInfo c in index.All)
        {
            // The newline keeps area and name apart in the key, so "ab"+"c" and "a"+"bc" form
            // different groups.
            string key = c.Area + "\n" + c.BaseName;
            if (!groups.TryGetValue(key, out List<ChestInfo> list))
            {
                list = new List<ChestInfo>();
                groups[key] = list;
            }
            list.Add(c);
        }
        foreach (List<ChestInfo> clashed in groups.Values)
        {
            // A lone name is used as it is and keeps its default Number.
            if (clashed.Count == 1)
            {
                clashed[0].Name = clashed[0].BaseName;
                continue;
            }
            // Rounding lets storages a hair apart count as level, so the x and id tie-breaks
            // decide. A null Uid sorts before any id.
            clashed.Sort((a, b) =>
            {
                int byZ = RoundToQuarter(b.Position.z).CompareTo(RoundToQuarter(a.Position.z));
                if (byZ != 0)
                {
                    return byZ;
                }
                int byX = RoundToQuarter(a.Position.x).CompareTo(RoundToQuarter(b.Position.x));
                return byX == 0 ? string.CompareOrdinal(a.Uid?.Id, b.Uid?.Id) : byX;
            });
            for (int n = 0; n < clashed.Count; n++)
            {
                clashed[n].Number = n + 1;
                // Numbers start at 1, in sorted order.
                clashed[n].Name = ChestText.Format("numbered", clashed[n].BaseName, n + 1);
            }
        }
    }

    static void Order(ChestIndex index)
    {
        // The area of the first storage in the current zone leads. The other areas follow in the
        // current culture's alphabetical order, ignoring case.
        string hereArea = index.All.Find(c => c.Here)?.Area;
        List<string> areas = new List<string>();
        foreach (ChestInfo c in index.All)
        {
            if (c.Area != hereArea && !areas.Contains(c.Area))
            {
                areas.Add(c.Area);
            }
        }
        areas.Sort((a, b) => string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase));
        if (hereArea != null)
        {
            index.AreaOrder.Add(hereArea);
        }
        index.AreaOrder.AddRange(areas);
        // Every storage's area is in rank, since each one was added above.
        Dictionary<string, int> rank = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int n = 0; n < index.AreaOrder.Count; n++)
        {
            rank[index.AreaOrder[n]] = n;
        }

        int ByPlace(ChestInfo a, ChestInfo b)
        {
            int areaCmp = rank[a.Area].CompareTo(rank[b.Area]);
            if (areaCmp != 0)
            {
                return areaCmp;
            }
            // Where you are comes first within its area.
            if (a.Here != b.Here)
            {
                return a.Here ? -1 : 1;
            }
            // Then by base name, and among numbered storages by their number.
            int nameCmp = string.Compare(a.BaseName, b.BaseName, StringComparison.CurrentCultureIgnoreCase);
            return nameCmp != 0 ? nameCmp : a.Number.CompareTo(b.Number);
        }

        index.All.Sort(ByPlace);
        // Within one item, the chest holding most of it leads. A tie keeps the order above.
        foreach (List<(ChestInfo, int)> held in index.ByItem.Values)
        {
            // For example, chests holding 40, 12 and 12 of an item list the 40 first, then the two
            // 12s in place order.
            held.Sort(((ChestInfo, int) a, (ChestInfo, int) b) => a.Item2 != b.Item2 ? b.Item2.CompareTo(a.Item2) : ByPlace(a.Item1, b.Item1));
        }
    }

    // Pictures already found, by storage id: the fallback icons and the pictures read from the world.
    static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
    static readonly Dictionary<string, Sprite> worldLooks = new Dictionary<string, Sprite>(StringComparer.Ordinal);

    // Where each storage's picture came from.
    internal static readonly Dictionary<string, string> IconSource = new Dictionary<string, string>(StringComparer.Ordinal);

    internal static Sprite IconOf(ChestInfo c)
    {
        // World pictures are kept per storage id, so the first placed storage of a kind that is
        // found supplies the picture for all of that kind. A miss is not kept, so the world is
        // searched again on the next call.
        if (worldLooks.TryGetValue(c.WgoId, out Sprite kept))
        {
            return kept;
        }
        Sprite look = c.Uid != null ? WorldLook(c.Uid, c.WgoId) : null;
        if (look != null)
        {
            worldLooks[c.WgoId] = look;
            IconSource[c.WgoId] = "world " + look.name;
            return look;
        }
        return IconOf(c.WgoId);
    }

    // Parts of the drawing that are not the storage itself.
    static bool NotThePicture(string name)
    {
        // Each word is matched anywhere in the name, ignoring case, so "Chest_Shadow" and
        // "lightbox" are both skipped.
        foreach (string skip in new[] { "shadow", "outline", "highlight", "select", "glow", "hover", "light" })
        {
            if (name.IndexOf(skip, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    // The picture a placed storage shows in the world: of its enabled, mostly opaque sprite renderers that are
    // not a shadow, outline or the like, the largest one at least 12 pixels each way whose inner share reaches
    // MinInner. The parts that were passed over are noted in IconSource.
    static Sprite WorldLook(SGuid uid, string wgoId)
    {
        try
        {
            Wgo world = GameScene.GetWgoViewGlobal(uid);
            if (world == null)
            {
                return null;
            }
            List<(Sprite, float)> drawings = new List<(Sprite, float)>();
            // Passing false leaves out renderers on inactive objects.
            foreach (SpriteRenderer renderer in world.GetComponentsInChildren<SpriteRenderer>(false))
            {
                Sprite sprite = renderer.sprite;
                if (sprite == null || !renderer.enabled || renderer.color.a < 0.5f || NotThePicture(sprite.name) || NotThePicture(renderer.name))
                {
                    continue;
                }
                drawings.Add((sprite, sprite.rect.width * sprite.rect.height));
            }
            // Largest pixel area first, so 32×48 = 1536 is tried before 24×24 = 576.
            drawings.Sort((a, b) => b.Item2.CompareTo(a.Item2));

            List<string> skipped = new List<string>();
            foreach ((Sprite drawing, float _) in drawings)
            {
                if (drawing.rect.width < 12 || drawing.rect.height < 12)
                {
                    skipped.Add(drawing.name);
                    continue;
                }
                float inner = SpritePixels.Shares(drawing).Item2;
                if (inner >= MinInner)
                {
                    return drawing;
                }
                skipped.Add(drawing.name);  // rejected, and kept in the note below
            }
            // The note is written only when no part was taken. If a later part wins, the parts
            // passed over before it are not recorded.
            if (skipped.Count > 0)
            {
                IconSource[wgoId + "!"] = "world parts rejected: " + string.Join(", ", skipped);
            }
            return null;
        }
        catch (Exception ex)
        {
            Kit.WarnOnce("Almanac.chests.worldlook", "A storage's own picture could not be read; the chest picture is shown: " + ex.Message);
            return null;
        }
    }

    // The least inner share a storage's own picture must have.
    const float MinInner = 0.2f;

    internal static Sprite IconOf(string wgoId)
    {
        // All storages are drawn with the chest window's icon when the game has it.
        Sprite chest = Names.Sprite(ChestWindowIcon);
        // This path neither reads nor fills the icons cache.
        if (!(chest is null))
        {
            IconSource.TryAdd(wgoId, "chest window");  // keeps a world picture already recorded
            return chest;
        }
        if (icons.TryGetValue(wgoId, out Sprite known))
        {
            return known;
        }
        Sprite icon = null;
        try
        {
            // Otherwise the storage's build icon, then its craft icon, then an icon named after its id.
            foreach (BuildingDef def in GameBalance.Me.buildingDefs)
            {
                // Build definitions that still show the blueprint placeholder are passed over.
                if (def != null && def.wgoId == wgoId && def.BuildResultIcon != "i_b_blueprint_placeholder")
                {
                    Sprite sprite = Names.Sprite(def.BuildResultIcon);
                    if (!(sprite is null))
                    {
                        icon = sprite;
                        break;
                    }
                }
            }
            // A failure above leaves the icon empty, so the plain chest's picture is tried next.
            if (icon == null)
            {
                icon = Names.Sprite(GameBalance.Me.GetDataOrNull<WGODef>(wgoId)?.craftIconId) ?? Names.Sprite("i_b_" + wgoId);
            }
        }
        catch (Exception ex)
        {
            Kit.WarnOnce("Almanac.chests.icon", "A storage's icon could not be read; it shows the placeholder: " + ex.Message);
        }
        if (icon == null && wgoId != PlainChest)
        {
            icon = IconOf(PlainChest);
        }
        icon ??= Names.StandIn();
        icons[wgoId] = icon;
        return icon;
    }

    internal static float RoundToQuarter(float v)
    {
        // Rounds to the nearest quarter: 3.1 gives 3.0 and 3.2 gives 3.25. Mathf.Round sends
        // halves to the even number, so 0.125 gives 0.
        return Mathf.Round(v * 4f) / 4f;
    }
}
