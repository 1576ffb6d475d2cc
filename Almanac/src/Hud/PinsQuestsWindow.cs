/*
 * Lays invisible gamepad navigation marks over the stops of the pin list and the quest overlay, so
 * a controller can walk both panels, scroll them, and move or resize their frames. OpenMode raises
 * both panels above this window's canvas and resets the draw versions. Each shown Update then
 * calls Rebuild whenever either panel's draw version changes. Rebuild collects the stops, creates
 * marks under stopsRoot, wires focus callbacks and calls Link, which lays the marks out as two
 * columns. LateUpdate keeps each mark over its target every frame. While a frame is carried,
 * Update only runs Carry until Select keeps the change or Back reverts it.
 */
using System.Collections.Generic;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.Events;

namespace Almanac.Hud
{
    internal sealed class PinsQuestsWindow : LazyWindow<LazyWidgetDataBase>
    {
        /// <summary>
        /// Parallel lists: items[i] is the mark for stops[i]. Items only grow, and surplus ones are
        /// deactivated rather than destroyed.
        /// </summary>
        private readonly List<OverlayStop> stops = new List<OverlayStop>();
        private readonly List<GamepadNavigationItem> items = new List<GamepadNavigationItem>();

        /// <summary>
        /// Parent of the marks and the space their positions are computed in; while it is null,
        /// Rebuild and the mark layout in LateUpdate do nothing.
        /// </summary>
        private RectTransform stopsRoot;
        private RectTransform tipsPlate;             // подложка плашки клавиш
        /// <summary>
        /// Last draw versions seen. OpenMode resets both to -1, so the next shown Update rebuilds
        /// unless a panel's version is itself -1.
        /// </summary>
        private int pinsVersion = -1;
        private int questsVersion = -1;
        /// <summary>
        /// Key of the last focused stop; a rebuild reorders indices, so focus is restored by key
        /// rather than by position.
        /// </summary>
        private string focusKey;
        private float lastStick;
        /// <summary>
        /// Scratch buffer filled by GetWorldCorners for every mark on every LateUpdate.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Set on open so a stick already tilted does not move focus at once; 0.09 in Update is the
        /// squared length of a 0.3 tilt.
        /// </summary>
        private bool waitForRelease;                 // стик ещё держат

        internal void Setup(RectTransform stopsLayer, RectTransform tips)
        {
            stopsRoot = stopsLayer;
            tipsPlate = tips;
        }

        /// <summary>
        /// Layer example: with a window sortingOrder of 10, both panels go to 11 and the tips plate
        /// gets its own override-sorting canvas at 12, so the plate draws above the raised panels.
        /// </summary>
        internal void OpenMode()
        {
            base.gameObject.SetActive(true);
            Open();

            int layer = base.Canvas.sortingOrder + 1;
            PinList.Raise(base.Canvas, layer);
            QuestOverlay.Raise(base.Canvas, layer);

            if (tipsPlate != null)
            {
                Canvas own = tipsPlate.GetComponent<Canvas>() ?? tipsPlate.gameObject.AddComponent<Canvas>();
                own.overrideSorting = true;
                own.sortingLayerID = base.Canvas.sortingLayerID;
                own.sortingOrder = layer + 1;
            }

            // Panels redraw first; the versions are then reset so the next Update builds stops
            // against the fresh layout, and focus falls back to the default order in Rebuild.
            PinList.Redraw();
            QuestOverlay.Redraw();
            pinsVersion = questsVersion = -1;
            focusKey = null;
            waitForRelease = true;

            Diag.Log($"Pins / Quests opened (paused {MainGame.IsGamePaused}).");
        }

        public override void Close()
        {
            // A carried frame is ended with End(true), which is the same call EndCarry makes when
            // the panel is put down, before the panels are lowered back.
            Safety.Guard("Almanac Pins / Quests", delegate
            {
                if (carried != null)
                {
                    carried.End(true);
                    carried = null;
                }

                PinList.Lower();
                QuestOverlay.Lower();
            });

            if (base.IsShown)
            {
                base.Close();
            }

            // Clears any pending InGameMenu press so the same press is not handled again once this
            // window is gone.
            LazyInput.ClearKeyDown(GameKey.InGameMenu);
            Diag.Log($"Pins / Quests closed (paused {MainGame.IsGamePaused}).");
        }

        public override void CloseWithoutCallback()
        {
            // Routed through Close so the panels are lowered and any carried frame is ended on
            // this path too.
            Close();
        }

        protected override bool OnPressedBack()
        {
            Close();
            return true;
        }

        /// <summary>
        /// Order matters: the release wait runs first, then the carry, which skips base.Update so
        /// that navigation and Back handling stay idle, then the rebuild check, the carry keys and
        /// the right-stick scroll.
        /// </summary>
        protected override void Update()
        {
            if (base.IsShown && waitForRelease)
            {
                if (LazyInput.GetDirection().sqrMagnitude > 0.09f)
                {
                    return;                          // всё ещё тот отклонённый стик; прямое чтение, а не опрос клавиш
                }

                waitForRelease = false;
                Diag.Log("Pins / Quests: the stick is let go, the controller navigates now.");
            }

            if (base.IsShown && carried != null)
            {
                Safety.Guard("Almanac Pins / Quests", Carry);
                return;                              // груз захватил управление; прочие кнопки ждут своего часа
            }

            base.Update();
            if (!base.IsShown)
            {
                return;
            }

            Safety.Guard("Almanac Pins / Quests", delegate
           {
               // Stops are rebuilt only when a panel has redrawn, not on every frame.
               if (PinList.DrawVersion != pinsVersion || QuestOverlay.DrawVersion != questsVersion)
               {
                   pinsVersion = PinList.DrawVersion;
                   questsVersion = QuestOverlay.DrawVersion;
                   Rebuild();
               }

               OverlayStop focused = Focused();

               // Fold starts a Move and ItemMove starts a Resize, but only for a focused stop that
               // owns a Frame. The key is cleared so nothing else reads the same press.
               if (focused?.Frame != null && LazyInput.GetKeyDown(GameKey.Fold))
               {
                   LazyInput.ClearKeyDown(GameKey.Fold);
                   StartCarry(focused.Frame, PanelFrame.Gesture.Move);
                   return;
               }

               if (focused?.Frame != null && LazyInput.GetKeyDown(GameKey.ItemMove))
               {
                   LazyInput.ClearKeyDown(GameKey.ItemMove);
                   StartCarry(focused.Frame, PanelFrame.Gesture.Resize);
                   return;
               }

               // Правым стиком — по колонке под курсором.
               float stick = LazyInput.GetDirection2().y;
               lastStick = stick;
               // The dead zone is 0.2. The scroll uses unscaled time, so it still works while the
               // game is paused. Example: a stick at 0.5 and 60 fps gives -0.5 * 220 / 60 ≈ -1.83
               // per frame. Column 0 scrolls the pin list; any other column, or no focus, scrolls
               // the quest overlay.
               if (Mathf.Abs(stick) > 0.2f)
               {
                   if (focused != null && focused.Column == 0)
                   { PinList.ScrollBy(-stick * 220f * Time.unscaledDeltaTime); }
                   else
                   { QuestOverlay.ScrollBy(-stick * 220f * Time.unscaledDeltaTime); }
               }
           });
        }

        private OverlayStop Focused()
        {
            // Maps the controller's focused item back to its stop by index. It returns null
            // without a controller, without focus, or for a mark beyond the current stops.
            GamepadNavigationItem item = base.GamepadNavigationController != null ? base.GamepadNavigationController.FocusedItem : null;
            int index = item != null ? items.IndexOf(item) : -1;
            return index >= 0 && index < stops.Count ? stops[index] : null;
        }

        private PanelFrame carried;
        private const float CarrySpeed = 260f;

        private void StartCarry(PanelFrame frame, PanelFrame.Gesture gesture)
        {
            carried = frame;
            frame.Begin(gesture);
            Diag.Log($"Pins / Quests: {(gesture == PanelFrame.Gesture.Move ? "Y moves" : "X sizes")} the panel.");
            // Reprints the tips so they switch to the move or resize set.
            PrintTips();
        }

        private void Carry()
        {
            PanelFrame frame = carried;

            // Стик или крестовина.
            Vector2 move = LazyInput.GetDirection();
            // The left stick wins past a 0.2 tilt (0.04 squared); otherwise the d-pad gives -1, 0
            // or 1 on each axis.
            if (move.sqrMagnitude <= 0.04f)
            {
                move = new Vector2((LazyInput.GetKey(GameKey.DpadRight) ? 1f : 0f) - (LazyInput.GetKey(GameKey.DpadLeft) ? 1f : 0f),
                         (LazyInput.GetKey(GameKey.DpadUp) ? 1f : 0f) - (LazyInput.GetKey(GameKey.DpadDown) ? 1f : 0f));
            }

            if (move.sqrMagnitude > 0.04f)
            {
                // Y is negated before scaling by 260 units per unscaled second, and Resize keeps
                // only that vertical part. Example: d-pad down at dt 0.02 gives a step of (0,
                // 5.2).
                Vector2 step = new Vector2(move.x, -move.y) * CarrySpeed * Time.unscaledDeltaTime;
                frame.By(frame.Busy == PanelFrame.Gesture.Resize ? new Vector2(0f, step.y) : step);
            }

            if (LazyInput.GetKeyDown(GameKey.Select))
            {
                LazyInput.ClearKeyDown(GameKey.Select);
                EndCarry(true);
                return;
            }

            if (LazyInput.GetKeyDown(GameKey.Back))
            {
                LazyInput.ClearKeyDown(GameKey.Back);
                // Back also clears InGameMenu, so cancelling a carry does not open the menu or
                // close the window on the same press.
                LazyInput.ClearKeyDown(GameKey.InGameMenu);
                EndCarry(false);
            }
        }

        private void EndCarry(bool keep)
        {
            PanelFrame frame = carried;
            // Carried is cleared before End, so the tips printed afterwards already show the
            // normal set.
            carried = null;
            frame?.End(keep);
            Diag.Log($"Pins / Quests: the panel is {(keep ? "put down" : "put back")}.");
            PrintTips();
        }

        private void LateUpdate()
        {
            if (base.IsShown && tipsPlate != null && tipsPlate.gameObject.activeSelf && lazyButtonTips != null)
            {
                TMPro.TMP_Text plateText = lazyButtonTips.GetComponent<TMPro.TMP_Text>();
                if (plateText != null)
                {
                    // The plate width is the text's preferred width plus 24 of padding. It is only
                    // written when it changes by more than half a unit.
                    float want = Mathf.Ceil(plateText.preferredWidth) + 24f;
                    if (Mathf.Abs(want - tipsPlate.sizeDelta.x) > 0.5f)
                    { tipsPlate.sizeDelta = new Vector2(want, tipsPlate.sizeDelta.y); }
                }
            }

            if (!base.IsShown || stopsRoot == null)
            {
                return;
            }

            // Each mark is centred on its target's rectangle in stopsRoot space, built from the
            // bottom-left and top-right world corners. A missing or hidden target keeps its
            // previous layout.
            for (int i = 0; i < stops.Count && i < items.Count; i++)
            {
                RectTransform target = stops[i].Target;
                RectTransform mark = (RectTransform)items[i].transform;

                if (target == null || !target.gameObject.activeInHierarchy)
                {
                    continue;
                }

                target.GetWorldCorners(corners);
                Vector3 lo = stopsRoot.InverseTransformPoint(corners[0]);
                Vector3 hi = stopsRoot.InverseTransformPoint(corners[2]);

                mark.anchorMin = mark.anchorMax = new Vector2(0.5f, 0.5f);
                mark.pivot = new Vector2(0.5f, 0.5f);
                mark.localPosition = (lo + hi) / 2f;
                mark.sizeDelta = new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y));
            }
        }

        private void Rebuild()
        {
            if (stopsRoot == null)
            {
                return;
            }

            // The focused key is saved before the lists are cleared, because the mark indices
            // change meaning afterwards.
            GamepadNavigationItem focused = base.GamepadNavigationController.FocusedItem;
            int focusedIndex = focused != null ? items.IndexOf(focused) : -1;
            if (focusedIndex >= 0 && focusedIndex < stops.Count)
            {
                focusKey = stops[focusedIndex].Key;
            }

            stops.Clear();
            // Pin stops are appended before quest stops, and Link relies on this list order to
            // attach each side stop to the main stop just before it.
            PinList.Stops(stops);
            QuestOverlay.Stops(stops);

            while (items.Count < stops.Count)
            {
                // New marks are named by their index, parented without keeping world position, and
                // all put in navigation group 0.
                GameObject go = new GameObject("Stop" + items.Count, typeof(RectTransform));
                go.transform.SetParent(stopsRoot, false);
                GamepadNavigationItem item = go.AddComponent<GamepadNavigationItem>();
                item.group = 0;
                items.Add(item);
            }

            for (int i = 0; i < items.Count; i++)
            {
                bool used = i < stops.Count;
                items[i].gameObject.SetActive(used);

                if (!used)
                {
                    continue;
                }

                OverlayStop stop = stops[i];
                GamepadNavigationItem item = items[i];

                // Callbacks are replaced on every rebuild, so each one captures the current stop
                // and item for its index.
                item.SetCallbacks(delegate
               {
                   Safety.Guard("Almanac Pins / Quests", delegate
                   {
                       // The panel scrolls only when focus moves to a different key, so a focus
                       // that is restored after a rebuild does not scroll again. Column 1 scrolls
                       // the quest overlay; otherwise the pin list scrolls.
                       bool changed = focusKey != stop.Key;
                       focusKey = stop.Key;

                       if (changed && stop.Column == 1)
                       { QuestOverlay.ScrollToShow(stop.Target); }
                       else if (changed)
                       { PinList.ScrollToShow(stop.Target); }

                       stop.OnFocus?.Invoke();
                       PrintTips(item);
                   });
               }, delegate
              {
                  Safety.Guard("Almanac Pins / Quests", delegate
                 {
                     stop.OnUnfocus?.Invoke();
                 });
              }, delegate
             {
                 Safety.Guard("Almanac Pins / Quests", delegate
                {
                    Diag.Log($"Pins / Quests: A on {stop.Key}.");
                    stop.Press();
                });
             });
            }

            // Link lays the marks out first, then the items are reinitialised, and only then is
            // focus set.
            Link();
            LateUpdate();

            base.GamepadNavigationController.ReinitItems();

            // Focus falls back in this order: the saved key, the first "p:" stop, the first
            // column-1 "q:" stop, then the first stop. With no stops, nothing is focused.
            int focus = focusKey != null ? stops.FindIndex(s => s.Key == focusKey) : -1;
            if (focus < 0)
            {
                focus = stops.FindIndex(s => s.Key.StartsWith("p:", System.StringComparison.Ordinal));
                if (focus < 0)
                {
                    focus = stops.FindIndex(s => s.Column == 1 && s.Key.StartsWith("q:", System.StringComparison.Ordinal));
                }
                if (focus < 0)
                { focus = stops.Count > 0 ? 0 : -1; }
            }
            if (focus >= 0)
            { base.GamepadNavigationController.SetFocusedItem(items[focus]); }

            PrintTips();
        }

        private void Link()
        {
            // Only main stops go into the two columns. A Side stop straight after a main stop in
            // the same column is attached to its right through sideOf.
            List<int>[] columns = { new List<int>(), new List<int>() };

            // Column indices are used directly as indices into this two-element array, so a stop's
            // Column is expected to be 0 or 1.
            GamepadNavigationItem Item(int i) => items[i];
            float Y(int i) => items[i].transform.localPosition.y;

            // Returns the main stop in that column with the smallest vertical gap; the first
            // candidate wins ties, and the result is -1 for an empty column.
            int Nearest(int column, float y)
            {
                int best = -1;
                float bestGap = float.MaxValue;
                foreach (int candidate in columns[column])
                {
                    float gap = Mathf.Abs(Y(candidate) - y);
                    if (gap < bestGap)
                    {
                        bestGap = gap;
                        best = candidate;
                    }
                }
                return best;
            }

            Dictionary<int, int> sideOf = new Dictionary<int, int>();
            Dictionary<int, int> mainOf = new Dictionary<int, int>();
            int prevMain = -1;
            for (int i = 0; i < stops.Count; i++)
            {
                if (stops[i].Side && prevMain >= 0 && stops[prevMain].Column == stops[i].Column)
                {
                    sideOf[prevMain] = i;
                    mainOf[i] = prevMain;
                }
                else
                {
                    columns[stops[i].Column].Add(i);
                    prevMain = i;
                }
            }

            LateUpdate();                      // свежие высоты перед раскладкой стрелок

            for (int c = 0; c < 2; c++)
            {
                List<int> column = columns[c];

                for (int r = 0; r < column.Count; r++)
                {
                    int i = column[r];
                    // Up and down stop at the column ends by pointing at the item itself, so
                    // navigation does not wrap.
                    int up = r > 0 ? column[r - 1] : i;
                    int down = r < column.Count - 1 ? column[r + 1] : i;
                    int across = c == 0 ? Nearest(1, Y(i)) : Nearest(0, Y(i));
                    int beside;

                    Item(i).SetCustomDirectionItem(GUIDirection.Up, Item(up));
                    Item(i).SetCustomDirectionItem(GUIDirection.Down, Item(down));

                    // Example: with stops A (column 0), B (side), C (column 0) and D (column 1), A
                    // goes right to B, B goes left to A, down to C and right to D. D goes left to
                    // whichever of A or C is nearer in height.
                    if (sideOf.TryGetValue(i, out beside))
                    {
                        Item(i).SetCustomDirectionItem(GUIDirection.Right, Item(beside));
                        Item(beside).SetCustomDirectionItem(GUIDirection.Left, Item(i));
                        int sideUp, sideDown;
                        // A side stop moves up or down to the neighbouring main stop's side stop
                        // if that stop has one, and otherwise to the main stop itself.
                        Item(beside).SetCustomDirectionItem(GUIDirection.Up, Item(sideOf.TryGetValue(up, out sideUp) ? sideUp : up));
                        Item(beside).SetCustomDirectionItem(GUIDirection.Down, Item(sideOf.TryGetValue(down, out sideDown) ? sideDown : down));
                        // Only column 0 has a rightward link across to the other column; in column
                        // 1, Right on a side stop points at itself.
                        Item(beside).SetCustomDirectionItem(GUIDirection.Right, Item(c == 0 && across >= 0 ? across : beside));
                    }
                    else
                    {
                        Item(i).SetCustomDirectionItem(GUIDirection.Right, Item(c == 0 && across >= 0 ? across : i));
                    }

                    Item(i).SetCustomDirectionItem(GUIDirection.Left, Item(c == 1 && across >= 0 ? across : i));
                }
            }
        }

        protected override void PrintTips()
        {
            PrintTips(base.GamepadNavigationController != null ? base.GamepadNavigationController.FocusedItem : null);
        }

        /// <summary>
        /// While carrying, the tips show the d-pad icons, put and cancel. Otherwise they show the
        /// stop's own tip, then move and resize for framed stops, scroll when the relevant panel
        /// scrolls, and back.
        /// </summary>
        protected override void PrintTips(GamepadNavigationItem gamepadNavigationItem)
        {
            if (lazyButtonTips == null)
            {
                return;
            }

            List<LazyGameKeyTip> tips = new List<LazyGameKeyTip>();

            if (carried != null)
            {
                string moving = HintText.Get(carried.Busy == PanelFrame.Gesture.Resize ? "pq_resize" : "pq_move");
                bool arrows = carried.Busy == PanelFrame.Gesture.Resize;
                tips.Add(new PadTip(arrows ? GameKey.DpadUp : GameKey.DpadLeft, PadIcons(arrows) + moving));
                tips.Add(new LazyGameKeyTip(GameKey.Interaction, HintText.Get("pq_put"), true, true, false));
                tips.Add(new LazyGameKeyTip(GameKey.Back, HintText.Get("pq_cancel"), true, true, false));
            }
            else
            {
                int index = gamepadNavigationItem != null ? items.IndexOf(gamepadNavigationItem) : -1;
                OverlayStop stop = index >= 0 && index < stops.Count ? stops[index] : null;

                if (stop != null)
                {
                    string tip = stop.Tip();
                    if (tip != null && tip.Length > 0)
                    {
                        tips.Add(new LazyGameKeyTip(GameKey.Interaction, tip, true, true, false));
                    }
                }

                if (stop?.Frame != null)
                {
                    tips.Add(new LazyGameKeyTip(GameKey.Fold, HintText.Get("pq_move"), true, true, false));
                    tips.Add(new LazyGameKeyTip(GameKey.ItemMove, HintText.Get("pq_resize"), true, true, false));
                }

                // The check groups as (stop != null && Column == 0) ? pins : quests, so with no
                // focused stop it checks the quest overlay.
                if (stop != null && stop.Column == 0 ? PinList.Scrolls : QuestOverlay.Scrolls)
                {
                    tips.Add(new LazyGameKeyTip(GameKey.RightStickAsGameKey, "tip_scroll", true, true, true));
                }

                tips.Add(LazyGameKeyTip.Back(true, true, true));
            }

            try
            {
                lazyButtonTips.Print(tips, "  ");
            }
            catch (System.Exception ex)
            {
                // A failed print is reported through WarnOnce under a fixed key, and the plate is
                // still sized below.
                Kit.WarnOnce("Almanac.pq.tips", $"Pins / Quests: the button tips could not be printed: {ex.Message}");
            }

            // Плашка ужимается по знакам — без дыры на весь экран.
            if (tipsPlate != null)
            {
                // The plate is shown only while a gamepad is active; its width is the preferred
                // width of the printed text plus 24.
                tipsPlate.gameObject.SetActive(LazyInput.IsGamepadActive);

                TMPro.TMP_Text text = lazyButtonTips.GetComponent<TMPro.TMP_Text>();
                if (text != null)
                {
                    float wanted = Mathf.Ceil(text.GetPreferredValues(text.text).x) + 24f;
                    tipsPlate.sizeDelta = new Vector2(wanted, tipsPlate.sizeDelta.y);
                }
            }
        }

        /// <summary>
        /// Built on first use and cached. A failed build caches an empty string, so it is not
        /// retried.
        /// </summary>
        private static string padIconsMove;
        private static string padIconsSize;

        // Собранное — в кэше.
        private static string PadIcons(bool sizing)
        {
            string Make(GameKey[] keys)
            {
                try
                {
                    // The icons are wrapped in a voffset tag that lowers them by 0.2em, and a
                    // trailing space separates them from the hint text.
                    System.Text.StringBuilder icons = new System.Text.StringBuilder("<voffset=-0.2em>");
                    foreach (GameKey key in keys)
                    { icons.Append(ControllerIconLibrary.GetIconId(key)); }
                    return icons.Append("</voffset> ").ToString();
                }
                catch (System.Exception) { return ""; }
            }

            return sizing ? padIconsSize ?? (padIconsSize = Make(new[] { GameKey.DpadUp, GameKey.DpadDown }))
                          : padIconsMove ?? (padIconsMove = Make(new[] { GameKey.DpadLeft, GameKey.DpadRight, GameKey.DpadUp, GameKey.DpadDown }));
        }

        /// <summary>
        /// ToString returns the line only while a gamepad is active and an empty string otherwise.
        /// </summary>
        private sealed class PadTip : LazyGameKeyTip
        {
            private readonly string line;

            internal PadTip(GameKey key, string line) : base(key, line, true, true, false) { this.line = line; }

            public override string ToString()
            {
                return LazyInput.IsGamepadActive ? line : "";
            }
        }

        protected override void TestDraw()
        {
        }
    }
}
