/*
 * Builds a per-balance index of quest data and reads the player's quest journal into a snapshot
 * that the Almanac page shows. The index holds quest children by parent, interaction-event links
 * parsed from quest start expressions, finish-phrase owners read by reflection from the game's
 * phrase map, people by reputation resource, and tech steps gated by reputation. Index is rebuilt
 * whenever GameBalance.Me is a different object. Current retakes the snapshot while the page is
 * hidden or after it switches to another page, and Reset forces the next read to retake it. Take
 * filters and merges journal entries, resolves display statuses, builds nodes through MakeNode and
 * MakeStep, then links the listed quests and sorts people. FindTarget, GatesFor, RepName and
 * Portrait read the index and caches afterwards for the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Almanac.UI;
using HarmonyLib;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.Data
{
    /// <summary>quest definitions indexed once per game balance: quest line children, event links, finish phrases, reputation steps</summary>
    internal static class Quests
    {
        internal const string DefaultQuestIcon = "default_quest_icon";
        /// <summary>
        /// Matches a call AddInteractionEvent("x", "y") in a quest's raw start-expression text and
        /// captures its two quoted arguments. Group 1 is later looked up as an object's custom tag,
        /// and group 2 is compared with an interaction event's string. A call whose first two
        /// arguments are not both plain string literals does not match and gives no link.
        /// </summary>
        private static readonly Regex EventCall = new Regex("AddInteractionEvent\\(\\s*\"([^\"]+)\"\\s*,\\s*\"([^\"]+)\"",
            RegexOptions.Compiled);
        // The game's own finish-phrase map, unmodded: a ready quest is marked on its NPC through this map. Reading
        // it back keeps Find agreeing with the game by construction; when the name drifts with a game update the
        // loss of the marks is recorded once.
        private static readonly FieldInfo PhrasesField =
            AccessTools.Field(typeof(FinishPhrasesByWgoParser), "phrasesByWgoData");
        /// <summary>
        /// The index is built lazily by Index and remembers the balance object it was made from in
        /// its Balance field.
        /// </summary>
        private static QuestIndex index;
        /// <summary>
        /// The last snapshot and the AlmanacPage.Showing value it was taken for; -1 means no
        /// snapshot is current.
        /// </summary>
        private static QuestSnapshot cached;
        private static int cachedShowing = -1;
        /// <summary>
        /// An optional hook, null by default, that AreaRequirement calls with a zone id (the atom
        /// type without "wz_"). When it is null, returns null or throws, the requirement falls back
        /// to the town or stored value.
        /// </summary>
        internal static Func<string, float?> AreaQuality = null;
        internal static Func<string, string> MostIn = null;
        internal static QuestIndex Index
        {
            get
            {
                GameBalance balance = GameBalance.Me;
                // The check is by reference, so a new balance object triggers a rebuild even if
                // its content is the same, and the same object never does.
                if (index == null || !ReferenceEquals(index.Balance, balance)) index = BuildIndex(balance);
                return index;
            }
        }
        /// <summary>current quests, taken once per opened page</summary>
        internal static QuestSnapshot Current
        {
            get
            {
                // A fresh snapshot is taken when none exists, on every read while the page is not
                // shown, and when the page shows a different page number than the one cached.
                if (cached == null || !AlmanacPage.IsShown || cachedShowing != AlmanacPage.Showing)
                {
                    cached = Take();
                    cachedShowing = AlmanacPage.Showing;
                }
                return cached;
            }
        }
        /// <summary>
        /// Only the snapshot is dropped; the index stays until the balance object changes.
        /// </summary>
        internal static void Reset()
        {
            cached = null;
            cachedShowing = -1;
        }
        /// <summary>
        /// Fills the index in three independent try blocks: quests and their event links, the
        /// finish-phrase map, then reputation holders and tech gates. A failure in one block leaves
        /// what it already added and does not stop the next block. Each block warns once under its
        /// own key. The counters feed the single diagnostic line at the end.
        /// </summary>
        private static QuestIndex BuildIndex(GameBalance balance)
        {
            QuestIndex idx = new QuestIndex();
            idx.Balance = balance;
            try
            {
                foreach (QuestDef def in balance.questDefs)
                {
                    // Null definitions and definitions without an id are neither indexed nor
                    // counted in Defs.
                    if (def == null || string.IsNullOrEmpty(def.id)) continue;
                    idx.Defs++;
                    if (def.hasPosInBalance) idx.TreeQuests++;
                    // Children inverts the parent lists: quest B naming parent A adds "B" to
                    // Children["A"]. The Contains check keeps each child once even when a parent
                    // is listed twice.
                    foreach (string parent in def.parents)
                    {
                        if (string.IsNullOrEmpty(parent)) continue;
                        List<string> kids;
                        if (!idx.Children.TryGetValue(parent, out kids)) { kids = new List<string>(); idx.Children[parent] = kids; }
                        if (!kids.Contains(def.id)) kids.Add(def.id);
                    }
                    foreach (LazyExpression start in def.execExpressionsStart)
                    {
                        // A null start expression gives a null raw string and is skipped like an
                        // empty one.
                        string raw = start?.GetRawExpressionString();
                        if (string.IsNullOrEmpty(raw)) continue;
                        // Every match is appended, so the same call written twice gives two marks,
                        // and EventLinks counts both.
                        foreach (Match call in EventCall.Matches(raw))
                        {
                            List<(string, string)> marks;
                            if (!idx.Events.TryGetValue(def.id, out marks)) { marks = new List<(string, string)>(); idx.Events[def.id] = marks; }
                            marks.Add((call.Groups[1].Value, call.Groups[2].Value));
                            idx.EventLinks++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.index", "Indexing the quests failed; the Quests section may miss links: " + e.Message);
            }

            try
            {
                // The field is static, so it is read with a null target. When the field was not
                // found, PhrasesField is null, data is null and the warning branch runs.
                FinishPhrasesByWgoData data = PhrasesField?.GetValue(null) as FinishPhrasesByWgoData;
                if (data != null && data.finishPhrasesByWgo != null)
                {
                    // PhraseMap is set as soon as the map exists, even when it is empty; the log
                    // line then reports the number of distinct phrases instead of "missing".
                    idx.PhraseMap = true;
                    foreach (PhrasesByWgo by in data.finishPhrasesByWgo)
                    {
                        if (by == null || string.IsNullOrEmpty(by.wgoId) || by.phrases == null) continue;
                        foreach (string phrase in by.phrases)
                        {
                            if (string.IsNullOrEmpty(phrase)) continue;
                            List<string> owners;
                            // PhraseWgos maps a phrase to the distinct object ids that hold it. A
                            // phrase may belong to several objects, which TalkPerson and
                            // FindTarget both handle.
                            if (!idx.PhraseWgos.TryGetValue(phrase, out owners)) { owners = new List<string>(); idx.PhraseWgos[phrase] = owners; }
                            if (!owners.Contains(by.wgoId)) owners.Add(by.wgoId);
                        }
                    }
                }
                else Kit.WarnOnce("Almanac.quests.phrases", "The game's finish phrases by object were not found (game update?): Find never leads to a quest ready to hand in.");
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.phrases", "Reading the game's finish phrases failed: " + e.Message);
            }

            try
            {
                foreach (WGODef wgoDef in balance.wgoDefs)
                {
                    // PeopleByRep maps a reputation resource name to every object definition that
                    // carries it. RepName later picks one named holder from this list.
                    if (wgoDef == null || string.IsNullOrEmpty(wgoDef.repResName)) continue;
                    List<string> people;
                    if (!idx.PeopleByRep.TryGetValue(wgoDef.repResName, out people)) { people = new List<string>(); idx.PeopleByRep[wgoDef.repResName] = people; }
                    people.Add(wgoDef.id);
                }
                foreach (TechDef tech in balance.techDefs)
                {
                    if (tech == null) continue;
                    // TechChildren is the inverse of tech.parents. GatesFor uses it to list what a
                    // gated step unlocks.
                    foreach (string parent in tech.parents)
                    {
                        if (string.IsNullOrEmpty(parent)) continue;
                        List<TechDef> kids;
                        if (!idx.TechChildren.TryGetValue(parent, out kids)) { kids = new List<TechDef>(); idx.TechChildren[parent] = kids; }
                        kids.Add(tech);
                    }
                    (string repRes, int rep) = GateOf(tech, balance);
                    if (repRes == null) continue;
                    List<(TechDef, int)> gated;
                    if (!idx.Gates.TryGetValue(repRes, out gated))
                    {
                        gated = new List<(TechDef, int)>();
                        idx.Gates[repRes] = gated;
                    }
                    gated.Add((tech, rep));
                    idx.GateCount++;
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.gates", "Indexing the reputation steps failed; person cards show no steps: " + e.Message);
            }
            // Sample line: "Quests index: 300 quests (250 in the tree), 40 event links, phrase map
            // 60 phrases, 12 reputation steps."
            Diag.Log(string.Format(CultureInfo.InvariantCulture,
                "Quests index: {0} quests ({1} in the tree), {2} event links, phrase map {3}, {4} reputation steps.",
                idx.Defs, idx.TreeQuests, idx.EventLinks, idx.PhraseMap ? idx.PhraseWgos.Count + " phrases" : "missing", idx.GateCount));
            return idx;
        }
        /// <summary>
        /// Returns the reputation resource and threshold that lock a tech, or (null, 0) when
        /// nothing does. For WGO techs, the first atom of wgoRepLock names an object definition
        /// whose repResName is the resource. For District techs, the first atom's type is the
        /// resource itself. Only the first atom is read, and the value is truncated toward zero:
        /// 24.9 gives 24.
        /// </summary>
        private static (string, int) GateOf(TechDef tech, GameBalance balance)
        {
            if (tech.techDefType == TechDefType.WGO && tech.wgoRepLock != null && tech.wgoRepLock.List.Count > 0)
            {
                GameResAtom atom = tech.wgoRepLock.List[0];
                string repRes = balance.GetDataOrNull<WGODef>(atom.type)?.repResName;
                return string.IsNullOrEmpty(repRes) ? (null, 0) : (repRes, (int)atom.value);
            }
            if (tech.techDefType == TechDefType.District && tech.districtReputationLock != null && tech.districtReputationLock.List.Count > 0)
            {
                GameResAtom atom = tech.districtReputationLock.List[0];
                return string.IsNullOrEmpty(atom.type) ? (null, 0) : (atom.type, (int)atom.value);
            }
            return (null, 0);
        }
        /// <summary>quest lines read from the player's journal; activeOnly skips waiting and done entirely</summary>
        internal static QuestSnapshot Take(bool activeOnly = false)
        {
            QuestSnapshot snap = new QuestSnapshot();
            // Outside a game the result is an empty snapshot with zero counts; it is not marked
            // Locked.
            if (!Gates.InGame) return snap;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // A locked quests tab returns at once with Locked set and no counts or nodes.
                if (Gates.Knowledge.IsCharTabLocked(CharacterWindowData.CharPage.Quests)) { snap.Locked = true; return snap; }
                QuestSystemData sysData = MainGame.Instance.GameSave.questSystemData;
                QuestCollectionData collection = sysData.questCollection;
                // Delayed is read before the journal null check, so it is reported even when the
                // journal itself is missing.
                snap.Delayed = sysData.delayedQuests?.Count ?? 0;
                // Both the list and questsCache are required, because brother and parent lookups
                // go through questsCache by id.
                if (collection?.quests == null || collection.questsCache == null) return snap;
                QuestIndex idx = Index;
                // Stock is taken once per snapshot and used by ElsewhereText for every item
                // requirement.
                snap.Stock = Stock.Take();
                List<QuestData> raw = collection.quests;
                // Ids accepted in the first pass. IsAnyBrotherAlreadyAdded consults this set, so
                // journal order decides which brother stands for a line: the earlier entry wins
                // and later brothers are merged away.
                HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);
                // Hidden quests are left out, a done quest is dropped when a brother is still active, and a quest
                // is merged away when one of its brothers is already listed.
                List<(QuestData, QuestDef, int)> shown = new List<(QuestData, QuestDef, int)>();
                for (int i = 0; i < raw.Count; i++)
                {
                    QuestData q = raw[i];
                    if (q == null || string.IsNullOrEmpty(q.id)) continue;
                    QuestDef def = GameBalance.Me.GetDataOrNull<QuestDef>(q.id);
                    if (def == null) { snap.Skip("no definition"); continue; }
                    if (q.isHidden) { snap.Skip(q.status == QuestStatus.Canceled ? "canceled" : "hidden"); continue; }
                    if (q.status == QuestStatus.Completed && HasActiveBrother(q, def, collection)) { snap.Skip("done, brother active"); continue; }
                    if (IsAnyBrotherAlreadyAdded(q, def, added, collection)) { snap.Skip("brother merged"); continue; }
                    added.Add(q.id);
                    // i is the journal position; it becomes the node's Order and is used for
                    // sorting within a person.
                    shown.Add((q, def, i));
                }
                Dictionary<string, QuestViewStatus> lineStatus = new Dictionary<string,
                    QuestViewStatus>(StringComparer.Ordinal);
                List<(QuestData, QuestDef, int, QuestViewStatus)> resolved = new List<(QuestData, QuestDef, int, QuestViewStatus)>();
                // Statuses are resolved in a second pass, so the shared lineStatus cache covers
                // each parent chain once. ownStatus only tells an own unknown from one inherited from a
                // parent.
                foreach ((QuestData q, QuestDef def, int order) in shown)
                {
                    // ownStatus serves only to word the skip reason. status is the inherited one,
                    // Unknown when any parent in the journal is Unknown.
                    QuestViewStatus ownStatus = SafeViewStatus(q), status = DisplayStatus(q, collection, lineStatus, 0);
                    if (status == QuestViewStatus.Unknown) { snap.Skip(ownStatus == QuestViewStatus.Unknown ? "unknown" : "parent unknown"); continue; }
                    // Hidden here also covers a quest whose ViewStatus getter threw, because
                    // SafeViewStatus maps exceptions to Hidden.
                    if (status == QuestViewStatus.Hidden) { snap.Skip(q.status == QuestStatus.Canceled ? "canceled" : "hidden"); continue; }
                    resolved.Add((q, def, order, status));
                }
                foreach ((QuestData q, QuestDef def, int order, QuestViewStatus status) in resolved)
                {
                    // With activeOnly, non-active quests are dropped without a Skip entry, unlike
                    // the filters above.
                    if (activeOnly && status != QuestViewStatus.Active) continue;
                    try
                    {
                        // Each node is built in its own try block, so one unreadable quest is
                        // counted as "failed" and the rest are still listed.
                        QuestNode node = MakeNode(q, def, order, status, collection, idx, snap);
                        if (node == null) { snap.Skip("no title"); continue; }
                        snap.Nodes.Add(node);
                        snap.ById[node.Id] = node;
                        // ByEntry maps the id of every step of a node, merged brothers and
                        // siblings included, to that node. When two nodes contain the same id, the
                        // first node keeps it.
                        foreach (QuestStep step in node.Entries()) if (!snap.ByEntry.ContainsKey(step.Id)) snap.ByEntry[step.Id] = node;
                        switch (node.State)
                        {
                            case QuestState.Active: snap.Active++; break;
                            case QuestState.Waiting: snap.Waiting++; break;
                            default: snap.Done++; break;
                        }
                    }
                    catch (Exception e)
                    {
                        snap.Skip("failed");
                        Kit.WarnOnce("Almanac.quests.node", "A quest could not be read and is left out of the Quests section: " + e.Message);
                    }
                }
                // links between the listed quests: the balance parents and the indexed children
                foreach (QuestNode node in snap.Nodes)
                {
                    // Parents come from the main step's definition, which is a brother's
                    // definition when MakeNode replaced a finished quest. A parent is linked only
                    // when it is listed itself and is not the node's own id.
                    foreach (string parent in node.Main.Def.parents)
                        if (!string.IsNullOrEmpty(parent) && snap.ById.ContainsKey(parent) && parent != node.Id && !node.Parents.Contains(parent)) node.Parents.Add(parent);
                    List<string> kids;
                    if (idx.Children.TryGetValue(node.Id, out kids))
                        foreach (string child in kids)
                            if (snap.ById.ContainsKey(child) && child != node.Id && !node.Children.Contains(child)) node.Children.Add(child);
                }
                // a person's quests by state, then in journal order; people named first, those with an active
                // quest first, then by name
                foreach (PersonInfo person in snap.People) person.Nodes.Sort((a, b) => a.State != b.State ? a.State.CompareTo(b.State) : a.Order.CompareTo(b.Order));
                // Named people come before unnamed ones, then people with an active quest, then
                // names in current-culture order, ignoring case.
                snap.People.Sort((a, b) => a.Named != b.Named ? (a.Named ? -1 : 1) : a.AnyActive != b.AnyActive ? (a.AnyActive ? -1 : 1) : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.read", "Reading the quest journal failed; the Quests section may be empty: " + e.Message);
            }
            // BuildMs is set only on paths that reach this line, including after a caught
            // exception. The early returns for a locked tab or a missing journal leave it at its
            // default.
            snap.BuildMs = sw.ElapsedMilliseconds;
            return snap;
        }
        private static QuestViewStatus SafeViewStatus(QuestData q)
        {
            // Any exception from the game's ViewStatus getter is read as Hidden, so Take drops
            // that quest as "hidden" or "canceled".
            try { return q.ViewStatus; } catch { return QuestViewStatus.Hidden; }
        }
        /// <summary>the quest's view status, unknown when any of its parents in the journal is unknown</summary>
        private static QuestViewStatus DisplayStatus(QuestData q, QuestCollectionData collection, Dictionary<string, QuestViewStatus> cache, int depth)
        {
            // The cache is shared across one Take call, so each quest's chain of parents is walked
            // at most once.
            if (cache.TryGetValue(q.id, out QuestViewStatus known)) return known;
            QuestViewStatus status = SafeViewStatus(q);
            if (status == QuestViewStatus.Unknown) { cache[q.id] = QuestViewStatus.Unknown; return QuestViewStatus.Unknown; }
            // The quest's own status is cached before its parents are visited. In a parent cycle,
            // the second visit returns this cached value instead of recursing forever. The depth
            // limit of 64 stops very long chains.
            cache[q.id] = status;
            QuestDef def = GameBalance.Me.GetDataOrNull<QuestDef>(q.id);
            if (def == null || depth > 64) return status;
            foreach (string parent in def.parents)
            {
                // Parents without a definition, or not present in the journal, do not affect the
                // result.
                if (string.IsNullOrEmpty(parent) || GameBalance.Me.GetDataOrNull<QuestDef>(parent) == null || !collection.questsCache.TryGetValue(parent, out QuestData parentData) || parentData == null) continue;
                // Unknown spreads down the chain. For C with parent B and B with parent A: if A is
                // Unknown, then B and C are cached and returned as Unknown.
                if (DisplayStatus(parentData, collection, cache, depth + 1) == QuestViewStatus.Unknown) { cache[q.id] = QuestViewStatus.Unknown; return QuestViewStatus.Unknown; }
            }
            return status;
        }
        private static bool IsAnyBrotherAlreadyAdded(QuestData q, QuestDef def, HashSet<string> added, QuestCollectionData collection)
        {
            // Brothers come from the balance's questBrothersCache. Returns false when the quest
            // has no entry there.
            if (!GameBalance.Me.questBrothersCache.TryGetValue(q.id, out List<string> brothers) || brothers == null) return false;
            foreach (string brother in brothers)
            {
                if (!added.Contains(brother)) continue;
                // An already listed brother counts when the definition declares it in brotherIds,
                // or when that brother is itself Active in the journal.
                if (def.brotherIds.Contains(brother)) return true;
                if (collection.questsCache.TryGetValue(brother, out QuestData other) && other != null && other.status == QuestStatus.Active) return true;
            }
            return false;
        }
        /// <summary>
        /// Used only for completed quests: true when some brother in the journal shows as Active or
        /// IsFinished and is either declared in brotherIds or has journal status Active. This lets
        /// a finished attempt give way to a running one.
        /// </summary>
        private static bool HasActiveBrother(QuestData q, QuestDef def, QuestCollectionData collection)
        {
            if (!GameBalance.Me.questBrothersCache.TryGetValue(q.id, out List<string> brothers) || brothers == null) return false;
            foreach (string brother in brothers)
            {
                if (!collection.questsCache.TryGetValue(brother, out QuestData other) || other == null) continue;
                QuestViewStatus status = SafeViewStatus(other);
                if ((status == QuestViewStatus.Active || status == QuestViewStatus.IsFinished) && (def.brotherIds.Contains(brother) || other.status == QuestStatus.Active)) return true;
            }
            return false;
        }
        private static QuestState StateOf(QuestViewStatus status)
        {
            // IsFinished (ready to hand in), Hidden, Unknown and any other view status all map to
            // Waiting; only Finished and Active have their own states.
            switch (status)
            {
                case QuestViewStatus.Finished: return QuestState.Done;
                case QuestViewStatus.Active: return QuestState.Active;
                default: return QuestState.Waiting;
            }
        }
        private static QuestNode MakeNode(QuestData q, QuestDef def, int order, QuestViewStatus status, QuestCollectionData collection, QuestIndex idx, QuestSnapshot snap)
        {
            // A quest with no localized name gives null, which Take counts as "no title".
            if (Names.L(q.id) == null) return null;
            QuestNode node = new QuestNode();
            node.Id = q.id;
            node.Order = order;
            node.State = StateOf(status);
            node.Icon = Names.Sprite(def.iconId) ?? Names.Sprite(DefaultQuestIcon);
            // attempts[0] becomes the node's Main step and the rest become Steps; attemptIds keeps
            // ids unique across both merge loops.
            List<(QuestData, QuestDef)> attempts = new List<(QuestData, QuestDef)> { (q, def) };
            List<string> attemptIds = new List<string> { q.id };
            bool attemptWasDone = false;
            foreach (string brothId in def.brotherIds)
            {
                if (string.IsNullOrEmpty(brothId) || !collection.questsCache.TryGetValue(brothId, out QuestData bq) || bq == null || bq.isHidden) continue;
                QuestViewStatus brotherStatus = SafeViewStatus(bq);
                QuestDef bdef = GameBalance.Me.GetDataOrNull<QuestDef>(brothId);
                // Only declared brothers that are in the journal, visible, defined and not
                // finished are merged in.
                if (bdef == null || brotherStatus == QuestViewStatus.Hidden || brotherStatus == QuestViewStatus.Unknown || brotherStatus == QuestViewStatus.Finished || attemptIds.Contains(bq.id)) continue;
                // When the quest itself is finished and a live brother exists, the finished entry
                // is removed once so that the brother becomes Main. For example, q finished with
                // brothers X active and Y waiting: [q] becomes [X], then [X, Y].
                if (SafeViewStatus(q) == QuestViewStatus.Finished && !attemptWasDone)
                {
                    attemptWasDone = true;
                    attempts.RemoveAt(0);
                    attemptIds.RemoveAt(0);
                }
                attempts.Add((bq, bdef));
                attemptIds.Add(bq.id);
            }
            // Every other journal quest that is Active and sits at the same TreePos is merged too,
            // whether or not it is a declared brother.
            foreach (QuestData siblingData in collection.quests)
            {
                if (siblingData == null || ReferenceEquals(siblingData, q) || siblingData.status != QuestStatus.Active || attemptIds.Contains(siblingData.id)) continue;
                QuestDef siblingDef = GameBalance.Me.GetDataOrNull<QuestDef>(siblingData.id);
                if (siblingDef == null || siblingDef.TreePos != def.TreePos) continue;
                attempts.Add((siblingData, siblingDef));
                attemptIds.Add(siblingData.id);
            }
            for (int i = 0; i < attempts.Count; i++)
            {
                (QuestData attemptData, QuestDef attemptDef) = attempts[i];
                bool own = ReferenceEquals(attemptData, q);
                // The quest's own status was already resolved with its parents by Take and is
                // reused; merged attempts use their own view status.
                QuestStep step = MakeStep(attemptData, attemptDef, own ? status : SafeViewStatus(attemptData), idx, snap);
                if (step == null) continue;
                // Main comes only from index 0. If that step has no title, Main stays null and the
                // node is dropped even when later attempts have titles.
                if (i == 0) node.Main = step;
                else node.Steps.Add(step);
            }
            if (node.Main == null) return null;
            // Rewards are read from the quest definition passed in, not from merged attempts.
            // Empty formatted texts are skipped, and RewardByRes keeps the first text with a
            // positive value for each resource type.
            if (def.repVisualisationRes != null) foreach (GameResAtom atom in def.repVisualisationRes.List)
            {
                string reward = FormatAtom(atom);
                if (reward.Length <= 0) continue;
                node.Reward.Add(reward);
                if (atom.value > 0f && !node.RewardByRes.ContainsKey(atom.type)) node.RewardByRes[atom.type] = reward;
            }
            // Registering with the person happens only after Main exists, so a dropped node leaves
            // no count behind.
            node.Person = PersonOf(def.wgoNpcId, snap);
            node.Person.Nodes.Add(node);
            if (node.Open) node.Person.Open++; else node.Person.Done++;
            node.Person.AnyActive |= node.State == QuestState.Active;
            return node;
        }
        private static PersonInfo PersonOf(string npcId, QuestSnapshot snap)
        {
            // All NPCs without a localized name share one entry under the empty key, shown with
            // the "g_others" text and the default quest icon. For example, two quests whose NPC
            // ids have no name land in the same entry.
            string name = Names.L(npcId);
            string key = name == null ? "" : npcId;
            if (snap.ByNpc.TryGetValue(key, out PersonInfo existing)) return existing;
            PersonInfo person = new PersonInfo { NpcId = key, Name = name ?? QuestText.Get("g_others") };
            if (name != null)
            {
                WGODef wgoDef = GameBalance.Me.GetDataOrNull<WGODef>(npcId);
                person.Portrait = Portrait(npcId);
                // RepRes stays null when the object definition is missing or carries no
                // reputation; the reputation steps are read through this field.
                person.RepRes = string.IsNullOrEmpty(wgoDef?.repResName) ? null : wgoDef.repResName;
            }
            else person.Portrait = Names.Sprite(DefaultQuestIcon);
            snap.ByNpc[key] = person;
            snap.People.Add(person);
            return person;
        }
        // Which way an NPC's portrait resolved, cached per npcId together with a short tag naming the source
        // (of the kind "portrait ...", "vendor portrait ...", "quest icon ...", "default quest icon").
        private static readonly Dictionary<string, (Sprite Sprite, string Source)> portraits =
            new Dictionary<string, (Sprite, string)>(StringComparer.Ordinal);
        /// <summary>the portrait resolutions so far, for diagnostics: the NPC id, the sprite resolved for it, and the tag
        /// naming the source; a null sprite with the tag "none" is a failed lookup. Read-only.</summary>
        internal static IEnumerable<KeyValuePair<string, (Sprite Sprite, string Source)>> PortraitSources => portraits;
        /// <summary>an NPC's portrait sprite, cached: the balance card's own portrait, else a portrait icon named after
        /// the NPC id (without its "npc_" prefix and number suffix), else the icon of a quest the NPC gives, else the
        /// default quest icon</summary>
        internal static Sprite Portrait(string npcId)
        {
            // A null or empty id returns null without caching anything.
            if (string.IsNullOrEmpty(npcId)) return null;
            if (portraits.TryGetValue(npcId, out var cachedPortrait)) return cachedPortrait.Sprite;
            (Sprite Sprite, string Source) resolved = (null, "none");
            try
            {
                string portrait = GameBalance.Me.GetDataOrNull<WGODef>(npcId)?.portrait;
                Sprite sprite = Names.Sprite(portrait);
                if (sprite != null) resolved = (sprite, "portrait " + portrait);
                else
                {
                    // Only a leading "npc_" and a trailing underscore with digits are stripped.
                    // For example, "npc_smith_2" becomes "smith", and the guesses are
                    // "portrait_icon_smith", then "portrait_icon_vendor_smith".
                    string baseId = npcId.StartsWith("npc_", StringComparison.Ordinal) ? npcId.Substring(4) : npcId;
                    baseId = Regex.Replace(baseId, "_\\d+$", "");
                    foreach (string guess in new[] { "portrait_icon_" + baseId, "portrait_icon_vendor_" + baseId })
                    {
                        Sprite found = Names.Sprite(guess);
                        // Both guesses are tagged "vendor portrait", whichever of the two matched.
                        if (found != null) { resolved = (found, "vendor portrait " + guess); break; }
                    }
                    if (resolved.Sprite == null)
                    {
                        // Scans every quest definition and takes the first whose NPC matches and
                        // whose icon resolves.
                        foreach (QuestDef def in GameBalance.Me.questDefs)
                        {
                            if (def == null || def.wgoNpcId != npcId) continue;
                            Sprite questIcon = Names.Sprite(def.iconId);
                            if (questIcon != null) { resolved = (questIcon, "quest icon " + def.iconId); break; }
                        }
                    }
                    if (resolved.Sprite == null)
                    {
                        Sprite defaultIcon = Names.Sprite(DefaultQuestIcon);
                        if (defaultIcon != null) resolved = (defaultIcon, "default quest icon");
                    }
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.portrait", "Reading a person's portrait failed: " + e.Message);
            }
            // The result is cached even after an exception, keeping whatever was resolved before
            // the failure.
            portraits[npcId] = resolved;
            return resolved.Sprite;
        }
        private static QuestStep MakeStep(QuestData d, QuestDef def, QuestViewStatus status, QuestIndex idx, QuestSnapshot snap)
        {
            string title = Names.L(d.id);
            if (title == null) return null;
            QuestStep step = new QuestStep();
            step.Id = d.id;
            step.Data = d;
            step.Def = def;
            step.State = StateOf(status);
            step.Title = title;
            step.Task = TaskText(d); // the wording of what to do
            // Finished steps carry no requirements and leave Ready at its default.
            if (status == QuestViewStatus.Finished) return step;
            bool certain = true;
            bool complete = true;
            QuestFinishCheck check = def.finishCheck;
            // certain and complete are ANDed over the phrase requirements. With none at all, both
            // stay true, so an active step without requirements is Ready.
            if (check?.phraseReqs != null)
            {
                foreach (QuestPhraseRequirement r in check.phraseReqs)
                {
                    if (r == null) continue;
                    Requirement req = MakeRequirement(r, def, snap);
                    if (req == null) continue;
                    step.Reqs.Add(req);
                    certain &= req.Certain;
                    complete &= req.Covered;
                }
            }
            // The talk requirement is added after the loop and is always Covered, so it never
            // changes certain or complete. It is added only for steps that are active or ready to
            // hand in and have both an NPC and a finish phrase.
            if ((status == QuestViewStatus.Active || status == QuestViewStatus.IsFinished) && !string.IsNullOrEmpty(def.wgoNpcId) && !string.IsNullOrEmpty(check?.phrase))
            {
                string speaker = TalkPerson(check.phrase, def.wgoNpcId, idx);
                string speakerName = Names.L(speaker);
                if (speakerName != null)
                {
                    step.TalkTo = speakerName;
                    step.Reqs.Add(new Requirement { Kind = ReqKind.Talk, Id = speaker, Label = QuestText.Format("talk_to", speakerName), Icon = Portrait(speaker), Covered = true });
                }
            }
            // Ready also needs the journal status to be Active, whatever the view status is.
            step.Ready = d.status == QuestStatus.Active && certain && complete;
            return step;
        }
        private static string TaskText(QuestData d)
        {
            string openKey = "quest_open_" + d.id + "_d";
            string closedKey = "quest_closed_" + d.id + "_d";
            try
            {
                string raw = d.Description;
                // A description equal to either key counts as untranslated and is ignored.
                if (!string.IsNullOrEmpty(raw) && raw != openKey && raw != closedKey) return raw;
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.task", "A quest's task text could not be read: " + e.Message);
            }
            // when the description is empty or only its own key, the two keys are read directly
            return (d.status == QuestStatus.Completed ? (Names.L(closedKey) ?? Names.L(openKey)) : Names.L(openKey)) ?? "";
        }
        /// <summary>the object holding the finish phrase when exactly one such object has a name, else the quest's NPC</summary>
        private static string TalkPerson(string phrase, string npcId, QuestIndex idx)
        {
            // For example, a phrase held by objects A and B, where only B has a name, leads to B.
            // When both or neither have a name, the quest's own NPC is used.
            if (idx.PhraseWgos.TryGetValue(phrase, out List<string> owners))
            {
                string found = null;
                int count = 0;
                foreach (string o in owners)
                    if (Names.L(o) != null) { count++; found = o; }
                if (count == 1 && found != null) return found;
            }
            return npcId;
        }
        private static string N(float v)
        {
            // The value is truncated toward zero, not rounded: 2.9 gives "2" and -0.5 gives "0".
            return ((int)v).ToString(CultureInfo.CurrentCulture);
        }
        private static Requirement MakeRequirement(QuestPhraseRequirement r, QuestDef def, QuestSnapshot snap)
        {
            // Entity kinds not handled here yield null. MakeStep then skips them, so they affect
            // neither certain nor complete.
            switch (r.entity)
            {
                case QuestPhraseRequirement.Entity.ItemCount:
                {
                    string itemId = r.itemCount?.itemId ?? "";
                    if (itemId.Length == 0) return null;
                    // Only items on the player count, through Carried. For example, needing 5 with
                    // 3 carried gives CountText "3/5", Covered false, and an Elsewhere line.
                    int need = r.itemCount.count, have = Carried(itemId);
                    Requirement req = new Requirement
                    {
                        Kind = ReqKind.Item, Rule = r.requirement, Id = itemId, Need = need, Have = have,
                        Covered = have >= need
                    };
                    string itemLabel = Names.ItemLabel(itemId);
                    req.Label = itemLabel ?? "";
                    // Certain depends on the item having a label; a missing label leaves Label
                    // empty and the step cannot become Ready.
                    req.Certain = itemLabel != null;
                    req.Icon = Names.ItemIconOrStandIn(itemId);
                    req.CountText = N(have) + "/" + N(need);
                    if (!req.Covered) req.Elsewhere = ElsewhereText(itemId, snap.Stock);
                    return req;
                }
                case QuestPhraseRequirement.Entity.Res:
                {
                    GameResAtom atom = r.gameResAtom;
                    if (atom == null || string.IsNullOrEmpty(atom.type)) return null;
                    // Types starting with "wz_" are area qualities; every other type is treated as
                    // a plain resource.
                    if (!atom.type.StartsWith("wz_", StringComparison.Ordinal)) return ResRequirement(r, atom, def);
                    return AreaRequirement(r, atom);
                }
                case QuestPhraseRequirement.Entity.Day:
                {
                    string id = r.dayNumber ?? "";
                    if (id.Length == 0) return null;
                    int? number = GameBalance.Me.GetDataOrNull<ConstDef>(id)?.IntValue;
                    // Met only when the current day number equals the constant exactly. Certain
                    // also needs a non-empty day name.
                    bool met = number.HasValue && MainGame.Instance.GameSave.environmentData.CurrentDayNumber == number.Value;
                    string day = Week.DayName(id);
                    return new Requirement
                    {
                        Kind = ReqKind.Day, Rule = r.requirement, Id = id, Covered = met, Certain = number.HasValue && day.Length > 0, Label = day,
                        Icon = Week.DayIcon(id)
                    };
                }
                case QuestPhraseRequirement.Entity.Order:
                {
                    string id = r.order ?? "";
                    if (id.Length == 0) return null;
                    VendorOrderDef order = GameBalance.Me.GetDataOrNull<VendorOrderDef>(id);
                    // Covered comes from the vendor system; BoardTarget is set only while the
                    // order is on a visible board.
                    bool met = MainGame.Instance.GameSave.vendorSystem.IsOrderFinished(id);
                    string itemLabel = order != null ? Names.ItemLabel(order.itemId) : null;
                    return new Requirement
                    {
                        Kind = ReqKind.Order, Rule = r.requirement, Id = id, Covered = met, Certain = itemLabel != null,
                        Label = itemLabel != null ? itemLabel + " x" + order.count.ToString(CultureInfo.CurrentCulture) : "",
                        Icon = order != null ? Names.ItemIconOrStandIn(order.itemId) : Names.StandIn(),
                        BoardTarget = BoardSlotOf(id)
                    };
                }
                default: return null;
            }
        }
        private static Requirement AreaRequirement(QuestPhraseRequirement r, GameResAtom atom)
        {
            // The zone id is the type without "wz_"; for example, "wz_town" gives zone "town" and
            // also takes the special branch below.
            string zoneId = atom.type.Substring("wz_".Length);
            float? have = null;
            bool stored = false;
            try { have = AreaQuality?.Invoke(zoneId); } catch (Exception e) { Kit.WarnOnce("Almanac.quests.areahook", "The area quality hook failed; the stored value is shown: " + e.Message); }
            // Fallback order: the hook's value; then, for the town, QuestRes.Town; otherwise the
            // stored value, which is marked StoredValue and makes the requirement uncertain.
            if (have == null)
            {
                if (atom.type == "wz_town") have = QuestRes.Town();
                else { have = QuestRes.Stored(atom.type); stored = have != null; }
            }
            string area = Names.AreaName(zoneId);
            string icon = GameBalance.Me.GetDataOrNull<WorldZoneDef>(zoneId)?.qualityIcon;
            return new Requirement
            {
                Kind = ReqKind.Area, Rule = r.requirement, Id = zoneId, Need = atom.value, Have = have, Covered = have != null && have.Value >= atom.value,
                Certain = have != null && !stored && area != null,
                StoredValue = stored, Label = area != null ? QuestText.Format("area_q", area) : "", CountText = (have != null ? N(have.Value) : "?") + "/" + N(atom.value),
                IconText = string.IsNullOrEmpty(icon) ? null : UIExtensions.FontIcon(icon)
            };
        }
        private static Requirement ResRequirement(QuestPhraseRequirement r, GameResAtom atom, QuestDef def)
        {
            float? have = QuestRes.Res(atom.type);
            Requirement req = new Requirement { Kind = ReqKind.Res, Rule = r.requirement, Id = atom.type, Need = atom.value, Have = have, Covered = have != null && have.Value >= atom.value, Certain = have != null };
            // Money shows the need rounded up as Label and the amount held rounded down as
            // CountText, with no "/" form. For example, a need of 12.3 shows 13, and a missing
            // amount shows 0.
            if (atom.type == "money")
            {
                req.Label = Trading.FormatMoney(Mathf.CeilToInt(atom.value), false);
                req.CountText = Trading.FormatMoney(Mathf.FloorToInt(have ?? 0), true);
                return req;
            }
            req.CountText = (have != null ? N(have.Value) : "?") + "/" + N(atom.value);
            req.IconText = ResIcon(atom.type);
            // Reputation resources end in "_REP"; when no single holder can be named, the generic
            // "rep" text is used and Certain is left as it is.
            if (atom.type.EndsWith("_REP", StringComparison.Ordinal)) req.Label = RepName(atom.type, def.wgoNpcId) ?? QuestText.Get("rep");
            else { req.Label = (atom.type == "happiness" ? Names.L("town_gratitude") : null) ?? Names.L(atom.type) ?? ""; req.Certain &= req.Label.Length > 0; }
            return req;
        }
        /// <summary>a resource's inline icon: its configured icon, else the smile for reputation, else an icon named
        /// after the resource</summary>
        internal static string ResIcon(string type)
        {
            try
            {
                // The configured common icon wins; an exception while reading the config is warned
                // about once and the fallback is used.
                GameResIconConfig config = GameResDisplayConfig.GetConfigForRes(type, GameResIconType.Common);
                if (config != null && !string.IsNullOrEmpty(config.iconName)) return UIExtensions.FontIcon(config.iconName);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.icon", "A resource icon could not be read: " + e.Message);
            }
            return UIExtensions.FontIcon(type.EndsWith("_REP", StringComparison.Ordinal) ? "icon_smile02" : type);
        }
        /// <summary>a reputation's name: the one named person holding it, else the quest's own NPC when it holds it</summary>
        internal static string RepName(string repRes, string questNpc)
        {
            // For example, a reputation held by named objects A and B: the name is B's only when
            // the quest's NPC is B, otherwise null. With exactly one named holder, that holder's
            // name is returned whatever the quest NPC is.
            if (!Index.PeopleByRep.TryGetValue(repRes, out List<string> people)) return null;
            List<string> named = people.FindAll(id => Names.L(id) != null);
            if (named.Count == 1) return Names.L(named[0]);
            if (string.IsNullOrEmpty(questNpc) || !named.Contains(questNpc)) return null;
            return Names.L(questNpc);
        }
        /// <summary>a GameRes atom worded: an area quality as its icon and a plus sign, anything else by the game's own
        /// formatting</summary>
        internal static string FormatAtom(GameResAtom atom)
        {
            try
            {
                if (atom == null || string.IsNullOrEmpty(atom.type)) return "";
                if (atom.type.StartsWith("wz_", StringComparison.Ordinal))
                {
                    // The value is truncated toward zero; a quality change that truncates to 0, or
                    // a zone without an icon, gives "", so MakeNode skips it as a reward.
                    int q = (int)atom.value;
                    string icon = GameBalance.Me.GetDataOrNull<WorldZoneDef>(atom.type.Substring("wz_".Length))?.qualityIcon;
                    return q == 0 || string.IsNullOrEmpty(icon) ? "" : UIExtensions.FontIcon(icon) + "+" + q.ToString(CultureInfo.CurrentCulture);
                }
                // Other atoms use the game's own formatting, joining the parts with "+".
                return Param.ToFormattedString(atom, false, (s, s1) => s + "+" + s1, false, true, null);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.reward", "A quest reward could not be formatted: " + e.Message);
                return "";
            }
        }
        /// <summary>
        /// Counts top-level slots plus one level of bag contents. For example, 2 in a slot and 3
        /// inside a bag gives 5. Items in a bag inside a bag are not counted.
        /// </summary>
        internal static int Carried(string itemId)
        {
            Item inv = MainGame.PlayerData?.inventory?.Data;
            // With no player data or inventory, the count is 0, so any positive need shows as not
            // covered.
            if (inv?.Inventory == null) return 0;
            int n = 0;
            foreach (Item slot in inv.Inventory)
            {
                if (slot == null) continue;
                if (slot.id == itemId) n += slot.Count;
                if (slot.IsBag && slot.Inventory != null) foreach (Item inside in slot.Inventory) if (inside != null && inside.id == itemId) n += inside.Count;
            }
            return n;
        }
        /// <summary>where an item is, for a quest that needs it carried: the current spot first, up to three other places after</summary>
        private static string ElsewhereText(string itemId, StockSnapshot stock)
        {
            List<string> parts = new List<string>();
            int atHere = StockSnapshot.Get(stock.Here, itemId);
            // The current spot comes first, with its count. The place name is dropped when it is
            // null, and surrounding spaces of the formatted text are trimmed.
            if (atHere > 0) parts.Add(BrowseText.Format("t_here", stock.HereName != null ? (object)stock.HereName : "").Trim() + " " + atHere.ToString(CultureInfo.CurrentCulture));
            List<(string Place, int Count)> others = stock.Elsewhere(itemId);
            for (int i = 0; i < others.Count && i < 3; i++) parts.Add(others[i].Place + " " + others[i].Count.ToString(CultureInfo.CurrentCulture));
            // At most three other places are named; "…" marks that more exist.
            if (others.Count > 3) parts.Add("…");
            // Null, not an empty string, when the item is nowhere else, so the caller shows
            // nothing.
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
        /// <summary>the order board slot for an order currently offered</summary>
        private static string BoardSlotOf(string orderId)
        {
            try
            {
                // A hidden board gives null, so requirements offer no board target then.
                if (!Orders.Visible) return null;
                foreach (OrderInfo info in Orders.Board())
                    if (info?.Def != null && info.Def.id == orderId) return "board:" + info.Slot.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.board", "The order board could not be read for a quest: " + e.Message);
            }
            return null;
        }
        /// <summary>the tech steps a reputation opens, with the player's progress, by threshold; a step that cannot be
        /// read is left out and warned about once</summary>
        internal static List<RepGate> GatesFor(string repRes, int rep)
        {
            List<RepGate> result = new List<RepGate>();
            KnowledgeSystem know = Gates.Knowledge;
            // An unknown reputation, an empty name or a missing knowledge system all give an empty
            // list.
            if (know == null || string.IsNullOrEmpty(repRes) || !Index.Gates.TryGetValue(repRes, out var targets))
                return result;
            foreach ((TechDef tech, int threshold) in targets)
            {
                try
                {
                    // Gates on hidden techs or locked tabs are left out entirely.
                    if (know.IsTechHidden(tech.id) || know.IsTechTabLocked(tech.tab)) continue;
                    RepGate gate = new RepGate { Tech = tech, Threshold = threshold };
                    gate.Unlocked = know.IsTechUnlocked(tech.id);
                    // Reached when the tech is already unlocked or the reputation meets the
                    // threshold. For example, threshold 30 with rep 25 and no unlock gives false.
                    gate.Reached = gate.Unlocked || rep >= threshold;
                    if (Index.TechChildren.TryGetValue(tech.id, out var unlocks))
                    {
                        foreach (TechDef u in unlocks)
                        {
                            // Hidden children are only counted; visible ones are listed by
                            // localized name, each name once, and unnamed ones are dropped.
                            if (know.IsTechHidden(u.id) || know.IsTechTabLocked(u.tab)) gate.Hidden++;
                            else
                            {
                                string name = Names.L(u.id);
                                if (name != null && !gate.Shown.Contains(name)) gate.Shown.Add(name);
                            }
                        }
                    }
                    result.Add(gate);
                }
                catch (Exception e)
                {
                    Kit.WarnOnce("Almanac.quests.gate", "A reputation step could not be read: " + e.Message);
                }
            }
            // Steps are returned in ascending threshold order.
            result.Sort((a, b) => a.Threshold.CompareTo(b.Threshold));
            return result;
        }
        /// <summary>the object Find leads to: for a ready quest an object holding its finish phrase in a visited zone,
        /// else an object carrying one of the quest's interaction events that is spotted or in a visited zone; objects
        /// away are skipped; why collects the reasoning</summary>
        internal static QuestTarget FindTarget(QuestNode node, List<string> why = null)
        {
            try
            {
                WorldData world = MainGame.WorldData;
                // Without the world's object cache, no object can be searched, so null is returned
                // with that reason.
                if (world == null || !world.HasCache) { why?.Add("none: the world's object cache isn't built"); return null; }
                HashSet<string> visited = Gates.Visited();
                QuestIndex idx = Index;
                foreach (QuestStep step in node.Entries())
                {
                    // Steps are tried in the order Entries yields them, and the first match
                    // returns. Done steps are skipped.
                    if (step.State == QuestState.Done) continue;
                    string phrase = step.Def.finishCheck?.phrase ?? "";
                    if (step.Ready && phrase.Length > 0)
                    {
                        bool mapped = idx.PhraseWgos.TryGetValue(phrase, out List<string> owners);
                        // The phrase route needs the game's own finish-phrase lookup to name this
                        // exact quest, so a phrase shared with another quest leads nowhere by this
                        // route.
                        bool phraseOwner = GameBalance.Me.questDefByFinishPhrase.TryGetValue(phrase, out QuestDef mappedDef) && mappedDef != null && mappedDef.id == step.Id;
                        why?.Add(step.Id + ": ready, phrase '" + phrase + "' " + (mapped ? "on " + string.Join("/", owners) : "on no object") + ", the game's phrase owner " + (phraseOwner ? "is this quest" : "is another quest"));
                        if (mapped && phraseOwner) foreach (string wgoId in owners)
                        {
                            foreach (WgoData w in world.GetWgoDataList(wgoId))
                            {
                                bool away = w == null || QuestHints.Away(w);
                                WorldZoneData z = w == null ? null : QuestHints.LiveZone(w);
                                bool zoneVisited = z != null && visited.Contains(z.id);
                                why?.Add("  " + wgoId + ": zone " + (z != null ? z.id : "-") + ", visited " + zoneVisited + (away ? ", away (hidden or parked)" : ""));
                                // Only an object in a visited zone that is not away and has a
                                // unique id becomes the target.
                                if (zoneVisited && !away && w.UniqueId != null) return new QuestTarget
                                {
                                    Uid = w.UniqueId, Label = Names.L(wgoId) ?? step.Title, Kind = "ready"
                                };
                            }
                        }
                    }
                    else if (phrase.Length > 0) why?.Add(step.Id + ": not ready to hand in");
                    // The event route also runs for ready steps whose phrase route found nothing.
                    if (idx.Events.TryGetValue(step.Id, out var marks)) foreach ((string wgoId, string eventStr) in marks)
                    {
                        WgoData owner = world.GetWgoDataByCustomTag(wgoId);
                        InteractionEvent found = null;
                        // The object must hold an event whose string equals the indexed one; only
                        // the first such event is checked.
                        if (owner?.Events != null) foreach (InteractionEvent e in owner.Events) if (e != null && e.str == eventStr) { found = e; break; }
                        bool away = owner != null && QuestHints.Away(owner);
                        WorldZoneData zone = owner == null ? null : QuestHints.LiveZone(owner);
                        bool visit = zone != null && visited.Contains(zone.id);
                        bool spotted = found != null && found.type == InteractionEvent.Type.Spot;
                        why?.Add(step.Id + ": event " + wgoId + "/" + eventStr + ": object " + (owner != null ? owner.id : "not found") + ", held " + (found != null) + ", type " + (found != null ? found.type.ToString() : "-") + ", zone " + (zone != null ? zone.id : "-") + ", visited " + visit + (away ? ", away (hidden or parked)" : ""));
                        // A spotted event qualifies even outside visited zones. Otherwise the
                        // object's zone must be visited.
                        if (owner != null && !away && found != null && (spotted || visit) && owner.UniqueId != null)
                            return new QuestTarget
                            {
                                Uid = owner.UniqueId, Label = Names.L(owner.id) ?? (node.Person.Named ? node.Person.Name : step.Title),
                                Kind = "event"
                            };
                    }
                }
                // why is filled only when the caller passes a list; it is never required.
                why?.Add("none: no object the game marks now");
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.quests.find", "Looking for a quest's target failed: " + e.Message);
                why?.Add("none: failed " + e.Message);
            }
            return null;
        }
        internal static UINpcWidget NpcWidget()
        {
            // Returns null when the GUI is not up or reading the widget throws.
            try { return GUIElements.Instance != null ? GUIElements.Instance.NpcWidget : null; }
            catch { return null; }
        }
    }
}
