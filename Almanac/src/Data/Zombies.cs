/*
 * Builds the Zombies view's index from the save: it finds where every zombie body is held, lists
 * the on-scene zombies and then the dropped bodies as rows, and orders the areas they are in.
 * Current keeps one built index and rebuilds when the page is hidden or shows something else;
 * Reset drops it and the cached table ids. Build runs ScanHolders first so the second phase can
 * look up each body; Add reads a row's outfit, skulls, talents, place and job, then asks
 * ZombieStatus.Of for its status. BuildBody and FindBetter read one row's body contents against a
 * stock snapshot on demand.
 */
using System;
using System.Collections.Generic;
using Almanac.UI;
using MelviRix;

namespace Almanac.Data
{
    // The Zombies view's listing (one row per zombie), read from the save.
    internal static class Zombies
    {
        // The quest's table: a body lying on it belongs to the quest, not to the player.
        internal const string QuestTable = "autopsy_table_quest";

        // The table family, matched by id prefix; ids ending in "_place" are skipped.
        private static readonly string[] TablePrefixes =
            { "autopsy_table_", "embalm_table_", "resurrection_table_" };

        // Non-prefixed opt-ins: the Choir and Organ places.
        private static readonly string[] TableIds = { "zmb_choir_place", "zmb_organ_place" };

        /// <summary>
        /// The cached index; null until first asked for or after Reset.
        /// </summary>
        private static ZombieIndex current;
        /// <summary>
        /// Clears the index and the table ids so the next read scans the game again; the talent
        /// list is kept.
        /// </summary>
        internal static void Reset() { current = null; tableDefs = null; }

        // One scan per snapshot, no matter how many rows ask. BuiltShowing travels WITH
        // the index, so a caller holding one past another reset no longer matches and rescans.
        internal static ZombieIndex Current
        {
            get
            {
                // The cached index is returned only while the page is shown and it was built for
                // the same Showing value, so every read while hidden rebuilds.
                if (current != null && AlmanacPage.IsShown && current.BuiltShowing == AlmanacPage.Showing)
                    return current;
                current = Build();
                // An index built while the page is hidden is stamped -1.
                current.BuiltShowing = AlmanacPage.IsShown ? AlmanacPage.Showing : -1;
                return current;
            }
        }

        // The talent ids, in the game's own order. Read once - the defs do not change in a session.
        private static List<string> talents;
        /// <summary>
        /// Filled on the first call and never cleared, not even by Reset; every caller gets the
        /// same list instance. Null defs and defs with no id are skipped.
        /// </summary>
        internal static List<string> Talents()
        {
            if (talents == null)
            {
                talents = new List<string>();
                foreach (TalentDef d in GameBalance.Me.talentDefs)
                    if (d != null && !string.IsNullOrEmpty(d.id)) talents.Add(d.id);
            }
            return talents;
        }

        internal static ZombieIndex Build()
        {
            var idx = new ZombieIndex();
            // Outside a game an empty index comes back and no build time is recorded.
            if (!Gates.InGame) return idx;
            // Cost is logged, not gated.
            var time = System.Diagnostics.Stopwatch.StartNew();
            // A failure stops the listing where it is: rows already added stay, AreaOrder is left
            // empty, and the warning is logged once under its key.
            try
            {
                GameSave gs = MainGame.Instance.GameSave;
                ZombieSystemData zs = gs.zombieSystemData;

                // Holders are scanned before either phase so Phase 2 can look up each dropped body
                // by its key.
                Dictionary<Guid, HolderInfo> holders = ScanHolders(gs);
                // Keys of the squad's fighters, used to tell a zombie away with the squad from one
                // that cannot be resolved.
                HashSet<Guid> squad = new HashSet<Guid>();
                MilitaryBaseData mb = gs.militaryBaseData;
                if (mb != null)
                    foreach (MilitaryBaseData.MilitaryBaseFighter f in
                             mb.fighters ?? new List<MilitaryBaseData.MilitaryBaseFighter>())
                        if (f != null) squad.Add(ZombieRead.Key(f.uniqueId));

                // The raw sizes of both save lists, before anything is skipped, so they can be set
                // against the rows listed.
                idx.OnSceneIds = zs.zombieOnSceneWgoIds.Count;
                idx.DropIds = zs.zombieDrops.Count;

                // Phase 1 - the zombies on the scene.
                foreach (SGuid id in zs.zombieOnSceneWgoIds.ToArray())
                {
                    ZombieWgoData z = ZombieRead.Wgo(id) as ZombieWgoData;
                    if (z == null)
                    {
                        // Not a zombie object: either away with the squad or unresolved.
                        Guid u = ZombieRead.Key(id);
                        // Neither case gets a row: a squad member goes to InFight by key, anything
                        // else to Unresolved by its id text, or "null" when the id is null.
                        if (squad.Contains(u)) idx.InFight.Add(u);
                        else idx.Unresolved.Add(id?.Id ?? "null");
                        continue;
                    }
                    // On-scene zombies pass no holder, so Add gives them Kind OnScene.
                    Add(idx, z, null);
                }

                // Phase 2 - the dropped bodies. One laid on the quest table is the quest's,
                // counted but not listed.
                foreach (ZombieWgoData z in zs.zombieDrops.ToArray())
                {
                    if (z == null) continue;
                    HolderInfo h;
                    // A body found in no holder leaves h null.
                    holders.TryGetValue(ZombieRead.Key(z.UniqueId), out h);
                    if (h != null && h.QuestBody) { idx.QuestBodies++; continue; }
                    // The squad is checked only when no holder claimed the body, so a body found
                    // carried, lying or on a table keeps that holder.
                    if (h == null && squad.Contains(ZombieRead.Key(z.UniqueId)))
                        h = new HolderInfo { Kind = Holder.InFight };
                    // Whatever is still unclaimed becomes Somewhere, which Add warns about.
                    Add(idx, z, h ?? new HolderInfo { Kind = Holder.Somewhere });
                }

                OrderAreas(idx);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.zombies.index", "Listing your zombies failed; the list may be incomplete: " + ex.Message);
            }
            // Recorded even after a failure, so a partial build still reports its cost.
            idx.BuildMs = (float)time.Elapsed.TotalMilliseconds;
            return idx;
        }

        // Every way a zombie body can be held, keyed by the item's Uid:
        //   Carried - the player's overhead items, in the player's current zone.
        //   Lying   - the items dropped in each game scene.
        //   OnTable - the items in the inventory of every table of the family.
        private static Dictionary<Guid, HolderInfo> ScanHolders(GameSave save)
        {
            var holders = new Dictionary<Guid, HolderInfo>();
            PlayerData pd = MainGame.PlayerData;
            WorldZoneData here = null;
            try
            {
                // Reading the current zone may throw; carried bodies then get no zone and so no
                // area.
                here = pd.CurrentWorldZoneData;
            }
            catch { here = null; }

            // Carried items go in first; a Uid in the overhead items claims the body before any
            // scene is scanned.
            foreach (Item it in pd.OverheadItems)
                if (it != null && !ZombieRead.IsEmpty(it.UniqueId))
                    holders[ZombieRead.Key(it.UniqueId)] = new HolderInfo { Kind = Holder.Carried, Zone = here };

            foreach (GameSceneData scene in save.worldData.gameSceneDataList)
            {
                foreach (DropData drop in scene.droppedItems)
                {
                    Item it = drop?.Item;
                    if (it == null || ZombieRead.IsEmpty(it.UniqueId)) continue;
                    Guid u = ZombieRead.Key(it.UniqueId);
                    // The first claim wins here: a carried body stays carried, and a Uid dropped
                    // in two scenes keeps the first scene's entry.
                    if (holders.ContainsKey(u)) continue;
                    // The drop's own world id is preferred, else the scene's id; the zone is then
                    // found from it and the drop position.
                    string zone = string.IsNullOrEmpty(drop.WorldId) ? scene.id : drop.WorldId;
                    holders[u] = new HolderInfo { Kind = Holder.Lying, Zone = Gates.ZoneAt(zone, drop.Position) };
                }
            }

            // Tables are scanned last and write without a check, so a Uid found in a table's
            // inventory replaces a carried or lying entry.
            foreach (string def in TableDefs())
            {
                foreach (WgoData wd in save.worldData.GetWgoDataList(def))
                {
                    // The table's inventory is an Item whose own Inventory holds the bodies.
                    Item backpack = wd?.Inventory?.Data;
                    if (backpack?.Inventory == null) continue;
                    foreach (Item it in backpack.Inventory)
                    {
                        if (it == null || it.IsEmpty || ZombieRead.IsEmpty(it.UniqueId)) continue;
                        holders[ZombieRead.Key(it.UniqueId)] = new HolderInfo
                        {
                            Kind = Holder.OnTable, ObjectId = def, Zone = Gates.ZoneOf(wd), QuestBody = def == QuestTable
                        };
                    }
                }
            }
            return holders;
        }

        /// <summary>
        /// Cached until Reset. Example: "embalm_table_a" is taken, "embalm_table_place" is skipped
        /// by its suffix, and "zmb_choir_place" is taken because the explicit ids are checked
        /// before the suffix; a null def reads as "" and matches nothing.
        /// </summary>
        internal static List<string> TableDefs()
        {
            if (tableDefs == null)
            {
                tableDefs = new List<string>();
                foreach (WGODef wd in GameBalance.Me.wgoDefs)
                {
                    string id = wd?.id ?? "";
                    bool take = System.Array.IndexOf(TableIds, id) >= 0;
                    if (!take && !id.EndsWith("_place", StringComparison.Ordinal))
                        foreach (string p in TablePrefixes)
                            if (id.StartsWith(p, StringComparison.Ordinal)) { take = true; break; }
                    if (take) tableDefs.Add(id);
                }
            }
            return tableDefs;
        }
        private static List<string> tableDefs;

        private static void Add(ZombieIndex idx, ZombieWgoData z, HolderInfo holder)
        {
            Guid u = ZombieRead.Key(z.UniqueId);
            // A zombie whose key is empty or already listed is dropped; since Phase 1 runs first,
            // an on-scene zombie wins over a dropped body with the same Uid.
            if (u == Guid.Empty || idx.ByUid.ContainsKey(u)) return;

            var info = new ZombieInfo
            {
                Data = z, Uid = u,
                UidText = z.UniqueId.Id,
                Type = z.ZombieType,
                Holder = holder != null ? holder.Kind : Holder.OnScene,
                HolderObjectId = holder != null ? holder.ObjectId : null
            };

            // A failure keeps the fields read so far; the row still gets a status and is still
            // listed.
            try
            {
                info.Name = DisplayName(z);

                // The four outfit slots the save stores.
                Item body = z.ZombieItem;
                info.Hand = ZombieRead.ItemByGuid(body, z.equippedHand);
                info.Weapon = ZombieRead.ItemByGuid(body, z.equippedWeapon);
                info.Armor = ZombieRead.ItemByGuid(body, z.equippedArmor);
                info.Collar = ZombieRead.ItemByGuid(body, z.equippedCollar);

                (info.Red, info.White) = ZombieRead.Skulls(body);

                // Each talent's value, 0 where never studied, plus what the worn hand and
                // armor items add to it.
                foreach (string t in Talents())
                {
                    // Example: a studied value of 3 and a hand item naming the talent with bonus 2
                    // give Mastery 5 and ToolAdds 2.
                    int extra = ToolAdd(info.Hand, t) + ToolAdd(info.Armor, t);
                    ZombieTalentData td = z.talentData?.Find(x => x != null && x.id == t);
                    info.Mastery[t] = (td != null ? td.curTalentValue : 0) + extra;
                    info.ToolAdds[t] = extra;
                }
                // Counts studied level-ups across every talent entry the save holds, including ids
                // not in Talents.
                foreach (ZombieTalentData td in z.talentData ?? new List<ZombieTalentData>())
                    info.PerksUsed += td?.studiedLevelUps?.Count ?? 0;
                info.Inactive = z.disabledTalentLevelUps?.Count ?? 0;

                info.TechRed = z.techRed;
                info.TechGreen = z.techGreen;
                info.TechBlue = z.techBlue;

                // Where this one is: the station's zone, else the squad slot's, else the
                // zombie's own; a zombie not on the scene takes its holder's zone.
                if (info.OnScene)
                {
                    MilitaryBaseData mb = MainGame.Instance.GameSave.militaryBaseData;
                    // The squad slot is read only when a dock parent is set and the zombie is a
                    // female fighter or the parent is one of the fighter containers.
                    if (mb != null && !ZombieRead.IsEmpty(z.takenDockPointsParentSGuid)
                        && (z.ZombieType == ZombieType.FIGHTER_FEMALE
                            || mb.fighterContainers.Contains(z.takenDockPointsParentSGuid)))
                    {
                        info.Squad = mb.GetSquadSlotIndex(z.takenDockPointsParentSGuid);
                        info.SquadSlot = ZombieRead.Wgo(z.takenDockPointsParentSGuid);
                    }
                    // These two types keep a null Station, which ZombieStatus reads as Inactive
                    // unless the zombie is in a squad.
                    if (z.ZombieType != ZombieType.FIGHTER_FEMALE && z.ZombieType != ZombieType.STANDING_BODY)
                    {
                        info.Station = ZombieRead.Station(z);
                        info.StationId = info.Station?.id;
                    }
                    // Example: a zombie with no station but a squad slot takes the slot's zone;
                    // with neither it takes its own.
                    WorldZoneData sz = (info.Station != null ? Gates.ZoneOf(info.Station) : null)
                        ?? (info.SquadSlot != null ? Gates.ZoneOf(info.SquadSlot) : null)
                        ?? Gates.ZoneOf(z);
                    info.AreaId = sz != null ? sz.id : null;
                }
                else info.AreaId = holder != null && holder.Zone != null ? holder.Zone.id : null;

                info.AreaName = Names.AreaName(info.AreaId);
                info.Job = JobText(info);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.zombies.info", "Reading a zombie failed; its row may be incomplete: " + ex.Message);
            }

            // Computed outside the try so a partial row still gets a status; Of turns its own
            // failures into Unknown.
            info.Status = ZombieStatus.Of(info);

            // The warning key includes the Uid, so each body found nowhere is logged once.
            if (info.Holder == Holder.Somewhere)
                Kit.WarnOnce("Almanac.zombies.somewhere." + info.UidText,
                    "A zombie in store was found in no holder (shown as 'Not found'): " + info.UidText);

            // All keeps the order rows were added: on-scene zombies first, then dropped bodies.
            idx.All.Add(info);
            idx.ByUid[u] = info;
        }

        // The zombie's name localized, else the name itself, else the generic body name.
        internal static string DisplayName(ZombieWgoData z)
        {
            string id = z.Name;
            // The null fallbacks bind inside each branch: an empty name tries the generic body
            // text, then "?"; any other name tries its localized text, then the name as stored.
            return string.IsNullOrEmpty(id) ? Names.L("body_zombie") ?? "?" : Names.L(id) ?? id;
        }

        // A worn item's talentBonus when it names this talent.
        private static int ToolAdd(Item item, string talent)
        {
            ItemDef d = item != null && !item.IsEmpty ? item.Definition : null;
            // The same flat talentBonus is added for each talent the item's def lists; an empty
            // slot adds 0.
            if (d == null || d.talentIds == null || !d.talentIds.Contains(talent)) return 0;
            return d.talentBonus;
        }

        // What this zombie does: its holder when not on the scene, else its station's
        // name, else a text for its type.
        private static string JobText(ZombieInfo z)
        {
            // A row off the scene describes its holder instead of a job.
            if (!z.OnScene) return HolderText(z);
            switch (z.Type)
            {
                case ZombieType.STANDING_BODY: return ZombieText.Get("j_standing");
                case ZombieType.FIGHTER_FEMALE:
                    // Squad is a zero-based slot index, so slot 0 shows as 1; a female fighter
                    // outside a squad gets the plain fighter text.
                    return z.Squad >= 0 ? ZombieText.Format("j_squad", z.Squad + 1) : ZombieText.Get("j_fighter");
            }
            // For every other type a known station name wins over the type's text.
            string here = z.StationId != null ? Names.StationName(z.StationId) : null;
            if (here != null) return here;
            switch (z.Type)
            {
                case ZombieType.CAROUSEL: return Names.L("zombie_carousel") ?? ZombieText.Get("j_crafter");
                case ZombieType.COUNTER: return ZombieText.Get("j_porter");
                case ZombieType.GARDENER: return ZombieText.Get("j_gardener");
                case ZombieType.CARETAKER: return ZombieText.Get("j_caretaker");
                case ZombieType.TRANSPORTER: return ZombieText.Get("j_transporter");
                default: return ZombieText.Get("j_crafter");
            }
        }

        internal static string HolderText(ZombieInfo z)
        {
            switch (z.Holder)
            {
                case Holder.Carried: return ZombieText.Get("h_carried");
                case Holder.Lying: return z.AreaName == null ? ZombieText.Get("h_ground") : ZombieText.Format("h_lying", z.AreaName);
                case Holder.OnTable:
                    // The two opt-in places are named by their unlock texts.
                    string place = z.HolderObjectId == "zmb_choir_place" ? Names.L("zmb_choir_unlock_s")
                        : z.HolderObjectId == "zmb_organ_place" ? Names.L("zmb_organ_unlock_s") : null;
                    // An opt-in place shows its area in parentheses when one is known.
                    if (place != null) return z.AreaName == null ? place : place + " (" + z.AreaName + ")";
                    string table = z.HolderObjectId != null ? Names.StationName(z.HolderObjectId) : null;
                    // A table whose name cannot be found shows as "?"; an on-scene row reaching
                    // this method also gets "?" from the default.
                    if (table == null) table = "?";
                    return z.AreaName == null ? table : ZombieText.Format("h_table", table, z.AreaName);
                case Holder.InFight: return ZombieText.Get("h_fight");
                case Holder.Somewhere: return ZombieText.Get("h_somewhere");
                default: return "?";
            }
        }

        // The areas the zombies are in: the player's current one first, then the rest
        // by readable name.
        private static void OrderAreas(ZombieIndex idx)
        {
            string here = null;
            try
            {
                PlayerData pd = MainGame.PlayerData;
                here = pd == null || pd.CurrentWorldZoneData == null ? null : pd.CurrentWorldZoneData.id;
            }
            catch { here = null; }

            List<string> areas = new List<string>();
            foreach (ZombieInfo z in idx.All)
                if (z.AreaId != null && !areas.Contains(z.AreaId)) areas.Add(z.AreaId);

            areas.Sort(delegate (string a, string b)
            {
                // The current area sorts before every other; when here is null the rule never
                // fires, since null area ids were left out.
                if (a == here || b == here) return a == here ? (b == here ? 0 : -1) : 1;
                // The rest sort by readable name, falling back to the raw id when no name is
                // found.
                return string.Compare(Names.AreaName(a) ?? a, Names.AreaName(b) ?? b, StringComparison.CurrentCulture);
            });
            idx.AreaOrder.AddRange(areas);
        }

        // The body item's contents: the main organs (with better ones from stock), body
        // parts, everything else, and the inventory size.
        internal static ZombieBody BuildBody(ZombieInfo z, StockSnapshot stock)
        {
            var body = new ZombieBody();
            Item bodyItem = z.Data.ZombieItem;
            // With no body item or no inventory, an empty body comes back with nothing counted.
            if (bodyItem == null || bodyItem.Inventory == null) return body;
            try
            {
                body.Size = bodyItem.InventorySize;
                // Items shown in their own places (outfit and main organs) are kept out of Pocket
                // and Carried, but still counted in Used.
                HashSet<Item> top = new HashSet<Item>();
                foreach (Item w in new[] { z.Hand, z.Weapon, z.Armor, z.Collar })
                    if (w != null) top.Add(w);

                // One slot per main organ type, empty or not, so the organ list keeps that type
                // order.
                foreach (ItemType organ in LazyConsts.MAIN_ORGANS_TYPES)
                {
                    Item o = ZombieRead.FirstOfType(bodyItem, organ);
                    var slot = new BodySlot { Type = organ, Item = o };
                    if (o != null)
                    {
                        top.Add(o);
                        slot.Red = o.Definition.redSkulls;
                        slot.White = o.Definition.whiteSkulls;
                        slot.Mistake = o.Definition.isOrganMistake;
                    }
                    // Without a stock snapshot no better organs are looked for.
                    if (stock != null) FindBetter(z, slot, stock);
                    body.Organs.Add(slot);
                }

                foreach (Item it in bodyItem.Inventory)
                {
                    if (it == null || it.IsEmpty) continue;
                    body.Used++;
                    if (top.Contains(it)) continue;
                    ItemDef d = it.Definition;
                    // An item counts as a body part by its type or by the "bodypart" group.
                    bool part = d != null && (d.type == ItemType.BODYPART
                        || (d.itemGroupIds != null && d.itemGroupIds.Contains("bodypart")));
                    (part ? body.Pocket : body.Carried).Add(it);
                }
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.zombies.body", "Reading a zombie's body failed: " + ex.Message);
            }
            return body;
        }

        // The collar gate: the collar's skull borders, with the candidate's points added
        // and the slot occupant's removed.
        internal static bool FitsCollar(ZombieInfo z, BodySlot slot, ItemDef to)
        {
            ItemDef col = z.Collar != null && !z.Collar.IsEmpty ? z.Collar.Definition : null;
            // With no collar worn every candidate fails, so each shows as needing a collar.
            if (col == null || col.type != ItemType.COLLAR) return false;
            // Example: skulls 4 red and 2 white, a slot organ of 1 red and 0 white, and a
            // candidate of 3 red and 1 white give 6 red and 3 white checked against the borders.
            int red = z.Red + to.redSkulls - (slot.Item != null ? slot.Red : 0);
            int white = z.White + to.whiteSkulls - (slot.Item != null ? slot.White : 0);
            return col.SkullsInBorders(white, red);
        }

        private static void FindBetter(ZombieInfo z, BodySlot slot, StockSnapshot stock)
        {
            // byId merges one organ id across every place; bestCount keeps its largest
            // single-place count, which picks the place shown.
            var byId = new Dictionary<string, BetterOrgan>(StringComparer.Ordinal);
            var bestCount = new Dictionary<string, int>(StringComparer.Ordinal);
            void Take(Dictionary<string, int> counts, StockPlace place, string placeName)
            {
                foreach (KeyValuePair<string, int> kv in counts)
                {
                    // Empty or negative counts are skipped.
                    if (kv.Value <= 0) continue;
                    ItemDef d = Names.Item(kv.Key);
                    // Only true main organs of this slot's type qualify, never mistakes.
                    if (d == null || !d.isMainOrgan || d.isOrganMistake || d.type != slot.Type) continue;
                    // A filled, sound slot is beaten only by more red skulls, or equal red and
                    // more white; example: against 2 red 1 white, 2 red 2 white qualifies and 1
                    // red 5 white does not. An empty or mistaken slot takes any match.
                    if (slot.Item != null && !slot.Mistake &&
                        !(d.redSkulls > slot.Red || (d.redSkulls == slot.Red && d.whiteSkulls > slot.White)))
                        continue;
                    BetterOrgan best;
                    if (!byId.TryGetValue(kv.Key, out best))
                    {
                        best = new BetterOrgan
                        {
                            Id = kv.Key, Red = d.redSkulls, White = d.whiteSkulls,
                            NeedsCollar = !FitsCollar(z, slot, d)
                        };
                        byId[kv.Key] = best;
                        bestCount[kv.Key] = 0;
                    }
                    best.Count += kv.Value;
                    // Strictly greater, so on a tie the place read earlier stays: carried, then
                    // here, then the areas in the dictionary's order.
                    if (kv.Value > bestCount[kv.Key]) { bestCount[kv.Key] = kv.Value; best.Place = place; best.PlaceName = placeName; }
                }
            }

            Take(stock.Carried, StockPlace.Carried, null);
            Take(stock.Here, StockPlace.Here, stock.HereName);
            foreach (KeyValuePair<string, Dictionary<string, int>> area in stock.Areas)
                Take(area.Value, StockPlace.Area, area.Key);

            // What the collar gate admits first, then stronger, then by id.
            List<BetterOrgan> list = new List<BetterOrgan>(byId.Values);
            list.Sort(delegate (BetterOrgan a, BetterOrgan b)
            {
                if (a.NeedsCollar != b.NeedsCollar) return a.NeedsCollar ? 1 : -1;
                if (a.Red != b.Red) return b.Red.CompareTo(a.Red);
                if (a.White != b.White) return b.White.CompareTo(a.White);
                return string.CompareOrdinal(a.Id, b.Id);
            });
            // At most the first three after sorting are offered.
            for (int i = 0; i < list.Count && i < 3; i++) slot.Better.Add(list[i]);
        }

        /// <summary>
        /// One body's holder as ScanHolders found it; a null Zone leaves the row with no area.
        /// </summary>
        private sealed class HolderInfo
        {
            internal Holder Kind;
            internal string ObjectId;
            internal WorldZoneData Zone;
            internal bool QuestBody;
        }
    }
}
