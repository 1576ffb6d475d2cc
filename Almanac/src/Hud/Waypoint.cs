using System.Collections.Generic;
using Almanac.Data;
using Almanac.UI;
using BepInEx.Logging;
using Cinemachine;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.Hud
{
    /// <summary>
    /// A guide marker on the screen that points at one saved object or one fixed spot. It is a
    /// copy of the HUD's own magnifying glass widget: the widget component is removed from the
    /// copy and the copy is driven directly, so the game's own marker is not touched.
    ///
    /// The marker sits above the target while it is on the screen, and at the screen edge with
    /// an arrow when it is not. While a route is known, it points at the next door or border
    /// on the way instead of the target itself.
    /// </summary>
    internal static class Waypoint
    {
        /// <summary>
        /// The lowest sorting order of the marker's own canvas; it goes higher when a canvas
        /// that can cover it already uses that order.
        /// </summary>
        private const int SortingOrder = 60;

        /// <summary>
        /// How close the player has to be to the target's ground point, measured on the ground
        /// plane, to count as arrived, in world units.
        /// </summary>
        internal const float DefaultRadius = 1.5f;

        /// <summary>
        /// How often the door in front of the target, and the target's region, are looked at
        /// again, in seconds.
        /// </summary>
        private const float DoorRefresh = 0.5f;

        /// <summary>How often the spot is measured for arriving there, in seconds.</summary>
        private const float ArrivalCheck = 0.25f;

        /// <summary>
        /// How long the marker has to have been on the screen before arriving there can clear
        /// it, in seconds, so its first measurements prove nothing.
        /// </summary>
        private const float ArrivalDelay = 1.5f;

        /// <summary>
        /// The gap between the marker and the point it stands above, in screen pixels; it
        /// scales with the HUD like the marker does.
        /// </summary>
        private const float GapAbove = 4f;

        /// <summary>
        /// How many failures before the waypoint is switched off for the rest of the session.
        /// </summary>
        private const int MaxFailures = 3;

        /// <summary>How often a missing prefab is looked for again, while the save is loaded, in seconds.</summary>
        private const float ProbeEvery = 1f;

        /// <summary>
        /// How long the marker may stay impossible to make, in seconds, while a target exists,
        /// before the waypoint is given up on. Missing a few frames is normal, missing for good isn't.
        /// </summary>
        private const float RebuildGrace = 3f;

        private const string ModeNone = "none";
        private const string ModeEdge = "edge";
        private const string ModeOnScreen = "onscreen";

        private sealed class Target
        {
            internal SGuid? Uid;

            /// <summary>A fixed spot, when the target is not a saved object.</summary>
            internal Vector3 Pos;
            internal string Label = "";
            internal float SetAt;
        }

        private static Target? target;
        private static MainGame? setGame;
        private static HUD? hud;
        private static UIMagnifyingGlassWidget? prefab;
        private static GameObject? leftUp;
        private static RectTransform? root;
        private static Image? icon;
        private static Image? pointer;
        private static readonly List<Sprite> pointers = new();
        private static float clamp = 20f;
        private static float nextProbe;
        /// <summary>
        /// -1 means the marker has not been lost.
        /// </summary>
        private static float markerLostAt = -1f;
        private static bool prefabMissing;
        private static bool broken;
        private static int failures;
        private static bool cameraHooked;
        private static bool visible;
        private static float nextDoor;
        private static float nextArrival;
        private static float shownFor;

        // ----- the route -----------------------------------------------------------------------

        private static Route? route;
        /// <summary>
        /// True at the start so the first Tick works a route out.
        /// </summary>
        private static bool routeDue = true;
        private static string routeCause = "set";
        private static int routeSignature;
        private static int routeNeeds;
        private static float nextSignature;
        private static float nextNeeds;
        private static string? hopMode;
        private static WgoData? fallbackDoor;
        private static readonly Dictionary<SGuid, (Route Route, float At)> notes = new();
        private const float SignatureEvery = 1f;
        private const float NeedsEvery = 3f;
        private const float NoteKeep = 5f;

        /// <summary>
        /// The game is being played, not a menu open on top of it.
        /// </summary>
        private static bool Playing => Gates.InGame && MainGame.Instance.gameState == MainGame.GameState.Playing;

        /// <summary>Something in the waypoint state changed (set, arrived, given up).</summary>
        internal static event System.Action? Changed;

        internal static void Init()
        {
            ChestsView.Waypoint = facade;
            ZombiesView.FindHook = ZombieFind;
            QuestsView.TargetButton = QuestFind;
            QuestsView.HintTarget = HintFind;
            GraveyardView.FindHook = QuestFind;
            PlayerController.OnPlayerTeleported += OnTeleported;
            // cameraHooked is set only when the listener was added; while it stays false, LateTick
            // places the marker instead.
            try { HookCamera(); cameraHooked = true; }
            catch (System.Exception e)
            {
                Kit.WarnOnce("Almanac.waypoint.camera",
                    "The camera update event can't be used; the waypoint follows the camera a frame later. " + e.Message);
            }
        }

        /// <summary>
        /// Without inlining, a Cinemachine type that can't be loaded fails when this method is
        /// compiled, inside the try in Init, rather than when Init itself is compiled outside that
        /// try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void HookCamera()
        {
            CinemachineCore.CameraUpdatedEvent.AddListener(OnCameraUpdated);
        }

        private static void OnCameraUpdated(CinemachineBrain brain)
        {
            Place();
        }

        /// <summary>The Find button of a zombie that is in the scene; null when it can't be offered.</summary>
        private static ZombieFindAction? ZombieFind(ZombieInfo z)
        {
            if (!z.OnScene || !Available) return null;
            var uid = z.Data?.UniqueId;
            // The button is offered only for objects in the live save.
            if (uid == null || World()?.GetWgoData(uid) == null) return null;
            bool isTarget = IsTarget(uid);
            string name = z.Name;
            return new ZombieFindAction(ChestText.Get(isTarget ? "clear_wp" : "find"),
                () => ChestText.Get(isTarget ? "tip_clear_wp" : "tip_find"),
                () => RouteNote(uid),
                () =>
                {
                    // The press checks the state again, because the captured isTarget only chose
                    // the label. It returns false only after the hub was closed here.
                    if (IsTarget(uid))
                    {
                        Clear("find again");
                        return true;
                    }
                    if (!SetWgo(uid, name)) return true;
                    AlmanacPage.CloseHub("Find");
                    return false;
                });
        }

        /// <summary>The Find button of a saved object; null when it can't be offered.</summary>
        private static QuestTargetAction? QuestFind(SGuid uid, string label)
        {
            if (uid == null || !Available || World()?.GetWgoData(uid) == null) return null;
            bool isTarget = IsTarget(uid);
            return new QuestTargetAction(ChestText.Get(isTarget ? "clear_wp" : "find"),
                () => ChestText.Get(isTarget ? "tip_clear_wp" : "tip_find"),
                () => RouteNote(uid),
                () =>
                {
                    if (IsTarget(uid))
                    {
                        Clear("find again");
                        return true;
                    }
                    if (!SetWgo(uid, label)) return true;
                    AlmanacPage.CloseHub("Find");
                    return false;
                });
        }

        /// <summary>A hint's Find button, left out when the target is known to be out of reach.</summary>
        private static QuestTargetAction? HintFind(SGuid uid, string label)
        {
            var action = QuestFind(uid, label);
            // The current target always keeps its button, which clears it.
            if (action == null || IsTarget(uid)) return action;
            var r = RouteOf(uid);
            // The button is left out only when a route is known and has no phase. When the route
            // can't be worked out, the button stays.
            return r == null || r.Phase != RoutePhase.None ? action : null;
        }

        /// <summary>The HUD's guide marker, found and copyable. False when missing.</summary>
        internal static bool Available
        {
            get
            {
                // After a missing prefab or broken art, nothing here sets these back, so the
                // marker is not tried again.
                if (broken || prefabMissing) return false;
                return root != null || Probe();
            }
        }

        internal static bool Active => target != null;

        internal static bool IsTarget(SGuid uid) =>
            target?.Uid != null && uid != null && target.Uid.Equals(uid);

        /// <summary>Counts the waypoints set.</summary>
        internal static int Serial { get; private set; }

        /// <summary>
        /// What to do next to reach the target, as the route has it. Wait while the route is
        /// being worked out; Unreachable when there is none; Door for the next door on the way
        /// (or the door in front of the target while the route is unknown); Blocker for what
        /// stops the way; Target when nothing is left between. Via holds the border points
        /// passed before that step.
        /// </summary>
        internal static WalkStep NextStep()
        {
            // Wait covers a route still due and a target whose ground point is unknown.
            if (target == null || routeDue || TargetGround() is not Vector3 ground)
                return new WalkStep(StepKind.Wait, Vector3.zero);
            if (route != null && route.Phase == RoutePhase.None)
                return new WalkStep(StepKind.Unreachable, ground);
            if (route == null || route.Phase == RoutePhase.Unknown)
                return fallbackDoor == null
                    ? new WalkStep(StepKind.Target, ground)
                    : new WalkStep(StepKind.Door, fallbackDoor.Position, fallbackDoor);
            // Border hops before the first other hop are collected as via points.
            List<Vector3>? via = null;
            foreach (var hop in route.Hops)
                switch (hop.Kind)
                {
                    case HopKind.Door:
                        var door = hop.Uid != null ? World()?.GetWgoData(hop.Uid) : null;
                        return door != null
                            ? new WalkStep(StepKind.Door, hop.Pos, door, via)
                            : new WalkStep(StepKind.Wait, Vector3.zero);
                    case HopKind.Border:
                        (via ??= new List<Vector3>()).Add(hop.Pos);
                        continue;
                    default:
                        // Any other hop kind stops the way.
                        return new WalkStep(StepKind.Blocker, hop.Pos, via: via);
                }
            return new WalkStep(StepKind.Target, ground, via: via);
        }

        /// <summary>One step of the planned route, for the walker.</summary>
        internal readonly struct WalkStep
        {
            internal WalkStep(StepKind kind, Vector3 pos, WgoData? door = null, List<Vector3>? via = null)
            {
                Kind = kind; Pos = pos; Door = door; Via = via;
            }

            internal StepKind Kind { get; }
            internal Vector3 Pos { get; }
            internal WgoData? Door { get; }
            internal List<Vector3>? Via { get; }
        }

        internal enum StepKind { Wait, Target, Door, Border, Blocker, Unreachable }

        /// <summary>
        /// The route to a saved object, from the last one worked out, or one worked out now.
        /// Null when it can't be worked out yet. Read-only: no menu or waypoint is changed.
        /// </summary>
        internal static Route? RouteOf(SGuid uid)
        {
            try
            {
                if (uid == null || !Playing) return null;
                // The current target's own route is preferred over a note.
                if (IsTarget(uid) && route != null) return route;
                // Notes are kept for NoteKeep seconds and removed only by Reset.
                if (notes.TryGetValue(uid, out var noted) && Time.unscaledTime - noted.At < NoteKeep)
                    return noted.Route;
                var wgo = World()?.GetWgoData(uid);
                if (wgo == null || PlayerPos() is not Vector3 there) return null;
                var r = Compute(there, wgo.Position);
                notes[uid] = (r, Time.unscaledTime);
                return r;
            }
            catch (System.Exception e)
            {
                Kit.WarnOnce("Almanac.waypoint.routeof", "Working out a way to a hint's target failed: " + e.Message);
                return null;
            }
        }

        /// <summary>The target's ground point, which is the object's own position for an object.</summary>
        private static Vector3? TargetGround()
        {
            if (target == null) return null;
            if (target.Uid == null) return target.Pos;
            return TargetWgo()?.Position;
        }

        /// <summary>
        /// Replace any previous waypoint with one on a saved object, only while playing.
        /// A target that can't be reached yet isn't set; its route is noted so the Find
        /// button can say why. Returns whether it was set.
        /// </summary>
        internal static bool SetWgo(SGuid uid, string label)
        {
            if (uid == null || !Playing || !Safety.EffectsActive)
            {
                Diag.Log("Almanac waypoint not set: not in game.");
                return false;
            }
            var wgo = World()?.GetWgoData(uid);
            if (wgo == null)
            {
                Diag.Log("Almanac waypoint not set: the object is gone.");
                return false;
            }
            // With no player position there is no first route, and the target is set anyway.
            var first = PlayerPos() is Vector3 there ? Compute(there, wgo.Position) : null;
            if (first != null && first.Phase == RoutePhase.None)
            {
                Diag.Log("Almanac waypoint not set: can't be reached yet (" + (first.Why == Unreachable.Means ? "means" : "story") + ").");
                // The unreachable route is noted so the Find button's note can say why it was not
                // set.
                notes[uid] = (first, Time.unscaledTime);
                return false;
            }
            return Set(new Target { Uid = uid, Label = label }, first);
        }

        /// <summary>A waypoint on a fixed spot in the world.</summary>
        internal static bool SetPosition(Vector3 world, string label)
        {
            if (!Playing || !Safety.EffectsActive)
            {
                Diag.Log("Almanac waypoint not set: not in game.");
                return false;
            }
            return Set(new Target { Pos = world, Label = label }, null);
        }

        /// <summary>
        /// Clear the waypoint (the player pressed Clear, the target is gone, the player
        /// reached it, or the game went away).
        /// </summary>
        internal static void Clear(string why)
        {
            // With no target, nothing is reset and no Changed event is raised.
            if (target == null) return;
            target = null;
            route = null;
            fallbackDoor = null;
            hopMode = null;
            WaypointNote.Set(null);
            visible = false;
            report.Mode = ModeNone;
            pointerIndex = -1;
            markerLostAt = -1f;
            distance = -1f;
            report.Hidden = "no target";
            report.LastCleared = why;
            if (root != null) root.gameObject.SetActive(false);
            Diag.Log("Almanac waypoint cleared: " + why + ".");
            RaiseChanged();
        }

        /// <summary>The save file was closed. The next save may be a different playthrough.</summary>
        internal static void Reset()
        {
            // Notes and the graph are dropped even when no target was set.
            Clear("load");
            notes.Clear();
            WaypointGraph.Reset();
        }

        private static void RaiseChanged()
        {
            // A listener's exception is logged, so it does not stop the caller.
            try { Changed?.Invoke(); }
            catch (System.Exception e) { Kit.Log.LogError("A waypoint listener failed: " + e); }
        }

        private static bool Set(Target t, Route? first)
        {
            if (!Available || !Create())
            {
                Diag.Log("Almanac waypoint not set: the marker can't be made.");
                return false;
            }
            bool replacing = target != null;
            t.SetAt = Time.unscaledTime;
            target = t;
            Serial++;
            setGame = MainGame.Instance;
            WaypointGraph.Stats.Clear();
            route = null;
            fallbackDoor = null;
            hopMode = null;
            routeDue = true;
            routeCause = "set";
            WaypointNote.Set(null);
            if (first != null)
            {
                // Compute counted this first calculation before the stats were cleared above, so
                // the count is set back to 1.
                WaypointGraph.Stats.Computations = 1;
                // Adopt clears routeDue, so a route worked out before setting is not worked out
                // again on the first Tick. Without one, the route stays due and Tick works it out
                // once the player's position is known.
                Adopt(first, "set");
            }
            shownFor = 0f;
            nextArrival = 0f;
            report.Mode = ModeNone;
            visible = false;
            root!.gameObject.SetActive(false);
            Diag.Log("Almanac waypoint set" + (replacing ? " (replaces the one before)" : "") + ": " + Almanac.UI.SearchText.Plain(t.Label) + ".");
            RaiseChanged();
            return true;
        }

        /// <summary>
        /// Find the HUD and its magnifying glass prefab, at most once a second while playing.
        /// </summary>
        private static bool Probe()
        {
            if (hud != null && prefab != null) return true;
            // nextProbe moves on before the Playing check, so a menu also waits ProbeEvery between
            // looks.
            if (Time.unscaledTime < nextProbe) return false;
            nextProbe = Time.unscaledTime + ProbeEvery;
            if (!Playing) return false;
            hud = UnityEngine.Object.FindFirstObjectByType<HUD>(FindObjectsInactive.Include);
            if (hud == null) return false;
            var traverse = Traverse.Create(hud);
            prefab = traverse.Field("magnifyingGlassWidgetPrefab").GetValue<UIMagnifyingGlassWidget>();
            leftUp = traverse.Field("leftUpGroup").GetValue<GameObject>();
            var widgetClamp = traverse.Field("clampWidgetOffsetFromScreenBorder");
            // When the HUD has no such field, the clamp stays at 20.
            clamp = widgetClamp.FieldExists() ? widgetClamp.GetValue<float>() : 20f;
            if (prefab == null || prefab.iconImage == null || prefab.pointerImage == null
                || prefab.pointerSprites == null || prefab.pointerSprites.Count == 0)
            {
                prefabMissing = true;
                Kit.WarnOnce("Almanac.waypoint.prefab",
                    "The HUD's guide marker was not found (game update?): the waypoint and the Find buttons are off.");
                return false;
            }
            return true;
        }

        private static bool Create()
        {
            if (root != null) return true;
            if (!Probe() || hud == null || prefab == null) return false;
            var art = WaypointArt.Lantern(prefab.iconImage.sprite);
            if (art == null)
            {
                // No art means the marker can't be made at all. Available stays false from here
                // on.
                broken = true;
                return false;
            }
            icon = null;
            pointer = null;
            pointers.Clear();
            // The widget component is destroyed right away, after its images and arrow sprites are
            // taken. The copy is then driven only from here.
            var copy = HubHost.InstantiateQuiet<GameObject>(prefab.gameObject, hud.transform, "almanac_waypoint", made =>
            {
                var glass = made.GetComponent<UIMagnifyingGlassWidget>();
                if (glass == null) return;
                icon = glass.iconImage;
                pointer = glass.pointerImage;
                foreach (var p in glass.pointerSprites) pointers.Add(p);
                UnityEngine.Object.DestroyImmediate(glass);
            });
            // When the callback found no widget or no arrows, the copy is destroyed and the marker
            // is off.
            if (icon == null || pointer == null || pointers.Count == 0)
            {
                UnityEngine.Object.Destroy(copy);
                prefabMissing = true;
                Kit.WarnOnce("Almanac.waypoint.prefab",
                    "The HUD's guide marker has another layout (game update?): the waypoint and the Find buttons are off.");
                return false;
            }
            copy.name = Kit.ObjectName("Waypoint");
            // The copy stays hidden until Tick has placed it once.
            copy.SetActive(false);
            root = (RectTransform)copy.transform;
            visible = false;
            pointerIndex = -1;
            icon.sprite = art;
            icon.rectTransform.sizeDelta = new Vector2(art.rect.width, art.rect.height);
            icon.gameObject.SetActive(true);
            pointer.gameObject.SetActive(false);
            // The direction is carried by the arrow sprite, not by rotation.
            pointer.transform.localRotation = Quaternion.identity;
            // The whole thing is displaying only; nothing on it catches a click meant for the world.
            foreach (var g in copy.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            // The note hangs on the icon.
            WaypointNote.Attach(icon);
            // A route may already have been adopted before the marker was made, so its caption is
            // set now.
            WaypointNote.Set(CaptionOf(route));
            root.SetAsLastSibling();
            // Other canvases can cover the copy; see SortOnTop.
            SortOnTop();
            Diag.Log(string.Format("Almanac waypoint marker made from the HUD's guide marker: {0} arrows, clamp {1}; {2}.",
                pointers.Count, clamp, CanvasText()));
            return true;
        }

        /// <summary>
        /// The marker's canvas is sorted above every canvas that can cover it: onto the topmost
        /// sorting layer among them, and above every order on that layer.
        /// </summary>
        private static void SortOnTop()
        {
            if (root == null) return;
            var own = root.GetComponent<Canvas>();
            if (own == null) own = root.gameObject.AddComponent<Canvas>();
            // layerValue starts at int.MinValue so the first canvas found sets the layer. With no
            // canvases found, the marker keeps its own layer and order 60.
            int layerId = own.sortingLayerID, layerValue = int.MinValue;
            int order = SortingOrder;
            foreach (var c in CoveredCanvases())
            {
                if (c == null) continue;
                int value = SortingLayer.GetLayerValueFromID(c.sortingLayerID);
                if (value > layerValue) { layerValue = value; layerId = c.sortingLayerID; }
            }
            // This second pass runs once the top layer is known. Order ends one above the highest
            // order on that layer and never below 60; a HUD at 70 puts the marker at 71.
            foreach (var c in CoveredCanvases())
                if (c != null && c.sortingLayerID == layerId && c.sortingOrder >= order)
                    order = c.sortingOrder + 1;
            // The canvas is written only when something differs, since this runs on every show.
            if (!own.overrideSorting || own.sortingLayerID != layerId || own.sortingOrder != order)
            {
                own.overrideSorting = true;
                own.sortingLayerID = layerId;
                own.sortingOrder = order;
            }
        }

        /// <summary>The canvases that can cover the marker on screen.</summary>
        private static IEnumerable<Canvas?> CoveredCanvases()
        {
            var bubbles = UIObjectBubbleManager.Instance;
            yield return bubbles != null ? bubbles.GetComponent<Canvas>() : null;
            yield return hud != null ? hud.GetComponent<Canvas>() : null;
            yield return prefab != null ? prefab.GetComponent<Canvas>() : null;
        }

        private static string CanvasOf(Canvas? c) => c == null ? "-" : string.Format("{0} {1}:{2}/{3}",
            c.overrideSorting ? "own" : "inherited",
                SortingLayer.IDToName(c.sortingLayerID), SortingLayer.GetLayerValueFromID(c.sortingLayerID), c.sortingOrder);

        /// <summary>The canvases' sorting, for the log.</summary>
        internal static string CanvasText()
        {
            var bubbles = UIObjectBubbleManager.Instance;
            var marker = root != null ? root.GetComponent<Canvas>() : null;
            return "marker " + (marker != null ? CanvasOf(marker) : root != null ? "none (the HUD's)" : "-") +
                ", bubbles " + CanvasOf(bubbles != null ? bubbles.GetComponent<Canvas>() : null) +
                ", hud " + CanvasOf(hud != null ? hud.GetComponent<Canvas>() : null) +
                ", magnifier prefab " + CanvasOf(prefab != null ? prefab.GetComponent<Canvas>() : null);
        }

        // -------------------------------------------------------------------- driving the copy

        /// <summary>
        /// Once a frame: clear the waypoint when the game or the target is gone, keep the route
        /// current, show or hide the copy, and check for arrival.
        /// </summary>
        internal static void Tick()
        {
            if (target == null) return;
            try
            {
                // A different MainGame instance means the save was reloaded, so the target belongs
                // to the old world.
                if (!Playing || MainGame.Instance != setGame)
                {
                    Clear("main menu");
                    return;
                }
                if (!Safety.EffectsActive)
                {
                    Clear("the Almanac is switched off");
                    return;
                }
                if (root == null && !Create())
                {
                    // The marker may be impossible to make for a few frames; only a lasting
                    // loss clears the waypoint.
                    if (markerLostAt < 0) markerLostAt = Time.unscaledTime;
                    // A missing prefab or broken art clears at once. Otherwise the waypoint is
                    // cleared only after RebuildGrace seconds of failed attempts.
                    if (prefabMissing || broken || Time.unscaledTime - markerLostAt >= RebuildGrace)
                    {
                        markerLostAt = -1f;
                        Clear("the marker can't be made");
                    }
                    return;
                }
                markerLostAt = -1f;
                UpdateRoute();
                if (target == null) return;
                string? hide = HiddenReason();
                if (hide == null && !visible)
                {
                    // The copy is shown only after one placement succeeded, so it never appears at
                    // a stale position.
                    if (!PlaceNow()) hide = "no point on the screen";
                    else
                    {
                        visible = true;
                        root!.gameObject.SetActive(true);
                        // Each time it is shown, the marker is raised and re-sorted, because other
                        // canvases may have changed since.
                        root.SetAsLastSibling();
                        SortOnTop();
                    }
                }
                if (hide != null && visible)
                {
                    visible = false;
                    root!.gameObject.SetActive(false);
                }
                report.Hidden = hide ?? "";
                // Only time spent on screen counts towards ArrivalDelay, in unscaled seconds.
                if (visible) shownFor += Time.unscaledDeltaTime;
                // Placing can clear the target when it is gone, so it is checked again here.
                if (target != null && Time.unscaledTime >= nextArrival)
                {
                    nextArrival = Time.unscaledTime + ArrivalCheck;
                    CheckArrival();
                }
            }
            catch (System.Exception e) { Fail(e); }
        }

        /// <summary>Places the marker late in the frame when the camera update event can't be used.</summary>
        internal static void LateTick()
        {
            if (!cameraHooked) Place();
        }

        private static string? HiddenReason()
        {
            var group = leftUp != null ? leftUp : hud != null ? hud.gameObject : null;
            if (group == null || !group.activeInHierarchy) return "hud";
            // Any UI window open over the HUD.
            if (LazyWindowsStackController.ActiveWindow != null) return "window";
            // Asleep, or falling asleep or waking up.
            if (MainGame.PlayerData?.energySystem is EnergySystem e && (e.IsSleeping || e.IsInTransitionBetweenSleep))
                return "sleep";
            if (route != null && route.Phase == RoutePhase.None)
                return "unreachable";
            return null;
        }

        /// <summary>
        /// -1 means nothing has been measured yet.
        /// </summary>
        private static float distance = -1f;

        /// <summary>
        /// Walking to the target clears the waypoint, once the marker has been shown long enough
        /// and the route is current, and only when nothing is left on the way to it.
        /// </summary>
        private static void CheckArrival()
        {
            if (target == null || PlayerPos() is not Vector3 player) return;
            // Another region under the player means another route.
            if (route != null && route.StartRegion >= 0 && !routeDue && WaypointGraph.RegionOf(player) != route.StartRegion)
                Due("region");
            WgoData? wgo = null;
            Vector3 ground = target.Pos;
            Vector3 point = target.Pos;
            if (target.Uid != null)
            {
                wgo = World()?.GetWgoData(target.Uid);
                if (wgo == null) { Clear("target gone"); return; }
                ground = wgo.Position;
                point = ObjectPoint(target.Uid, wgo);
            }
            distance = new Vector2(player.x - ground.x, player.z - ground.z).magnitude;
            // Distance is measured on the ground plane only, so height is ignored. A player 1 unit
            // off on both x and z is about 1.41 away, which counts within 1.5.
            if (distance > radius || shownFor < ArrivalDelay || routeDue) return;
            // Without a worked-out route, it counts only when no door stands in between; with
            // one, only when the way is open and no hop is left.
            if (route == null || route.Phase == RoutePhase.Unknown
                ? ResolveDoor(player, point, wgo) == null
                : route.Phase == RoutePhase.Open && route.Hops.Count == 0)
                Clear("arrived");
        }

        // ------------------------------------------------------------------------------ route

        /// <summary>Something that changes the answer: next time it's looked at, not this frame.</summary>
        private static void Due(string cause) { routeDue = true; routeCause = cause; }

        /// <summary>
        /// Notice changes in the world's doors, in the route's needs and in the door in front
        /// of the target, and work the route out again when any of them touches it.
        /// </summary>
        private static void UpdateRoute()
        {
            if (target == null) return;
            float now = Time.unscaledTime;
            if (!routeDue && now >= nextSignature)
            {
                nextSignature = now + SignatureEvery;
                int sig = WaypointGraph.Signature(out bool doorsChanged);
                // A change in the doors drops the cached graph, not just the route.
                if (doorsChanged) { WaypointGraph.Invalidate(); Due("signature (doors)"); }
                else if (sig != routeSignature) Due("signature");
            }
            if (!routeDue && route != null && (route.Phase == RoutePhase.Clear || route.Phase == RoutePhase.None)
                && now >= nextNeeds)
            {
                nextNeeds = now + NeedsEvery;
                if (WaypointGraph.NeedsSignature(route) != routeNeeds) Due("needs");
            }
            if (!routeDue && now >= nextDoor)
            {
                nextDoor = now + DoorRefresh;
                if (TargetGround() is Vector3 ground)
                {
                    if (route == null || route.Phase == RoutePhase.Unknown)
                    {
                        fallbackDoor = PlayerPos() is Vector3 p ? ResolveDoor(p, TargetPoint() ?? ground, TargetWgo()) : null;
                        hopMode = fallbackDoor != null ? "door " + fallbackDoor.id : null;
                        // The && binds tighter than ||: the route is due again when there is none,
                        // or when its start region is unknown and the graph has not failed. After
                        // a failure it is not retried from here.
                        if (route == null || route.StartRegion < 0 && !WaypointGraph.Failed)
                            Due(route == null ? "set" : "graph");
                    }
                    else if (WaypointGraph.RegionOf(ground) != route.TargetRegion)
                        Due("target");
                }
            }
            if (routeDue && PlayerPos() is Vector3 from && TargetGround() is Vector3 to)
            {
                // Changed doors drop the graph before the route is worked out again.
                bool doorsChanged;
                // The signature is read right before computing, so a door change is caught even
                // when the route became due for another reason.
                WaypointGraph.Signature(out doorsChanged);
                if (doorsChanged) WaypointGraph.Invalidate();
                Adopt(Compute(from, to), routeCause);
            }
        }

        /// <summary>One calculation, counted.</summary>
        private static Route Compute(Vector3 from, Vector3 to)
        {
            WaypointGraph.Stats.Computations++;
            return WaypointGraph.FindRoute(from, to);
        }

        private static void Adopt(Route r, string cause)
        {
            route = r;
            routeDue = false;
            WaypointGraph.Stats.LastCause = cause;
            // The signature is stored after each route, so the same world state does not make it
            // due again.
            routeSignature = WaypointGraph.Signature(out _);
            // Needs are tracked only for clear or unreachable routes; UpdateRoute checks them for
            // those phases only.
            routeNeeds = r.Phase == RoutePhase.Clear || r.Phase == RoutePhase.None ? WaypointGraph.NeedsSignature(r) : 0;
            float now = Time.unscaledTime;
            nextSignature = now + SignatureEvery;
            nextNeeds = now + NeedsEvery;
            if (r.Phase == RoutePhase.Unknown)
            {
                fallbackDoor = PlayerPos() is Vector3 p && TargetGround() is Vector3 g
                    ? ResolveDoor(p, TargetPoint() ?? g, TargetWgo()) : null;
                hopMode = fallbackDoor != null ? "door " + fallbackDoor.id : null;
            }
            else
            {
                fallbackDoor = null;
                hopMode = r.Hops.Find(h => h.Kind != HopKind.Border)?.Mode;
            }
            WaypointNote.Set(CaptionOf(r));
            // The current target's route is also noted, for its Find button and for later lookups.
            if (target?.Uid != null) notes[target.Uid] = (r, now);
        }

        /// <summary>The saved object, when the target is one.</summary>
        private static WgoData? TargetWgo() =>
            target?.Uid != null ? World()?.GetWgoData(target.Uid) : null;

        /// <summary>
        /// The spot to point at: the object's marker point, or the fixed spot. Not the route's hop.
        /// </summary>
        private static Vector3? TargetPoint()
        {
            if (target == null) return null;
            if (target.Uid == null) return target.Pos;
            var wgo = TargetWgo();
            return wgo != null ? ObjectPoint(target.Uid, wgo) : (Vector3?)null;
        }

        /// <summary>
        /// The note on a saved object's route: from the current route, one noted in the last
        /// 5 s, or one worked out now.
        /// </summary>
        internal static string? RouteNote(SGuid uid)
        {
            try
            {
                if (uid == null || !Playing) return null;
                if (IsTarget(uid) && route != null) return NoteOf(route);
                if (notes.TryGetValue(uid, out var noted) && Time.unscaledTime - noted.At < NoteKeep)
                    return NoteOf(noted.Route);
                var wgo = World()?.GetWgoData(uid);
                if (wgo == null || PlayerPos() is not Vector3 there) return null;
                var r = Compute(there, wgo.Position);
                notes[uid] = (r, Time.unscaledTime);
                return NoteOf(r);
            }
            catch (System.Exception e)
            {
                Kit.WarnOnce("Almanac.waypoint.note", "The waypoint's note failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A clear route with a locked door on the way names the door and what it needs; an
        /// unreachable target says so; any other route says nothing.
        /// </summary>
        internal static string? NoteOf(Route r)
        {
            switch (r.Phase)
            {
                case RoutePhase.Clear:
                    // A clear route always gets a line; without a seen blocker it is the plain
                    // one.
                    if (!r.BlockerSeen) return RouteText.Get("blocked_plain");
                    var lockedName = r.BlockerId != null ? Names.L(r.BlockerId) : null;
                    var why = r.Needs != null && r.Needs.Lines.Count > 0 ? WaypointGates.Join(r.Needs.Lines, 0) : null;
                    return lockedName != null
                        ? (why == null ? RouteText.Format("blocked_at_free", lockedName) : RouteText.Format("blocked_at", lockedName, why))
                        : (why == null ? RouteText.Get("blocked_free") : RouteText.Format("blocked", why));
                case RoutePhase.None:
                    if (r.Why == Unreachable.Means && r.BlockerSeen && r.Needs != null && r.Needs.Lines.Count > 0)
                    {
                        // The needs that can't be got are named, when there are any; an
                        // unknown need leaves only the plain line.
                        var fetches = r.Needs.Lines.FindAll(l => !l.Gettable);
                        var lines = fetches.Count > 0 ? fetches : r.Needs.Lines;
                        // One unknown need leaves only the plain unreachable line.
                        return lines.Exists(l => !l.Known)
                            ? RouteText.Get("unreachable")
                            : RouteText.Format("unreachable_means", WaypointGates.Join(lines, 0));
                    }
                    return RouteText.Get(r.Why == Unreachable.Story ? "unreachable_story" : "unreachable");
                default:
                    return null;
            }
        }

        /// <summary>The short caption under the marker: what a locked door on the way needs; null when there is none.</summary>
        private static string? CaptionOf(Route? r)
        {
            var hop = r?.Current;
            // A hop with no passes needs no caption.
            if (r == null || r.Phase != RoutePhase.Clear || !r.BlockerSeen || hop == null || hop.Pass == Pass.Open
                || r.Needs == null || r.Needs.Lines.Count == 0) return null;
            return RouteText.Format("blocked_short", WaypointGates.Join(r.Needs.Lines, 3));
        }

        private static int pointerIndex = -1;
        private static readonly Report report = new Report();
        private static readonly Facade facade = new Facade();

        private sealed class Report
        {
            internal Vector2 Screen;
            internal Vector2 Placed;
            internal string Mode = ModeNone;
            internal string Hidden = "no target";
            internal string LastCleared = "-";
        }

        private sealed class Facade : IWaypoint
        {
            public bool Available => Waypoint.Available;
            public bool Active => Waypoint.Active;
            public bool IsTarget(SGuid uid) => Waypoint.IsTarget(uid);
            public bool SetWgo(SGuid uid, string label) => Waypoint.SetWgo(uid, label);
            public void Clear(string why) => Waypoint.Clear(why);
            public string? Note(SGuid uid) => Waypoint.RouteNote(uid);

            public event System.Action Changed
            {
                add => Waypoint.Changed += value;
                remove => Waypoint.Changed -= value;
            }
        }

        private static void Place()
        {
            if (target == null || !visible || root == null || broken) return;
            try { PlaceNow(); }
            catch (System.Exception e) { Fail(e); }
        }

        private static float radius = DefaultRadius;

        /// <summary>
        /// Put the copy above the point it shows, or at the screen edge with an arrow when the
        /// point is off the screen. Returns false when there is no point to measure yet, so
        /// the caller tries again.
        /// </summary>
        private static bool PlaceNow()
        {
            if (target == null || root == null || icon == null || pointer == null) return false;
            var world = World();
            if (world == null || CameraSystem.Instance == null) return false;
            WgoData? wgo = null;
            Vector3 objectPoint = target.Pos;
            if (target.Uid != null)
            {
                wgo = world.GetWgoData(target.Uid);
                if (wgo == null) { Clear("target gone"); return false; }
                objectPoint = ObjectPoint(target.Uid, wgo);
            }
            var point = objectPoint;
            string? mode = hopMode;
            Hop? arrow = null;
            // The arrow follows the first hop that isn't a border point. Without one, the hop's
            // mode is dropped and the report shows only edge or on-screen.
            if (route != null) foreach (var h in route.Hops) if (h.Kind != HopKind.Border) { arrow = h; break; }
            if (arrow == null) mode = null;
            // While the route is unknown, the marker stands over the door in front of the target,
            // when there is one.
            if (route != null && route.Phase == RoutePhase.Unknown)
            {
                if (fallbackDoor != null) point = ObjectPoint(fallbackDoor.UniqueId, fallbackDoor);
            }
            else if (arrow != null)
            {
                if (arrow.Uid != null)
                {
                    var door = world.GetWgoData(arrow.Uid);
                    if (door != null) point = ObjectPoint(arrow.Uid, door);
                    else { mode = null; if (!routeDue) Due("hop gone"); }
                }
                else
                    // A border point, at the player's height.
                    point = new Vector3(arrow.Pos.x, PlayerPos() is Vector3 p ? p.y : arrow.Pos.y, arrow.Pos.z);
            }
            var screen = (Vector2)CameraSystem.WorldToScreenPoint(point);
            var screenRect = LazyUI.GetScreenBounds();
            // With clamp 20 on a 1920 x 1080 screen, the inner rectangle spans x 20..1900 and y
            // 20..1060.
            var inner = new Rect(
                screenRect.min.x + clamp, screenRect.min.y + clamp,
                screenRect.size.x - clamp * 2f, screenRect.size.y - clamp * 2f);
            // The point counts as off screen once it leaves the inner rectangle, not the screen. A
            // point within clamp pixels of an edge therefore also gets the edge arrow.
            bool off = !inner.Contains(screen);
            Vector2 at;
            if (off)
            {
                // At the edge, on the ray from the screen middle to the point off it.
                at = EdgeIntersection(new Vector2(screenRect.center.x, screenRect.center.y), screen, inner);
                // ...and never under the quests window.
                if (QuestOverlay.ScreenRect is Rect cover && at.x > cover.xMin - clamp && at.y >= cover.yMin - clamp && at.y <= cover.yMax + clamp)
                    at.x = cover.xMin - clamp;
                pointerIndex = PointerIndex(EdgeDirection(at, inner));
                if (pointerIndex >= 0 && pointerIndex < pointers.Count)
                    pointer.sprite = pointers[pointerIndex];
                // The direction is carried by the sprite.
                pointer.transform.localRotation = Quaternion.identity;
                if (!pointer.gameObject.activeSelf) pointer.gameObject.SetActive(true);
            }
            else
            {
                // Half the icon and a small gap above the point; the gap is in screen pixels,
                // scaled like the HUD.
                float half = icon.rectTransform.rect.height / 2f;
                // The icon's half height and the gap are both scaled. For example, a half height
                // of 16, a gap of 4 and a scale of 2 put the marker 40 px above the point.
                at = screen + Vector2.up * (half + GapAbove) * Scale();
                // ...but never above the clamped edge.
                at.y = Mathf.Min(at.y, inner.yMax);
                pointerIndex = -1;
                if (pointer.gameObject.activeSelf) pointer.gameObject.SetActive(false);
            }
            root.position = at;
            // The note follows the marker, kept off the HUD's buttons.
            WaypointNote.Place(at, inner, Scale(), icon.rectTransform.rect.height / 2f,
                WaypointNote.Text.Length > 0 ? HudTopLeft() : Rect.zero);
            report.Screen = screen;
            report.Placed = at;
            report.Mode = mode ?? (off ? ModeEdge : ModeOnScreen);
            return true;
        }

        /// <summary>Where the ray from one point towards another leaves the rectangle.</summary>
        private static Vector2 EdgeIntersection(Vector2 from, Vector2 to, Rect rect)
        {
            var ray = to - from;
            float exit = 1f;
            if (Mathf.Abs(ray.x) > 0.0001f)
                exit = Mathf.Min(exit, ((ray.x < 0f ? rect.xMin : rect.xMax) - from.x) / ray.x);
            if (Mathf.Abs(ray.y) > 0.0001f)
                exit = Mathf.Min(exit, ((ray.y < 0f ? rect.yMin : rect.yMax) - from.y) / ray.y);
            // exit is the fraction of the ray that stays inside, kept to 0..1. From the middle
            // (960, 540) to (2000, 540) with xMax 1900, it is (1900 - 960) / 1040 = 0.904, which
            // puts x at 1900. A zero ray returns the start point.
            return from + ray * Mathf.Clamp(exit, 0f, 1f);
        }

        /// <summary>
        /// The direction an arrow at a point on the rectangle's edge shows: outwards from the
        /// nearest side, tilted up to 30 degrees towards the corners.
        /// </summary>
        private static Vector2 EdgeDirection(Vector2 at, Rect r)
        {
            float left = Mathf.Abs(at.x - r.xMin);
            float right = Mathf.Abs(at.x - r.xMax);
            float bottom = Mathf.Abs(at.y - r.yMin);
            float top = Mathf.Abs(at.y - r.yMax);
            float heading;
            if (Mathf.Min(bottom, top) <= Mathf.Min(left, right))
            {
                float along = r.width > 0.0001f ? Mathf.InverseLerp(r.xMin, r.xMax, at.x) : 0.5f;
                // On the top edge the heading runs from -30 at the left end to 30 at the right
                // end. On the bottom edge it runs from 210 to 150, so the corners tilt the arrow
                // towards them.
                heading = top <= bottom ? Mathf.Lerp(-30f, 30f, along) : 180f + Mathf.Lerp(30f, -30f, along);
            }
            else
            {
                float along = r.height > 0.0001f ? Mathf.InverseLerp(r.yMin, r.yMax, at.y) : 0.5f;
                // On the left side the heading runs from 240 at the bottom to 300 at the top. On
                // the right side it runs from 120 to 60.
                heading = left <= right ? 270f + Mathf.Lerp(-30f, 30f, along) : 90f + Mathf.Lerp(30f, -30f, along);
            }
            // Heading is clockwise from up, and this turns it into a math angle. Heading 90 gives
            // 0 rad, so (1, 0) or right. Heading 270 gives -180 degrees, so (-1, 0) or left.
            float radians = (90f - heading) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }

        /// <summary>Which of the twelve arrow sprites shows a direction, clockwise from up; -1 for none.</summary>
        private static int PointerIndex(Vector2 dir)
        {
            // A zero direction gives -1, which PlaceNow ignores.
            if (dir == Vector2.zero) return -1;
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            if (angle < 0f) angle += 360f;
            // Sprite index is clockwise from up, in 30-degree steps, rounded. Up (angle 90) gives
            // 0, right (0) gives 3, down (270) gives 6, left (180) gives 9. An angle of 100 gives
            // 350 / 30 = 11.67, which rounds to 12; the final % 12 wraps it back to 0.
            return Mathf.RoundToInt((90f - angle + 360f) % 360f / 30f) % 12;
        }

        private static void Fail(System.Exception ex)
        {
            failures++;
            // The first failures only warn; MaxFailures switches the waypoint off.
            if (failures < MaxFailures) { Kit.WarnOnce("Almanac.waypoint.fail", "The waypoint failed once: " + ex.Message); return; }
            broken = true;
            Kit.Log.LogError("The Almanac's waypoint failed and is off for this session; the rest of the Almanac works. " + ex);
            Clear("failed");
            ChestsView.Waypoint = facade;
        }

        private static void OnTeleported()
        {
            if (target != null) Due("teleport");
        }

        /// <summary>The live save world; a new world after a load must be looked up again.</summary>
        private static WorldData? World()
        {
            var g = MainGame.Instance;
            var w = g != null ? g.GameSave?.worldData : null;
            // A world without its cache is treated as not loaded.
            return w != null && w.HasCache ? w : null;
        }

        private static Vector3? PlayerPos()
        {
            var p = MainGame.Instance != null ? MainGame.PlayerController : null;
            return p != null ? p.transform.position : (Vector3?)null;
        }

        // The object's marker point: its view's bubble position while it is in the scene,
        // else the saved one.
        private static Vector3 ObjectPoint(SGuid uid, WgoData wgo)
        {
            var view = GameScene.GetWgoViewGlobal(uid);
            // The view's bubble position is used while the object is in the scene.
            return view != null ? view.BubbleDrawablePosition : wgo.BubblePos;
        }

        private static WgoData? ResolveDoor(Vector3 player, Vector3 objectPoint, WgoData? wgo)
        {
            var graph = TeleportPointGraph.Instance;
            return graph != null && graph.TryResolveDoor(player, objectPoint, wgo, out var door) ? door : null;
        }

        private static readonly Vector3[] hudCorners = new Vector3[4];

        /// <summary>
        /// The screen covered by the HUD's top-left buttons and the shown pin list, which the
        /// note is kept off. Zero when nothing there is shown.
        /// </summary>
        private static Rect HudTopLeft()
        {
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
            void Add(RectTransform r)
            {
                r.GetWorldCorners(hudCorners);
                minX = Mathf.Min(minX, hudCorners[0].x); minY = Mathf.Min(minY, hudCorners[0].y);
                // GetWorldCorners gives the bottom-left corner at 0 and the top-right corner at 2.
                maxX = Mathf.Max(maxX, hudCorners[2].x); maxY = Mathf.Max(maxY, hudCorners[2].y);
            }
            if (leftUp != null && leftUp.activeInHierarchy)
                foreach (Transform c in leftUp.transform)
                    if (c.gameObject.activeInHierarchy && c is RectTransform rt) Add(rt);
            if (PinList.ShownRect is RectTransform pins) Add(pins);
            // When nothing was added, the bounds are still infinite and Rect.zero is returned.
            return float.IsInfinity(minX) ? Rect.zero : Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        private static float Scale()
        {
            // The UI's scale factor, else the root canvas's, else 1.
            if (LazyUI.ScaleFactor > 0f) return LazyUI.ScaleFactor;
            var canvas = root != null ? root.GetComponentInParent<Canvas>() : null;
            return canvas != null && canvas.rootCanvas.scaleFactor > 0f ? canvas.rootCanvas.scaleFactor : 1f;
        }

    }

}
