using System;
using System.Diagnostics;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelviRix
{
    /// <summary>
    /// The one global mod hub ("Keeper's Lantern"): every mod's settings, behind one
    /// button in the pause menu and one key (default J). Hosted by the copy of the kit
    /// that wins the service manager's election: Activate is handed to the manager at
    /// join and runs when this copy takes the role, which adds the pause-menu button.
    /// A failure hands the role back to the manager.
    /// </summary>
    internal static class HubHost
    {
        internal const string WindowName = "GK2HubWindow";
        internal const string PauseButtonName = "GK2HubPauseButton";
        /// <summary>Game action id of the toggle key.</summary>
        internal const int HubAction = 10001;
        internal const string Title = "Keeper's Lantern";

        internal static bool Active { get; private set; }
        internal static bool Failed { get; private set; }
        /// <summary>The toggle key.</summary>
        internal static KitKey Key => hubKey;

        private static GK2HubWindow window;
        private static int lastToggleFrame = -1;
        private static bool openedFromPause;
        private static bool rebuildDue;
        private static KitKey hubKey;
        private static bool sizeHooked;
        private static string lastPage;  // the last opened page

        // ------------------------------------------------------------ lifecycle

        /// <summary>
        /// Every copy joins the manager at load; the winner activates itself
        /// (or reports the failure and leaves the role to the next round).
        /// </summary>
        internal static void Join()
        {
            // Without a plugin object there is nothing to host the driver, so this copy neither
            // registers the key nor joins.
            if (Kit.Plugin == null) return;

            GameControls.Register(HubAction, KeyCode.J, () => Title);
            ServiceRegistry.JoinHub(Activate);
            Kit.Plugin.gameObject.AddComponent<HubDriver>();
        }

        private static void Activate()
        {
            // The manager may elect this copy again after a failure; the role is returned without
            // retrying.
            if (Failed)
            {
                // Hosting already failed this session: hand the role on again.
                ServiceRegistry.ReportHubFailure();
                return;
            }
            try
            {
                if (hubKey == null)
                    hubKey = Keys.Wrap(
                        GameControls.Register(HubAction, KeyCode.J, () => Title),
                        KeyGate.Typing | KeyGate.MainMenu,
                        "hub key (game action " + HubAction + ")");

                HubShortcuts.Load();

                // HubPausePatch lives in this assembly: apply it directly.
                (Patching.Harmony ?? new Harmony(Kit.Guid)).CreateClassProcessor(typeof(HubPausePatch)).Patch();
                // Guards against subscribing twice if Activate runs again without a failure; Fail
                // unsubscribes and clears it.
                if (!sizeHooked)
                {
                    // Rebuild on UI size or language change: both are fixed at build time.
                    GUIElements.OnWindowSizeTypeChanged += OnWindowSizeTypeChanged;
                    GameSettings.OnLanguageChanged += OnLanguageChanged;
                    sizeHooked = true;
                }
                // Set before the open callback is published, because OpenAt returns false while
                // Active is false.
                Active = true;
                ServiceRegistry.SetHubOpen((page, arg) => OpenAt(page, arg));
                Kit.Log.LogInfo($"{Kit.Name} hosts the mod hub (key {hubKey.Label}, pause menu).");
            }
            catch (Exception e)
            {
                Fail("start", e);
            }
        }

        /// <summary>
        /// Stop serving, leave the game untouched: a game-side failure degrades
        /// to "the hub is not there", never to a mod error. The window is torn down
        /// and the pause-menu buttons removed; the role is handed back to the
        /// service manager.
        /// </summary>
        internal static void Fail(string where, Exception ex)
        {
            // Fail runs once per session: later calls, including those from cleanup below, return
            // here.
            if (Failed) return;
            Failed = true;
            // Read before Active is cleared; pause buttons are searched for only if this copy had
            // been hosting.
            bool wasActive = Active;
            Active = false;
            Kit.Log.LogError($"The mod hub failed ({where}) - {Kit.Name} stops hosting it for this session; the game and the mod itself are unaffected. {ex}");
            var w = window;
            if (w != null && w.IsShown)
            {
                try { w.CloseCore(); }
                catch (Exception e) { Kit.Log.LogWarning("Closing the failed mod hub window threw: " + e.Message); }
            }
            // Off the window stack whatever IsShown says.
            if (w != null) ForceOffStack(w);
            try
            {
                if (sizeHooked)
                {
                    GUIElements.OnWindowSizeTypeChanged -= OnWindowSizeTypeChanged;
                    GameSettings.OnLanguageChanged -= OnLanguageChanged;
                    sizeHooked = false;
                }
                DestroyWindow();
                if (wasActive) foreach (var pause in UnityEngine.Object.FindObjectsByType<UIGamePauseWindow>(FindObjectsInactive.Include, FindObjectsSortMode.None)) RemovePauseButton(pause);
            }
            catch (Exception e) { Kit.Log.LogWarning("Cleaning up the mod hub failed too: " + e.Message); }
            // In its own try, so a failed cleanup still hands the role back.
            try { ServiceRegistry.ReportHubFailure(); }
            catch (Exception e) { Kit.Log.LogWarning("Handing the mod hub to another mod failed: " + e.Message); }
        }

        /// <summary>Off the stack and off the screen, whatever the window's bookkeeping says.</summary>
        internal static void ForceOffStack(LazyWindow<LazyWidgetDataBase> w)
        {
            if (w == null) return;
            try
            {
                if (LazyWindowsStackController.IsWindowOpened(w)) LazyWindowsStackController.RemoveFromStack(w);
            }
            catch (Exception e) { Kit.Log.LogWarning("Removing the mod hub window from the window stack threw: " + e.Message); }
            try { w.gameObject.SetActive(false); }
            catch (Exception e) { Kit.Log.LogWarning("Hiding the mod hub window threw: " + e.Message); }
        }

        // -------------------------------------------------------------- support

        /// <summary>
        /// Instantiate an object under an inactive staging parent, so its OnEnable
        /// does not run while it is being set up: ids are made unique, prepare runs,
        /// then it is parented under parent. Returns the same object
        /// GameObject.Instantiate would.
        /// </summary>
        internal static T InstantiateQuiet<T>(T source, Transform parent, string idPrefix, Action<GameObject> prepare = null) where T : UnityEngine.Object
        {
            var staging = new GameObject("GK2Hub_Staging", typeof(RectTransform));
            // Deactivated before anything is parented or instantiated under it, so the clone
            // starts out inactive in hierarchy.
            staging.SetActive(false);
            staging.transform.SetParent(parent, false);
            try
            {
                var clone = UnityEngine.Object.Instantiate(source, staging.transform, false);
                // T is either a Component or a GameObject; the cast goes through object because a
                // generic T cannot be cast to GameObject directly.
                var go = clone is Component c ? c.gameObject : (GameObject)(object)clone;
                UniqueIds(go, idPrefix);
                prepare?.Invoke(go);
                go.transform.SetParent(parent, false);
                return clone;
            }
            finally
            {
                // On success the clone has already been moved under parent, so only the empty
                // staging object goes. If UniqueIds or prepare throws, the clone is still under
                // staging and is destroyed with it.
                UnityEngine.Object.DestroyImmediate(staging);
            }
        }

        /// <summary>
        /// Give every LazyButton under go that has an id a fresh one: a copy keeps
        /// its source's. A button registered under the old id is registered again
        /// under the new one.
        /// </summary>
        internal static void UniqueIds(GameObject go, string idPrefix)
        {
            foreach (var el in go.GetComponentsInChildren<LazyButton>(true))
            {
                if (string.IsNullOrEmpty(el.LazyUIElementId)) continue;
                // Unregistered under the old id before it changes, and registered again only if it
                // had been registered, so no entry is left under the source's id.
                bool was = LazyUIElementManager.TryUnregisterElement(el);
                // Example: prefix "fenvera_hub_pause" and a child named "Label" give
                // "fenvera_hub_pause_Label".
                el.LazyUIElementId = idPrefix + "_" + el.gameObject.name;
                if (was) LazyUIElementManager.TryRegisterElement(el);
            }
        }

        internal static void Tick()
        {
            // A rebuild that was due while the window was shown runs once it is closed.
            if (rebuildDue && window != null && !window.IsShown) DestroyWindow();
            // A wheel failure is handled by WheelHost.Fail and does not stop the hub.
            try { WheelHost.Tick(); }
            catch (Exception e) { WheelHost.Fail("update", e); }
            // Open and RequestClose stamp lastToggleFrame, so a key-down in the same frame as an
            // open or close cannot undo it straight away.
            if (hubKey == null || !HubShortcuts.HubKeyOn || !hubKey.IsDown() || Time.frameCount == lastToggleFrame) return;
            if (window != null && window.IsShown)
            {
                // Only while the hub itself is on top.
                if (window.IsTop) RequestClose(false);
                return;
            }
            // Only opening needs the keeper free; closing by key does not.
            if (!KeeperFree()) return;
            Open(false);
        }

        /// <summary>
        /// The keeper is free to act: world input not blocked and the player's
        /// controls enabled.
        /// </summary>
        private static bool KeeperFree()
        {
            if (Keys.IsBlocked(KeyGate.World)) return false;
            var mg = MainGame.Instance;
            // PlayerController is read only while a MainGame instance exists.
            var pc = mg != null ? MainGame.PlayerController : null;
            return pc != null && pc.IsControlsEnabled;
        }

        internal static bool Open(bool fromPause) => Open(fromPause, null, null);

        /// <summary>Focus a page by name, opening the hub if needed.</summary>
        private static bool OpenAt(string page, object arg)
        {
            if (!Active) return false;
            // Already open: just move the focus.
            if (window != null && window.IsShown)
            {
                try
                {
                    // The result comes from IsActivePage, not from SelectPage, so it reports where
                    // the window actually ended up.
                    if (window.SelectPage(page)) window.FocusActivePage(page, arg);
                    return window.IsActivePage(page);
                }
                catch (Exception e) { Fail("open at a page", e); return false; }
            }
            // True only if the window opened and landed on the requested page; opening on the
            // fallback page counts as false.
            return Open(false, page, arg)
                && window != null && window.IsShown && window.IsActivePage(page);
        }

        private static bool Open(bool fromPause, string page, object arg)
        {
            if (!Active) return false;
            try
            {
                var gui = GUIElements.Instance;
                // Rebuild a closed window whose content size no longer fits the screen.
                if (window != null && !window.IsShown && gui != null
                    && window.ContentSize != HubWindowBuilder.ContentSizeNow(gui))
                {
                    Diag.Log($"Hub: the screen changed (content {window.ContentSize} -> {HubWindowBuilder.ContentSizeNow(gui)}); the window is rebuilt.");
                    DestroyWindow();
                }
                // A new build already matches the current size and language, so the pending
                // rebuild is dropped. The last page is restored only when no page is asked for.
                if (window == null) { window = HubWindowBuilder.Build(); rebuildDue = false; if (page == null && lastPage != null) window.SelectPage(lastPage); }
                // An unknown page falls back to null, so the window opens where it was and arg is
                // dropped.
                if (page != null && !window.SelectPage(page))
                {
                    Diag.Log($"Hub: no page {page} (its mod failed or its host is older); opening where it was.");
                    page = null;
                }
                openedFromPause = fromPause;
                var sw = Stopwatch.StartNew();
                window.Open(null);
                window.RefreshDynamic();
                if (page != null)
                {
                    if (window.IsActivePage(page)) window.FocusActivePage(page, arg);
                    else Diag.Log($"Hub: page {page} failed while opening; its argument goes to no other page.");
                }
                lastToggleFrame = Time.frameCount;
                Diag.Log($"Hub opened ({(fromPause ? "pause menu" : page != null ? "page " + page : "key " + hubKey?.Label)}) in {sw.ElapsedMilliseconds} ms, frame {Time.frameCount}, at {Time.realtimeSinceStartup:0.00} s.");
                return true;
            }
            catch (Exception e) { Fail("open", e); return false; }
        }

        /// <param name="fromBack">Closed by the back key: its key-down is cleared unless the pause menu is reopened.</param>
        internal static void RequestClose(bool fromBack)
        {
            try
            {
                var w = window;
                if (w == null || !w.IsShown) return;
                // Read and cleared first, so a later open from the key does not reopen the pause
                // menu.
                bool reopenPause = openedFromPause;
                openedFromPause = false;
                if (reopenPause) LazyUI.GetWindow<UIGamePauseWindow>()?.Open(null);
                w.CloseCore();
                // Skipped when the pause menu is reopened, since the key-down is then left to it.
                if (fromBack && !reopenPause) LazyInput.ClearKeyDown(GameKey.InGameMenu);
                lastToggleFrame = Time.frameCount;
                Diag.Log($"Hub closed ({(fromBack ? "back" : "button/key")}{(reopenPause ? ", pause menu reopened" : "")}), frame {Time.frameCount}.");
                // A change that came while the window was shown: rebuilt now.
                if (rebuildDue) DestroyWindow();
            }
            catch (Exception e) { Fail("close", e); }
        }

        private static void OnWindowSizeTypeChanged(UIWindowSizeType type)
        {
            RebuildLater("UI size changed to " + type);
        }

        private static void OnLanguageChanged()
        {
            RebuildLater("language changed to " + LLBase.CurrentLang);
        }

        private static void RebuildLater(string why)
        {
            try
            {
                Diag.Log($"{why}: the hub window is rebuilt {(window != null && window.IsShown ? "when it closes" : "on the next open")}.");
                rebuildDue = true;
                WheelHost.RequestRebuild();
                // A closed window is dropped now; a shown one keeps rebuildDue and is dropped when
                // it closes (RequestClose or Tick).
                if (window != null && !window.IsShown) DestroyWindow();   // next open rebuilds
            }
            catch (Exception e) { Fail(why, e); }
        }

        /// <summary>Remembers the last opened page.</summary>
        internal static void RememberPage(string page) { lastPage = page; }

        // --------------------------------------------------- window bodies

        /// <summary>
        /// Tear down the pages, then deactivate and destroy the window; the next
        /// open builds a new one.
        /// </summary>
        private static void DestroyWindow()
        {
            var w = window;
            if (w != null)
            {
                w.TeardownPages();
                var go = w.gameObject;
                // Destroy only takes effect after the current frame, so the old window is renamed
                // to keep lookups by name from finding it meanwhile, and deactivated so it leaves
                // the screen at once.
                go.name = "GK2HubWindow_old";
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            window = null;
            rebuildDue = false;
        }

        // -------------------------------------------------- pause menu button

        /// <summary>
        /// The pause-menu button: a clone of the game's own Settings button, placed
        /// right below it, captioned with the hub's title and wired to open the hub.
        /// </summary>
        internal static void EnsurePauseButton(UIGamePauseWindow pause, bool afterOpen)
        {
            if (!Active) return;  // hosting failed this session: keep to the game's own menu
            try
            {
                var settings = HarmonyLib.Traverse.Create(pause).Field("settingsBtn")
                    .GetValue<LazyButton>();
                if (settings == null)
                {
                    Kit.WarnOnce("MelviRix.hub.settingsBtn",
                        "UIGamePauseWindow.settingsBtn not found (game update?): the mod hub has no pause-menu entry; key "
                        + hubKey?.Label + " still opens it.");
                    return;
                }
                var parent = settings.transform.parent;
                var existing = parent.Find(PauseButtonName);
                bool built = false;
                // Found by name: an object with our name but without our marker is discarded.
                if (existing != null && existing.GetComponent<HubPauseMarker>() == null)
                {
                    Discard(existing.gameObject);
                    existing = null;
                }
                if (existing == null)
                {
                    var go = InstantiateQuiet(settings.gameObject, parent, "fenvera_hub_pause");
                    go.name = PauseButtonName;
                    go.AddComponent<HubPauseMarker>();
                    // Localization is switched off on the clone so the Title caption set below is
                    // kept.
                    foreach (var l in go.GetComponentsInChildren<LocalizedLabel>(true))
                        l.IgnoreLocalize = true;
                    var texts = go.GetComponentInChildren<TMP_Text>(true);
                    if (texts != null) texts.text = Title;
                    existing = go.transform;
                    built = true;
                }
                // Directly under Settings.
                int want = settings.transform.GetSiblingIndex() + 1;
                if (existing.GetSiblingIndex() != want) existing.SetSiblingIndex(want);
                var button = existing.GetComponent<LazyButton>();
                var marker = existing.GetComponent<HubPauseMarker>();
                // A clone starts with Wired null, so it is always wired once; later calls rewire
                // only if onClick was replaced by another event.
                if (marker.Wired != button.onClick)
                {
                    button.onClick = new Button.ButtonClickedEvent();
                    // The closure captures this pause window; a button found on another instance
                    // is rewired through the check above.
                    button.onClick.AddListener(() => OnPauseButton(pause));   // the clone's handlers are gone (no copying onClick)
                    button.SetCallbacksIntoGamepadNavigationItem();
                    marker.Wired = button.onClick;
                }
                if (afterOpen)
                {
                    // The menu grew by one row: refit it.
                    UIExtensions.RefreshContentFitter((RectTransform)pause.transform);
                    // A new button: reinit the gamepad navigation items.
                    if (built) pause.GetComponent<GamepadNavigationController>()?.ReinitItems(
                        LazyInput.IsGamepadActive, null, null);
                }
                if (built) Diag.Log($"Hub pause button inserted at sibling index {existing.GetSiblingIndex()} (Settings at {settings.transform.GetSiblingIndex()}), after {(afterOpen ? "Open" : "Init")}.");
            }
            catch (Exception e) { Fail("pause menu entry", e); }
        }

        private static void OnPauseButton(UIGamePauseWindow pause)
        {
            if (!Active) return;  // hosting failed this session
            // The pause menu closes only if the hub actually opened; otherwise it stays as it was.
            if (Open(fromPause: true))
            {
                try { pause.Close(); }
                catch (Exception e) { Fail("leaving the pause menu", e); }
            }
        }

        private static void RemovePauseButton(UIGamePauseWindow pause)
        {
            var settings = HarmonyLib.Traverse.Create(pause).Field("settingsBtn")
                .GetValue<LazyButton>();
            var existing = settings != null ? settings.transform.parent.Find(PauseButtonName) : null;
            if (existing != null && existing.GetComponent<HubPauseMarker>() != null)
            {
                Discard(existing.gameObject);
                UIExtensions.RefreshContentFitter((RectTransform)pause.transform);
            }
        }

        private static void Discard(GameObject go)
        {
            // Destroy is deferred to the end of the frame, so the name is changed first; otherwise
            // parent.Find(PauseButtonName) in the same frame would still return this object and
            // the new button would be skipped.
            go.name += "_old";
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>Marks the hub's pause button.</summary>
    internal sealed class HubPauseMarker : MonoBehaviour
    {
        /// <summary>The click event this kit wired, to tell whether the button still needs wiring.</summary>
        internal Button.ButtonClickedEvent Wired;
    }

    /// <summary>The hub's per-frame driver: the election, then the host's tick
    /// while this copy hosts the hub.</summary>
    internal sealed class HubDriver : MonoBehaviour
    {
        private void Update()
        {
            try { ServiceRegistry.ElectHubIfNeeded(); }
            catch (Exception e)
            {
                HubHost.Fail("election", e);
                // Disabling the driver stops both the election and the ticks for this copy.
                enabled = false;
                return;
            }
            if (!HubHost.Active) return;
            try { HubHost.Tick(); }
            catch (Exception e) { HubHost.Fail("update", e); }
        }
    }

    [KitServicePatch]
    [HarmonyPatch(typeof(UIGamePauseWindow))]
    internal static class HubPausePatch
    {
        /// <summary>
        /// After Init the button is placed without refitting the menu; refitting waits for Open.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(nameof(UIGamePauseWindow.Init))]
        private static void InitPostfix(UIGamePauseWindow __instance) =>
            HubHost.EnsurePauseButton(__instance, false);

        /// <summary>After Open: the button is ensured and the menu refitted.</summary>
        [HarmonyPostfix, HarmonyPatch(nameof(UIGamePauseWindow.Open))]
        private static void OpenPostfix(UIGamePauseWindow __instance) =>
            HubHost.EnsurePauseButton(__instance, true);
    }
}
