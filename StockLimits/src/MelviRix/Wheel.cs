using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MelviRix
{
    // The wheel's rows: the entries mods stock in their own hub record under Wheel.Field. Each row is a dictionary with "id",
    // "label" (Func<string>), "open" (Action) and "tap" (bool: the row also runs on a single L3 tap), and optionally "icon"
    // (Func<Sprite>), "available" (Func<bool>) and "build" (bool: the row is also shown in build mode).
    internal static class Wheel
    {
        // The record field a mod stocks with its wheel rows.
        internal const string Field = "wheel";

        // Adds one row to this copy's own record, replacing an earlier row with the same id.
        internal static void Add(string id, Func<string> label, Func<Sprite> icon, Action open, Func<bool> available = null, bool tap = false, bool buildMode = false)
        {
            var list = Entries(Hub.OwnEntry());
            list.RemoveAll(e => (e.TryGetValue("id", out var i) ? i as string : null) == id);
            var entry = new Dictionary<string, object> { ["id"] = id, ["label"] = label, ["open"] = open, ["tap"] = tap };
            if (buildMode) entry["build"] = true;
            if (icon != null) entry["icon"] = icon;
            if (available != null) entry["available"] = available;
            list.Add(entry);
        }

        // Every row the mods stocked; a row without an open action or a label is skipped. The rows are sorted by key so every copy
        // shows one list.
        internal static List<WheelEntryView> All()
        {
            var views = new List<WheelEntryView>();
            foreach (var mod in Hub.ModEntries())
            {
                // A mod without a row list, or with one of another type, adds nothing. Rows whose
                // open or label has another delegate type are skipped, and only a boxed true sets
                // tap or build.
                if (!mod.Value.TryGetValue(Field, out var raw) || raw is not List<Dictionary<string, object>> entries) continue;
                foreach (var e in entries)
                    if (e.TryGetValue("open", out var o) && o is Action open && e.TryGetValue("label", out var l) && l is Func<string> label)
                        views.Add(new WheelEntryView(mod.Key + "/" + (e.TryGetValue("id", out var i) ? i as string ?? "" : ""), label,
                            e.TryGetValue("icon", out var icon) ? icon as Func<Sprite> : null, open,
                            e.TryGetValue("available", out var available) ? available as Func<bool> : null,
                            e.TryGetValue("tap", out var tap) && tap is true,
                            e.TryGetValue("build", out var build) && build is true));
            }
            // The ordinal sort gives every copy the same order whatever the culture. The tap row
            // and the slot positions follow this order.
            views.Sort(delegate (WheelEntryView a, WheelEntryView b) { return string.CompareOrdinal(a.Key, b.Key); });
            return views;
        }

        private static List<Dictionary<string, object>> Entries(Dictionary<string, object> mod) =>
            mod.TryGetValue(Field, out var raw) && raw is List<Dictionary<string, object>> list
                ? list : (mod[Field] = new List<Dictionary<string, object>>()) as List<Dictionary<string, object>>;
    }

    // One row as the wheel sees it, read defensively: its label and icon each come from the mod that wrote them, and a
    // thrown reader fails this one row, never the wheel. The key is "<mod>/<entry id>".
    internal sealed class WheelEntryView
    {
        private readonly Func<string> label;
        private readonly Func<Sprite> icon;
        private readonly Action open;
        private readonly Func<bool> available;

        internal WheelEntryView(string key, Func<string> label, Func<Sprite> icon, Action open, Func<bool> available, bool tap, bool buildMode = false)
        { Key = key; this.label = label; this.icon = icon; this.open = open; this.available = available; IsTap = tap; InBuildMode = buildMode; }

        internal string Key { get; }
        internal bool IsTap { get; }
        internal bool InBuildMode { get; }
        internal string Label() => HubModView.Call(label, Key);

        internal Sprite Icon()
        {
            if (icon == null) return null;
            // One warning key covers all icons, so only the first icon failure is logged. A
            // failing icon shows as no icon.
            try { return icon(); }
            catch (Exception ex) { Kit.WarnOnce("MelviRix.wheel.icon", "A mod's wheel icon (" + Key + ") threw: " + ex.Message); return null; }
        }

        internal bool Available()
        {
            if (available == null) return true;
            // A throwing check counts as unavailable, so the row cannot be chosen.
            try { return available(); }
            catch (Exception ex) { Kit.WarnOnce("MelviRix.wheel.available", "A mod's wheel entry (" + Key + ") threw when asked if it is available: " + ex.Message); return false; }
        }

        internal void Open()
        {
            // The warning key includes the row key, so each failing row warns once.
            try { open(); }
            catch (Exception ex) { Kit.WarnOnce("MelviRix.wheel.open." + Key, "A mod's wheel entry (" + Key + ") threw when opened: " + ex.Message); }
        }
    }

    // Runs the controller wheel: holding L3 opens it, a single tap runs the first available tap row, and releasing L3 while the
    // wheel is open runs the highlighted row. The Kit's own row opens the hub.
    internal static class WheelHost
    {
        internal const string WindowName = "GK2WheelWindow";

        // How long L3 must be held before the wheel opens instead of the tap.
        internal const float HoldSeconds = 0.3f;

        // A stick reading below this magnitude points at nothing.
        private const float PointThreshold = 0.5f;

        private static GK2WheelWindow window;
        private static bool pressing;
        private static float pressStart;
        private static bool previewing;
        private static WheelEntryView pending;
        private static bool padFailed;
        private static bool rebuildDue;
        private static Sprite hubIcon;

        // The wheel failed this session (Fail below): L3 only runs the tap row.
        internal static bool Failed { get; private set; }

        // Runs a chosen row from a plain frame, then reads L3: a tap runs the tap row, a hold opens the wheel.
        internal static void Tick()
        {
            // A chosen row runs at the start of the frame after the wheel closed, never in the
            // same frame as the release.
            if (pending != null)
            {
                var entry = pending;
                pending = null; // before Open: an exception must not reopen next frame
                Diag.Log("Wheel: opening " + entry.Key + ".");
                entry.Open();
            }
            // padFailed stays set for the session, so a failing player lookup is tried only once.
            if (padFailed || !Rewired.ReInput.isReady) return;
            Rewired.Player pad;
            try { pad = Rewired.ReInput.players.GetPlayer(0); }
            catch (Exception ex) { padFailed = true; Kit.WarnOnce("MelviRix.wheel.pad", "The controller can't be read (game update?): the L3 wheel is off. " + ex.Message); return; }
            if (window != null && window.IsShown)
            {
                if (!Failed && !previewing) TickOpen(pad);
                return;
            }
            previewing = false;
            // The rebuild waits until the wheel is closed, so a language change never destroys the
            // open window. Destroy clears the flag, and the next Open builds a fresh window.
            if (rebuildDue && window != null) Destroy();
            // Clearing pressing drops a press that began before typing or a menu, so it cannot
            // fire afterwards.
            if (Keys.IsTyping() || !Keys.InGame() || !HubShortcuts.WheelOn) { pressing = false; return; }
            if (L3Down(pad))
            {
                pressing = true;
                // Unscaled time keeps the 0.3 s hold the same when the game is paused or slowed.
                pressStart = Time.unscaledTime;

                // A failed session never opens the window: the press runs the tap row at once.
                if (Failed) { pressing = false; RunTap(); }
            }
            else if (pressing)
            {
                // A release before HoldSeconds is a tap. A hold opens the wheel while L3 is still
                // down, and clearing pressing hands the later release to TickOpen instead of a
                // tap. A hold while KeeperFree is false does nothing, not even the tap.
                if (!L3Held(pad)) { pressing = false; RunTap(); }
                else if (Time.unscaledTime - pressStart >= HoldSeconds) { pressing = false; if (KeeperFree()) Open(); }
            }
        }

        // The open wheel follows whichever stick is pushed further; releasing L3 runs the highlighted row or closes the wheel.
        private static void TickOpen(Rewired.Player pad)
        {
            var shown = window;
            try
            {
                Vector2 left = new Vector2(pad.GetAxis(0), pad.GetAxis(1));
                Vector2 right = new Vector2(pad.GetAxis(16), pad.GetAxis(17));
                // Squared lengths give the same order as lengths. A tie goes to the left stick.
                Vector2 stick = right.sqrMagnitude > left.sqrMagnitude ? right : left;
                // Example: a stick at (0.3, 0.3) has a length of about 0.42, so it points at
                // nothing and clears the highlight.
                shown.Point(stick.magnitude >= PointThreshold ? stick : Vector2.zero);
                if (!L3Held(pad))
                {
                    if (shown.Highlighted >= 0) Choose(); else Close();
                }
            }
            catch (Exception ex) { Fail("input", ex); }
        }

        private static bool L3Down(Rewired.Player pad) => pad.GetButtonDown(L3Action);
        private static bool L3Held(Rewired.Player pad) => pad.GetButton(L3Action);
        private const int L3Action = 20;

        // The single tap runs the first tap row that can open now.
        private static bool RunTap()
        {
            // Rows come sorted by key, so the available tap row with the lowest key wins, and only
            // that one runs.
            foreach (var row in Wheel.All()) if (row.IsTap && row.Available()) { Diag.Log("Wheel: L3 tap runs " + row.Key + "."); row.Open(); return true; }
            return false;
        }

        // The wheel opens only when the world keys are not blocked and the player has controls or is in build mode.
        private static bool KeeperFree()
        {
            if (Keys.IsBlocked(KeyGate.World)) return false;
            var pc = MainGame.Instance != null ? MainGame.PlayerController : null;
            return pc != null && (pc.IsControlsEnabled || InBuildMode(pc));
        }

        // Build mode: the build controller is active and the player's controls are enabled except ActOn.
        private static bool InBuildMode(PlayerController player)
        {
            try
            {
                var controller = BuildController.Instance;
                return player != null && controller != null && controller.IsBuildModeActive
                    && player.IsControlsEnabledExcept(TakenControlType.ActOn);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("MelviRix.wheel.build", "Build mode could not be read (game update?): the wheel stays closed there. " + ex.Message);
                return false;
            }
        }

        // The rows the wheel shows: in build mode only the rows marked for it, otherwise every row and the hub's own last.
        internal static List<WheelEntryView> Entries()
        {
            var views = Wheel.All();

            var pc = MainGame.Instance != null ? MainGame.PlayerController : null;
            // Only here is the list cut to build rows. With controls fully enabled, the full list
            // shows even while building.
            if (pc != null && !pc.IsControlsEnabled && InBuildMode(pc))
            {
                views.RemoveAll(e => !e.InBuildMode);
                return views;
            }
            // The hub row is added after the sort, so it is always last. It is not part of
            // Wheel.All, so an L3 tap never runs it.
            views.Add(new WheelEntryView("~hub", () => "Keeper's Lantern", HubIcon, () => HubHost.Open(false), null, false, false));
            return views;
        }

        // The hub row's icon, looked up once among the game's sprites.
        private static Sprite HubIcon() => hubIcon != null ? hubIcon : (hubIcon = GameSprite(WheelStrings.HubIconSprites));

        // The game's own sprite by name: the first loaded sprite matching the names, tried in order.
        internal static Sprite GameSprite(params string[] names)
        {
            // This includes loaded sprites outside the scene. An earlier name wins over a later
            // one, whatever the sprite order.
            var all = Resources.FindObjectsOfTypeAll<Sprite>();
            foreach (var n in names)
                foreach (var s in all)
                    if (s != null && s.name == n) return s;
            return null;
        }

        private static void Open()
        {
            try
            {
                var views = Entries();
                // Only the build-mode list can be empty, since every other list ends with the hub
                // row.
                if (views.Count == 0) { Diag.Log("Wheel: no entry for build mode, the wheel stays closed."); return; }
                if (window == null) window = WheelBuilder.Build();
                window.Show(views);
                Diag.Log("Wheel opened, " + views.Count + " entries, frame " + Time.frameCount + ".");
            }
            catch (Exception ex) { Fail("open", ex); }
        }

        // Release: run the chosen row after the window closes, from a plain frame: an entry's own open action often opens a window of
        // its own.
        private static void Choose()
        {
            var entry = window.HighlightedEntry;
            // Availability is checked again at release, as it may have changed since the wheel was
            // shown.
            if (entry == null || !entry.Available()) { Diag.Log("Wheel: " + (entry?.Key ?? "nothing") + " is not available now, nothing opened."); Close(); return; }
            pending = entry;
            Close();
        }

        internal static void Close()
        {
            try
            {
                previewing = false;
                if (window != null && window.IsShown)
                {
                    // base.Close is reached only through CloseCore. The window's own Close
                    // override routes back here, so calling it would recurse.
                    window.CloseCore();

                    // The menu key is cleared so the close does not also reach the game's own menu.
                    LazyBearTechnology.LazyInput.ClearKeyDown(LazyBearTechnology.GameKey.InGameMenu);
                }
            }
            catch (Exception ex) { Fail("close", ex); }
        }

        // The language changed: the wheel is rebuilt before it next opens.
        internal static void RequestRebuild() => rebuildDue = true;

        // Something broke. Disable the wheel for this session and leave everything on screen alone.
        internal static void Fail(string where, Exception ex)
        {
            if (Failed) return;
            Failed = true;
            // Cleared so a row chosen just before the failure does not run next frame.
            pending = null;
            Kit.Log.LogError("The controller wheel failed (" + where + ") - it is off for this session; L3 still opens the build desk. " + ex);
            HubHost.ForceOffStack(window);
            Destroy();
        }

        private static void Destroy()
        {
            if (window != null)
            {
                var go = window.gameObject;
                // Object.Destroy takes effect only at the end of the frame. Renaming and
                // deactivating first keep the dying window from matching WindowName or showing
                // meanwhile.
                go.name = WindowName + "_old";
                go.SetActive(false);
                Object.Destroy(go);
            }
            window = null;
            rebuildDue = false;
        }
    }

    // The wheel's window: the rows' slots on a ring, the highlighted row's title on a plate, and a hint line below the ring.
    internal sealed class GK2WheelWindow : LazyBearTechnology.LazyWindow<LazyBearTechnology.LazyWidgetDataBase>
    {
        private readonly List<WheelSlot> slots = new List<WheelSlot>();
        private List<WheelEntryView> entries = new List<WheelEntryView>();
        private RectTransform ring;
        private WheelSlot template;
        private TMPro.TMP_Text label;
        private RectTransform plate; // the highlighted entry's title card
        private TMPro.TMP_Text hint;
        private float minRadius;
        private float slotSize;

        internal int Highlighted { get; private set; } = -1;
        internal WheelEntryView HighlightedEntry => Highlighted >= 0 && Highlighted < entries.Count ? entries[Highlighted] : null;

        internal void Setup(RectTransform ringRect, WheelSlot slotTemplate, TMPro.TMP_Text title, RectTransform titlePlate, TMPro.TMP_Text help, float ringRadius, float slot)
        { ring = ringRect; template = slotTemplate; label = title; plate = titlePlate; hint = help; minRadius = ringRadius; slotSize = slot; }

        internal void Show(List<WheelEntryView> list)
        {
            entries = list;
            while (slots.Count < entries.Count) slots.Add(template.Copy(ring, slots.Count));
            // The radius spaces neighbours 1.35 slot sizes apart along the chord 2r·sin(π/n).
            // Example: 6 rows of 80 px give 80 × 1.35 / (2 × 0.5) = 108, unless minRadius is
            // larger. Fewer than two rows would divide by zero or near zero, so they use
            // minRadius.
            float radius = entries.Count < 2 ? minRadius
                : Mathf.Max(minRadius, slotSize * 1.35f / (2f * Mathf.Sin(Mathf.PI / entries.Count)));
            var spots = new List<Vector2>(entries.Count);
            float minX = 0f, maxX = 0f, minY = 0f, maxY = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                // Row 0 sits at the top, and later rows follow clockwise.
                float angle = Mathf.PI / 2f - i * 2f * Mathf.PI / entries.Count;
                var spot = new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                spots.Add(spot);
                minX = i == 0 ? spot.x : Mathf.Min(minX, spot.x);
                maxX = i == 0 ? spot.x : Mathf.Max(maxX, spot.x);
                minY = i == 0 ? spot.y : Mathf.Min(minY, spot.y);
                maxY = i == 0 ? spot.y : Mathf.Max(maxY, spot.y);
            }
            // Slots are shifted by the centre of their bounding box, so odd counts still sit
            // centred. Example: with 3 rows the top is at r and the others at -r/2, so everything
            // moves down by r/4.
            var center = entries.Count > 0 ? new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f) : Vector2.zero;

            // The hint line goes just below the ring's own lower edge.
            if (hint != null)
                ((RectTransform)hint.transform).anchoredPosition = new Vector2(0f,
                    Mathf.Round(minY - center.y - slotSize / 2f - 18f));
            for (int i = 0; i < slots.Count; i++)
            {
                bool used = i < entries.Count;
                slots[i].Root.gameObject.SetActive(used);
                if (!used) continue;
                var spot = spots[i] - center;
                slots[i].Root.anchoredPosition = new Vector2(Mathf.Round(spot.x), Mathf.Round(spot.y));
                // Icon and availability are read once per show and are not updated while the wheel
                // is open.
                slots[i].Set(entries[i].Icon(), entries[i].Available());
            }
            Highlighted = -1;
            Refresh();
            gameObject.SetActive(true);
            Open(null);
        }

        // A stick direction picks its nearest slot, clockwise from the top; a still stick picks nothing.
        internal void Point(Vector2 dir)
        {
            if (entries.Count == 0 || dir == Vector2.zero)
            {
                if (Highlighted != -1) { Highlighted = -1; Refresh(); }
                return;
            }
            // Atan2 returns radians, measured counterclockwise from the right.
            float degrees = Mathf.Atan2(dir.y, dir.x);

            // This turns it into a clockwise angle from the top, matching the layout in Show.
            float from = Mathf.PI / 2f - degrees;
            float step = 2f * Mathf.PI / entries.Count;
            // Rounding picks the nearest slot, and the modulo can leave a negative index. Example:
            // with 4 rows, pointing left gives from = -π/2, which is -1 step; -1 % 4 = -1, plus 4
            // gives slot 3, the left slot.
            int index = Mathf.RoundToInt(from / step) % entries.Count;
            if (index < 0) index += entries.Count;
            // Refresh runs only on a change, as it calls the row's label reader and measures text.
            if (index != Highlighted) { Highlighted = index; Refresh(); }
        }

        private void Refresh()
        {
            for (int i = 0; i < entries.Count && i < slots.Count; i++) slots[i].SetSelected(i == Highlighted);
            if (label != null)
            {
                var entry = HighlightedEntry;
                label.text = entry != null ? entry.Label() : "";
                if (plate != null)
                {
                    plate.gameObject.SetActive(entry != null);
                    // The plate is the text width plus 28, rounded, and its height is kept.
                    if (entry != null) plate.sizeDelta = new Vector2(Mathf.Round(label.GetPreferredValues(label.text).x) + 28f, plate.sizeDelta.y);
                }
            }
            if (hint != null) hint.text = WheelStrings.Hint();
        }

        // Every close of the window goes through the host, which does the bookkeeping.
        public override void Close() => WheelHost.Close();
        /// <summary>
        /// Both closes go through WheelHost.Close, so the previewing reset and the menu key
        /// clearing always happen.
        /// </summary>
        public override void CloseWithoutCallback() => WheelHost.Close();

        internal void CloseCore() => base.Close();

        protected override bool OnPressedBack() => true;
        protected override void PrintTips() { }
        protected override void TestDraw() { }
    }
}
