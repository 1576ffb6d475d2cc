using MelviRix;
using System;
using System.Collections.Generic;

namespace Almanac.Data
{
    // The assault squads and the stations a zombie can work at.

    internal sealed class SquadMember
    {
        internal Guid Uid;
        internal ZombieInfo Zombie;   // null for a member the zombie index does not hold
        internal bool Ready;          // a gun and armour in the body's own hands
        internal int Power;           // quality of a ready body's gun and armour together
        /// <summary>
        /// Unlike Power, this needs only the isWeapon flag and any non-empty armour slot, so it can
        /// be non-zero on a member that is not Ready.
        /// </summary>
        internal int LoosePower;      // weapon and armour quality whenever both are there, whatever the weapon type
    }

    internal sealed class SquadInfo
    {
        /// <summary>
        /// Skipped containers still use up their number, so numbers can have gaps.
        /// </summary>
        internal int Number;          // 1-based, in the order the armoury has them in
        internal WgoData Slot;        // the squad's own container
        internal readonly List<SquadMember> Members = new List<SquadMember>();
        internal int Ready;
        internal int Power;
        internal int LoosePower;
    }

    internal sealed class StationCandidate
    {
        internal string StationId = "";
        internal string Name;         // null when the station has no name
        internal StationWorker Instance;   // null for a row that stands for no instance
        internal string Skipped;      // why it is not reported, or null when it is
    }

    internal static class Squads
    {
        // True in game once the military base holds any fighter containers.
        internal static bool Gate
        {
            get
            {
                if (!Gates.InGame) return false;
                // A missing base or list gives null > 0, which is false.
                return MainGame.Instance.GameSave.militaryBaseData?.fighterContainers?.Count > 0;
            }
        }

        // The military base's own flag for paid mercenaries.
        internal static bool MercenariesHired
        {
            get
            {
                return Gates.InGame && MainGame.Instance.GameSave.militaryBaseData?.IsMercenaryPayed == true;
            }
        }

        // try-wrapped: a failure is logged once and the squads read so far are returned.
        internal static List<SquadInfo> Read(ZombieIndex idx)
        {
            List<SquadInfo> squads = new List<SquadInfo>();
            if (!Gate) return squads;
            try
            {
                MilitaryBaseData mil = MainGame.Instance.GameSave.militaryBaseData;
                for (int i = 0; i < mil.fighterContainers.Count; i++)
                {
                    WgoData slot = ZombieRead.Wgo(mil.fighterContainers[i]);
                    if (slot?.MainWgoPartData?.DockPointDataList == null) continue;
                    SquadInfo sq = new SquadInfo { Number = i + 1, Slot = slot };
                    foreach (DockPointData pt in slot.MainWgoPartData.DockPointDataList)
                    {
                        if (pt == null || !pt.IsOccupied) continue;
                        SquadMember m = new SquadMember { Uid = ZombieRead.Key(pt.OccupiedBy) };
                        // TryGetValue leaves Zombie null when the uid is not indexed.
                        idx.ByUid.TryGetValue(m.Uid, out m.Zombie);
                        // when the index does not hold the zombie, its world object is read instead
                        ZombieWgoData body = m.Zombie?.Data
                                             ?? ZombieRead.Wgo(pt.OccupiedBy) as ZombieWgoData;
                        // The index's own items win; the body's equipped guids are read only for a
                        // member the index lacks.
                        Item wpn = m.Zombie != null
                                       ? m.Zombie.Weapon
                                       : body != null ? ZombieRead.ItemByGuid(body.ZombieItem, body.equippedWeapon) : null;
                        Item arm = m.Zombie != null
                                       ? m.Zombie.Armor
                                       : body != null ? ZombieRead.ItemByGuid(body.ZombieItem, body.equippedArmor) : null;
                        ItemDef wd = wpn != null && !wpn.IsEmpty ? wpn.Definition : null;
                        ItemDef ad = arm != null && !arm.IsEmpty ? arm.Definition : null;
                        // Ready needs a ranged or melee weapon type and an armour-typed item, both
                        // non-empty.
                        m.Ready = wd != null && ad != null
                                  && (wd.type == ItemType.Weapon || wd.type == ItemType.MeleeWeapon)
                                  && ad.type == ItemType.Armor;
                        // E.g. weapon quality 3 and armour quality 2 give power 5.
                        m.Power = m.Ready ? wd.quality + ad.quality : 0;
                        m.LoosePower = wd != null && wd.isWeapon && ad != null ? wd.quality + ad.quality : 0;
                        sq.Members.Add(m);
                        if (m.Ready) sq.Ready++;
                        sq.Power += m.Power;
                        sq.LoosePower += m.LoosePower;
                    }
                    // A squad is added only after all its members are read, so one failing
                    // mid-read is lost entirely.
                    squads.Add(sq);
                }
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.zombies.squads", "Reading the squads failed: " + ex.Message); }
            return squads;
        }

        private static List<WGODef> stationDefs;

        // Every object definition a zombie can be put into, collected once.
        private static List<WGODef> StationDefs()
        {
            // Built once from GameBalance and kept until Reset.
            if (stationDefs == null)
            {
                stationDefs = new List<WGODef>();
                foreach (WGODef d in GameBalance.Me.wgoDefs)
                {
                    if (d != null && d.canInsertZombie) stationDefs.Add(d);
                }
            }
            return stationDefs;
        }

        // One candidate per station instance. A test station, a squad slot and a station with no
        // name are carried as one skipped row without being read.
        internal static List<StationCandidate> Stations(ZombieIndex idx)
        {
            List<StationCandidate> rows = new List<StationCandidate>();
            if (!Gates.InGame) return rows;
            try
            {
                foreach (WGODef def in StationDefs())
                {
                    string id = def.id;
                    string name = Names.StationName(id);
                    // The tests run in this order: a test_ id is reported as a test station even
                    // when it has no name.
                    string skip = id.StartsWith("test_", StringComparison.Ordinal) ? "test station"
                              : id == "fighter_container" ? "squad slot (own block)" : name == null ? "no name" : null;
                    if (skip != null)
                    {
                        rows.Add(new StationCandidate { StationId = id, Name = name, Skipped = skip });
                        continue;
                    }
                    bool known = KnownBlueprint(id);
                    // Each reason Instances gives back becomes its own skipped row, with no
                    // instance.
                    List<StationWorker> found = ZombieFit.Instances(id, idx, out List<string> skipped);
                    foreach (string s in skipped)
                        rows.Add(new StationCandidate { StationId = id, Name = name, Skipped = s });
                    foreach (StationWorker pd in found)
                    {
                        string why = null;
                        // A missing zone definition and an empty builderId both mean not a player
                        // area; a null AreaId is looked up as "".
                        if (string.IsNullOrEmpty(GameBalance.Me.GetDataOrNull<WorldZoneDef>(pd.AreaId ?? "")?.builderId))
                            why = "not a player area (" + (pd.AreaId ?? "none") + ")";
                        else if (!known && pd.Empty) why = "not linked to a known blueprint";
                        rows.Add(new StationCandidate { StationId = id, Name = name, Instance = pd, Skipped = why });
                    }
                }
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.zombies.stations", "Listing the zombie stations failed: " + ex.Message); }
            return rows;
        }

        internal static List<StationCandidate> Empty(ZombieIndex idx)
        {
            List<StationCandidate> rows = Stations(idx).FindAll(c => c.Skipped == null && c.Instance != null && c.Instance.Empty);
            rows.Sort((a, b) =>
            {
                // Sort by area rank, then area name, then station name. Name cannot be null here,
                // since nameless stations were skipped.
                int c = idx.AreaRank(a.Instance.AreaId).CompareTo(idx.AreaRank(b.Instance.AreaId));
                if (c != 0) return c;
                c = string.Compare(Names.AreaName(a.Instance.AreaId) ?? "", Names.AreaName(b.Instance.AreaId) ?? "", StringComparison.CurrentCulture);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
            });
            return rows;
        }

        // Whether any blueprint that builds this station is known
        internal static bool KnownBlueprint(string stationId)
        {
            foreach (BuildingDef b in Recipes.BlueprintsOf(stationId))
            {
                Entry e = Recipes.Get(Entry.KeyOf(EntryKind.Building, b.id));
                if (e != null && Recipes.Known(e)) return true;
            }
            return false;
        }

        internal static void Reset()
        {
            // The next StationDefs call collects the definitions again.
            stationDefs = null;
        }
    }
}
