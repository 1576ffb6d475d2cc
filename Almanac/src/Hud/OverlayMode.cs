/*
 * Builds and manages one overlay window for the pin and quest panels, and maps ladders for the
 * walk's route planning. OverlayMode registers a wheel entry whose Open builds the window the
 * first time, reuses it afterwards and lets Reset destroy it so the next Open rebuilds it.
 * LadderMap finds ladder objects near a walk with Near and reads their climb points via Ready,
 * which briefly loads the objects around unread ladders. Once Ready returns true, Chain runs a
 * shortest-path search over start, goal and ladder ends, and returns the first ladder to take, or
 * null when no ladder is needed or reachable.
 */
using System;
using System.Collections.Generic;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Almanac.Hud {
    /// <summary>
    /// One overlay window for the pin and quest panels, opened from the wheel. Tips show on a plate at the bottom.
    /// </summary>
    internal static class OverlayMode {
        private const string WindowName = "AlmanacPinsQuestsWindow";
        internal const string WheelId = "pinsquests";
        private static PinsQuestsWindow window;

        /// <summary>
        /// True only once the window has been built and is currently shown.
        /// </summary>
        internal static bool IsOpen {
            get {
                return window != null && window.IsShown;
            }
        }

        /// <summary>
        /// Compares by reference, so callers can test any window object against the one this class
        /// owns.
        /// </summary>
        internal static bool IsModeWindow(object w) {
            return (w != null) && (window != null) && (w == (object) window);
        }

        /// <summary>
        /// Gates both the wheel entry and Open: effects must be active, the game loaded, and at
        /// least one of the two panels able to show.
        /// </summary>
        internal static bool Available() {
            return Safety.EffectsActive && Almanac.Data.Gates.InGame && (PinList.CanShow() || QuestOverlay.CanShow());
        }

        internal static void Init() {
            Wheel.Add(WheelId, () => HintText.Format("wheel_pq", Almanac.UI.QuestsView.SectionTitle()), Icon, Open, Available, false, false);
        }

        private static Sprite Icon() {
            return Almanac.Data.Names.Sprite("default_quest_icon");
        }

        /// <summary>
        /// The window is built lazily on first use and kept afterwards; a failed build leaves the
        /// field null, so the next Open tries again.
        /// </summary>
        internal static void Open() {
            Safety.Guard("Almanac Pins / Quests", () => {
                if (!Available() || IsOpen) {
                    return;
                }
                if (window == null) {
                    window = Build();
                }
                window.OpenMode();
            });
        }

        internal static void Close() {
            window?.Close();
        }

        /// <summary>
        /// Clearing the field after destroying the object makes the next Open build a fresh window.
        /// </summary>
        internal static void Reset() {
            if (window != null) {
                if (window.IsShown) {
                    window.Close();
                }
                UnityEngine.Object.Destroy(window.gameObject);
            }
            window = null;
        }

        private static PinsQuestsWindow Build() {
            var gui = GUIElements.Instance ?? throw new InvalidOperationException("GUIElements not found");
            // Prefers the private uiFitter's transform as the parent and falls back to the GUI
            // root when that field is null.
            Transform host = Traverse.Create(gui).Field("uiFitter").GetValue<UIFitter>()?.transform ?? gui.Root;
            var settings = LazyUI.GetWindow<UIGameSettingsWindow>() ?? throw new InvalidOperationException("settings window not available");

            // Removes any leftover window with the same name under the host. Renaming matters
            // because Unity's Destroy is deferred to the end of the frame, so a later search by
            // name could otherwise still find the dying object.
            for (int i = host.childCount - 1; i >= 0; i--) {
                Transform child = host.GetChild(i);
                if (child.name == WindowName) {
                    HubHost.ForceOffStack(child.GetComponent<LazyWindow<LazyWidgetDataBase>>());
                    child.name = child.name + "_old";
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            // The root starts inactive so the components added below do not run Awake or OnEnable
            // before the hierarchy is complete.
            var root = new GameObject(WindowName, typeof(RectTransform));
            root.SetActive(false);
            root.layer = settings.gameObject.layer;
            root.transform.SetParent(host, false);
            Stretch((RectTransform) root.transform);
            root.AddComponent<Canvas>();
            root.AddComponent<GraphicRaycaster>();
            root.AddComponent<GamepadNavigationController>().navigationGroupSources = new List<GamepadNavigationController.NavigationGroupSource>();

            try {
                // Dim backdrop, sibling of the work area.
                var dim = new GameObject("Dim", typeof(RectTransform));
                dim.transform.SetParent(root.transform, false);
                Stretch((RectTransform) dim.transform);
                Image dimImg = dim.AddComponent<Image>();
                dimImg.color = new Color(0f, 0f, 0f, 0.55f);
                dimImg.raycastTarget = true;

                var work = new GameObject("Stops", typeof(RectTransform));
                work.transform.SetParent(root.transform, false);
                Stretch((RectTransform) work.transform);

                var plate = new GameObject("TipsPlate", typeof(RectTransform));
                plate.transform.SetParent(root.transform, false);
                RectTransform pt = (RectTransform) plate.transform;
                // Anchored and pivoted at bottom centre: the plate sits 10 units above the bottom
                // edge and is 420 by 22.
                pt.anchorMin = pt.anchorMax = pt.pivot = new Vector2(0.5f, 0f);
                pt.anchoredPosition = new Vector2(0f, 10f);
                pt.sizeDelta = new Vector2(420f, 22f);
                Image plateBg = plate.AddComponent<Image>();
                plateBg.raycastTarget = false;
                plateBg.color = new Color32(32, 24, 23, 220);
                // Borrows a text object from the settings window, including inactive ones, as the
                // style sample for the tips label.
                var sample = settings.GetComponentInChildren<TMPro.TMP_Text>(true);
                TMPro.TMP_Text tips = HubWindowBuilder.Label(
                    pt, "Tips", "small_font-regular_text_1", sample, TMPro.TextAlignmentOptions.Center);
                RectTransform tr = tips.rectTransform;
                tr.anchorMin = Vector2.zero;
                tr.anchorMax = Vector2.one;
                // Fills the plate with 6 units of padding on each side and reaches 4 units beyond
                // it at the top and bottom.
                tr.offsetMin = new Vector2(6f, -4f);
                tr.offsetMax = new Vector2(-6f, 4f);
                tips.gameObject.AddComponent<LazyButtonTipsStr>();

                HubWindowBuilder.StripAdaptiveComponents(root);
                root.SetActive(true);
                // Added only after activation, so the window's own Awake runs on a complete,
                // active hierarchy; Setup must precede Init.
                var w = root.AddComponent<PinsQuestsWindow>();
                w.Setup((RectTransform) work.transform, pt);
                w.Init();
                Diag.Log("Pins / Quests window built under " + host.name + ".");
                return w;
            } catch {
                // On any failure the partly built root is destroyed and the exception rethrown,
                // leaving no half-made window under the host.
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        private static void Stretch(RectTransform r) {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
        }
    }

    internal sealed class OverlayStop {
        internal string Key = "";
        internal RectTransform Target;
        internal int Column;
        internal bool Side;
        /// <summary>
        /// Press and Tip default to harmless delegates so they can be called without null checks;
        /// OnFocus, OnUnfocus and Frame start null.
        /// </summary>
        internal Action Press = () => { };
        internal Func<string> Tip = () => "";
        internal Action OnFocus;
        internal Action OnUnfocus;
        internal PanelFrame Frame;
    }

    /// <summary>
    /// Ladder climb points near a walk, and the shortest way from one point to another that uses a ladder.
    /// </summary>
    internal static class LadderMap {
        /// <summary>
        /// Climb points read so far, keyed by unique id; kept across walks until Reset.
        /// </summary>
        private static readonly Dictionary<string, LadderGeo> known = new Dictionary<string, LadderGeo>();
        /// <summary>
        /// Ids of climbable object definitions, filled once on first use and never cleared.
        /// </summary>
        private static List<string> ladderIds;
        /// <summary>
        /// Objects loaded to read ladders; non-null only while such a load is outstanding.
        /// </summary>
        private static HashSet<IChunkableObject> loaded;
        private static float loadedAt;
        private const float LoadWait = 2f;

        /// <summary>
        /// Succeeds only when the ladder's view exists and both parts have their teleport and start
        /// points; the world positions are then cached.
        /// </summary>
        private static bool Read(WgoData w) {
            Wgo view = GameScene.GetWgoViewGlobal(w.UniqueId);
            Ladder l = (view != null) ? view.GetComponentInChildren<Ladder>(true) : null;
            if (l == null || l.TopPart == null || l.BotPart == null || l.TopPart.TpPoint == null || l.BotPart.TpPoint == null || l.TopPart.StartPoint == null || l.BotPart.StartPoint == null) {
                return false;
            }
            known[w.UniqueId.Id] = new LadderGeo {
                Uid = w.UniqueId, Id = w.id,
                BotTp = l.BotPart.TpPoint.position, BotStart = l.BotPart.StartPoint.position,
                TopTp = l.TopPart.TpPoint.position, TopStart = l.TopPart.StartPoint.position,
            };
            return true;
        }

        /// <summary>
        /// Only ladders already in the cache take part; unread ones are silently left out of the
        /// graph.
        /// </summary>
        internal static LadderWay Chain(Vector3 from, Vector3 to, List<WgoData> ladders, float levelMatch) {
            var geo = new List<LadderGeo>();
            foreach (var w in ladders) {
                LadderGeo g;
                if (known.TryGetValue(w.UniqueId.Id, out g)) {
                    geo.Add(g);
                }
            }

            // Nodes: start, goal, then each ladder's bottom and top point.
            int n = 2 + geo.Count * 2;
            Vector3[] p = new Vector3[n];
            p[0] = from;
            p[1] = to;
            for (int i = 0; i < geo.Count; i++) {
                p[2 + 2 * i] = geo[i].BotTp;
                p[3 + 2 * i] = geo[i].TopTp;
            }
            var dist = new float[n];
            var prev = new int[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++) {
                dist[i] = float.PositiveInfinity;
                prev[i] = -1;
            }
            dist[0] = 0f;
            // Dijkstra with a linear scan for the nearest open node, stopping as soon as the goal
            // is settled or nothing reachable is left.
            while (true) {
                int cur = -1;
                for (int i = 0; i < n; i++) {
                    if (!done[i] && !float.IsPositiveInfinity(dist[i]) && (cur < 0 || dist[i] < dist[cur])) {
                        cur = i;
                    }
                }
                if (cur < 0 || cur == 1) {
                    break;
                }
                done[cur] = true;
                for (int i = 0; i < n; i++) {
                    if (done[i] || i == cur) {
                        continue;
                    }
                    // The two ends of one ladder are adjacent: a climb is not a walk between them.
                    float w = (cur >= 2 && i >= 2 && (cur - 2) / 2 == (i - 2) / 2) ? Vector3.Distance(p[cur], p[i]) : Walk(p[cur], p[i], levelMatch);
                    if (float.IsPositiveInfinity(w) || dist[cur] + w >= dist[i]) {
                        continue;
                    }
                    dist[i] = dist[cur] + w;
                    prev[i] = cur;
                }
            }
            if (float.IsPositiveInfinity(dist[1])) {
                return null;
            }
            // Walks back from the goal to the node whose predecessor is the start. With one ladder
            // and path 0→2→3→1, prev[1]=3 and prev[3]=2 both step back, prev[2]=0 stops, so node 2
            // is the first node taken.
            int node = 1;
            for (; prev[node] > 0; node = prev[node]) {
            }
            // The goal was reached straight from the start, so the walk needs no ladder.
            if (node < 2) {
                return null;
            }
            LadderGeo ld = geo[(node - 2) / 2];
            // An even offset is a bottom point, so entering there means climbing up. The near
            // points belong to the entry end and FarStart to the exit end.
            bool up = (node - 2) % 2 == 0;
            return new LadderWay {
                Geo = ld, Up = up,
                NearTp = up ? ld.BotTp : ld.TopTp,
                NearStart = up ? ld.BotStart : ld.TopStart,
                FarStart = up ? ld.TopStart : ld.BotStart,
                Total = dist[1],
            };
        }

        /// <summary>
        /// Uses the guide path's length when there is one. Without a path, points within levelMatch
        /// of each other in height count as a flat straight walk, and any other pair as
        /// unreachable.
        /// </summary>
        private static float Walk(Vector3 a, Vector3 b, float levelMatch) {
            List<Vector3> g = NavPlanner.GuidePath(a, b);
            if (g == null) {
                return (Mathf.Abs(a.y - b.y) <= levelMatch) ? Flat(b - a) : float.PositiveInfinity;
            }
            // A path of fewer than two points has no length to measure and is treated as
            // unreachable.
            if (g.Count < 2) {
                return float.PositiveInfinity;
            }
            float s = 0f;
            for (int i = 1; i < g.Count; i++) {
                s += Vector3.Distance(g[i - 1], g[i]);
            }
            return s;
        }

        internal static void Reset() {
            Release();
            known.Clear();
        }

        /// <summary>
        /// Length in the horizontal plane only: (3, 9, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v) {
            return new Vector2(v.x, v.z).magnitude;
        }

        /// <summary>Ladder objects inside the box spanned by the two points, widened by the margin.</summary>
        internal static List<WgoData> Near(Vector3 a, Vector3 b, float margin) {
            var list = new List<WgoData>();
            WorldData wd = (MainGame.Instance != null) ? MainGame.Instance.GameSave?.worldData : null;
            if (wd == null) {
                return list;
            }
            if (ladderIds == null) {
                ladderIds = new List<string>();
                foreach (WGODef def in GameBalance.Me.wgoDefs) {
                    if (def != null && !string.IsNullOrEmpty(def.id) && def.interactionType == WGODef.InteractionType.CanBeClimbed) {
                        ladderIds.Add(def.id);
                    }
                }
            }
            // The box spans x and z only, and height is ignored. For a at (0, 0) and b at (10, 5)
            // with margin 3, x runs from -3 to 13 and z from -3 to 8.
            float minX = Mathf.Min(a.x, b.x) - margin, maxX = Mathf.Max(a.x, b.x) + margin;
            float minZ = Mathf.Min(a.z, b.z) - margin, maxZ = Mathf.Max(a.z, b.z) + margin;
            foreach (string id in ladderIds) {
                foreach (WgoData w in wd.GetWgoDataList(id)) {
                    if (w != null && w.Position.x >= minX && w.Position.x <= maxX && w.Position.z >= minZ && w.Position.z <= maxZ) {
                        list.Add(w);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// False while a ladder on the way is still unread. Unread ladders are loaded once, and the wait ends
        /// after LoadWait seconds either way.
        /// </summary>
        internal static bool Ready(List<WgoData> ladders) {
            bool missing = false;
            foreach (WgoData w in ladders) {
                if (!known.ContainsKey(w.UniqueId.Id) && !Read(w)) {
                    missing = true;
                }
            }
            if (!missing) {
                Release();
                return true;
            }
            // The first call with unread ladders loads the objects around each of them, starts the
            // timer and reports not ready.
            if (loaded == null) {
                loaded = new HashSet<IChunkableObject>();
                foreach (WgoData w in ladders) {
                    if (!known.ContainsKey(w.UniqueId.Id)) {
                        loaded.UnionWith(NavPlanner.Load(w.Position, 3f));
                    }
                }
                loadedAt = Time.unscaledTime;
                Diag.Log(string.Format("AutoWalk: loading {0} object(s) to read ladder climb points.", loaded.Count));
                return false;
            }
            // After LoadWait seconds of unscaled time it gives up and reports ready; ladders still
            // unread are then skipped by Chain.
            if (Time.unscaledTime - loadedAt > LoadWait) {
                Release();
                return true;
            }
            return false;
        }

        internal static void Cancel() {
            Release();
        }

        /// <summary>
        /// Unloads exactly the objects this class loaded and clears the set, so the next Ready
        /// starts a new load.
        /// </summary>
        private static void Release() {
            if (loaded != null) {
                NavPlanner.Unload(loaded);
                loaded = null;
            }
        }
    }

    internal sealed class LadderGeo {
        internal SGuid Uid;
        internal Vector3 BotTp, BotStart, TopTp, TopStart;
        internal string Id = "";
    }

    internal sealed class LadderWay {
        internal LadderGeo Geo;
        internal bool Up;
        internal Vector3 NearTp, NearStart, FarStart;
        /// <summary>
        /// Path length from the walk's start to its goal, through the chosen ladder.
        /// </summary>
        internal float Total;
    }
}
