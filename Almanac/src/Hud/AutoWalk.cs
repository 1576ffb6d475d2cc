using System;
using System.Collections.Generic;
using System.Diagnostics;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Almanac.Hud
{
    // AutoWalk walks the Keeper along the route to the waypoint. It moves
    // him only the way the player can: a direction to MoveByDirection and
    // the game's own interaction for doors and ladders. Movement input, a
    // window or the game taking the controls stops it. Default key: G.
    internal static class AutoWalk
    {
        private enum Phase { Off, Planning, Walking, Door, Through, Crossing, Ladder, Climbing }

        internal const string Feature = "Almanac AutoWalk";
        internal const int GameActionId = 10005;
        internal const string WheelId = "autowalk";

        private static KitKey key;
        private static CornerHint hint;
        private static Phase phase = Phase.Off;
        private static Waypoint.WalkStep step;
        private static int serial;
        private static List<Vector3> guide = new List<Vector3>();
        private static float[] guideAt = Array.Empty<float>();

        // One leg is planned a piece at a time. planId throws away an answer
        // that is no longer wanted; pieceFinal marks the piece that reaches
        // the step.
        private static int planId;
        private static Vector3 planFrom, planTo;
        private static float planStarted;
        private static bool planPending;
        private static bool replanned;
        private static List<Vector3> points;
        private static int next;
        private static float windowTime;
        private static Vector3 windowStart;
        private static int windowAim;
        private static float windowAimDist;
        private static bool stuck;
        private static float doorSteered;
        private static LadderWay ladder;

        // Deciding between the walk and a ladder, and the choice not taken
        // (tried when the chosen one finds no way).
        private static bool deciding;
        private static Vector3 legFrom, legGoal;
        private static List<WgoData> ladderList;
        private static Vector3 legTarget;
        private static bool guideFromMap;
        private static LadderWay altLadder;
        private static Vector3? altDirect;

        private static bool fullScanned;
        private static float pieceArc;
        private static bool pieceFinal;
        private static bool prefetching;
        private static bool prefetchFailed;
        private static int pieces;

        internal static int ClimbDirection { get; private set; }

        // Doors, ladders and borders.
        private static float climbAt;
        private static bool climbSeen;
        private static SGuid lastDoor;
        private static float lastDoorAt = -100f;
        private static float crossingAt;
        private static float throughAt;

        private static float lastFreeStep;
        private static float nextStepCheck;
        private static float noWayUntil;
        private static float startedAt, walkedTime;
        private static string lastStop = "-";

        // Looking ahead while walking: a capsule cast for colliders on the
        // planner's obstacle layers; the Keeper's own body is skipped.
        private const float LookEvery = 0.2f;
        private const float LookDistance = 2.5f;
        private const float LookRadius = 0.18f;
        private const float LookReplanGap = 3f;
        private static float nextLook;
        private static float lookReplanAt = -100f;
        private static Rigidbody lookBody;

        // Objects held loaded for debugging.
        private static HashSet<IChunkableObject> debugHeld;

        internal static bool On
        {
            // AutoWalk runs only while the setting, Safety's effects and the feature's own switch
            // are all on.
            get { return Plugin.AutoWalkOn.Value && Safety.EffectsActive && Safety.IsOn(Feature); }
        }
        internal static bool Walking { get { return phase != Phase.Off; } }

        internal static void Init()
        {
            key = Keys.Action(GameActionId, "AutoWalk", KeyCode.G, delegate { return WalkText.Get("walk"); },
                KeyGate.World);
            hint = new CornerHint(WheelId, 200, delegate { Toggle("corner hint"); });
            Wheel.Add(WheelId, delegate { return WalkText.Get(Walking ? "stop" : "walk"); },
                delegate { return WaypointArt.Lantern(null); }, delegate { Toggle("wheel"); },
                delegate { return On && Waypoint.Active; }, false, false);
            NavDriver.Ensure();
            Plugin.AutoWalkOn.SettingChanged += delegate(object sender, EventArgs args)
            {
                // Switching the setting off stops a walk and removes the corner hint.
                if (!Plugin.AutoWalkOn.Value)
                {
                    Stop("switched off");
                    hint?.Remove();
                }
            };
        }

        // The key's name as the game writes it; falls back to Unity's own
        // name for the key.
        internal static string KeyText()
        {
            // Without a key binding, G is shown.
            KeyCode k = key?.MainKey ?? KeyCode.G;
            try
            {
                ControllerIconLibrary icons = LazyBearTechnology.LazySingletonSO<ControllerIconLibrary>.Instance;
                if (icons != null) return icons.GetKeycodeString(k);
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.walk.keytext", "The game's key names could not be read: " + e.Message); }
            return k.ToString();
        }

        internal static void Toggle(string source)
        {
            if (Walking) Stop(source); else Start(source);
        }

        private static void Start(string source)
        {
            if (!On || !Waypoint.Active) return;
            PlayerController pc = Keeper();
            // The walk starts only while the Keeper has his controls.
            if (pc == null || !pc.IsControlsEnabled)
            {
                Diag.Log("AutoWalk not started (" + source + "): the Keeper isn't free.");
                return;
            }
            // Remembering the waypoint's serial lets Run notice when the player sets a new
            // waypoint.
            serial = Waypoint.Serial;
            replanned = false;
            noWayUntil = 0f;
            startedAt = UnityEngine.Time.unscaledTime;
            walkedTime = 0f;
            // The busy check counts its 0.5 s from the start, not from an earlier walk.
            lastFreeStep = UnityEngine.Time.time;
            Diag.Log("AutoWalk started (" + source + ") at " + pc.transform.position + ".");
            TellPlannerTheBody(pc);
            // The first blocked look ahead may replan at once.
            lookReplanAt = -100f;
            NewStep();
        }

        internal static void Stop(string why)
        {
            if (phase == Phase.Off) return;
            phase = Phase.Off;
            // Raising planId makes every planner answer still on its way be ignored.
            planId++;
            planPending = false;
            points = null;
            ladder = null;
            deciding = false;
            prefetching = false;
            ladderList = null;
            // A ladder lookup still loading is cancelled, so that a later Decide doesn't wait on
            // it.
            LadderMap.Cancel();
            ClimbDirection = 0;
            lastStop = why;
            Diag.Log("AutoWalk stopped: " + why + string.Format(" (after {0:0.0} s, {1:0.0} s walking).",
                         UnityEngine.Time.unscaledTime - startedAt, walkedTime));
        }

        // One tick. Never throws.
        internal static void Tick()
        {
            // Any exception stops the walk, hides the hint and reports the feature to Safety as
            // failed.
            try
            {
                if (key != null && On && key.IsDown()) Toggle("key");
                if (phase != Phase.Off) Run();
                UpdateHint();
            }
            catch (Exception e) { Stop("error"); hint?.Hide(); Safety.Fail(Feature, e); }
        }

        private static PlayerController Keeper()
        {
            MainGame mg = MainGame.Instance;
            if (mg == null || mg.gameState != MainGame.GameState.InGameState) return null;
            return MainGame.PlayerController;
        }

        private static void Run()
        {
            if (!On) { Stop("switched off"); return; }
            if (!Waypoint.Active) { Stop("the waypoint is gone (reached or cleared)"); return; }
            PlayerController pc = Keeper();
            if (pc == null) { Stop("not in game"); return; }
            float now = UnityEngine.Time.unscaledTime;

            // Through and Climbing are handled before the control checks below. The game holds the
            // controls during a door or a ladder, and those checks would otherwise stop the walk.
            if (phase == Phase.Through)
            {
                // A squared length of 0.04 is a stick or key input of length 0.2.
                if (LazyInput.GetDirection().sqrMagnitude > 0.04f) { Stop("movement input"); return; }
                // The door hands the Keeper on; once the controls are back (and
                // 0.3 s have passed) the next step starts.
                if (pc.IsControlsEnabled && now - throughAt > 0.3f) { lastFreeStep = UnityEngine.Time.time; NewStep(); return; }
                // The door has ThroughWait (25 s) to give the controls back.
                if (now - throughAt > ThroughWait) Stop("the door took too long");
                return;
            }
            if (phase == Phase.Climbing) { Climb(pc, now); return; }

            if (!pc.IsControlsEnabled)
            {
                Stop("the game took the controls (" + TakenBy(pc) + ")"); return;
            }
            if (LazyWindowsStackController.ActiveWindow != null)
            {
                Stop("a window opened (" + LazyWindowsStackController.ActiveWindow.GetType().Name + ")"); return;
            }
            // A kinematic body is moved by the game itself.
            if (pc.PhysicalBody != null && pc.PhysicalBody.Rb != null && pc.PhysicalBody.Rb.isKinematic)
            {
                Stop("the game moves the Keeper"); return;
            }
            // No free walking step for half a second of running game time:
            // something else has the Keeper.
            if (phase == Phase.Walking || phase == Phase.Door || phase == Phase.Ladder)
            {
                // This is scaled game time, so it stands still while timeScale is 0 and a paused
                // game doesn't count as busy. lastFreeStep is refreshed by Step on every physics
                // step it is called for.
                if (UnityEngine.Time.timeScale > 0f
                    && UnityEngine.Time.time - lastFreeStep > 0.5f)
                { Stop("the Keeper is busy (no free walking: a fight stance, work or building)"); return; }
            }
            // A new waypoint drops the current leg and plans afresh from where the Keeper stands.
            if (Waypoint.Serial != serial)
            {
                serial = Waypoint.Serial;
                replanned = false;
                NewStep();
                return;
            }

            switch (phase)
            {
                case Phase.Planning:
                    // Decide is retried on every tick while the ladder list loads. A decision
                    // still open after PlanWait stops the walk.
                    if (deciding) { Decide(); if (deciding && now - planStarted > PlanWait) Stop("no decision in time"); }
                    else if (planPending || points != null) { if (now - planStarted > PlanWait) Stop("no plan in time"); }
                    else NewStep();
                    break;
                case Phase.Walking:
                    // A door step is used as soon as the Keeper stands at the door.
                    if (ladder == null && step.Kind == Waypoint.StepKind.Door)
                    {
                        // A door step is used as soon as the door comes under interaction, even
                        // before the leg's points are all walked.
                        if (UnderInteraction(pc, step.Door?.UniqueId)) { UseDoor(pc); break; }
                    }
                    if (stuck) { Stuck(pc); break; }
                    // A prefetch for the next piece starts once less than Prefetch metres are
                    // left. Only one runs at a time, and none after the last piece or after a
                    // failed prefetch.
                    if (points != null && !pieceFinal && !prefetching && !prefetchFailed
                        && Remaining(pc.transform.position) < Prefetch)
                        PlanPiece(points[points.Count - 1], false);
                    if (points != null && next >= points.Count)
                    {
                        if (pieceFinal) LegDone(pc);
                        else if (prefetchFailed)
                        { noWayUntil = UnityEngine.Time.unscaledTime + NoWayShown; Stop("no way found further along"); }
                        else if (now - planStarted > PlanWait) Stop("the next piece took too long");
                        break;
                    }
                    if (now >= nextLook)
                    {
                        nextLook = now + LookEvery;
                        string what;
                        // A blocked look ahead replans at most once every 3 s. The cast itself
                        // runs every LookEvery seconds.
                        if (BlockedAhead(pc, out what) && now - lookReplanAt > LookReplanGap)
                        {
                            lookReplanAt = now;
                            Diag.Log("AutoWalk: " + what + " blocks the way ahead at " + Show(pc.transform.position) + ", planning anew.");
                            ReplanFrom(pc);
                            break;
                        }
                    }
                    if (now >= nextStepCheck)
                    {
                        nextStepCheck = now + StepCheck;
                        CheckStep();
                    }
                    break;
                case Phase.Crossing:
                    Waypoint.WalkStep n = Waypoint.NextStep();
                    // The route has moved on when the next step isn't Wait and differs in kind or
                    // lies more than 0.5 m from the border spot.
                    if (n.Kind != Waypoint.StepKind.Wait && (n.Kind != step.Kind || Flat(n.Pos - step.Pos) > 0.5f))
                    {
                        NewStep(); break;   // the route moved on past the border
                    }
                    if (now - crossingAt > CrossingWait) Stop("the route doesn't move on past a border");
                    break;
                case Phase.Door:
                    if (UnderInteraction(pc, step.Door?.UniqueId)) { UseDoor(pc); break; }
                    // doorSteered grows in Step by one physics step at a time while aiming at the
                    // door or ladder.
                    if (doorSteered > DoorSteerLimit) Stop("the door can't be reached");
                    break;
                case Phase.Ladder:
                    if (ladder != null && UnderInteraction(pc, ladder.Geo.Uid)) { UseLadder(pc); break; }
                    if (doorSteered > DoorSteerLimit) Stop("the ladder can't be reached");
                    break;
                case Phase.Through: break;
            }
        }

        // The route's next step: waited for, given up on when the Keeper has
        // no route, or planned as a leg from where he stands.
        private static void NewStep()
        {
            phase = Phase.Planning;
            points = null;
            ladder = null;
            deciding = false;
            prefetching = false;
            ladderList = null;
            planPending = false;
            planStarted = UnityEngine.Time.unscaledTime;
            step = Waypoint.NextStep();
            PlayerController pc = Keeper();
            if (pc == null) return;
            Vector3 from = pc.transform.position;
            switch (step.Kind)
            {
                case Waypoint.StepKind.Wait:
                    return;
                case Waypoint.StepKind.Unreachable:
                    noWayUntil = UnityEngine.Time.unscaledTime + NoWayShown;
                    Stop("no route the Keeper can take now");
                    return;
            }
            Vector3 goal = Goal(from);
            // A goal within EndReach needs no plan; the leg is treated as already walked.
            if (Flat(goal - from) <= EndReach)
            {
                points = new List<Vector3> { from, goal };
                // next equal to Count makes the walk count as already at its end. Step then leaves
                // the movement to the game.
                next = points.Count;
                phase = Phase.Walking;
                return;
            }
            legFrom = from; legGoal = goal;
            deciding = true;
            planStarted = UnityEngine.Time.unscaledTime;
            Decide();
        }

        // A border step's spot is a step into the next part of the world;
        // the leg heads past it, in the direction of the crossing.
        private static Vector3 Goal(Vector3 from)
        {
            Vector3 goal = step.Pos;
            if (step.Kind == Waypoint.StepKind.Border)
            {
                Vector3 dir = goal - from; dir.y = 0f;
                // The direction is only taken when the spot is more than 0.1 m away on the ground.
                // For example, a spot 5 m off puts the goal 1.2 m beyond it.
                if (dir.sqrMagnitude > 0.01f) goal += dir.normalized * BorderPast;
            }
            return goal;
        }

        private const float CornerReach = 0.35f;
        private const float EndReach = 0.6f;       // how close is "at the spot"
        private const float StuckWindow = 0.5f;    // s of steering after which the Keeper must have come closer
        private const float StuckDistance = 0.35f; // the least a window must bring him closer
        private const float DoorSteerLimit = 2.5f; // s steering at a door or ladder before giving up
        private const float PlanWait = 15f;
        private const float ThroughWait = 25f;
        private const float StepCheck = 0.25f;
        private const float NoWayShown = 3f;
        private const float CrossingWait = 1.5f;
        private const float LevelChange = 1f;      // a height difference that makes a leg a climb
        private const float LevelMatch = 1.5f;
        private const float ClimbWait = 20f;
        private const float Horizon = 30f;         // how far along the guide one piece reaches
        private const float Prefetch = 12f;        // the next piece planned once this close to the end of the road
        private const float PieceMargin = 6f;
        private const float PieceSlack = 4f;       // how far a piece's end may fall short of its goal
        private const float BorderPast = 1.2f;     // how far past a border the leg's real goal is

        // Whether a leg is walked or goes over a ladder: the ladder chain is
        // taken when it is shorter than the walk, or when there is no walk to
        // measure and the leg climbs.
        private static void Decide()
        {
            Vector3 from = legFrom, to = legGoal;
            LadderWay chain = null;
            bool climbs = Mathf.Abs(to.y - from.y) > LevelChange;
            if (climbs)
            {
                // The ladder list is asked for once per decision. Decide then returns early, and
                // Run calls it again on each tick until LadderMap is ready; PlanWait bounds that
                // wait.
                if (ladderList == null) ladderList = LadderMap.Near(from, to, 60f);
                if (!LadderMap.Ready(ladderList)) return;
            }
            long before = Stopwatch.GetTimestamp();
            // ladderList is only filled for a climbing leg, so a level leg never gets a ladder
            // chain.
            if (ladderList != null) chain = LadderMap.Chain(from, to, ladderList, LevelMatch);
            deciding = false;
            ladderList = null;
            List<Vector3> way = RouteWay(from, to);
            List<Vector3> mapPath = way == null ? NavPlanner.GuidePath(from, to) : null;
            // An empty guide path means the walk map found no way. It is only used to make the
            // walk count longer, never to rule the walk out.
            bool closed = mapPath != null && mapPath.Count == 0;
            List<Vector3> guidePoints = way ?? (mapPath != null && mapPath.Count >= 2 ? mapPath : null);
            // Without a guide, the straight ground distance stands in for the walk. When the walk
            // map answered "no way", it is doubled: 20 m straight counts as 40 m against the
            // ladder chain.
            float walk = guidePoints != null ? Length(guidePoints) : Flat(to - from) * (closed ? 2f : 1f);
            float ms = (Stopwatch.GetTimestamp() - before) * 1000f / Stopwatch.Frequency;
            Diag.Log("AutoWalk decides: " + (way != null ? string.Format("route through {0} link point(s), {1:0.0} m", way.Count - 2, walk)
                : mapPath == null ? string.Format("walk map doesn't cover it, straight {0:0.0} m", walk)
                : closed ? string.Format("walk map says no way (not trusted), counted {0:0.0} m", walk)
                : string.Format("walk map {0:0.0} m", walk))
                + string.Format(", ladders {0} ({1:0.0} ms).",
                    chain == null ? "none" : string.Format("{0:0.0} m, first {1} {2}", chain.Total, chain.Geo.Id, chain.Up ? "up" : "down"), ms));
            // With no route and no walk map, the leg is blind. A climbing blind leg takes the
            // ladder even when the ladder chain is the longer way.
            bool blind = way == null && mapPath == null && Mathf.Abs(to.y - from.y) > LevelChange;
            if (chain != null && (chain.Total < walk || blind))
            {
                // altDirect is set only for a blind leg, so that Rescue can fall back to walking
                // straight at the goal when the ladder can't be reached.
                ladder = chain; altLadder = null; altDirect = blind ? (Vector3?)to : null;
                StartLeg(from, chain.NearTp, null, false);
            }
            else { altLadder = chain; altDirect = null; StartLeg(from, to, guidePoints, way == null && guidePoints != null); }
        }

        // The route's own link points for the step, with the ones the Keeper
        // has already reached or passed dropped; null when none are left.
        private static List<Vector3> RouteWay(Vector3 from, Vector3 to)
        {
            if (step.Via == null || step.Via.Count == 0) return null;
            List<Vector3> way = new List<Vector3>(step.Via);
            while (way.Count > 0)
            {
                Vector3 after = way.Count > 1 ? way[1] : to;
                // A link point is kept once it is at least 2 m away and the next point (or the
                // goal) is no nearer to the Keeper than to it, that is, the Keeper hasn't passed
                // it yet. Otherwise it is dropped and the test moves on to the next one.
                if (Flat(way[0] - from) >= 2f && Flat(after - from) >= Flat(after - way[0])) break;
                way.RemoveAt(0);
            }
            if (way.Count == 0) return null;
            List<Vector3> all = new List<Vector3>();
            all.Add(from);
            all.AddRange(way);
            all.Add(to);
            return all;
        }

        // A leg from `from` to `target` along a guide: the given way, else
        // the walk map's, else the straight line.
        private static void StartLeg(Vector3 from, Vector3 target, List<Vector3> way, bool fromMap)
        {
            legTarget = target;
            if (way == null)
            {
                List<Vector3> m = NavPlanner.GuidePath(from, target);
                if (m != null && m.Count >= 2) { way = m; fromMap = true; }
            }
            guideFromMap = fromMap && way != null;
            guide = way != null && way.Count >= 2 ? way : new List<Vector3> { from, target };
            guideAt = new float[guide.Count];
            // guideAt[i] is the distance along the guide up to point i; guideAt[0] stays 0. For
            // example, the points (0,0,0), (3,0,4), (3,0,10) give 0, 5, 11.
            for (int i = 1; i < guide.Count; i++) guideAt[i] = guideAt[i - 1] + Vector3.Distance(guide[i - 1], guide[i]);
            pieceArc = 0f; pieceFinal = false; prefetchFailed = false; fullScanned = false; pieces = 0;
            PlanPiece(from, true);
        }

        // One piece of the guide, up to Horizon further: the first one blocks
        // the leg (planPending), a prefetch runs beside the walk. A piece that
        // doesn't get through or crosses an obstacle goes to Rescue.
        private static void PlanPiece(Vector3 start, bool first)
        {
            float total = guideAt[guideAt.Length - 1];
            float startArc = pieceArc;
            // Each piece reaches Horizon metres further along the guide, but no further than its
            // end. For example, pieceArc 25 on a 70 m guide gives endArc 55.
            float endArc = Mathf.Min(total, pieceArc + Horizon);
            // A piece is the last one when it reaches the end of the guide or the target is within
            // Horizon in a straight line. For example, with a 70 m guide and pieceArc 45, endArc
            // is 70 and the piece is final.
            bool final = endArc >= total - 0.01f || Flat(legTarget - start) <= Horizon;
            Vector3 end = final ? legTarget : PointAt(endArc);
            // The first piece takes a fresh planId, so answers to every earlier request,
            // prefetches included, are dropped. A prefetch keeps the current id and stays wanted
            // until the next first piece, a replan or a stop.
            int id = first ? ++planId : planId;
            if (first)
            {
                planFrom = start;
                planTo = end;
                planPending = true;
                phase = Phase.Planning;
            }
            else prefetching = true;
            planStarted = UnityEngine.Time.unscaledTime;
            pieces++;
            string label = "AutoWalk " + (ladder != null ? "ladder " + ladder.Geo.Id : step.Kind.ToString())
                           + " piece " + pieces + (final ? " (last)" : "");
            NavPlanner.Plan(start, end, label, delegate(NavPath path)
            {
                // A late answer to a request that a stop, a new leg or a replan has since replaced
                // is thrown away here.
                if (id != planId || phase == Phase.Off) return;
                // A one-point plan over a short, level piece is taken as the
                // straight line.
                if (path != null && path.Points.Count == 1
                    && Flat(end - start) <= 1.5f && Mathf.Abs(end.y - start.y) <= 1.5f)
                    path = new NavPath(new List<Vector3> { start, end });
                if (!Reaches(path, end, final))
                {
                    Diag.Log("AutoWalk: " + label + " doesn't get through ("
                             + (path == null ? "no path" : "ends at " + Show(path.Points[path.Points.Count - 1]))
                             + ", wanted " + Show(end) + ").");
                    Rescue(start, startArc, endArc, first);
                    return;
                }
                string what;
                if (!Clear(path, out what))
                {
                    Diag.Log("AutoWalk: " + label + " crosses " + what + "; planned anew with a full scan.");
                    Rescue(start, startArc, endArc, first);
                    return;
                }
                pieceArc = endArc; pieceFinal = final;
                Take(path, first, label);
            }, PieceMargin);
        }

        // Whether a plan ends at its goal: within 1.5 m in height and, on the
        // ground, 1.5 m of the leg's goal or PieceSlack of a piece's end.
        private static bool Reaches(NavPath path, Vector3 end, bool final)
        {
            if (path == null || path.Points.Count < 2) return false;
            Vector3 at = path.Points[path.Points.Count - 1];
            // For example, a last piece ending 1.2 m from the goal and 0.5 m lower reaches it. An
            // inner piece may end up to PieceSlack (4 m) short.
            return Mathf.Abs(at.y - end.y) <= 1.5f && Flat(at - end) <= (final ? 1.5f : PieceSlack);
        }

        private static void Take(NavPath path, bool first, string label)
        {
            if (first || points == null)
            {
                planPending = false;
                points = path.Points;
                // Point 0 is where the piece starts, so steering aims at point 1.
                next = 1;
                phase = Phase.Walking;
                stuck = false;
                windowTime = 0f;
                // -1 matches no point, so the first physics step starts a fresh stuck window.
                windowAim = -1;
                windowStart = Keeper()?.transform.position ?? path.Points[0];
                nextStepCheck = UnityEngine.Time.unscaledTime + StepCheck;
            }
            else
            {
                prefetching = false;
                // A prefetch starts at the last planned point, so its first point is skipped to
                // avoid a duplicate.
                for (int i = 1; i < path.Points.Count; i++) points.Add(path.Points[i]);
            }
        }

        // A piece that can't be taken: first a full scan to the leg's goal
        // along the rest of the guide, then the walk map's own way for the
        // piece, then the leg's other choice (the ladder or the direct walk);
        // after that AutoWalk gives up.
        private static void Rescue(Vector3 start, float startArc, float endArc, bool first)
        {
            // A rescue of a prefetch keeps prefetching set, so no second prefetch starts while the
            // rescue runs.
            if (!first) prefetching = true;
            // The full scan runs once per leg. StartLeg and ReplanFrom reset the flag.
            if (!fullScanned)
            {
                fullScanned = true;
                planStarted = UnityEngine.Time.unscaledTime;
                int id = planId;
                string label = "AutoWalk " + (ladder != null ? "ladder " + ladder.Geo.Id : step.Kind.ToString()) + " full scan";
                List<Vector3> along = new List<Vector3>();
                for (int i = 0; i < guide.Count; i++)
                    if (guideAt[i] >= startArc - 0.5f) along.Add(guide[i]);
                NavPlanner.Plan(start, legTarget, label, delegate(NavPath path)
                {
                    if (id != planId || phase == Phase.Off) return;
                    if (Reaches(path, legTarget, true))
                    {
                        // The full scan reaches the leg's target, so the whole guide counts as
                        // covered and no further piece is planned.
                        pieceArc = guideAt[guideAt.Length - 1];
                        pieceFinal = true;
                        Take(path, first, label);
                        return;
                    }
                    Diag.Log("AutoWalk: " + label + " doesn't get through either.");
                    Rescue(start, startArc, endArc, first);
                }, 12f, along);
                return;
            }
            // The walk map's own way is tried once per leg. Its points are taken as they are,
            // without a planner path or an obstacle check.
            if (guideFromMap)
            {
                guideFromMap = false;
                List<Vector3> own = new List<Vector3> { start };
                for (int i = 1; i < guide.Count; i++)
                    if (guideAt[i] > startArc + 0.5f && guideAt[i] < endArc) own.Add(guide[i]);
                bool final = endArc >= guideAt[guideAt.Length - 1] - 0.01f;
                own.Add(final ? legTarget : PointAt(endArc));
                pieceArc = endArc; pieceFinal = final;
                Diag.Log(string.Format("AutoWalk: the walk map's own way is used for this piece ({0} points).", own.Count));
                Take(new NavPath(own), first, "walk map");
                return;
            }
            // Before the leg changes to its other choice, the prefetch flag is cleared so the new
            // leg can prefetch.
            prefetching = false;
            // The other ladder is only taken when the failing leg is a walk. The direct walk is
            // only taken when the failing leg goes to a ladder.
            if (altLadder != null && ladder == null)
            {
                ladder = altLadder;
                altLadder = null;
                Diag.Log("AutoWalk: no way on foot; over the ladder " + ladder.Geo.Id + " instead.");
                StartLeg(Keeper()?.transform.position ?? start, ladder.NearTp, null, false);
                return;
            }
            if (altDirect.HasValue && ladder != null)
            {
                Vector3 direct = altDirect.Value;
                Diag.Log("AutoWalk: no way to the ladder " + ladder.Geo.Id + "; walking directly instead.");
                ladder = null;
                altDirect = null;
                StartLeg(Keeper()?.transform.position ?? start, direct, null, false);
                return;
            }
            // For 3 s the hint shows "no way", even if the waypoint is gone.
            noWayUntil = UnityEngine.Time.unscaledTime + NoWayShown;
            Stop("no way found to " + (ladder == null ? step.Kind.ToString() : "the ladder " + ladder.Geo.Id));
        }

        private static string PathOf(Transform t)
        {
            List<string> s = new List<string>();
            for (Transform at = t; at != null && s.Count < 5; at = at.parent) s.Add(at.name);
            return string.Join(" < ", s);
        }

        private static string Show(Vector3 v) { return string.Format("({0:0.#},{1:0.#},{2:0.#})", v.x, v.y, v.z); }

        // Where on the guide the Keeper is now (its nearest point's arc).
        private static float NearestArc(Vector3 here)
        {
            // This gives the arc of the nearest guide corner, not a projection onto a segment. An
            // empty guide gives 0.
            float best = float.PositiveInfinity, arc = 0f;
            for (int i = 0; i < guide.Count; i++)
            {
                float d = Flat(guide[i] - here);
                if (d < best) { best = d; arc = guideAt[i]; }
            }
            return arc;
        }

        private static Vector3 PointAt(float arc)
        {
            for (int i = 1; i < guide.Count; i++)
                if (guideAt[i] >= arc)
                {
                    float seg = guideAt[i] - guideAt[i - 1];
                    // For example, with guideAt 0, 5, 11 and arc 8, the point lies halfway between
                    // points 1 and 2. An arc past the end gives the last point.
                    return Vector3.Lerp(guide[i - 1], guide[i], seg > 0 ? (arc - guideAt[i - 1]) / seg : 0f);
                }
            return guide[guide.Count - 1];
        }

        private static float Length(List<Vector3> way)
        {
            float d = 0f;
            for (int i = 1; i < way.Count; i++) d += Vector3.Distance(way[i - 1], way[i]);
            return d;
        }

        // How much walking is left on the planned points.
        private static float Remaining(Vector3 pos)
        {
            if (points == null || next >= points.Count) return 0f;
            float d = Flat(points[next] - pos);
            // The first part is the straight ground distance to the aimed point, and the rest is
            // the remaining segments on the ground.
            for (int i = next + 1; i < points.Count; i++) d += Flat(points[i] - points[i - 1]);
            return d;
        }

        // A ladder chosen for the leg is used once its near end is reached,
        // through the game's own interaction handler.
        private static void UseLadder(PlayerController pc)
        {
            Wgo wgo = pc.PlayerInteractionComponent.WgoUnderInteraction;
            IWGOInteractionHandler h = wgo.InteractionHandler;
            if (h == null || !h.HasInteraction())
            {
                Stop("the ladder can't be used now (" + wgo.Data.id + ")"); return;
            }
            phase = Phase.Climbing;
            // ClimbDirection is set before the interaction is asked for, and Stop resets it to 0.
            ClimbDirection = ladder.Up ? 1 : -1;
            climbAt = UnityEngine.Time.unscaledTime;
            climbSeen = false;
            if (!h.Interact(pc)) { Stop("the ladder can't be used now (" + wgo.Data.id + ")"); return; }
            Diag.Log("AutoWalk: climbing " + (ladder.Up ? "up" : "down") + " " + wgo.Data.id + ".");
        }

        // Watching the climb: the Keeper leaves the ladder at its far end;
        // movement input or a timeout ends it.
        private static void Climb(PlayerController pc, float now)
        {
            if (LazyInput.GetDirection().sqrMagnitude > 0.04f) { Stop("movement input"); return; }
            LadderClimbController climb = pc.LadderClimbController;
            if (climb.IsClimbActive)
            {
                climbSeen = true;
                Rigidbody body = pc.PhysicalBody.Rb;
                Wgo wgo = climb.LadderUnderUse != null ? climb.LadderUnderUse.GetComponentInParent<Wgo>() : null;
                // The Keeper steps off only on the chosen ladder, within 5 cm of its far start,
                // and when the climb allows leaving.
                if (ladder != null && wgo != null && wgo.Data != null && wgo.Data.UniqueId.Equals(ladder.Geo.Uid)
                    && (body.position - ladder.FarStart).magnitude < 0.05f && climb.CanLeaveLadder)
                {
                    ClimbDirection = 0;
                    climb.StopClimb();
                    Diag.Log("AutoWalk: off the ladder.");
                    return;
                }
                if (now - climbAt > ClimbWait) Stop("the climb took too long");
                return;
            }
            if (!climbSeen) { if (now - climbAt > LevelChange) Stop("the climb didn't start"); return; }

            // Once the controls come back after the ladder, the next step is planned from the new
            // level.
            if (pc.IsControlsEnabled)
            {
                ClimbDirection = 0;
                ladder = null;
                lastFreeStep = UnityEngine.Time.time;
                NewStep();
                return;
            }
            if (now - climbAt > ClimbWait) Stop("the controls didn't come back after the ladder");
        }

        // Arriving at a step: a ladder is climbed, a door is asked, a border
        // is walked past, a blocker is left to the player.
        private static void LegDone(PlayerController pc)
        {
            replanned = false;
            if (ladder != null) { phase = Phase.Ladder; doorSteered = 0f; return; }
            switch (step.Kind)
            {
                case Waypoint.StepKind.Door:
                    phase = Phase.Door; doorSteered = 0f; break;
                case Waypoint.StepKind.Border:
                    phase = Phase.Crossing; crossingAt = UnityEngine.Time.unscaledTime; break;
                case Waypoint.StepKind.Blocker:
                    Stop("at a blocker the player clears himself"); break;
                default:
                    Stop("arrived"); break;
            }
        }

        // A route whose next step changed kind, door or spot starts the leg
        // again.
        private static void CheckStep()
        {
            Waypoint.WalkStep n = Waypoint.NextStep();
            // A Wait step doesn't restart the leg; the check simply waits for the next call.
            if (n.Kind == Waypoint.StepKind.Wait) return;
            // Two doors are the same when they are the same object or have equal UniqueIds; two
            // nulls also count as the same.
            bool sameDoor = n.Door == step.Door
                || (n.Door != null && step.Door != null && n.Door.UniqueId.Equals(step.Door.UniqueId));
            // The leg starts again when the next step changes kind or door, or its spot moves more
            // than 2 m.
            if (n.Kind != step.Kind || !sameDoor || Flat(n.Pos - step.Pos) > 2f)
            {
                Diag.Log("AutoWalk: the route's next step changed (" + step.Kind + " → " + n.Kind + ").");
                replanned = false;
                NewStep();
            }
        }

        // Stuck once: the leg is planned again from where the Keeper stands;
        // stuck twice: AutoWalk stops.
        private static void Stuck(PlayerController pc)
        {
            stuck = false;
            if (replanned)
            {
                Stop("stuck twice at " + pc.transform.position);
                return;
            }
            replanned = true;
            Diag.Log(string.Format("AutoWalk: stuck at {0}, planning the leg again.", pc.transform.position));
            ReplanFrom(pc);
        }

        private static void ReplanFrom(PlayerController pc)
        {
            // This drops the planner's remembered answer for the last first piece so that a new
            // request gets a fresh plan.
            NavPlanner.Forget(planFrom, planTo);   // the plan answered that the way is blocked: ask again
            Vector3 spot = pc.transform.position;
            // Raising planId drops every answer still on its way, a pending prefetch included.
            planId++;
            prefetching = false;
            points = null;
            phase = Phase.Planning;
            planPending = true;
            planStarted = UnityEngine.Time.unscaledTime;
            fullScanned = false;
            float arc = NearestArc(spot);
            // The replan starts from the guide point nearest the Keeper. Because it goes straight
            // into Rescue, it begins with a full scan to the leg's target rather than a normal
            // piece.
            Rescue(spot, arc, Mathf.Min(guideAt[guideAt.Length - 1], arc + Horizon), true);
        }

        // The Keeper's body for the planner and for the look ahead.
        private static void TellPlannerTheBody(PlayerController pc)
        {
            try
            {
                Rigidbody body = pc.PhysicalBody.Rb;
                lookBody = body;
                int layers = 0;
                // The mask gathers the layers of every non-trigger collider on the body, inactive
                // ones included.
                foreach (Collider c in body.GetComponentsInChildren<Collider>(true))
                    if (!c.isTrigger) layers |= 1 << c.gameObject.layer;
                NavPlanner.SetWalkerBody(pc.PhysicalBody.MeshCollider.gameObject.layer, layers);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.walk.body", "AutoWalk can't read the Keeper's body; it plans with the game's click-to-walk obstacles. " + e.Message);
            }
        }

        // Whether a planned path runs into a collider on the obstacle layers;
        // a hit close to the very end of the path doesn't count.
        private static bool Clear(NavPath path, out string what)
        {
            what = "";
            // A mask of -1 skips the check and every path passes.
            if (NavPlanner.ObstacleMask == -1) return true;
            for (int i = 0; i + 1 < path.Points.Count; i++)
            {
                Vector3 from = path.Points[i];
                Vector3 span = path.Points[i + 1] - from;
                float length = span.magnitude;
                if (length < 0.05f) continue;
                // The capsule runs from 0.45 m to 1 m above each path point, with radius
                // LookRadius, along the segment.
                foreach (RaycastHit h in Physics.CapsuleCastAll(from + Vector3.up * 0.45f, from + Vector3.up * 1f, LookRadius,
                           span / length, length, NavPlanner.ObstacleMask, QueryTriggerInteraction.Ignore))
                {
                    // A distance of 0 marks a collider the capsule already overlaps at its start,
                    // and such hits are skipped. The Keeper's own rigidbody is skipped too.
                    if (h.collider == null || h.distance <= 0f) continue;
                    if (lookBody != null && h.collider.attachedRigidbody == lookBody) continue;
                    // On the last segment, a hit within 0.78 m of the path's end is ignored, since
                    // the goal may sit next to a wall, a door or a ladder.
                    if (i + 2 == path.Points.Count && Flat(h.point - path.Points[i + 1]) <= 0.78f) continue;
                    Wgo w = h.collider.GetComponentInParent<Wgo>();
                    what = string.Format("{0} (layer {1}{2}) at {3} [{4}]", h.collider.name, h.collider.gameObject.layer,
                                         w?.Data != null ? ", " + w.Data.id : "", Show(h.point), PathOf(h.collider.transform));
                    return false;
                }
            }
            return true;
        }

        // A look ahead while walking: a capsule cast toward the next point,
        // up to LookDistance. The report says which collider and at what
        // distance.
        private static bool BlockedAhead(PlayerController pc, out string what)
        {
            what = "";
            if (points == null || next >= points.Count || NavPlanner.ObstacleMask == -1) return false;
            Vector3 from = pc.transform.position;
            Vector3 aim = points[next];
            Vector3 dir = new Vector3(aim.x - from.x, 0f, aim.z - from.z);
            float length = Mathf.Min(dir.magnitude, LookDistance);
            // With less than 0.3 m to the next point, nothing is cast.
            if (length < 0.3f) return false;
            dir.Normalize();
            Vector3 low = from + Vector3.up * 0.45f, high = from + Vector3.up * 0.9f;
            foreach (RaycastHit h in Physics.CapsuleCastAll(low, high, LookRadius, dir,
                       length, NavPlanner.ObstacleMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.distance <= 0f) continue;
                if (lookBody != null && h.collider.attachedRigidbody == lookBody) continue;
                Wgo w = h.collider.GetComponentInParent<Wgo>();
                what = string.Format("{0} (layer {1}{2}, {3:0.0} m) [{4}]", h.collider.name, h.collider.gameObject.layer,
                                     w != null && w.Data != null ? ", " + w.Data.id : "", h.distance, PathOf(h.collider.transform));
                return true;
            }
            return false;
        }

        // Whether the object with this id is the one under the Keeper's
        // interaction.
        private static bool UnderInteraction(PlayerController pc, SGuid uid)
        {
            Wgo under = pc.PlayerInteractionComponent != null ? pc.PlayerInteractionComponent.WgoUnderInteraction : null;
            return uid != null && under != null && under.Data != null && under.Data.UniqueId.Equals(uid);
        }

        // A door is used through the game's own interaction handler; a door
        // that carries an event is left to the player.
        private static void UseDoor(PlayerController pc)
        {
            Wgo wgo = pc.PlayerInteractionComponent.WgoUnderInteraction;
            // A door with any event is left to the player.
            if (wgo.Data.Events.Count > 0)
            { Stop("the door carries an event (" + wgo.Data.id + "): the player uses it"); return; }
            // Using the same door again within 5 s means the last use didn't take the Keeper
            // anywhere, so the walk stops instead of looping.
            if (lastDoor != null && lastDoor.Equals(wgo.Data.UniqueId) && UnityEngine.Time.unscaledTime - lastDoorAt < 5f)
            { Stop("the door didn't take the Keeper anywhere (" + wgo.Data.id + ")"); return; }
            IWGOInteractionHandler h = wgo.InteractionHandler;
            if (h == null || !h.HasInteraction() || !h.Interact(pc))
            {
                Stop("the door can't be used now (" + wgo.Data.id + ")"); return;
            }
            lastDoor = wgo.Data.UniqueId; lastDoorAt = UnityEngine.Time.unscaledTime;
            phase = Phase.Through;
            throughAt = UnityEngine.Time.unscaledTime;
            points = null;
            Diag.Log("AutoWalk: through the door " + wgo.Data.id + ".");
        }

        // Steering, once per physics step; true when AutoWalk leaves the
        // movement to the game.
        internal static bool Step(PlayerController pc)
        {
            if (phase == Phase.Off) return true;
            // Every physics step that reaches here counts as a free walking step for the busy
            // check in Run.
            lastFreeStep = UnityEngine.Time.time;
            if (LazyInput.GetDirection().sqrMagnitude > 0.04f) { Stop("movement input"); return true; }
            Vector3 spot = pc.transform.position;

            Vector3 aim;
            float delta = UnityEngine.Time.fixedDeltaTime;
            if (phase == Phase.Walking && points != null)
            {
                // Corners count as reached within CornerReach (0.35 m); the last point counts
                // within EndReach (0.6 m).
                while (next < points.Count && Flat(points[next] - spot) <= (next == points.Count - 1 ? EndReach : CornerReach))
                    next++;
                // When every point is reached, the movement is left to the game; LegDone follows
                // on the next tick.
                if (next >= points.Count) return true;   // arrived
                aim = points[next];
                walkedTime += delta;
                windowTime += delta;
                // The stuck window starts again whenever the aimed point changes. After
                // StuckWindow seconds on the same point, the Keeper must have come at least
                // StuckDistance closer. Going from 4.0 m to 3.7 m gains only 0.3 m, so that counts
                // as stuck.
                if (windowAim != next) { windowAim = next; windowAimDist = Flat(aim - spot); windowTime = 0f; windowStart = spot; }
                else if (windowTime >= StuckWindow)
                {
                    float dist = Flat(aim - spot);
                    stuck = windowAimDist - dist < StuckDistance;
                    windowAimDist = dist; windowTime = 0f; windowStart = spot;
                }
            }
            else if (phase == Phase.Door && step.Door != null)
            { aim = step.Door.Position; doorSteered += delta; walkedTime += delta; }
            else if (phase == Phase.Ladder && ladder != null)
            { aim = ladder.NearStart; doorSteered += delta; walkedTime += delta; }
            else return true;   // Through and Climbing do no steering of their own

            Vector2 dir = new Vector2(aim.x - spot.x, aim.z - spot.z);
            // When the aim is under 1 cm away, nothing is steered.
            if (dir.sqrMagnitude < 0.0001f) return true;
            pc.PhysicalBody.MoveByDirection(dir.normalized);
            return false;
        }

        // Distance on the ground plane.
        private static float Flat(Vector3 v)
        {
            return new Vector2(v.x, v.z).magnitude;
        }

        private static string TakenBy(PlayerController pc)
        {
            List<string> names = new List<string>();
            foreach (TakenControlType t in Enum.GetValues(typeof(TakenControlType)))
                if (!pc.IsControlEnabledByType(t)) names.Add(t.ToString());
            return names.Count > 0 ? string.Join(", ", names) : "-";
        }

        private static void UpdateHint()
        {
            if (hint == null) return;
            // While the "no way" time runs, the hint stays up even without a waypoint.
            if (!On || (!Waypoint.Active && UnityEngine.Time.unscaledTime >= noWayUntil)
                || Keeper() == null || LazyWindowsStackController.ActiveWindow != null)
            { hint.Hide(); return; }
            if (UnityEngine.Time.unscaledTime < noWayUntil) { hint.Show(WalkText.Get("no_way")); return; }
            string verb = WalkText.Get(Walking ? "stop" : "walk");
            hint.Show(LazyInput.IsGamepadActive
                ? "<size=80%>" + WheelStrings.L3Glyph() + "</size>" + WalkText.Format("hold", verb)
                : "[" + KeyText() + "] " + verb);
        }

        // A new world: whatever the old one had in mind is dropped.
        internal static void Reset()
        {
            // The last door is forgotten, so the repeat check doesn't carry over into the new
            // world.
            Stop("load");
            lastDoor = null;
            LadderMap.Reset();
            hint?.Hide();
        }

        // Debug commands.
        private static WgoData FirstWgo(string id)
        {
            foreach (GameSceneData scene in MainGame.WorldData.gameSceneDataList)
                foreach (WgoData w in scene.wgoDataList)
                    if (w != null && w.id == id) return w;
            return null;
        }

        // Whether the game shows a world object: its view, the chunk query
        // around it and its colliders.
        internal static string ViewState(string id)
        {
            WgoData d = FirstWgo(id);
            if (d == null) return id + ": no such object in the world";
            Wgo view = GameScene.GetWgoViewGlobal(d.UniqueId);
            bool queried = false;
            foreach (IChunkableObject o in LazyBearTechnology.LazySingleton<ChunkManager>.Instance
                         .GetAllChunkableObjectsInBounds(new Bounds(d.Position, new Vector3(6f, 60f, 6f))))
                if (o == view) queried = true;
            if (view == null) return id + " at " + Show(d.Position) + ": data only, no view; hidden " + d.IsHidden;
            var vw = Traverse.Create(view);
            int colliders = view.GetComponentsInChildren<Collider>(false).Length;
            return id + " at " + Show(d.Position) + ": view active " + view.gameObject.activeSelf + ", spawned " + vw.Field("spawnCompleted").GetValue()
                   + ", parts loaded " + vw.Field("wgoPartsLoaded").GetValue()
                   + ", visible flag " + vw.Field("isVisible").GetValue() + ", in the area query " + queried
                   + ", active colliders " + colliders + ", hidden " + d.IsHidden;
        }

        // Renderers near a spot whose names speak of darkness, fog or masks.
        internal static string DarkNear(float x, float z, float radius)
        {
            List<string> hits = new List<string>();
            Vector2 at = new Vector2(x, z);
            foreach (Renderer r in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (r == null) continue;
                Vector3 c = r.bounds.center;
                // A renderer counts when its centre lies within the radius plus its bounds' half
                // diagonal on the ground.
                if ((new Vector2(c.x, c.z) - at).magnitude > radius + r.bounds.extents.magnitude) continue;
                string path = PathOf(r.transform), lower = path.ToLowerInvariant();
                if (!(lower.Contains("dark") || lower.Contains("fog") || lower.Contains("black") || lower.Contains("shadow") || lower.Contains("mask") || lower.Contains("blackout"))) continue;
                hits.Add(path + " (active " + r.gameObject.activeInHierarchy + ", enabled " + r.enabled + ", at " + Show(c) + ", size " + Show(r.bounds.size) + ")");
            }
            return hits.Count == 0 ? "nothing named dark/fog/black/shadow/mask" : hits.Count + ": " + string.Join(" | ", hits);
        }

        // Holding the objects around an object's place loaded.
        internal static string HoldAround(string id)
        {
            WgoData d = FirstWgo(id);
            if (d == null) return id + ": no such object";
            // Holding a new set first releases the previous one, so at most one set is held.
            LetGo();
            debugHeld = NavPlanner.Load(d.Position, 6f);
            return debugHeld.Count + " objects held around " + id;
        }

        internal static string LetGo()
        {
            int count = debugHeld?.Count ?? 0;
            // The held objects are handed back to the planner for unloading, and the count is of
            // the set just released.
            if (debugHeld != null) { NavPlanner.Unload(debugHeld); debugHeld = null; }
            return count + " let go";
        }

        // What lies under a spot, and what is there at the Keeper's body
        // height on the floor nearest below his feet.
        internal static string Probe(float x, float z)
        {
            PlayerController pc = Keeper();
            if (pc != null) TellPlannerTheBody(pc);
            // The ray starts 30 m above the Keeper's height, or above 0 without a Keeper, and runs
            // 60 m down.
            float probeY = (pc != null ? pc.transform.position.y : 0f) + 30f;
            List<string> onFloor = new List<string>();
            foreach (RaycastHit h in Physics.RaycastAll(new Vector3(x, probeY, z), Vector3.down, 60f, -1, QueryTriggerInteraction.Ignore))
            {
                Wgo w = h.collider.GetComponentInParent<Wgo>();
                onFloor.Add(string.Format("{0} layer {1} y {2:0.00}{3}", h.collider.name, h.collider.gameObject.layer, h.point.y,
                                          w?.Data != null ? " " + w.Data.id : ""));
            }
            string surfaces = onFloor.Count == 0 ? "none" : string.Join("; ", onFloor);
            onFloor.Clear();
            float feet = pc != null ? pc.transform.position.y : 0f;
            float lowFloor = float.NegativeInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(new Vector3(x, probeY, z), Vector3.down, 60f, 6144, QueryTriggerInteraction.Ignore))
                if (h.point.y <= feet + 3f && h.point.y > lowFloor) lowFloor = h.point.y;
            // With no floor hit, the Keeper's own height is used.
            if (float.IsNegativeInfinity(lowFloor)) lowFloor = feet;
            foreach (Collider c in Physics.OverlapCapsule(new Vector3(x, lowFloor + 0.35f, z), new Vector3(x, lowFloor + 0.9f, z),
                         0.25f, -1, QueryTriggerInteraction.Ignore))
            {
                if (lookBody != null && c.attachedRigidbody == lookBody) continue;
                Wgo w = c.GetComponentInParent<Wgo>();
                // A collider counts as an obstacle when its layer is in the planner's mask; a mask
                // of -1 marks none.
                bool obstacle = NavPlanner.ObstacleMask != -1 && (NavPlanner.ObstacleMask & 1 << c.gameObject.layer) != 0;
                List<string> chain = new List<string>();
                for (Transform t = c.transform; t != null && chain.Count < 6; t = t.parent) chain.Add(t.name);
                onFloor.Add(string.Format("{0} layer {1}{2}{3} [{4}]", c.name, c.gameObject.layer, obstacle ? " (obstacle)" : "",
                                          w?.Data != null ? " " + w.Data.id : "", string.Join(" < ", chain)));
            }
            return string.Format("walk probe ({0:0.0},{1:0.0}): surfaces {2} | at body height (y {3:0.0}): {4} | obstacle mask 0x{5:X}",
                                 x, z, surfaces, lowFloor, onFloor.Count == 0 ? "nothing" : string.Join("; ", onFloor), NavPlanner.ObstacleMask);
        }

        // AutoWalk's state on one line.
        internal static string TestState()
        {
            PlayerController pc = Keeper();
            return "autowalk " + (On ? "on" : "off") + ", phase " + phase + ", step " + step.Kind
                   + (step.Door != null ? " " + step.Door.id : "") + ", "
                   + "points " + (points != null ? next + "/" + points.Count : "-")
                   + ", keeper " + (pc != null ? pc.transform.position.ToString() : "-")
                   + ", waypoint " + (Waypoint.Active ? "set" : "none")
                   + ", hint " + (hint != null && hint.Shown ? "shown" : "hidden")
                   + ", " + string.Format("walked {0:0.0} s, last stop '{1}'", walkedTime, lastStop);
        }
    }
}
