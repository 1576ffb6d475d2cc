using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Almanac.UI;
using MelviRix;
using UnityEngine;

namespace Almanac.Data
{
    /// <summary>
    /// What a quest card says that the QDef can't: story-item sources, the curated hints,
    /// follow-ups from helper quests, and known bugs that can block the quest.
    ///
    /// A row whose condition doesn't hold, or that is stale against the game, is dropped.
    /// What is stale is listed in the log.
    /// </summary>
    internal static partial class QuestHints
    {
        // How close to a parking point a person counts as parked.
        private const float ParkRadius = 1.5f;

        private static readonly Regex Slot = new Regex(@"\{([a-z0-9_]+)\}", RegexOptions.Compiled);

        private static readonly Regex DropItemCall = new Regex(@"DropItem\(\s*""([^""]+)""\s*,\s*(\d+)\s*\)",
            RegexOptions.Compiled);

        // Read once from balance, in EnsureIndex below.
        private static readonly Dictionary<string, List<HintRow>> byQuest
            = new Dictionary<string, List<HintRow>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, List<string>> helpers
            = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, List<string>> blockers
            = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private static readonly HashSet<string> stale = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, TalentLevelUpDef> talents
            = new Dictionary<string, TalentLevelUpDef>(StringComparer.Ordinal);
        private static readonly Dictionary<string, PerkDef> perks
            = new Dictionary<string, PerkDef>(StringComparer.Ordinal);
        private static readonly Dictionary<string, GameLogicDef> logics
            = new Dictionary<string, GameLogicDef>(StringComparer.Ordinal);

        // Story item -> quests that put it in a player's hand, and quests that need it to finish.
        private static readonly Dictionary<string,
            (List<(string quest, bool onDone, int amount)> givers, List<string> takers)> story
            = new Dictionary<string, (List<(string, bool, int)>, List<string>)>(StringComparer.Ordinal);

        // Lines worked out per step while the page shows the same thing.
        private static readonly Dictionary<string, List<HintLine>> cache
            = new Dictionary<string, List<HintLine>>(StringComparer.Ordinal);
        /// <summary>
        /// -1 so the cache belongs to no page until For first records AlmanacPage.Showing.
        /// </summary>
        private static int cacheShowing = -1;

        private static GameBalance indexed;
        private static int dropped;

        // Positions of the parking points, read once per save.
        private static List<Vector3> parking;

        /// <summary>Forgets what was worked out for the previous save.</summary>
        internal static void Reset()
        {
            // The index is keyed on the balance and stays; only per-save data goes.
            cache.Clear();
            cacheShowing = -1;
            parking = null;
        }

        // Balance is immutable after load and NewGame loads a fresh one, so keying on the instance
        // clears the index for free.
        private static void EnsureIndex()
        {
            GameBalance balance = GameBalance.Me;
            // Compared by reference: only a new balance instance rebuilds the index.
            if (ReferenceEquals(indexed, balance)) return;
            indexed = balance;
            byQuest.Clear(); helpers.Clear(); blockers.Clear(); stale.Clear();
            talents.Clear(); perks.Clear(); logics.Clear(); story.Clear();
            dropped = 0;
            try
            {
                // A later def with the same id replaces the earlier one.
                foreach (TalentLevelUpDef def in balance.talentLevelUpDefs)
                    if (def != null && !string.IsNullOrEmpty(def.id)) talents[def.id] = def;
                foreach (PerkDef def in balance.perkDefs)
                    if (def != null && !string.IsNullOrEmpty(def.id)) perks[def.id] = def;
                foreach (GameLogicDef def in balance.gameLogicsDefs)
                    if (def != null && !string.IsNullOrEmpty(def.id)) logics[def.id] = def;

                foreach (string[] stamp in QuestHintData.Stamps)
                {
                    QuestDef def = balance.GetDataOrNull<QuestDef>(stamp[0]);
                    // stamp[0] is a quest id and stamp[1] its recorded stamp. A quest that is
                    // gone, or whose stamp differs, has all its rows dropped below.
                    if (def == null || Stamp(def) != stamp[1]) stale.Add(stamp[0]);
                }
                foreach (HintRow row in QuestHintData.Rows)
                {
                    // A row whose text key has no text is dropped and counted as well.
                    if (stale.Contains(row.Quest) || !QuestHintText.Has(row.Text)) { dropped++; continue; }
                    if (!byQuest.TryGetValue(row.Quest, out List<HintRow> rows))
                        byQuest[row.Quest] = rows = new List<HintRow>();
                    rows.Add(row);
                }
                // Pairs are helper, then journal quest, so each list holds the helpers of one
                // journal quest. Repeats are kept here.
                foreach (string[] helper in QuestHintData.Attach)
                {
                    if (!helpers.TryGetValue(helper[1], out List<string> helperIds))
                        helpers[helper[1]] = helperIds = new List<string>();
                    helperIds.Add(helper[0]);
                }
                foreach (string[] known in QuestHintData.Blockers)
                {
                    if (!blockers.TryGetValue(known[0], out List<string> bugs))
                        blockers[known[0]] = bugs = new List<string>();
                    if (!bugs.Contains(known[1])) bugs.Add(known[1]);
                }
                IndexStoryItems(balance);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.hints.index", "Reading the quest hints failed; quest cards show no hints: " + e.Message);
                // Only byQuest is emptied, so helpers, blockers and story keep whatever was read
                // before the failure. indexed was set above the try, so the read is not retried
                // until the balance instance changes.
                byQuest.Clear();   // partial rows would be wrong rows
            }
            if (stale.Count > 0 || dropped > 0)
                Kit.WarnOnce("Almanac.hints.stale", $"{stale.Count} quests changed since the quest hints were written (1.009.1); " +
                    $"their {dropped} hints are left out until the Almanac is updated.");
            Diag.Log($"Quest hints: {QuestHintData.Rows.Length} rows for {byQuest.Count} quests, " +
                $"{helpers.Count} journal quests with helpers, {blockers.Count} quests with known bugs, {stale.Count} stale, " +
                $"{story.Count} story items.");
        }

        /// <summary>
        /// The finish check of a quest, condensed: trigger, phrase and phrase requirements by id
        /// and number, to tell whether a quest changed since the hints were written.
        /// </summary>
        internal static string Stamp(QuestDef def)
        {
            QuestFinishCheck fc = def.finishCheck;
            // A quest with no finish check stamps as an empty string.
            if (fc == null) return "";
            var parts = new List<string> { ((int)fc.triggerType).ToString(CultureInfo.InvariantCulture),
                fc.triggerId ?? "", fc.phrase ?? "" };
            foreach (QuestPhraseRequirement r in fc.phraseReqs)
            {
                if (r == null) continue;
                // The key per entity is the item id, the resource type or the day number, else the
                // order. A null key adds an empty field.
                string key = r.entity == QuestPhraseRequirement.Entity.Item ? r.itemCount?.itemId
                    : r.entity == QuestPhraseRequirement.Entity.GameResource ? r.gameResAtom?.type
                    : r.entity == QuestPhraseRequirement.Entity.Time ? r.dayNumber
                    : r.order;
                // Amounts are kept to two decimals: 2.5 becomes 250, and 0.004 becomes 0, so a
                // change that small doesn't change the stamp.
                float amount = r.entity == QuestPhraseRequirement.Entity.Item ? (r.itemCount?.count ?? 0)
                    : r.entity == QuestPhraseRequirement.Entity.GameResource ? (r.gameResAtom?.value ?? 0f) : 0f;
                parts.Add(((int)r.requirement).ToString(CultureInfo.InvariantCulture) + ":"
                    + ((int)r.entity).ToString(CultureInfo.InvariantCulture) + ":" + key + ":"
                    + Mathf.RoundToInt(amount * 100f).ToString(CultureInfo.InvariantCulture));
            }
            // Parts follow the order of phraseReqs, so reordering the same requirements changes
            // the stamp and marks the quest stale.
            return string.Join("|", parts);
        }

        /// <summary>
        /// Story items: quests that hand one out with DropItem, at their start or their finish,
        /// and quests whose finish needs one in hand.
        /// </summary>
        private static void IndexStoryItems(GameBalance balance)
        {
            var storyItems = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemDef item in balance.itemDefs)
                if (item != null && item.isQuestItem) storyItems.Add(item.id);

            foreach (QuestDef def in balance.questDefs)
            {
                if (def == null) continue;
                // The flag marks finish expressions; it becomes onDone, which HandedOut uses to
                // decide when a live quest owes the item.
                foreach ((List<LazyExpression> exprs, bool onFinish) in new[]
                {
                    (def.execExpressionsStart, false), (def.execExpressionsFinish, true) })
                    foreach (LazyExpression expr in exprs)
                        foreach (Match m in DropItemCall.Matches(expr?.GetRawExpressionString() ?? ""))
                            if (storyItems.Contains(m.Groups[1].Value))
                                Bag(m.Groups[1].Value).givers.Add((def.id, onFinish,
                                    int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));

                // Only a Have requirement on a story item makes a quest a taker.
                foreach (QuestPhraseRequirement r in def.finishCheck?.phraseReqs ?? new List<QuestPhraseRequirement>())
                {
                    string id = r?.itemCount?.itemId;
                    if (r != null && r.entity == QuestPhraseRequirement.Entity.Item
                        && r.requirement == QuestPhraseRequirement.Requirement.Have
                        && id != null && storyItems.Contains(id))
                        Bag(id).takers.Add(def.id);
                }
            }

            // An item counts only when some quest hands it out and some quest needs it.
            var keep = new List<string>();
            // Bag makes an entry for a giver or a taker alone, so entries with only one side are
            // removed here.
            foreach (var pair in story)
                if (pair.Value.givers.Count > 0 && pair.Value.takers.Count > 0)
                    keep.Add(pair.Key);
            foreach (string id in new List<string>(story.Keys))
                if (!keep.Contains(id)) story.Remove(id);
        }

        /// <summary>
        /// The tuple holds list references, so adding to the lists of the returned value changes
        /// the entry in story.
        /// </summary>
        internal static (List<(string quest, bool onDone, int amount)> givers, List<string> takers) Bag(string id)
        {
            if (!story.TryGetValue(id, out var bag))
                story[id] = bag = (new List<(string, bool, int)>(), new List<string>());
            return bag;
        }

        /// <summary>Lines for one step: patch warnings, curated hints, helper follow-ups, then one derived trigger hint.</summary>
        internal static List<HintLine> For(QuestStep step, QuestNode node, QuestSnapshot snap, bool hintsOn)
        {
            // The "#off" suffix keeps lines with hints off apart from lines with hints on.
            string cacheKey = step.Id + (hintsOn ? "" : "#off");
            // The cache is read only while the page is shown and still on the same Showing value.
            // When the page is hidden, lines are rebuilt on every call, though still stored.
            if (AlmanacPage.IsShown && cacheShowing == AlmanacPage.Showing
                && cache.TryGetValue(cacheKey, out List<HintLine> cached)) return cached;
            // Any change of Showing empties the cache before new lines are stored.
            if (cacheShowing != AlmanacPage.Showing) { cache.Clear(); cacheShowing = AlmanacPage.Showing; }
            var lines = new List<HintLine>();
            try
            {
                EnsureIndex();
                Build(step, node, lines, hintsOn);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.hints.lines", "Quest hints could not be worked out for a quest; its card shows none: " + e.Message);
            }
            // A build that failed is cached as it stands, empty or partial, so it isn't retried
            // until the cache is cleared.
            cache[cacheKey] = lines;
            return lines;
        }

        private static void Build(QuestStep step, QuestNode node, List<HintLine> lines, bool hintsOn)
        {
            bool done = step.State == QuestState.Done;

            // The known-bug lines do not depend on the hints switch.
            PatchLines(step, lines);
            // With hints off, only known-bug lines are shown.
            if (!hintsOn) return;

            var rows = new List<HintRow>();
            if (byQuest.TryGetValue(step.Id, out List<HintRow> mine))
                foreach (HintRow r in mine)
                    if (r.OnDone == done || Forced(r)) rows.Add(r);
            // Helper quests that are not started or live add their own rows; helpers that already ran stay silent.
            if (helpers.TryGetValue(step.Id, out List<string> helperIds))
                foreach (string helperId in helperIds)
                {
                    QuestStatus? hs = Status(helperId);
                    // A helper with no entry in the save has a null status and adds nothing; only
                    // NotStarted or Active add its rows.
                    if (hs == QuestStatus.Active || hs == QuestStatus.NotStarted || ForcedQuest(step.Id))
                        if (byQuest.TryGetValue(helperId, out List<HintRow> hr))
                            rows.AddRange(hr.FindAll(r => !r.OnDone));
                }

            var usedTalks = new HashSet<string>(StringComparer.Ordinal);
            foreach (HintRow row in rows)
            {
                try
                {
                    // Each row is tried on its own, so one bad row doesn't drop the rest.
                    if (Curated(row, step) is HintLine curated)
                    {
                        lines.Add(curated);
                        foreach (string par in row.Pars)
                        {
                            // Every slot value is added, whatever its kind. Only talk ids are
                            // looked up in usedTalks later, so a par without a name or without '='
                            // adds nothing.
                            int eq = par.IndexOf('=');
                            if (eq > 0) usedTalks.Add(par.Substring(eq + 1));
                        }
                        if (row.FindId is string f) usedTalks.Add(f);   // Find leads to this person
                    }
                }
                catch (Exception e)
                {
                    Kit.WarnOnce("Almanac.hints.row", "A quest hint could not be drawn and is left out: " + e.Message);
                }
            }
            // A finished step gets no talk or trigger lines.
            if (done) return;

            // A meet task with no row of its own gets the general note; one a row already handles
            // (and so names in its text) doesn't get a second line beside it.
            foreach (Requirement r in step.Reqs)
                if (r.Kind == ReqKind.Talk && !usedTalks.Contains(r.Id))
                    if (TalkLine(r.Id) is HintLine talk) lines.Add(talk);

            // Only when no row was picked at all, not when every picked row failed its condition,
            // does the step get the derived trigger line.
            if (rows.Count == 0 && TriggerLine(step) is HintLine trigger) lines.Add(trigger);
        }

        private static HintLine Curated(HintRow row, QuestStep step)
        {
            if (!Forced(row) && !Holds(row.Cond, row.Quest, step.Id, out _)) return null;

            string text = QuestHintText.Get(row.Text);
            string firstItem = null, firstNpc = null;
            foreach (string par in row.Pars)
            {
                int sep = par.IndexOf('=');
                if (sep <= 0) continue;
                string name = par.Substring(0, sep), value = par.Substring(sep + 1);
                string resolved = Resolve(name, value, row.Quest, step.Id);
                // A single slot that can't be resolved drops the whole row.
                if (resolved == null) return null;
                text = text.Replace("{" + name + "}", resolved);
                // Groups of items are left out, so only a real item opens in the item view.
                if (firstItem == null && name.StartsWith("item", StringComparison.Ordinal) && Names.Item(value) != null)
                    firstItem = value;
                if (firstNpc == null && name.StartsWith("npc", StringComparison.Ordinal)) firstNpc = value;
            }
            // For example, "{npc2}" left in the text because the row had no npc2 par.
            if (Slot.IsMatch(text)) return null;   // an unfilled placeholder: a bad row

            var line = new HintLine { Kind = HintKind.Curated, Text = text, Source = "row " + row.Id };
            if (row.FindKind != null && row.FindId != null)
            {
                (WgoData w, string label) = FindObject(row.FindKind, row.FindId);
                line.Target = w;
                line.TargetLabel = label;
            }
            // Icon order: the Find person's portrait, then the first single item, then the first
            // person slot.
            if (row.FindKind == "npc" && row.FindId != null)
                line.Icon = Quests.Portrait(row.FindId);
            else if (firstItem != null)
            {
                line.Icon = Names.ItemIconOrStandIn(firstItem);
                line.OpenItem = firstItem;
            }
            else if (firstNpc != null)
                line.Icon = Quests.Portrait(firstNpc);
            return line;
        }

        private static bool Forced(HintRow row) { return false; }
        private static bool ForcedQuest(string quest) { return false; }

        /// <summary>
        /// Every condition of a row must hold. Numbers in them are read from the owning quest
        /// first, then from the card.
        /// </summary>
        private static bool Holds(string[] conds, string owner, string card, out string why)
        {
            why = "";
            foreach (string cond in conds)
            {
                // The form is kind|id|op|value. For an item, op is have_lt or anything else, and
                // value may be "req:tag".
                string[] f = cond.Split('|');
                if (f.Length < 3) { why = "bad condition " + cond; return false; }
                bool ok;
                switch (f[0])
                {
                    case "quest":
                        QuestStatus? status = Status(f[1]);
                        switch (f[3])
                        {
                            // A quest never started in this save has a null status and counts as
                            // not started, as does None.
                            case "not_started": ok = status == null || status == QuestStatus.None || status == QuestStatus.NotStarted; break;
                            case "active": ok = status == QuestStatus.Active; break;
                            case "done": ok = status == QuestStatus.Done; break;
                            case "canceled": ok = status == QuestStatus.Canceled; break;
                            // True as well for a quest never started in this save.
                            case "not_done": ok = status != QuestStatus.Done; break;
                            default: ok = false; break;
                        }
                        break;
                    case "talent":
                        // Any word but "bought" requires the talent not to be bought.
                        ok = TalentBought(f[1]) == (f[3] == "bought");
                        break;
                    case "item":
                    {
                        float? threshold = Number(f.Length > 3 ? f[3] : "", owner, card);
                        int have = Quests.Carried(f[1]);
                        // Any op other than have_lt means "at least". A threshold that can't be
                        // read fails the condition.
                        ok = threshold != null && (f[2] == "have_lt" ? have < threshold.Value : have >= threshold.Value);
                        break;
                    }
                    // A game resource the save doesn't have fails the condition, so the row
                    // simply stays silent.
                    case "ppar":
                    {
                        float? current = QuestRes.Res(f[1]);
                        float? threshold = Number(f.Length > 3 ? f[3] : "", owner, card);
                        // An unknown op fails. "==" compares with Mathf.Approximately, so values
                        // that differ only by float rounding count as equal.
                        ok = current != null && threshold != null && (f[2] == ">=" ? current.Value >= threshold.Value
                                                                     : f[2] == "<" ? current.Value < threshold.Value
                                                                     : f[2] == "==" && Mathf.Approximately(current.Value, threshold.Value));
                        break;
                    }
                    default: ok = false; break;
                }
                if (!ok) { why = "condition " + cond; return false; }
            }
            return true;
        }

        /// <summary>
        /// A number in a condition or slot: "req:tag" is the count of that item or game resource
        /// among the finish requirements, looked up in questId first, then in card; anything else
        /// is parsed as it stands.
        /// </summary>
        private static float? Number(string value, string questId, string card = null)
        {
            if (value.StartsWith("req:", StringComparison.Ordinal))
            {
                string tag = value.Substring(4);
                // The card is tried only when it differs from the owning quest. The first matching
                // requirement wins.
                foreach (string id in card != null && card != questId
                    ? new[] { questId, card } : new[] { questId })
                {
                    foreach (QuestPhraseRequirement r in GameBalance.Me.GetDataOrNull<QuestDef>(id)?.finishCheck?.phraseReqs ?? new List<QuestPhraseRequirement>())
                    {
                        if (r != null && r.entity == QuestPhraseRequirement.Entity.Item && r.itemCount?.itemId == tag)
                            return r.itemCount.count;
                        if (r != null && r.entity == QuestPhraseRequirement.Entity.GameResource && r.gameResAtom?.type == tag)
                            return r.gameResAtom.value;
                    }
                }
                return null;
            }
            // Invariant culture, so "1.5" parses the same in every locale. An empty or non-numeric
            // value gives null.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : (float?)null;
        }

        // Null when the quest has never been started in this save.
        private static QuestStatus? Status(string questId)
        {
            QuestCollectionData c = MainGame.Instance?.GameSave?.questSystemData?.questCollection;
            // Null as well when there is no save, no cache or a null entry.
            return c?.questsCache != null && c.questsCache.TryGetValue(questId, out QuestData d) && d != null ? d.status : (QuestStatus?)null;
        }

        // studiedLevelUps holds TalentLevelUpDef ids.
        private static bool TalentBought(string id)
        {
            // An unknown talent id counts as not bought.
            if (!talents.TryGetValue(id, out TalentLevelUpDef def)) return false;
            TalentData b = MainGame.Instance?.GameSave?.talentSystemData?.GetTalentBranch(def.talentId);
            return b?.studiedLevelUps != null && b.studiedLevelUps.Contains(id);
        }

        /// <summary>A row's {slot} filled from its value by the slot's kind; a slot we can't resolve fails the row.</summary>
        private static string Resolve(string name, string value, string owner, string card)
        {
            // TrimEnd strips every trailing 2 and 3: "npc2" and "item3" become "npc" and "item",
            // and "npc23" becomes "npc".
            string kind = name.TrimEnd('2', '3');   // a repeated slot says who a second entry is
            switch (kind)
            {
                case "npc": return PersonName(value);
                case "item":
                    // A single item first, then a group; an empty or missing group fails the slot.
                    if (Names.Item(value) != null) return Names.ItemLabel(value);
                    // Not a single item: a group of items that share a label.
                    return GameBalance.Me.groupItemsCache.TryGetValue(value, out List<ItemDef> group) && group.Count > 0
                        ? Names.GroupLabel(group.ConvertAll(i => i.id)) : null;
                case "zone": return Names.AreaName(value);
                case "station": case "object": return Names.L(value) ?? Names.StationName(value);
                case "vendor": return Sources.TraderName(value);
                case "craft": return GameBalance.Me.GetDataOrNull<CraftDef>(value) is CraftDef c ? Names.CraftName(c) : null;
                case "talent": return talents.TryGetValue(value, out TalentLevelUpDef t) ? (Names.L(t.id) ?? Names.L(t.linkedPerk)) : null;
                // The count is truncated, not rounded: 2.9 shows as "2", formatted for the
                // player's culture.
                case "count": return Number(value, owner, card) is float n ? ((int)n).ToString(CultureInfo.CurrentCulture) : null;
                case "day": string day = Week.DayName(value); return day.Length > 0 ? day : null;
                // Any other kind is looked up as a text key.
                default: return Names.L(value);
            }
        }

        /// <summary>A person's display name, or null when the game has no name for them (a group tag, say).</summary>
        internal static string PersonName(string npcId)
        {
            string label = Names.L(npcId);
            // The game's own name first, then the people text.
            return label ?? (PeopleText.Has(npcId) ? PeopleText.Get(npcId) : null);
        }

        /// <summary>
        /// The object a hint points at, with a label for it: of the wgo with that custom tag and
        /// the wgos of that prefab id, the one nearest to the player that is neither hidden nor parked.
        /// </summary>
        internal static (WgoData wgo, string label) FindObject(string kind, string id)
        {
            try
            {
                WorldData world = MainGame.Instance?.GameSave?.worldData;
                if (world == null || !world.HasCache) return (null, "");
                string tag = id;
                if (kind == "vendor")
                {
                    tag = Sources.TraderWgoId(id);
                    if (tag == null) return (null, "");
                }

                // The tagged wgo and, unless only a tag is asked for, every wgo of that prefab id;
                // the nearest of them wins.
                var pool = new List<WgoData>();
                WgoData tagged = world.GetWgoDataByCustomTag(tag);
                if (tagged != null) pool.Add(tagged);
                // Kind "tag" asks for the tagged wgo only.
                if (kind != "tag")
                {
                    List<WgoData> byPrefab = world.GetWgoDataList(tag);
                    if (byPrefab != null)
                        foreach (WgoData w in byPrefab)
                            if (w != null && !pool.Contains(w)) pool.Add(w);
                }

                Vector3? ppos = PlayerPos();
                WgoData best = null; float bestSq = float.MaxValue;
                foreach (WgoData w in pool)
                {
                    // Candidates without a UniqueId, hidden ones and parked ones are skipped.
                    if (w.UniqueId == null || w.IsHidden || Parked(w.Position)) continue;
                    // Distance uses x and z only. Without a player every candidate scores 0, so
                    // the first eligible one in the pool wins.
                    float sq = ppos != null ? (new Vector2(w.Position.x - ((Vector3)ppos).x, w.Position.z - ((Vector3)ppos).z)).sqrMagnitude : 0f;
                    if (sq < bestSq) { bestSq = sq; best = w; }
                }
                if (best == null) return (null, "");
                string label = (kind == "npc" ? PersonName(best.id) : null)
                    ?? Names.L(best.id) ?? Names.L(tag)
                    ?? (kind == "vendor" ? Sources.TraderName(id) : null) ?? "";
                return (best, label);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.hints.find", "Looking for a hint's person or object failed: " + e.Message);
                return (null, "");
            }
        }

        /// <summary>Not on stage: hidden, or standing at a parking point.</summary>
        internal static bool Away(WgoData w) { return w.IsHidden || Parked(w.Position); }

        /// <summary>
        /// The zone a found object is standing in, from its position, else the zone it belongs to.
        /// </summary>
        internal static WorldZoneData LiveZone(WgoData w)
        {
            return Gates.ZoneAt(w.WorldId, w.Position) ?? Gates.ZoneOf(w);
        }

        private static bool Parked(Vector3 pos)
        {
            // The list is built once and kept until Reset. If reading fails it stays empty but not
            // null, so nobody counts as parked until the next Reset.
            if (parking == null)
            {
                parking = new List<Vector3>();
                try
                {
                    GdPointsData d = MainGame.Instance?.GameSave?.worldData?.gdPointsData;
                    if (d != null)
                        foreach (string id in QuestHintData.ParkingPoints)
                            foreach (GDPointData p in d.GetGDPointsDataById(id))
                                if (p != null) parking.Add(p.Position);
                }
                catch (Exception e) { Kit.WarnOnce("Almanac.hints.parking", "The parking points could not be read; Find may lead to people who aren't around: " + e.Message); }
            }
            foreach (Vector3 p in parking)
            {
                float dx = pos.x - p.x, dz = pos.z - p.z;
                // Horizontal distance compared squared: 1.5 m gives 2.25, strictly less.
                if (dx * dx + dz * dz < ParkRadius * ParkRadius) return true;
            }
            return false;
        }

        private static Vector3? PlayerPos()
        {
            PlayerController pc = MainGame.Instance != null ? MainGame.PlayerController : null;
            return pc != null ? (Vector3?)pc.transform.position : null;
        }

        private static HintLine TalkLine(string npcId)
        {
            string name = PersonName(npcId);
            if (name == null) return null;
            (WgoData wgo, string label) = FindObject("npc", npcId);
            // Nobody found on stage means no talk line at all.
            if (wgo == null) return null;
            string at = Gates.ZoneAt(wgo.WorldId, wgo.Position) is WorldZoneData zone ? Names.AreaName(zone.id) : null;
            return new HintLine
            {
                Kind = HintKind.Talk,
                Text = at != null && Names.L(npcId) != null
                    ? HintText.Format("talk_now", name, at)
                    : HintText.Format("talk_plain", name),
                Icon = Quests.Portrait(npcId), Target = wgo, TargetLabel = label.Length > 0 ? label : name,
                Source = "talk " + npcId,
            };
        }

        // ---------------------------------------------------------------- patch lines

        /// <summary>
        /// Known bugs this quest can run into, from the known-bug list, each checked against the
        /// save. A bug whose fix is on shows no line; otherwise the line says whether the fix is
        /// switched off or the patch isn't loaded. Nothing is shown in co-op.
        /// </summary>
        private static void PatchLines(QuestStep step, List<HintLine> lines)
        {
            // In co-op no known-bug line is shown, though curated lines still are.
            if (PatchState.Coop) return;
            string id = step.Id;
            // With no entry, known is null and every Known check fails. The story-item check below
            // doesn't ask Known, so it still runs for such a quest.
            if (!blockers.TryGetValue(id, out List<string> known)) known = null;

            try
            {
                // The old god's prayer lost before the ceremony: carried nowhere and not on the ground.
                if (Known("Quests.OldGodPrayerProtected") && Is(id, QuestStatus.Active)
                    && (QuestRes.Res("old_god_ceremony") ?? 0f) < 1f
                    && Names.Item("prayer_old_god") != null
                    && CountEverywhere("prayer_old_god", out bool prayerOnGround) == 0 && !prayerOnGround)
                    PatchLine("Quests", "OldGodPrayerProtected", "bug_prayer",
                        Names.ItemLabel("prayer_old_god") ?? "");

                // Church music built early: its place already stands while the build quest is live.
                {
                    string build = id == "96_crossroad_organ_build" ? "zmb_organ_place"
                        : id == "74_crossroad_chore_build" ? "zmb_choir_place" : null;
                    if (Known("Quests.BuiltEarlyChurchMusic") && Is(id, QuestStatus.Active)
                        && build != null && MainGame.Instance.GameSave.worldData.GetWgoData(build) != null)
                        PatchLine("Quests", "BuiltEarlyChurchMusic", "bug_built_early");
                }

                // The blockage gone while the doctor's blockage quest is live.
                if (Known("Quests.EarlyDoctorBlockage") && id == "20_doctor_meeting_blockage"
                    && Is(id, QuestStatus.Active) && Is("18_base_doctor_talk", QuestStatus.Done)
                    && MainGame.Instance.GameSave.worldData.GetWgoData("base_blockage_1") == null)
                    PatchLine("Quests", "EarlyDoctorBlockage", "bug_doctor_blockage",
                        Names.L("base_blockage_1") ?? "");

                // The first burial's certificate lost.
                if (Known("Quests.FirstBurialItems") && id == "6_intro_guards_burial"
                    && Is(id, QuestStatus.Active) && CountEverywhere("body_certificate:1", out bool certOnGround) == 0 && !certOnGround
                    && Names.ItemLabel("body_certificate:1") is string certTag)
                    PatchLine("Quests", "FirstBurialItems", "bug_lost_item", certTag);

                // The doctor in his lab once the concert has started, while the powder quest is still open.
                if (Known("Quests.ConcertBeforeSweetDreams")
                    && id == "24_doctor_zombies_powder" && step.State != QuestState.Done
                    && Is("68_port_concert_start", QuestStatus.Done)
                    && AlbertInLockedLab())
                    PatchLine("Quests", "ConcertBeforeSweetDreams", "bug_albert_lab",
                        PersonName("npc_plague_doctor") ?? "", Names.ItemLabel("powder_dreams") ?? "");

                // The autopsy table for the sister's corpse can't be used.
                if (Known("Quests.ConcertBeforeSweetDreams") && id == "71_doctor_sister_corpse" && Is(id, QuestStatus.Active)
                    && MainGame.Instance.GameSave.worldData.GetWgoDataByCustomTag("autopsy_table_quest") is WgoData tbl
                    && !tbl.IsInteractable)
                    PatchLine("Quests", "ConcertBeforeSweetDreams", "bug_table");

                // A two-part battle stuck between its parts.
                string fightId = step.Def.finishCheck?.triggerId;
                // The opener is the fight whose win leads to this step's trigger fight. The stage
                // numbers are those the check is written for.
                if (Known("Quests.TwoPartBattleRetreat")
                    && !string.IsNullOrEmpty(fightId) && step.State != QuestState.Done
                    && GameBalance.Me.fightDefinitions.Find(d => d != null && d.onWinNextFightId == fightId) is FightDef opener
                    && FightStage(opener.id) is int from && (from == 5 || from == 6)
                    && FightStage(fightId) == 2)
                    PatchLine("Quests", "TwoPartBattleRetreat", "bug_retreat");

                // The astrologer still at his old spot once his project has been asked for.
                if (Known("Quests.GunterAtTheBoat") && step.State != QuestState.Done && GunterInTower())
                    PatchLine("Quests", "GunterAtTheBoat", "bug_gunter", PersonName("npc_astrologer") ?? "");

                // A daily game logic marked as run today before its time.
                if (Known("Player.RepeatedWeekday") && step.State != QuestState.Done && RepeatedWeekday())
                    PatchLine("Player", "RepeatedWeekday", "bug_weekday");

                // The corpse tier lower than finished quests and perks give; not tied to one quest.
                if (Known("Church.ReposeCorpseLevel") && CorpseLevelLost())
                    PatchLine("Church", "ReposeCorpseLevel", "bug_corpses");

                if (step.State != QuestState.Done)
                    foreach (Requirement r in step.Reqs)
                        if (r.Kind == ReqKind.Item && !r.Covered && story.TryGetValue(r.Id, out var bag) && HandedOut(bag.givers) is int owed && owed > 0
                            && !bag.takers.Exists(t => Is(t, QuestStatus.Done)))
                        {
                            bool onGround;
                            int have = CountEverywhere(r.Id, out onGround);
                            string label = Names.ItemLabel(r.Id) ?? "";
                            // An item lying on the ground takes precedence over a short count. The
                            // lost line needs a label; the ground line doesn't.
                            if (onGround) PatchLine("Quests", "QuestRewardsSafeSpot", "bug_on_ground", label);
                            else if (have < owed && label.Length > 0) PatchLine("Quests", "LostStoryItems", "bug_lost_item", label);
                        }

                // Battle rewards lying on the ground.
                if (Known("Quests.BattleRewardsSafeSpot"))
                    foreach (string rewardId in new[] { "shield_squad", "flag_reward" })
                        if (OnGround(rewardId) && Names.ItemLabel(rewardId) is string rewardLabel)
                            PatchLine("Quests", "BattleRewardsSafeSpot", "bug_on_ground", rewardLabel);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.hints.patch", "Checking a quest for known bugs failed; no bug line is shown: " + e.Message);
            }

            bool Known(string sw) => known != null && known.Contains(sw);

            void PatchLine(string section, string key, string textKey, params object[] args)
            {
                // A bug whose fix is on shows nothing.
                if (PatchState.FixOn(section, key)) return;
                // The state text says the fix is off when the patch is loaded, and that the patch
                // is missing otherwise. An empty text adds no joiner.
                string state = HintText.Get(PatchState.Loaded ? "patch_off" : "patch");
                string text = HintText.Format(textKey, args) + (state.Length > 0 ? Joiner() + state : "");
                lines.Add(new HintLine { Kind = HintKind.Patch, Text = text, Source = "patch " + section + "." + key });
            }
        }

        private static bool Is(string quest, QuestStatus status)
        {
            return Status(quest) == status;
        }

        /// <summary>
        /// What joins two sentences in the player's language: nothing in Japanese or Chinese,
        /// a space elsewhere.
        /// </summary>
        private static string Joiner()
        {
            string lang = StringTable.CurrentLanguage;
            // A prefix match, so "zh-Hans" and "ja" both join with nothing.
            return lang.StartsWith("ja", StringComparison.Ordinal) || lang.StartsWith("zh", StringComparison.Ordinal) ? "" : " ";
        }

        /// <summary>
        /// How many of an item the quests that hand it out should have given by now: a finished
        /// quest's always, a live quest's only when it hands them out at its start.
        /// </summary>
        private static int HandedOut(List<(string quest, bool onDone, int amount)> givers)
        {
            int owed = 0;
            foreach ((string quest, bool onDone, int amount) in givers)
            {
                QuestStatus? s = Status(quest);
                // Example: giver A hands out 1 at its start and is active, giver B hands out 2 at
                // its finish and is active; owed is 1. Once B is done, owed is 3.
                if (s == QuestStatus.Done || (!onDone && s == QuestStatus.Active)) owed += amount;
            }
            return owed;
        }

        /// <summary>How many of an item the player and every wgo hold; onGround tells whether one lies on the ground.</summary>
        private static int CountEverywhere(string itemId, out bool onGround)
        {
            onGround = false;
            PlayerData p = MainGame.PlayerData;
            // Counts the inventory, the tool belt, carried overhead items and every wgo's
            // inventory. Items on the ground are only flagged, not counted.
            int n = p.Inventory.Data.GetTotalCountInInventory(itemId) + (p.toolBeltInventory?.Data?.GetTotalCountInInventory(itemId) ?? 0);
            foreach (Item overhead in p.OverheadItems)
                if (overhead != null && overhead.id == itemId) n += overhead.Count;
            WorldData world = MainGame.Instance.GameSave.worldData;
            // Wgo inventories are counted only when the world cache is ready; otherwise only what
            // the player holds counts.
            if (world.HasCache)
                foreach (GameSceneData section in world.gameSceneDataList)
                    foreach (WgoData w in section?.wgoDataList ?? new List<WgoData>())
                        n += w?.Inventory?.Data?.GetTotalCountInInventory(itemId) ?? 0;
            if (OnGround(itemId)) onGround = true;
            return n;
        }

        /// <summary>A DropData anywhere in the save's scenes, dropped or queued.</summary>
        private static bool OnGround(string itemId)
        {
            foreach (GameSceneData section in MainGame.Instance.GameSave.worldData.gameSceneDataList)
                if (section != null)
                {
                    foreach (DropData d in section.droppedItems)
                        if (d != null && d.Id == itemId) return true;
                    foreach (DropData d in section.queuedDrops)
                        if (d != null && d.Id == itemId) return true;
                }
            return false;
        }

        private static int FightStage(string fightId)
        {
            foreach (GameSceneData s in MainGame.Instance.GameSave.worldData.gameSceneDataList)
            {
                FightingLevelData f = s?.fightingLevels.Find(x => x.id == fightId);
                // The first scene holding that fight wins; -1 when none does.
                if (f != null) return f.CurStageId;
            }
            return -1;
        }

        /// <summary>The doctor is in his lab, within 8 m of its point.</summary>
        private static bool AlbertInLockedLab()
        {
            WorldData w = MainGame.Instance.GameSave.worldData;
            if (!w.HasCache) return false;
            WgoData doc = w.GetWgoData("npc_plague_doctor");
            List<GDPointData> lab = w.gdPointsData.GetGDPointsDataById("doctor_zombies_doctor_08");
            // Only the first lab point is used, with full 3D distance under 8 m.
            return doc != null && lab.Count > 0 && Vector3.Distance(doc.Position, lab[0].Position) < 8f;
        }

        // The astrologer still at his port spawn once his project has been asked for and its spot exists.
        private static bool GunterInTower()
        {
            if (!Is("118_astrologer_project_ask", QuestStatus.Active) && !Is("118_astrologer_project_ask", QuestStatus.Done)) return false;
            WorldData w = MainGame.Instance.GameSave.worldData;
            if (!w.HasCache) return false;
            WgoData g = w.GetWgoDataByCustomTag("npc_astrologer");
            List<GDPointData> layout = w.gdPointsData.GetGDPointsDataById("port_astrologer_spawn");
            // Within 1 m of the first spawn point, and only when the project spot exists in the
            // save.
            return g != null && layout.Count > 0 && w.gdPointsData.GetGDPointsDataById("astrologer_project_astrologer_spot").Count > 0
                && Vector3.Distance(g.Position, layout[0].Position) < 1f;
        }

        /// <summary>
        /// A daily GameLogic due today that is marked as run today before its time of day.
        /// finish_panic_reduction_machine_craft is left out.
        /// </summary>
        private static bool RepeatedWeekday()
        {
            GameSave save = MainGame.Instance.GameSave;
            EnvironmentData env = save.environmentData;
            foreach (GameLogicData logic in save.gameLogicSystemData.gameLogics)
            {
                GameLogicDef def = logic != null && logic.id != null && logics.TryGetValue(logic.id, out var d) ? d : null;
                if (def == null || def.gameLogicStartType != GameLogicStartType.Daily
                    || def.id == "finish_panic_reduction_machine_craft") continue;
                // A missing const gives null and never equals today.
                if (GameBalance.Me.GetDataOrNull<ConstDef>(def.dayNumber)?.IntValue == env.CurrentDayNumber
                    && logic.lastExecDay == env.Day && env.TimeOfDay < def.dayTime) return true;
            }
            return false;
        }

        /// <summary>
        /// The corpse tier below the highest tier the finished quests set, plus the tiers that
        /// active perks add and take back on removal.
        /// </summary>
        private static bool CorpseLevelLost()
        {
            int tier = 0;
            foreach (QuestDef q in GameBalance.Me.questDefs)
            {
                if (q == null || !Is(q.id, QuestStatus.Done)) continue;
                foreach (LazyExpression e in q.execExpressionsFinish)
                {
                    Match m = Regex.Match(e?.GetRawExpressionString() ?? "", @"SetPPar\(\s*""bodies_tier""\s*,\s*(\d+)\s*\)");
                    // The tier is the highest literal value any finished quest sets. A value built
                    // from an expression isn't matched.
                    if (m.Success) tier = Math.Max(tier, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                }
            }
            // When no finished quest sets a tier, nothing can be lost.
            if (tier == 0) return false;
            int undo = 0;   // perks that add tiers and take them back when removed
            foreach (PerkData pd in MainGame.Instance.GameSave.perkSystemData.activePerks)
            {
                PerkDef def = pd != null && pd.id != null && perks.TryGetValue(pd.id, out PerkDef d) ? d : null;
                float add = def?.addGameResOnAdd?.Has("bodies_tier") == true ? def.addGameResOnAdd.GetWithoutSystemsCheck("bodies_tier", 0f) : 0f;
                float drop = def?.addGameResOnRemove?.Has("bodies_tier") == true ? def.addGameResOnRemove.GetWithoutSystemsCheck("bodies_tier", 0f) : 0f;
                // Only perks whose removal exactly undoes their addition count. A perk that adds 1
                // and removes 1 adds 1 to undo; the amount is truncated to an int.
                if (add > 0f && Mathf.Approximately(drop, -add)) undo += (int)add;
            }
            // A save without the resource never reports a loss. Example: quests set tier 2 and one
            // such perk adds 1, so a value of 2 is below 3 and counts as lost.
            return QuestRes.Res("bodies_tier") is float res && res < tier + undo;
        }

        /// <summary>Finished quests whose cards still hold curated lines, where the story goes on.</summary>
        internal static List<QuestNode> Stalled(QuestSnapshot snap, bool hintsOn)
        {
            var result = new List<QuestNode>();
            if (!hintsOn) return result;
            try
            {
                EnsureIndex();
                foreach (QuestNode n in snap.Nodes)
                    if (n.State == QuestState.Done
                        && (byQuest.TryGetValue(n.Main.Id, out var rs) && rs.Exists(r => r.OnDone) || helpers.ContainsKey(n.Main.Id))
                        && For(n.Main, n, snap, hintsOn).Exists(l => l.Kind == HintKind.Curated))
                        result.Add(n);
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.hints.stalled", "Looking for story lines that go on failed: " + e.Message); }
            return result;
        }
    }
}
