/*
 * Hosts a tabbed window whose pages are registered in order through AddPage and AddTab, so the
 * same index selects a page, its tab button and its (key, mod contract) entry, and activeTab holds
 * that shared index. A page with a mod contract becomes unusable once the contract reports Failed.
 * HideFailedPages then hides its page and tab and moves activeTab to the first usable page, and it
 * runs after every call that can fail a contract: Show, HandleKey, Back and Focus. Open, SelectTab
 * and SwitchTab move the selection, and ApplyPageStates syncs the tab highlight and page
 * activation to it. Per-frame Update revalidates the active page, scrolls lists with the stick and
 * keeps the collection page current. HubTab wraps a game tab button through reflection so the
 * window can label it, wire clicks and hide it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelviRix
{
    internal sealed class GK2HubWindow : LazyWindow<LazyWidgetDataBase>
    {
        internal const string SettingsKey = "~settings";
        /// <summary>Unified placements-and-loot view.</summary>
        internal const string CollectionKey = "~all";

        /// <summary>
        /// tabs, pages and pageInfo are parallel lists indexed by the same position; tabs may hold
        /// fewer entries than pages, so tab access is bounds-checked separately.
        /// </summary>
        private readonly List<HubTab> tabs = new List<HubTab>();
        private readonly List<GameObject> pages = new List<GameObject>();
        // Page object -> (key, mod contract or null), so activating a page can show its mod.
        private readonly List<(string key, HubModTabView mod)> pageInfo =
            new List<(string key, HubModTabView mod)>();
        private HubCollectionPage collectionPage;
        /// <summary>
        /// Starts at 0 and indexes all three lists; Open replaces it with the first usable page if
        /// it no longer points at one.
        /// </summary>
        private int activeTab;
        private TMP_Text nextTabHelper;
        private TMP_Text prevTabHelper;
        private TMP_Text hint;
        private HubSettingsPage settingsPage;
        private Vector2 contentSize;

        internal void Setup(LazyButton close, Vector2 content)
        {
            // closeButton is a base-class field, so the given button becomes the window's standard
            // close control.
            closeButton = close;
            contentSize = content;
        }

        internal void SetTabHelpers(TMP_Text next, TMP_Text prev)
        {
            nextTabHelper = next;
            prevTabHelper = prev;
        }

        internal void SetHint(TMP_Text label)
        {
            hint = label;
        }

        internal void SetSettingsPage(HubSettingsPage page)
        {
            settingsPage = page;
        }

        internal void SetCollectionPage(HubCollectionPage page)
        {
            collectionPage = page;
        }

        internal void AddPage(GameObject page, string key, HubModTabView mod = null)
        {
            // pages and pageInfo grow together, so a page's index here must match the index of the
            // tab added for it with AddTab.
            pages.Add(page);
            pageInfo.Add((key, mod));
        }

        /// <summary>
        /// Null when activeTab is out of range, the page has no mod contract, or the contract has
        /// failed, so callers can use ?. without rechecking these cases.
        /// </summary>
        private HubModTabView ActiveMod =>
            activeTab >= 0 && activeTab < pageInfo.Count && pageInfo[activeTab].mod is var mod
                && mod != null && !mod.Failed
                    ? mod
                    : null;

        /// <summary>
        /// A page without a mod contract is always usable when in range; one with a contract is
        /// usable only while it has not failed.
        /// </summary>
        private bool Usable(int i) => i >= 0 && i < pages.Count && !(pageInfo[i].mod?.Failed ?? false);

        internal void AddTab(HubTab tab)
        {
            tabs.Add(tab);
        }

        /// <summary>
        /// The order matters: contents are refreshed and the active page is chosen and activated
        /// before the window object is shown, and the mod is shown before base.Open.
        /// HideFailedPages passes true because IsShown is still false at that point, yet a
        /// replacement page must still be shown.
        /// </summary>
        public override void Open(LazyWidgetDataBase data)
        {
            settingsPage?.Refresh();
            // Rebuilt before the window is shown.
            collectionPage?.Refresh(true);
            // The remembered tab can point at a page whose contract failed since the last open.
            if (!Usable(activeTab))
            {
                activeTab = FirstUsable();
            }

            ApplyPageStates();
            gameObject.SetActive(true);
            ActiveMod?.Show();
            HideFailedPages(true);
            base.Open(data);
        }

        /// <summary>
        /// Both close paths go through HubHost, which is left to decide the close; CloseCore does
        /// the window's own teardown.
        /// </summary>
        public override void Close()
        {
            HubHost.RequestClose(false);
        }

        public override void CloseWithoutCallback()
        {
            HubHost.RequestClose(false);
        }

        /// <summary>
        /// Closes the settings modal and hides the active mod before the base close runs.
        /// </summary>
        internal void CloseCore()
        {
            // Settings belongs to the hub window, not to one mod page: never let its modal leak.
            settingsPage?.CloseModal();
            ActiveMod?.Hide();
            base.Close();
        }

        /// <summary>Runs each mod page's teardown when the window itself is retired.</summary>
        internal void TeardownPages()
        {
            // Every contract is torn down, including failed ones and those of inactive pages.
            foreach ((_, HubModTabView mod) in pageInfo)
            {
                mod?.Teardown();
            }
        }

        /// <summary>Activates a page by key; used by shortcut-driven focus requests.</summary>
        internal bool SelectPage(string key)
        {
            // Matches the first usable page with the key. The result re-reads activeTab because
            // SelectTab can return without switching, for example when the index has no tab or the
            // switch throws. Selecting the page that is already active returns true.
            for (int i = 0; i < pageInfo.Count; i++)
            {
                if (pageInfo[i].key == key && Usable(i))
                {
                    SelectTab(i);
                    return activeTab == i;
                }
            }

            return false;
        }

        internal void FocusActivePage(string key, object arg)
        {
            // Only the currently shown contract gets the focus argument, and only when its own Key
            // matches; Focus may fail it, hence the fallback after.
            if (ActiveMod is HubModTabView mod && mod.Key == key)
            {
                mod.Focus(arg);
                HideFailedPages();
            }
        }

        internal bool IsActivePage(string key) => Usable(activeTab) && pageInfo[activeTab].key == key;

        internal Vector2 ContentSize => contentSize;

        // Pages can rebuild their content after the window collected its controller items, so they
        // ask for a rebuild here; the focused item is kept while it is still valid.
        internal void ReinitFromPage()
        {
            try
            {
                // Rebuilding the controller items drops the focus, so the previous item is
                // restored when it is still active and still under this navigation root; otherwise
                // the first active item is focused, but only on a gamepad.
                GamepadNavigationController nav = GamepadNavigationController;
                if (IsShown && nav != null)
                {
                    GamepadNavigationItem focused = nav.FocusedItem;
                    nav.ReinitItems();
                    if (focused != null && focused.isActiveAndEnabled && focused.Active
                        && focused.transform.IsChildOf(nav.transform))
                    {
                        nav.SetFocusedItem(focused);
                    }
                    else if (LazyInput.IsGamepadActive)
                    {
                        nav.FocusOnFirstActive();
                    }
                }

                if (IsShown)
                {
                    PrintTips();
                }
            }
            catch (Exception e)
            {
                // Reported once under a fixed id and swallowed, so a page's rebuild cannot break
                // its caller.
                Kit.WarnOnce("MelviRix.hub.reinit",
                    "The mod hub could not refresh its controller items for a page: " + e.Message);
            }
        }

        /// <summary>
        /// Returns 0 when no page is usable, so activeTab can still land on a failed page;
        /// ActiveMod then yields null for it.
        /// </summary>
        private int FirstUsable()
        {
            for (int i = 0; i < pages.Count; i++)
            {
                if (Usable(i))
                {
                    return i;
                }
            }

            return 0;
        }

        // A contract that stops being usable must not leave its page or tab visible: hide both and
        // fall back to the first usable page. showReplacement shows that page even before the
        // window itself is shown (Open).
        private void HideFailedPages(bool showReplacement = false)
        {
            // Repeats passes until one does not move activeTab, because showing the replacement
            // page can fail its contract too. A failed page whose page object and tab are already
            // hidden is skipped, so each failed page forces at most one switch.
            bool changed = false;
            while (true)
            {
                bool switchedThisPass = false;
                for (int i = 0; i < pageInfo.Count; i++)
                {
                    HubModTabView mod = pageInfo[i].mod;
                    if (mod == null || !mod.Failed)
                    {
                        continue;
                    }

                    // Pages beyond the tab list have no tab to hide.
                    bool tabShown = i < tabs.Count && tabs[i].Visible;
                    if (!pages[i].activeSelf && !tabShown)
                    {
                        continue;
                    }

                    pages[i].SetActive(false);
                    if (i < tabs.Count)
                    {
                        tabs[i].Hide();
                    }

                    if (i == activeTab)
                    {
                        activeTab = FirstUsable();
                        switchedThisPass = true;
                    }
                }

                if (!switchedThisPass)
                {
                    break;
                }

                changed = true;
                ApplyPageStates();
                // Shows the replacement mod while the window is visible, or during Open when asked
                // to.
                if (IsShown || showReplacement)
                {
                    ActiveMod?.Show();
                }
            }

            // Controller items and tips are rebuilt once after all passes, and only if the active
            // page changed while shown.
            if (changed && IsShown)
            {
                GamepadNavigationController?.ReinitItems(LazyInput.IsGamepadActive);
                PrintTips();
            }
        }

        /// <summary>
        /// The tab highlight follows activeTab even for an unusable page, but a page object is
        /// activated only when it is both active and usable.
        /// </summary>
        private void ApplyPageStates()
        {
            for (int i = 0; i < tabs.Count; i++)
            {
                tabs[i].SetActive(i == activeTab);
            }

            // Only the active page may own the grid/navigation: pages are kept alive for instant
            // switching, and an inactive page's controller items would otherwise leak into
            // refocusing.
            for (int i = 0; i < pages.Count; i++)
            {
                bool shown = i == activeTab && Usable(i);
                // SetActive is called only on a real change, avoiding redundant enable/disable
                // events on pages that are kept alive.
                if (pages[i].activeSelf != shown)
                {
                    pages[i].SetActive(shown);
                }
            }
        }

        /// <summary>
        /// Keys offered to the active mod page; GetGameKeyDelegates binds each one only when the
        /// base window has not already claimed it.
        /// </summary>
        private static readonly GameKey[] PageKeys =
        {
            GameKey.PrevSubTab, GameKey.NextSubTab, GameKey.CraftWindowZoneSwitch,
            GameKey.ItemMove, GameKey.Action, GameKey.Fold,
        };

        // Forwards page keys to the active mod page.
        private bool ForwardKey(GameKey key)
        {
            // Returns whether the key was consumed. Without an active mod, only next/previous
            // sub-tab on a gamepad on the Settings page does anything, jumping one heading forward
            // (1) or back (-1).
            HubModTabView mod = ActiveMod;
            if (mod == null)
            {
                // No forwarding page: Settings tab direct fallback for heading jumps.
                if ((key == GameKey.NextSubTab || key == GameKey.PrevSubTab) && settingsPage != null
                    && LazyInput.IsGamepadActive && PadExtras && activeTab >= 0
                    && activeTab < pageInfo.Count && pageInfo[activeTab].key == SettingsKey)
                {
                    return settingsPage.JumpHeading(GamepadNavigationController,
                        key == GameKey.NextSubTab ? 1 : -1);
                }

                return false;
            }

            // HandleKey can fail the contract, so failed pages are hidden before the result is
            // returned.
            bool consumed = mod.HandleKey(key);
            HideFailedPages();
            return consumed;
        }

        protected override void InitCloseButton(LazyButton button)
        {
            // The close button uses the same HubHost request as Close, passing false where an
            // unspent Back passes true.
            button.onClick.AddListener(() => HubHost.RequestClose(false));
        }

        /// <summary>
        /// Always returns true, so Back never reaches other handlers: it is spent by the picker,
        /// the modal, the page, or a close request, in that order.
        /// </summary>
        protected override bool OnPressedBack()
        {
            // Modal settings first, then the page's own back handler; only an unspent Back closes
            // the window. HideFailedPages covers the tab button a spent Back can invalidate.
            if (settingsPage != null && settingsPage.ModalOpen)
            {
                // A colour picker that is picking takes Back first and ends the picking only.
                if (settingsPage.PickerBack()) return true;
                settingsPage.CloseModal();
                return true;
            }

            HubModTabView mod = ActiveMod;
            if (mod != null && mod.Back())
            {
                // A spent Back can fail the contract, so the page may need replacing.
                HideFailedPages();
                return true;
            }

            HideFailedPages();
            HubHost.RequestClose(true);
            return true;
        }

        protected override Dictionary<GameKey, Func<bool>> GetGameKeyDelegates()
        {
            // NextTab and PrevTab replace any base binding, so the window's tab cycling always
            // wins.
            Dictionary<GameKey, Func<bool>> keys = base.GetGameKeyDelegates();
            keys[GameKey.NextTab] = () => SwitchTab(1);
            keys[GameKey.PrevTab] = () => SwitchTab(-1);
            foreach (GameKey key in PageKeys)
            {
                if (!keys.ContainsKey(key))
                {
                    // Each delegate forwards the key it was created for.
                    GameKey captured = key;
                    keys[key] = () => ForwardKey(captured);
                }
            }

            return keys;
        }

        protected override void Update()
        {
            // Any exception from input handling or per-frame work is passed to HubHost.Fail with
            // its context label.
            try
            {
                // A contract can turn unusable outside our click handlers; revalidate before the
                // base runs key handling and per-frame hooks on it.
                if (activeTab >= 0 && activeTab < pageInfo.Count
                    && pageInfo[activeTab].mod is HubModTabView activeMod && activeMod.Failed)
                {
                    // Done before base.Update so key handlers and per-frame hooks do not run
                    // against a failed contract.
                    HideFailedPages();
                }

                base.Update();
                StickScroll();
                // Keep the collection's placed/looted view current while it is on screen.
                if (collectionPage != null && activeTab < pageInfo.Count
                    && pageInfo[activeTab].key == CollectionKey && collectionPage.Refresh(false))
                {
                    // Controller items are rebuilt only when Refresh(false) reports true, so an
                    // unchanged collection costs no rebuild.
                    GamepadNavigationController?.ReinitItems();
                }
            }
            catch (Exception e)
            {
                HubHost.Fail("window input", e);
            }
        }

        // Pad extras are always on.
        private static bool PadExtras => true;

        // The stick scrolls whichever list is visible; the native d-pad stays functional for
        // focused cells.
        private const float StickScrollSpeed = 420f;

        /// <summary>
        /// Stick input below 0.2 in magnitude is ignored. Pushing up (positive y) lowers the
        /// content's anchored y, moving toward the top of the list. At full deflection with a 0.016
        /// s frame it moves 1 × 420 × 0.016 = 6.72 pixels, rounded to 7. Unscaled time keeps the
        /// speed the same while the game is paused.
        /// </summary>
        private void StickScroll()
        {
            if (!LazyInput.IsGamepadActive || !PadExtras)
            {
                return;
            }

            float vertical = LazyInput.GetDirection2().y;
            if (Mathf.Abs(vertical) < 0.2f)
            {
                return;
            }

            ScrollRect scroll = ScrollableList();
            if (scroll == null || scroll.content == null || scroll.viewport == null)
            {
                return;
            }

            RectTransform content = scroll.content;
            // The scroll range: content 1000 high in a 600 viewport gives extent 400, so y is
            // clamped to 0..400.
            float extent = Mathf.Max(0f, content.rect.height - scroll.viewport.rect.height);
            float y = Mathf.Clamp(content.anchoredPosition.y - (vertical * StickScrollSpeed * Time.unscaledDeltaTime),
                0f, extent);
            // Pixel-snap the position and drop any scroll momentum.
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Round(y));
            scroll.velocity = Vector2.zero;
        }

        // The list holding the focused item, else the tallest scrollable list of the active page.
        // With the settings modal open, the whole window is searched instead.
        private ScrollRect ScrollableList()
        {
            // The list holding the focused item wins when it can scroll. Otherwise the search root
            // is the whole window while the settings modal is open, else the active page.
            GamepadNavigationItem focused = GamepadNavigationController?.FocusedItem;
            ScrollRect owner = focused != null ? focused.GetComponentInParent<ScrollRect>() : null;
            if (Scrollable(owner))
            {
                return owner;
            }

            Transform root = settingsPage != null && settingsPage.ModalOpen
                ? transform
                : (activeTab >= 0 && activeTab < pages.Count ? pages[activeTab].transform : null);
            ScrollRect best = null;
            float bestExtent = 0f;
            // Only active children are searched (includeInactive is false); with no root the loop
            // runs over an empty array and returns null.
            foreach (ScrollRect candidate in root != null
                ? root.GetComponentsInChildren<ScrollRect>(false) : new ScrollRect[0])
            {
                // Non-scrollable candidates count as extent 0 and never beat the initial 0, so
                // null is returned when nothing can scroll.
                float extent = Scrollable(candidate) ? candidate.content.rect.height - candidate.viewport.rect.height : 0f;
                if (extent > bestExtent)
                {
                    bestExtent = extent;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Content must exceed the viewport by more than 1 pixel, so rounding slack does not count
        /// as scrollable.
        /// </summary>
        private static bool Scrollable(ScrollRect r) =>
            r != null && r.isActiveAndEnabled && r.vertical && r.content != null && r.viewport != null
            && r.content.rect.height > r.viewport.rect.height + 1f;

        // Never let a failing dynamic refresh break the window's update.
        protected override void UpdateGamepadDependentStuff()
        {
            // Exceptions here are reported once and swallowed instead of going to HubHost.Fail as
            // Update's do.
            try
            {
                base.UpdateGamepadDependentStuff();
                RefreshDynamic();
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.inputmode",
                    "The mod hub could not update its controller hints: " + e.Message);
            }
        }

        // After a fatal hub failure the window is hidden again as soon as it is shown.
        protected override void ShowWindow()
        {
            // The base show runs first and is then undone, so nothing on this window stays visible
            // after a hub failure.
            base.ShowWindow();
            if (HubHost.Failed)
            {
                HideWindow();
            }
        }

        /// <summary>
        /// Back is always the first tip. After it come the active mod's own tips, or on the
        /// Settings page the heading or mod-switch tip and the picker's Select tip. A scroll tip is
        /// added whenever ScrollableList finds a list.
        /// </summary>
        protected override void PrintTips()
        {
            if (lazyButtonTips != null)
            {
                var tips = new List<LazyGameKeyTip> { LazyGameKeyTip.Back(true, true, true) };
                HubModTabView mod = ActiveMod;
                if (mod != null)
                {
                    tips.AddRange(mod.Tips());
                }
                else if (PadExtras && settingsPage != null && activeTab >= 0 && activeTab < pageInfo.Count
                    && pageInfo[activeTab].key == SettingsKey)
                {
                    // The label says headings while the settings modal is open and mods otherwise.
                    tips.Add(new LazyGameKeyTip(GameKey.NextSubTab,
                        HubStrings.Get(settingsPage.ModalOpen ? "tip_headings" : "tip_mods"), true, true, false));
                    // The Select tip of a focused colour picker square, when there is one.
                    if (settingsPage.PickerTip() is LazyGameKeyTip pick) tips.Add(pick);
                }

                if (PadExtras && ScrollableList() != null)
                {
                    tips.Add(new LazyGameKeyTip(GameKey.RightStickAsGameKey, "tip_scroll", true, true, true));
                }

                lazyButtonTips.Print(tips, "  ");
            }
        }

        protected override void TestDraw()
        {
        }

        /// <summary>Prints the key tips again, for a page whose tips changed; only while shown.</summary>
        internal void RefreshTips()
        {
            if (IsShown) PrintTips();
        }

        /// <summary>
        /// Re-applies page states and the settings layout, then updates tab glyphs and the hint
        /// line for the current input device.
        /// </summary>
        internal void RefreshDynamic()
        {
            ApplyPageStates();
            settingsPage?.Relayout();
            int visibleTabs = 0;
            foreach (HubTab tab in tabs)
            {
                visibleTabs += tab.Visible ? 1 : 0;
            }

            // The tab-switch glyphs appear only on a gamepad and only when at least two tabs are
            // visible; a null glyph hides the helper.
            bool gamepad = LazyInput.IsGamepadActive && visibleTabs > 1;
            SetGlyph(nextTabHelper, gamepad ? ControllerIconLibrary.GetIconId(GameKey.NextTab, null, true) : null);
            SetGlyph(prevTabHelper, gamepad ? ControllerIconLibrary.GetIconId(GameKey.PrevTab, null, true) : null);
            if (hint != null)
            {
                bool padMode = LazyInput.IsGamepadActive && PadExtras;
                // On a gamepad the instruction is only shown while the wheel is usable.
                hint.gameObject.SetActive(!LazyInput.IsGamepadActive
                    || (padMode && HubShortcuts.WheelOn && !WheelHost.Failed));
                // A gamepad shows the pad hint with the L3 glyph. Otherwise the hint names the hub
                // key, falling back to "J" when HubHost.Key is null, or the Esc-only text when the
                // hub key is off.
                hint.text = padMode
                    ? HubStrings.Format("hint_pad", WheelStrings.L3Glyph())
                    : HubShortcuts.HubKeyOn
                        ? HubStrings.Format("hint", HubHost.Key?.Label ?? "J") : HubShortcuts.EscOnly();
            }
        }

        private static void SetGlyph(TMP_Text helper, string glyph)
        {
            if (helper == null)
            {
                return;
            }

            // A glyph whose sprite tag has an empty name is treated as missing, hiding the helper
            // instead of showing an empty icon.
            bool valid = !string.IsNullOrEmpty(glyph) && !glyph.Contains("name=\"\"");
            helper.gameObject.SetActive(valid);
            if (valid)
            {
                helper.text = glyph;
            }
        }

        /// <summary>
        /// The modal closes even when the request is rejected, since CloseModal runs before the
        /// checks.
        /// </summary>
        internal void SelectTab(int index)
        {
            // A tab switch never leaves the settings modal open.
            settingsPage?.CloseModal();
            try
            {
            // Rejects indexes with no tab, the current tab and unusable pages, so a rejected
            // request changes nothing else.
            if (index < 0 || index >= tabs.Count || index == activeTab || !Usable(index))
            {
                return;
            }

            if (IsShown)
            {
                // The old mod is hidden while activeTab still points at it, since ActiveMod reads
                // activeTab.
                ActiveMod?.Hide();
            }

            activeTab = index;
            // The new page key is remembered through HubHost before the page is shown.
            HubHost.RememberPage(pageInfo[index].key);
            RefreshDynamic();
            if (IsShown)
            {
                ActiveMod?.Show();
                HideFailedPages();
                // Controller items are rebuilt after the new page is shown, so only its items are
                // collected.
                GamepadNavigationController.ReinitItems(LazyInput.IsGamepadActive);
                PrintTips();
                // A Show-time fatal error can still retire this page; fall back once more.
                HideFailedPages();
            }

            Diag.Log("Hub tab " + tabs[index].Title + ".");
            }
            catch (Exception e)
            {
                HubHost.Fail("tab switch", e);
            }
        }

        /// <summary>
        /// Walks at most tabs.Count - 1 steps in the given direction, wrapping around. With 4 tabs,
        /// activeTab 0 and delta -1, step 1 gives ((0 - 1) % 4 + 4) % 4 = 3. Unusable and hidden
        /// tabs are skipped, and true is returned even when no other tab was found, so the key is
        /// always consumed.
        /// </summary>
        private bool SwitchTab(int delta)
        {
            for (int step = 1; step < tabs.Count; step++)
            {
                int candidate = ((activeTab + (delta * step)) % tabs.Count + tabs.Count) % tabs.Count;
                if (!Usable(candidate) || !tabs[candidate].Visible)
                {
                    continue;
                }

                SelectTab(candidate);
                break;
            }

            return true;
        }
    }

    /// <summary>
    /// Wraps one game tab button, which is used for its look and click handling, as a hub tab.
    /// </summary>
    internal sealed class HubTab
    {
        private readonly CharPageTabButton button;
        private readonly Action enter;
        private readonly Action exit;

        internal HubTab(CharPageTabButton button, string title)
        {
            this.button = button;
            Title = title;
            // OnEnter/OnExit are not public, so the delegates are bound once per tab.
            MethodInfo onEnter = AccessTools.Method(typeof(CharPageTabButton), "OnEnter");
            MethodInfo onExit = AccessTools.Method(typeof(CharPageTabButton), "OnExit");
            // A missing method leaves the delegate null, and hover then does nothing.
            enter = onEnter != null ? (Action)Delegate.CreateDelegate(typeof(Action), button, onEnter) : null;
            exit = onExit != null ? (Action)Delegate.CreateDelegate(typeof(Action), button, onExit) : null;
        }

        internal string Title { get; }

        /// <summary>
        /// Reads the button's private "button" field on every access; null when it is not found.
        /// </summary>
        internal LazyButton Lazy =>
            Traverse.Create(button).Field("button").GetValue<LazyButton>();

        /// <summary>
        /// Throws when the label or inner button field is missing, so a changed tab button fails
        /// loudly instead of showing an unlabelled tab. The separator is hidden on the last tab,
        /// and each click selects this tab's index.
        /// </summary>
        internal void Wire(GK2HubWindow window, int index, bool last)
        {
            Traverse traverse = Traverse.Create(button);
            (traverse.Field("label").GetValue<TextMeshProUGUI>() ?? throw new InvalidOperationException("CharPageTabButton.label not found")).text = Title;
            (traverse.Field("rightSeparator").GetValue<GameObject>())?.SetActive(!last);
            LazyButton lazy = Lazy ?? throw new InvalidOperationException("CharPageTabButton.button not found");
            lazy.onClick.AddListener(() => window.SelectTab(index));
            // Hover enter and exit effects run only while the button is interactable.
            lazy.onEnter.AddListener(() =>
            {
                if (lazy.interactable)
                {
                    enter?.Invoke();
                }
            });
            lazy.onExit.AddListener(() =>
            {
                if (lazy.interactable)
                {
                    exit?.Invoke();
                }
            });
        }

        internal void SetActive(bool active)
        {
            button.UpdateState(active);
        }

        /// <summary>
        /// Uses the button object's own active flag, so a tab counts as hidden after Hide even if
        /// its parent is active.
        /// </summary>
        internal bool Visible => button != null && button.gameObject.activeSelf;

        internal void Hide()
        {
            button.gameObject.SetActive(false);
        }
    }
}
