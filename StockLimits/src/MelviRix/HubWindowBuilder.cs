/*
 * Builds the mod hub window out of copies of stock game UI. Build clones the settings window's
 * frame under the interface root, empties its Content and gives it the size from ContentSizeNow,
 * then adds the mod pages, a tab row copied from the journal, the settings and collection pages
 * and a hint label. Build first removes any earlier hub and builds the new one while it is
 * inactive. If anything throws, it tears down the tabs already built and destroys the window
 * before rethrowing. The internal helpers build controls in the same way: Place uses top-left
 * anchoring with y measured downward, and copied pieces lose their adaptive components and nested
 * canvases. Text styles are looked up by name through a static cache that is rebuilt by a full
 * rescan whenever a lookup misses.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelviRix
{
    // The mod hub window, built from stock pieces: a copy of the settings window's GenericWindowLayout under the interface root,
    // whose Content takes the computed size and whose header supplies the close button.
    // Mod pages live as children of the content.
    internal static class HubWindowBuilder
    {
        /// <summary>
        /// Content size for the Big window size type; ContentSizeNow may shrink it to fit the
        /// interface area.
        /// </summary>
        private static readonly Vector2 BigContent = new Vector2(614f, 362f);
        private static readonly Vector2 SmallContent = new Vector2(572f, 310f);
        // text styles indexed by style name
        private static readonly Dictionary<string, TextStyle> styles =
            new Dictionary<string, TextStyle>(StringComparer.Ordinal);
        internal const string TabRowName = "GK2Hub_Tabs"; // the tab row instantiated from the journal's
        /// <summary>
        /// PageArea subtracts this band height and the gap below it, so each page ends 24px above
        /// Content's bottom and the hint takes the last 16px; with a 362px-high Content, pages are
        /// 338px high and the hint starts at y=346.
        /// </summary>
        private const float HintHeight = 16f;
        private const float HintGap = 8f;

        /// <summary>
        /// Reads the GUIElements' private uiFitter field through Harmony's Traverse and falls back
        /// to gui.Root when that yields null.
        /// </summary>
        private static Transform UiRoot(GUIElements gui)
            => Traverse.Create(gui).Field("uiFitter").GetValue<UIFitter>()?.transform ?? gui.Root;

        // The window's Content rectangle for the current size: 614x362 (big) / 572x310 (small), each capped so the whole window (Content plus 48x70 of frame) stays inside the interface area
        internal static Vector2 ContentSizeNow(GUIElements gui)
        {
            // The size type picks the base size. A root that is not a RectTransform, or that has
            // zero width or height, leaves it uncapped.
            Vector2 content = gui.UIWindowSizeType == UIWindowSizeType.Small ? SmallContent : BigContent;
            RectTransform area = UiRoot(gui) as RectTransform;
            if (area != null && area.rect.height > 0 && area.rect.width > 0)
            {
                // The extra 8px is a margin beyond the frame. Example: a 600x400 area in Big mode
                // gives min(614, floor(600-56)=544) by min(362, floor(400-78)=322), so 544x322.
                content = new Vector2(
                    Mathf.Min(content.x, Mathf.Floor(area.rect.width - 48f - 8f)),
                    Mathf.Min(content.y, Mathf.Floor(area.rect.height - 70f - 8f)));
            }
            return content;
        }

        // the settings window's frame: frames without Content or the close button are skipped
        internal static GenericWindowLayout PickFrame(UIGameSettingsWindow settings)
        {
            // The first GenericWindowLayout under the settings window, inactive ones included, is
            // preferred when it has both parts Build needs.
            GenericWindowLayout popup = settings.GetComponentInChildren<GenericWindowLayout>(true);
            if (popup != null && FrameFits(popup.transform)) return popup;
            // FindObjectsOfTypeAll also returns inactive and non-scene instances. The first one
            // that fits, other than the rejected popup, is used.
            foreach (GenericWindowLayout found in Resources.FindObjectsOfTypeAll<GenericWindowLayout>())
            {
                if (found != null && found != popup && FrameFits(found.transform))
                {
                    Diag.Log("Hub: the settings window's frame lacks Content or its header, using the frame of "
                        + found.transform.root.name + "/" + found.name + ".");
                    return found;
                }
            }
            // This can be null, or a frame lacking the needed parts; Build then throws, either at
            // once or when it looks for Content or CloseButton.
            return popup; // last resort
        }

        /// <summary>
        /// Checks exactly the two paths Build later requires: a RectTransform named Content, and a
        /// LazyButton at Frame/HeaderGroup/CloseButton.
        /// </summary>
        private static bool FrameFits(Transform frame)
            => frame.Find("Content") is RectTransform && frame.Find("Frame/HeaderGroup/CloseButton")?.GetComponent<LazyButton>() != null;

        internal static GK2HubWindow Build()
        {
            // GUIElements, the settings window and a frame are all checked before any object is
            // created, so a failure here leaves nothing behind to clean up.
            GUIElements gui = GUIElements.Instance
                ?? throw new InvalidOperationException("GUIElements not found");
            Transform root = UiRoot(gui);
            bool small = gui.UIWindowSizeType == UIWindowSizeType.Small;
            Vector2 content = ContentSizeNow(gui);
            UIGameSettingsWindow settings = LazyUI.GetWindow<UIGameSettingsWindow>()
                ?? throw new InvalidOperationException("settings window not available");
            GenericWindowLayout popup = PickFrame(settings)
                ?? throw new InvalidOperationException("settings window has no GenericWindowLayout");
            // Optional: when the settings window has no BgShadow child, the hub is built without a
            // background copy.
            Transform shadow = settings.transform.Find("BgShadow");

            // a leftover hub is never reused in place
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                if (child.name != "GK2HubWindow") continue;
                HubHost.ForceOffStack(child.GetComponent<LazyWindow<LazyWidgetDataBase>>());
                child.name += "_old"; // frees the name for rebuilds even while the destroy is pending end of frame
                // Deactivating hides the old hub and stops its input right away, since Destroy
                // only takes effect at the end of the frame.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // built inactive, activated before the window component is added
            GameObject window = new GameObject("GK2HubWindow", typeof(RectTransform));
            // While the object is inactive, the components added below do not run their enable
            // callbacks until the hierarchy is complete.
            window.SetActive(false);
            window.layer = settings.gameObject.layer;
            // The window is parented without keeping its world position, and its zero offsets with
            // 0..1 anchors make it stretch over the whole interface root.
            window.transform.SetParent(root, false);
            RectTransform rt = window.transform as RectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // The window's own Canvas and GraphicRaycaster are the only ones RemoveNestedCanvases
            // keeps.
            window.AddComponent<Canvas>();
            window.AddComponent<GraphicRaycaster>();
            // LazyUI escape-closes through a GamepadNavigationController
            GamepadNavigationController nav = window.AddComponent<GamepadNavigationController>();
            // Starts with an empty list of navigation group sources on the controller that
            // FollowFocus later hooks into.
            nav.navigationGroupSources = new List<GamepadNavigationController.NavigationGroupSource>();
            nav.useGridSkippedIfListEmpty = true;

            // Declared outside the try block so that the catch can tear down every mod tab that
            // was built successfully.
            List<(HubModTabView tab, RectTransform area)> pages = new List<(HubModTabView tab, RectTransform area)>();
            try
            {
                // a copy of the game dialog background under the frame
                if (shadow != null)
                {
                    UnityEngine.Object.Instantiate(shadow.gameObject, window.transform, false).name = "BgShadow";
                }
                // The frame copy goes after the shadow copy among the window's children, so it
                // draws on top of the shadow.
                GameObject layout = UnityEngine.Object.Instantiate(popup.gameObject, window.transform, false);
                layout.name = "GenericWIndowLayout"; // stock child name (typo kept) for stock helpers that search by it
                HubHost.UniqueIds(layout, "fenvera_hub");
                layout.SetActive(true);

                RectTransform frameContent = layout.transform.Find("Content") as RectTransform
                    ?? throw new InvalidOperationException("frame has no Content");
                // Content's stock children are destroyed immediately, not at frame end, so only
                // the pages added below ever sit under it.
                for (int i = frameContent.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(frameContent.GetChild(i).gameObject);
                // Without the fitter and the layout group, Content keeps the fixed size set next,
                // and pages positioned by Place are not rearranged.
                foreach (ContentSizeFitter fitter in frameContent.GetComponents<ContentSizeFitter>()) UnityEngine.Object.DestroyImmediate(fitter);
                foreach (VerticalLayoutGroup group in frameContent.GetComponents<VerticalLayoutGroup>()) UnityEngine.Object.DestroyImmediate(group);
                frameContent.sizeDelta = content;

                // onlySelf is false, so the adaptive components are stripped from the whole
                // window, shadow copy included.
                DestroyAll<LazyPlatformDependentElement>(window, false);
                DestroyAll<LocalizedSize>(window, false);

                Transform headerGroup = layout.transform.Find("Frame/HeaderGroup")
                    ?? throw new InvalidOperationException("frame has no HeaderGroup");
                LazyButton closeButton = headerGroup.Find("CloseButton")?.GetComponent<LazyButton>()
                    ?? throw new InvalidOperationException("frame has no CloseButton");
                TMP_Text header = headerGroup.Find("Header")?.GetComponent<TMP_Text>();

                window.SetActive(true);
                GK2HubWindow hub = window.AddComponent<GK2HubWindow>();
                // The hub gets the close button and the content size before any page or tab is
                // added to it.
                hub.Setup(closeButton, content);
                GamepadNavigationController parentNav = window.GetComponent<GamepadNavigationController>();
                foreach (HubModTabView tab in HubTabs.All())
                {
                    RectTransform area = PageArea(frameContent, "GK2Hub_Page_" + tab.Key);
                    // A tab whose Build returns false is torn down at once and its area destroyed,
                    // so pages holds only working mod pages.
                    if (tab.Build(area, parentNav, hub.ReinitFromPage)) pages.Add((tab, area));
                    else { tab.Teardown(); UnityEngine.Object.DestroyImmediate(area.gameObject); }
                }

                // tabs only when the journal's tab row instantiated: otherwise the title stays
                List<string> titles = new List<string>();
                // Title order is mod pages, then settings, then all. Tab index i therefore matches
                // the order in which pages are added: the mod pages below, then the settings and
                // collection pages in BuildPages.
                foreach ((HubModTabView tab, RectTransform _) in pages) titles.Add(tab.Title());
                titles.Add(HubStrings.Get("tab_settings"));
                titles.Add(HubStrings.Get("tab_all"));
                bool withCollection = BuildTabs(hub, headerGroup, closeButton.transform, titles.ToArray());
                // Without a tab row the mod pages could not be reached, so they are torn down and
                // dropped. BuildPages then skips the collection page as well.
                if (!withCollection)
                {
                    foreach ((HubModTabView tab, RectTransform area) in pages) { tab.Teardown(); UnityEngine.Object.DestroyImmediate(area.gameObject); }
                    pages.Clear();
                }
                foreach ((HubModTabView tab, RectTransform area) in pages)
                {
                    // Each surviving mod page is registered under its tab key together with its
                    // tab view.
                    hub.AddPage(area.gameObject, tab.Key, tab);
                }

                if (header != null)
                {
                    // The header keeps a fixed title, shown only when there is no tab row to take
                    // its place.
                    header.text = "Keeper's Lantern";
                    header.gameObject.SetActive(!withCollection);
                }
                BuildPages(hub, frameContent, header, withCollection);

                // Runs after every copied piece is in place, so any Canvas brought in by a copy is
                // removed.
                RemoveNestedCanvases(window);

                // copied stock labels must not pick up game-string refreshes: our texts are fixed UI
                foreach (LocalizedLabel loc in window.GetComponentsInChildren<LocalizedLabel>(true))
                {
                    loc.IgnoreLocalize = true;
                }

                // Init runs only after the close button, pages, tabs and hint have all been handed
                // to the hub.
                hub.Init();
                if (nav != null)
                {
                    foreach (ScrollRect list in window.GetComponentsInChildren<ScrollRect>(true))
                    {
                        // Scroll lists inside a mod page's area are skipped; every other scroll
                        // list under the window follows gamepad focus.
                        if (!pages.Exists(p => list.transform.IsChildOf(p.area))) FollowFocus(list, nav);
                    }
                }
                // The logged window size is the content size plus the 48x70 frame that
                // ContentSizeNow allows for.
                Diag.Log($"Hub window built under {root.name}: {(small ? "Small" : "Big")} mode, content {content.x}x{content.y}, window {content.x + 48f}x{content.y + 70f}, tabs from the journal: {withCollection}, mod pages: {pages.Count}.");
                return hub;
            }
            catch
            {
                // Cleanup mirrors the success path: tabs first, then the window is hidden and
                // destroyed. The rethrow hands the original error to the caller.
                foreach ((HubModTabView tab, RectTransform _) in pages) tab.Teardown();
                window.SetActive(false);
                UnityEngine.Object.Destroy(window);
                throw;
            }
        }

        // tabs in the header, copied from the journal's tab row
        private static bool BuildTabs(GK2HubWindow window, Transform header, Transform closeButton, string[] titles)
        {
            try
            {
                CharacterWindow journal = LazyUI.GetWindow<CharacterWindow>();
                Traverse j = Traverse.Create(journal);
                GameObject tabPrefab = j.Field("charPageTabButtonParent").GetValue<GameObject>();
                CharPageTabButton button = j.Field("charPageTabButtonPrefab").GetValue<CharPageTabButton>();
                if (journal == null || tabPrefab == null || button == null
                    || button.transform.parent != tabPrefab.transform)
                {
                    Kit.WarnOnce("MelviRix.hub.tabs", "The journal's tab row has an unexpected layout (game update?): the hub shows a title instead of tabs.");
                    return false;
                }
                // The copy has the same child order as the original, so this index locates the
                // copied button.
                int tabIndex = button.transform.GetSiblingIndex();
                GameObject row = HubHost.InstantiateQuiet(tabPrefab, header, "fenvera_hub_tabs", null);
                row.name = TabRowName;
                // Taking the close button's index pushes the close button one step right, so the
                // row sits just before it.
                row.transform.SetSiblingIndex(closeButton.GetSiblingIndex()); // placed before the close button
                CharPageTabButton tab = row.transform.GetChild(tabIndex).GetComponent<CharPageTabButton>();
                List<GameObject> extraTabs = new List<GameObject>();
                // Every tab button in the copy except the template, inactive ones included, is
                // collected and then destroyed.
                foreach (CharPageTabButton other in row.GetComponentsInChildren<CharPageTabButton>(true))
                    if (other != tab) extraTabs.Add(other.gameObject);
                foreach (GameObject other in extraTabs) UnityEngine.Object.DestroyImmediate(other);
                tab.gameObject.SetActive(false); // hidden template for the copies
                for (int i = 0; i < titles.Length; i++)
                {
                    // Each title gets a fresh copy of the hidden template, activated under the
                    // row. Its index i is both its tab number and its position in the titles
                    // array.
                    CharPageTabButton copy = HubHost.InstantiateQuiet(tab, row.transform, "fenvera_hub_tab" + i, null);
                    copy.name = "GK2Hub_Tab_" + i;
                    copy.gameObject.SetActive(true);
                    HubTab mine = new HubTab(copy, titles[i]);
                    // The last flag is true only for the final title, which is the "all"
                    // collection tab.
                    mine.Wire(window, i, i == titles.Length - 1);
                    window.AddTab(mine);
                }
                // the journal's gamepad tab-switch helper icons
                TMP_Text next = row.transform.Find("NextTabGamepadHelper")?.GetComponent<TMP_Text>();
                TMP_Text previous = row.transform.Find("PrevTabGamepadHelper")?.GetComponent<TMP_Text>();
                // Both helpers are moved behind the copied tabs. Because previous moves last, it
                // ends up after next.
                next?.transform.SetAsLastSibling();
                previous?.transform.SetAsLastSibling();
                window.SetTabHelpers(next, previous);
                ((RectTransform)row.transform).RefreshContentFitter();
                return true;
            }
            catch (Exception error)
            {
                // Any failure while reading the journal or copying the row makes the hub fall back
                // to the plain title. The warning is logged only once per key.
                Kit.WarnOnce("MelviRix.hub.tabs", "The hub's tab row could not be built: the hub shows a title instead of tabs. " + error.Message);
                return false;
            }
        }

        // one plain page rectangle under the content
        private static RectTransform PageArea(RectTransform content, string name)
        {
            GameObject area = new GameObject(name, typeof(RectTransform));
            area.transform.SetParent(content, false);
            RectTransform rect = area.transform as RectTransform;
            // Example: a 614x362 Content gives a page of 614x338 at its top-left corner.
            Place(rect, 0, 0, content.sizeDelta.x, content.sizeDelta.y - HintHeight - HintGap); // above the hint band
            return rect;
        }

        /// <summary>
        /// Registers the settings page and, when tabs exist, the collection page, then adds the
        /// hint label. Registration order here continues the title order Build uses for the tab
        /// row.
        /// </summary>
        private static void BuildPages(GK2HubWindow window, RectTransform content, TMP_Text sample, bool withCollection)
        {
            // Creates a page area and registers it with the hub under the given key, with no tab
            // view attached.
            RectTransform Area(string name, string key)
            {
                RectTransform rect = PageArea(content, name);
                window.AddPage(rect.gameObject, key, null);
                return rect;
            }
            HubSettingsPage settings = HubSettingsPage.Build(Area("GK2Hub_Settings", "~settings"), sample);
            // HubSettingsPage.Build may return null; SetSettingsPage is still called with the
            // result.
            if (settings != null) settings.Window = window;
            window.SetSettingsPage(settings);
            if (withCollection) window.SetCollectionPage(HubCollectionPage.Build(Area("GK2Hub_Collection", "~all"), sample));

            TMP_Text hint = Label(content, "GK2Hub_Hint", "small_font-regular_text_3", sample, TextAlignmentOptions.Center);
            // The hint fills the bottom band of Content; with a 362px-high Content it is placed at
            // y=346 and is 16px high.
            Place(hint.transform as RectTransform, 0, content.sizeDelta.y - HintHeight, content.sizeDelta.x, HintHeight);
            window.SetHint(hint);
        }

        // the shared scroll area: mask viewport with overscroll, a content root to fill, the given wheel step
        internal static RectTransform ScrollList(RectTransform area, string name, float top, float wheelStep)
        {
            // Placed below the given top offset and filling the rest of the area: a 614x338 area
            // with top 40 yields a 614x298 scroll rect at y=40.
            GameObject scrollGo = new GameObject(name, typeof(RectTransform));
            scrollGo.transform.SetParent(area, false);
            Place(scrollGo.transform as RectTransform, 0, top, area.sizeDelta.x, area.sizeDelta.y - top);
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            // the viewport overscrolls 6px sideways so buttons at the row ends stay reachable
            viewport.GetComponent<RectMask2D>().padding = new Vector4(-6, 0, -6, 0);
            viewport.transform.SetParent(scrollGo.transform, false);
            RectTransform vp = viewport.transform as RectTransform;
            vp.anchorMin = Vector2.zero; vp.anchorMax = Vector2.one;
            vp.offsetMin = Vector2.zero; vp.offsetMax = Vector2.zero;
            // The transparent Image gives the viewport a raycast target, so the wheel and drag hit
            // anywhere inside it, not only on rows.
            viewport.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            RectTransform contentRect = content.transform as RectTransform;
            // Content is anchored to the viewport's top edge, stretches across its width and has
            // its pivot at the top, so anchoredPosition.y is the scroll offset, with 0 meaning
            // scrolled to the top. Its height is left for the caller to set.
            contentRect.anchorMin = new Vector2(0, 1); contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            contentRect.anchoredPosition = Vector2.zero;
            ScrollRect scroll = scrollGo.AddComponent<ScrollRect>();
            scroll.viewport = vp;
            scroll.content = contentRect;
            scroll.horizontal = false;
            // Clamped movement stops at the ends without elastic bounce.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = wheelStep;
            // no momentum
            scroll.inertia = false;
            return contentRect;
        }

        // gamepad highlight following: scroll the list so a focused descendant stays in view, snapping pixel-aligned
        internal static void FollowFocus(ScrollRect list, GamepadNavigationController nav)
        {
            // Adds one handler to the controller per call. It ignores items outside this list's
            // content.
            nav.OnFocusedItemChanged += delegate (GamepadNavigationItem item)
            {
                try
                {
                    RectTransform content = list.content;
                    RectTransform viewport = list.viewport;
                    if (item == null || content == null || viewport == null
                        || !item.transform.IsChildOf(content)) return;
                    Vector3[] corners = new Vector3[4];
                    (item.transform as RectTransform).GetWorldCorners(corners);
                    // corners[1] is the item's top-left and corners[0] its bottom-left, so these
                    // are its top and bottom edges, both in content space.
                    float topEdge = content.InverseTransformPoint(corners[1]).y;
                    float bottomEdge = content.InverseTransformPoint(corners[0]).y;
                    // Scroll offsets are distances from the content's top. -bottomEdge is how far
                    // down the item ends, and the visible band runs from desired to
                    // desired+height.
                    float height = viewport.rect.height;
                    float desired = content.anchoredPosition.y;
                    // If the item's bottom plus 6px falls below the view, scroll so it sits 6px
                    // above the bottom. Example: height 300, offset 0, item from -310 to -350
                    // gives 356 > 300, so desired becomes 56.
                    if (-bottomEdge + 6 > desired + height) desired = -bottomEdge + 6 - height;
                    // Applied second, so the top edge, with 28px of room above it, wins when the
                    // item is taller than the view.
                    if (-topEdge - 28 < desired) desired = -topEdge - 28;
                    // Keeps the offset between the top and the last full view; content shorter
                    // than the viewport stays at 0.
                    desired = Mathf.Clamp(desired, 0, Mathf.Max(0, content.rect.height - height));
                    if (!Mathf.Approximately(desired, content.anchoredPosition.y))
                    {
                        // Stops any remaining scroll velocity before the offset is set to a whole
                        // pixel.
                        list.StopMovement();
                        content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Round(desired));
                    }
                }
                catch (Exception error)
                {
                    Kit.WarnOnce("MelviRix.hub.follow", "The mod hub could not scroll to the focused row: " + error.Message);
                }
            };
        }

        // copies keep the original's adaptive components: they are removed here and their language offsets undone
        internal static void StripAdaptiveComponents(GameObject go)
        {
            // Platform-dependent and localized-size components are removed from the object and all
            // its descendants.
            DestroyAll<LazyPlatformDependentElement>(go, false);
            DestroyAll<LocalizedSize>(go, false);
            // For each language offset, the pre-offset value is read from the component's private
            // fields and restored, and then the component is destroyed.
            foreach (LocalizedVerticalOffset verticalOffset in go.GetComponentsInChildren<LocalizedVerticalOffset>(true))
            {
                try
                {
                    Traverse v = Traverse.Create(verticalOffset);
                    // With font extra settings the offset lives in the label's margin, so the
                    // stored margin, if any, is restored.
                    if (v.Field("useFontExtraSettings").GetValue<bool>())
                    {
                        Vector4? original = v.Field("originalMargin").GetValue<Vector4?>();
                        TMP_Text label = verticalOffset.GetComponent<TMP_Text>();
                        if (original.HasValue && label != null) label.margin = original.Value;
                    }
                    else if (v.Field("originalStored").GetValue<bool>())
                    {
                        RectTransform rt = verticalOffset.transform as RectTransform;
                        if (rt != null)
                        {
                            float original = v.Field("originalValue").GetValue<float>();
                            // When the rect is stretched vertically, the offset was applied to
                            // offsetMax.y; otherwise it was applied to anchoredPosition.y.
                            if (rt.anchorMin.y != rt.anchorMax.y) rt.offsetMax = new Vector2(rt.offsetMax.x, original);
                            else rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, original);
                        }
                    }
                }
                catch (Exception error)
                {
                    Kit.WarnOnce("Hub.verticalOffset", "A copied label's language offset could not be undone (game update?); CJK text may sit a little high. " + error.Message);
                }
                // The component is destroyed even when restoring failed, so it cannot apply its
                // offset again.
                UnityEngine.Object.DestroyImmediate(verticalOffset);
            }
            // copied labels keep their own text on language changes
            foreach (LocalizedLabel label in go.GetComponentsInChildren<LocalizedLabel>(true))
            {
                label.IgnoreLocalize = true;
            }
        }

        // copies may nest their own Canvas/GraphicRaycaster/CanvasScaler: everything renders and routes raycasts through the window's own
        internal static void RemoveNestedCanvases(GameObject root)
        {
            // Raycasters and scalers go first because both require a Canvas on the same object,
            // and Unity refuses to destroy a Canvas while they depend on it.
            foreach (GraphicRaycaster raycaster in root.GetComponentsInChildren<GraphicRaycaster>(true))
            {
                if (raycaster.gameObject != root) UnityEngine.Object.DestroyImmediate(raycaster);
            }
            foreach (CanvasScaler scaler in root.GetComponentsInChildren<CanvasScaler>(true))
            {
                // Every CanvasScaler is removed, including one on the root itself.
                UnityEngine.Object.DestroyImmediate(scaler);
            }
            foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>(true))
            {
                if (canvas.gameObject != root) UnityEngine.Object.DestroyImmediate(canvas);
            }
        }

        /// <summary>
        /// Counts Canvas components below the root, not the root's own; after RemoveNestedCanvases
        /// this is 0.
        /// </summary>
        internal static int NestedCanvasCount(GameObject root)
        {
            int count = 0;
            foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>(true))
            {
                if (canvas.gameObject != root) count++;
            }
            return count;
        }

        // A stock-style dialog button instantiated from the dialog window's button prefab: the mouse label variant is shown,
        // and the widget script goes away since our own handling runs through the LazyButton directly.
        internal static RectTransform DialogButton(Transform parent, string name, string text, float width, float height, Action onClick)
        {
            UIDialogWindow dialog = LazyUI.GetWindow<UIDialogWindow>();
            // Reads the dialog window's private buttonPrefab field. When that is missing, callers
            // get null and must handle it.
            UIDialogWindowButton prefab = dialog == null ? null : Traverse.Create(dialog).Field("buttonPrefab").GetValue<UIDialogWindowButton>();
            if (prefab == null)
            {
                Kit.WarnOnce("MelviRix.hub.dialogbutton", "The dialog button was not found (game update?): the mod hub shows no Settings buttons.");
                return null;
            }
            LazyButton lazy = null;
            TextMeshProUGUI label = null;
            // The callback reads the copy's private button and label and shows the mouse variant.
            // It then removes the UIDialogWindowButton script, so clicks run only through the
            // LazyButton set up below.
            GameObject go = HubHost.InstantiateQuiet(prefab.gameObject, parent, "fenvera_hub_btn", delegate (GameObject copy)
            {
                UIDialogWindowButton dialogButton = copy.GetComponent<UIDialogWindowButton>();
                Traverse dialogButtonTraverse = Traverse.Create(dialogButton);
                lazy = dialogButtonTraverse.Field("lazyButton").GetValue<LazyButton>();
                label = dialogButtonTraverse.Field("label").GetValue<TextMeshProUGUI>();
                dialogButtonTraverse.Field("mouseObj").GetValue<GameObject>()?.SetActive(true);
                dialogButtonTraverse.Field("gamepadObj").GetValue<GameObject>()?.SetActive(false);
                UnityEngine.Object.DestroyImmediate(dialogButton);
            });
            go.name = name;
            StripAdaptiveComponents(go);
            // the prefab's layout components would resize the button to the text height on activation
            foreach (LayoutElement layout in go.GetComponentsInChildren<LayoutElement>(true)) UnityEngine.Object.DestroyImmediate(layout);
            foreach (ContentSizeFitter fitter in go.GetComponentsInChildren<ContentSizeFitter>(true)) UnityEngine.Object.DestroyImmediate(fitter);
            foreach (LayoutGroup group in go.GetComponentsInChildren<LayoutGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
            go.SetActive(true);
            RectTransform rect = go.transform as RectTransform;
            Place(rect, 0, 0, width, height);
            if (label != null)
            {
                label.text = text;
                // everything between the button rect and the label is made fill-stretching
                for (Transform t = label.transform.parent; t != null && t != go.transform; t = t.parent)
                {
                    if (t is RectTransform tier)
                    {
                        tier.anchorMin = Vector2.zero; tier.anchorMax = Vector2.one;
                        tier.pivot = new Vector2(0.5f, 0.5f);
                        tier.offsetMin = Vector2.zero; tier.offsetMax = Vector2.zero;
                    }
                }
                RectTransform labelRt = label.rectTransform;
                labelRt.anchorMin = Vector2.zero; labelRt.anchorMax = Vector2.one;
                labelRt.pivot = new Vector2(0.5f, 0.5f);
                // The label fills the button with 6px of padding on each side; text is centered,
                // does not wrap and may overflow.
                labelRt.offsetMin = new Vector2(6, 0); labelRt.offsetMax = new Vector2(-6, 0);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Overflow;
                label.horizontalAlignment = HorizontalAlignmentOptions.Center;
                label.verticalAlignment = VerticalAlignmentOptions.Middle;
                label.margin = Vector4.zero;
            }
            if (lazy != null)
            {
                // Replacing the event drops any listeners carried over from the prefab. An
                // exception from onClick is logged as a warning instead of propagating.
                lazy.onClick = new Button.ButtonClickedEvent();
                lazy.onClick.AddListener(delegate
                {
                    try { onClick(); } catch (Exception error) { Kit.Log.LogWarning("Mod hub button failed: " + error.Message); }
                });
                // A navigation item is added when missing, so the callbacks tied in on the next
                // step always have a target.
                if (lazy.GetComponent<GamepadNavigationItem>() == null)
                {
                    lazy.gameObject.AddComponent<GamepadNavigationItem>();
                }
                lazy.SetCallbacksIntoGamepadNavigationItem();
                lazy.RefreshTextTransitions();
            }
            return rect;
        }

        /// <summary>
        /// Creates a TextMeshPro label that does not take raycasts and shortens overflowing text
        /// with an ellipsis. The named style is applied, or, failing that, the sample's look.
        /// </summary>
        internal static TMP_Text Label(Transform parent, string name, string style, TMP_Text sample = null, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI mesh = go.AddComponent<TextMeshProUGUI>();
            mesh.raycastTarget = false;
            mesh.textWrappingMode = TextWrappingModes.NoWrap;
            mesh.overflowMode = TextOverflowModes.Ellipsis;
            mesh.alignment = alignment;
            if (!SetStyle(mesh, style) && sample != null) // without the style, the sample's font, material and color
            {
                mesh.font = sample.font;
                mesh.fontSharedMaterial = sample.fontSharedMaterial;
                mesh.color = sample.color;
            }
            // TextMeshPro's default size is 36, so a label still at 36 after styling gets 16
            // instead.
            if (Mathf.Approximately(mesh.fontSize, 36)) mesh.fontSize = 16; // the hint/message row height
            return mesh;
        }

        // applies the game's named text style through a TextStyleComponent
        internal static bool SetStyle(TMP_Text label, string style)
        {
            TextStyle data = FindStyle(style);
            if (data == null) return false;
            // An existing TextStyleComponent on the label is reused rather than adding a second
            // one.
            TextStyleComponent component = label.GetComponent<TextStyleComponent>() ?? label.gameObject.AddComponent<TextStyleComponent>();
            component.SetTextStyle(data);
            return true;
        }

        // cached lookup of loaded text styles by name, refreshed when the name is missing or its entry was destroyed
        private static TextStyle FindStyle(string name)
        {
            // A cached entry counts only if it still exists as a Unity object. A miss clears the
            // cache and rescans every loaded TextStyle, so an unknown name rescans on each call.
            if (styles.TryGetValue(name, out TextStyle existing) && existing != null) return existing;
            styles.Clear();
            foreach (TextStyle style in Resources.FindObjectsOfTypeAll<TextStyle>())
            {
                // When several loaded styles share a name, the first one found is kept.
                if (style != null && !styles.ContainsKey(style.name)) styles[style.name] = style;
            }
            return styles.TryGetValue(name, out TextStyle found) ? found : null;
        }

        /// <summary>
        /// Anchors and pivot go to the top-left, so x runs right and y runs down from the parent's
        /// top. Example: (10.4, 20.6, 100, 50) gives position (10, -21) and size (100, 50).
        /// </summary>
        internal static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(Mathf.Round(x), -Mathf.Round(y));
            rect.sizeDelta = new Vector2(Mathf.Round(width), Mathf.Round(height));
        }

        internal static void DestroyAll<T>(GameObject go, bool onlySelf) where T : Component
        {
            // onlySelf limits the search to the object's own components; otherwise the object and
            // all its descendants are searched, inactive ones included.
            foreach (T c in onlySelf ? go.GetComponents<T>() : go.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
        }
    }
}
