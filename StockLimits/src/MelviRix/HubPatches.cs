/*
 * Builds a gamepad selection wheel window out of pieces of the game's own UI. WheelBuilder.Build
 * creates an inactive full-screen root and removes any earlier wheel. It adds a dimmed backdrop
 * and a centred ring, then fills the ring with a slot template copied by WheelSlot.FromGameCell
 * from a pooled game item cell, an optional header plate, a name label and a hint label. Only then
 * does it activate the root and hand the parts to GK2WheelWindow through Setup and Init. WheelSlot
 * finds its images by name paths relative to its root, so a clone made by Copy resolves the same
 * children. WheelStrings gives the localized hint, with "L3" replaced by the controller glyph, and
 * the hub icon sprite names.
 */
using HarmonyLib;
using LazyBearTechnology;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelviRix
{
    /// <summary>
    /// A tile of the selection wheel. It is a copy of the game's item cell with its cell
    /// and selectable components removed, so it looks like a stock slot but does nothing itself.
    /// </summary>
    internal sealed class WheelSlot
    {
        private WheelSlot(RectTransform root, Image icon, Image selection, Image disabled)
        {
            Root = root;
            this.icon = icon;
            this.selection = selection;
            this.disabled = disabled;
        }

        /// <summary>
        /// The slot's top object; Copy clones it and Same resolves image paths against it.
        /// </summary>
        internal RectTransform Root { get; }

        /// <summary>
        /// Takes one cell out of the game's element pooler and copies it. The copy keeps its
        /// background, icon, selection outline and disabled mark; the star, the labels, the
        /// non-interactable outline and the status icon are hidden.
        /// </summary>
        internal static WheelSlot FromGameCell(Transform parent, float scale)
        {
            // Without a pooler this throws before anything is taken from the pool.
            UIPrefabsPooler pooler = UIPrefabsPooler.Instance ?? throw new System.InvalidOperationException("UIPrefabsPooler not found");
            // The cell is only borrowed: the finally block returns it to the pool on every path,
            // including exceptions, so only the copy outlives this call.
            UIItemCell cell = pooler.GetElementFromPool<UIItemCell>(parent);
            try
            {
                // Private fields are read by name and turned into paths from the cell root, for
                // example "Frame/Icon". The copy has the same hierarchy, so the same strings find
                // the matching children in it. A null field gives a null path, which Find turns
                // back into null.
                Traverse t = Traverse.Create(cell);
                string iconPath = PathOf(cell.transform, t.Field("icon").GetValue<Image>());
                string selectionPath = PathOf(cell.transform, t.Field("selection").GetValue<Image>());
                string disabledPath = PathOf(cell.transform, t.Field("nonInteractableItemImg").GetValue<Image>());
                List<string> strip = new List<string>
                {
                    PathOf(cell.transform, t.Field("starIcon").GetValue<Image>()),
                    PathOf(cell.transform, t.Field("iconLabelPlaceholder").GetValue<TextMeshProUGUI>()),
                    PathOf(cell.transform, t.Field("selectionNonInteractable").GetValue<Image>()),
                    PathOf(cell.transform, t.Field("countLabel").GetValue<TextMeshProUGUI>()),
                    PathOf(cell.transform, t.Field("priceLabel").GetValue<TextMeshProUGUI>()),
                    PathOf(cell.transform, t.Field("statusIcon").GetValue<Image>()),
                };

                // The callback destroys every UIItemCell and Selectable in the copy at once, so it
                // carries no cell logic or navigation target. It also turns off raycastTarget on
                // all graphics, so the tile never takes pointer events.
                GameObject copy = HubHost.InstantiateQuiet(cell.gameObject, parent, "fenvera_wheel_slot", go =>
                {
                    foreach (UIItemCell c in go.GetComponentsInChildren<UIItemCell>(true))
                    {
                        Object.DestroyImmediate(c);
                    }

                    foreach (Selectable s in go.GetComponentsInChildren<Selectable>(true))
                    {
                        Object.DestroyImmediate(s);
                    }

                    foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true))
                    {
                        g.raycastTarget = false;
                    }
                });
                copy.name = "GK2Wheel_Slot";
                RectTransform rt = (RectTransform)copy.transform;
                // Anchors and pivot go to the centre, so position and the 1.5 scale from SlotScale
                // act about the tile's middle.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.localScale = new Vector3(scale, scale, 1f);

                foreach (string path in strip)
                {
                    // A path that was null or no longer resolves is passed over.
                    Find(rt, path)?.gameObject.SetActive(false);
                }

                // The wheel does its own highlight, so the background keeps its plain colour.
                Image bg = copy.GetComponent<Image>();
                if (bg != null)
                {
                    bg.color = Color.white;
                }

                // The images are looked up in the copy, not in the borrowed cell; any that is
                // missing stays null, which Set and SetSelected check.
                WheelSlot slot = new WheelSlot(rt, Find(rt, iconPath)?.GetComponent<Image>(), Find(rt, selectionPath)?.GetComponent<Image>(), Find(rt, disabledPath)?.GetComponent<Image>());
                // The template stays hidden, and clones from Copy start hidden too because
                // Instantiate keeps the active state.
                copy.SetActive(false);
                return slot;
            }
            finally
            {
                pooler.ReleaseElementToPool(cell);
            }
        }

        /// <summary>Another slot with the same layout, cloned from this one.</summary>
        internal WheelSlot Copy(Transform parent, int index)
        {
            // With worldPositionStays false the clone keeps its local layout under the new parent.
            GameObject go = Object.Instantiate(Root.gameObject, parent, false);
            go.name = "GK2Wheel_Slot" + index;
            RectTransform rt = (RectTransform)go.transform;
            return new WheelSlot(rt, Same(rt, icon), Same(rt, selection), Same(rt, disabled));
        }

        /// <summary>
        /// A null sprite hides the icon; an unavailable slot draws the icon at 40% alpha and shows
        /// the disabled mark.
        /// </summary>
        internal void Set(Sprite sprite, bool available)
        {
            if (icon != null)
            {
                icon.gameObject.SetActive(sprite != null);
                icon.sprite = sprite;
                icon.preserveAspect = true;

                // The sprite is scaled to fit the icon area, never above its own size.
                RectTransform rt = icon.rectTransform;
                // The area is captured from the icon rect on the first call, before any resize.
                // Later calls reuse it, since the rect is shrunk below and would otherwise become
                // the new area.
                if (iconArea == Vector2.zero)
                {
                    iconArea = rt.rect.size;
                }

                if (sprite != null && iconArea.x > 0f && iconArea.y > 0f)
                {
                    Vector2 original = sprite.rect.size;
                    // Example: area 48x48 with a 96x64 sprite gives min(1, min(0.5, 0.75)) = 0.5,
                    // so 48x32. A 32x32 sprite gives min(1, 1.5) = 1, so it stays 32x32.
                    float fit = Mathf.Min(1f, Mathf.Min(iconArea.x / original.x, iconArea.y / original.y));
                    // With anchors collapsed to one point, sizeDelta is the absolute size.
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = original * fit;
                }

                icon.color = available ? Color.white : new Color(1f, 1f, 1f, 0.4f);
            }

            disabled?.gameObject.SetActive(!available);
        }

        internal void SetSelected(bool on)
        {
            selection?.gameObject.SetActive(on);
        }

        private Image Same(Transform newRoot, Image original)
        {
            // The original image's path from this slot's Root is replayed on the new root.
            return original == null ? null : Find(newRoot, PathOf(Root, original))?.GetComponent<Image>();
        }

        /// <summary>
        /// Zero until the first Set call with an icon present.
        /// </summary>
        private Vector2 iconArea;

        private static string PathOf(Transform root, Component c)
        {
            if (c == null)
            {
                return null;
            }

            List<string> parts = new List<string>();
            Transform t = c.transform;
            // Walks up to the root, prepending names. A component on the root itself yields "",
            // which Find maps back to the root.
            while (t != null && t != root)
            {
                parts.Insert(0, t.name);
                t = t.parent;
            }

            return string.Join("/", parts);
        }

        private static Transform Find(Transform root, string path)
        {
            // Null stays null, an empty path means the root, anything else goes through
            // Transform.Find.
            return path == null ? null : path.Length == 0 ? root : root.Find(path);
        }

        private readonly Image icon;
        private readonly Image selection;
        private readonly Image disabled;
    }

    internal static class WheelBuilder
    {
        /// <summary>
        /// Slots are drawn 1.5 times the game cell's size.
        /// </summary>
        private const float SlotScale = 1.5f;

        /// <summary>
        /// Passed to GK2WheelWindow.Setup along with the radius.
        /// </summary>
        private const float HeaderHeight = 63f;

        /// <summary>
        /// Builds the selection wheel window under the game's UI fitter: a dimmed backdrop,
        /// a ring holding the slot template, an optional header plate, a name label and a hint.
        /// </summary>
        internal static GK2WheelWindow Build()
        {
            GUIElements gui = GUIElements.Instance ?? throw new System.InvalidOperationException("GUIElements not found");
            // The UI fitter's transform is used when the private field holds one, otherwise the
            // GUI root.
            Transform sizeHost = Traverse.Create(gui).Field("uiFitter").GetValue<UIFitter>()?.transform ?? gui.Root;

            // The settings window supplies the layer and the font, so it must exist.
            UIGameSettingsWindow reference = LazyUI.GetWindow<UIGameSettingsWindow>();
            if (reference == null)
            {
                throw new System.InvalidOperationException("settings window not available");
            }

            // A wheel left over from an earlier build is taken off the stack and destroyed.
            for (int i = sizeHost.childCount - 1; i >= 0; i--)
            {
                // The loop runs backwards over the children. Destroy only takes effect later, so
                // the old wheel is renamed and deactivated first to keep it out of name lookups
                // and off screen meanwhile.
                Transform old = sizeHost.GetChild(i);
                if (old.name == "GK2WheelWindow")
                {
                    // Taken off the window stack before it is destroyed.
                    HubHost.ForceOffStack(old.GetComponent<LazyBearTechnology.LazyWindow<LazyWidgetDataBase>>());
                    old.name += "_old";
                    old.gameObject.SetActive(false);
                    Object.Destroy(old.gameObject);
                }
            }

            bool big = gui.UIWindowSizeType == UIWindowSizeType.Small;
            // The radius is 72 when the game's size type is Small, and 90 otherwise.
            float radius = big ? 72f : 90f;

            // Built inactive, so no Awake or OnEnable runs while the parts are added.
            GameObject root = new GameObject("GK2WheelWindow", typeof(RectTransform));
            root.SetActive(false);
            // The layer is copied from the settings window.
            root.layer = reference.gameObject.layer;
            root.transform.SetParent(sizeHost, false);
            RectTransform shell = (RectTransform)root.transform;
            // Stretched to fill the size host.
            shell.anchorMin = Vector2.zero;
            shell.anchorMax = Vector2.one;
            shell.offsetMin = Vector2.zero;
            shell.offsetMax = Vector2.zero;

            // Its own Canvas and GraphicRaycaster let the wheel's graphics take raycasts
            // independently. The navigation controller starts with an empty group list.
            root.AddComponent<Canvas>();
            root.AddComponent<GraphicRaycaster>();
            GamepadNavigationController nav = root.AddComponent<GamepadNavigationController>();
            nav.navigationGroupSources = new List<GamepadNavigationController.NavigationGroupSource>();

            // On any failure the root is hidden, destroyed and the exception rethrown;
            // FromGameCell has already returned its pooled cell.
            try
            {
                GameObject dim = new GameObject("GK2Wheel_Dim", typeof(RectTransform));
                dim.transform.SetParent(root.transform, false);
                RectTransform dimRect = (RectTransform)dim.transform;
                dimRect.anchorMin = Vector2.zero;
                dimRect.anchorMax = Vector2.one;
                dimRect.offsetMin = Vector2.zero;
                dimRect.offsetMax = Vector2.zero;
                Image shade = dim.AddComponent<Image>();
                shade.color = new Color(0f, 0f, 0f, 0.55f);
                // The shade takes raycasts, so clicks do not reach the UI behind the wheel.
                shade.raycastTarget = true;

                GameObject ringObj = new GameObject("GK2Wheel_Ring", typeof(RectTransform));
                ringObj.transform.SetParent(root.transform, false);
                RectTransform ring = (RectTransform)ringObj.transform;
                ring.anchorMin = ring.anchorMax = ring.pivot = new Vector2(0.5f, 0.5f);
                // A zero-size ring at screen centre; its children are placed by offsets from that
                // centre.
                ring.sizeDelta = Vector2.zero;
                ring.anchoredPosition = Vector2.zero;

                WheelSlot template = WheelSlot.FromGameCell(ring, SlotScale);
                // The first TMP text in the settings window, inactive ones included, gives the
                // font.
                TMP_Text font = reference.GetComponentInChildren<TMP_Text>(true);

                // A header plate behind the label, left out when the game has no such sprite.
                RectTransform plate = null;
                Sprite headerSprite = WheelHost.GameSprite(new string[] { "main_window-header_1" });
                if (headerSprite != null)
                {
                    GameObject plateObj = new GameObject("GK2Wheel_Plate", typeof(RectTransform));
                    plateObj.transform.SetParent(ring, false);
                    plate = (RectTransform)plateObj.transform;
                    Centre(plate, 0f, 0f, 120f, 26f);
                    Image img = plateObj.AddComponent<Image>();
                    img.sprite = headerSprite;
                    // A sprite with borders is drawn sliced so it stretches to 120x26 without
                    // distorting its edges.
                    img.type = headerSprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                    img.raycastTarget = false;
                }

                TMP_Text name = HubWindowBuilder.Label(ring, "GK2Wheel_Label", "small_font_bold-characteristic_value", font, TextAlignmentOptions.Center);
                Centre((RectTransform)name.transform, 0f, 0f, 240f, 16f);

                TMP_Text hint = HubWindowBuilder.Label(ring, "GK2Wheel_Hint", "small_font-regular_text_3", font, TextAlignmentOptions.Center);
                // The hint sits 40 units below the ring's radius; with radius 90 that is y = -130.
                Centre((RectTransform)hint.transform, 0f, -radius - 40f, 320f, 16f);

                HubWindowBuilder.StripAdaptiveComponents(root);

                // The root is active when GK2WheelWindow is added, so its Awake and OnEnable run
                // inside AddComponent, before Setup supplies the parts; Init comes last.
                root.SetActive(true);
                GK2WheelWindow window = root.AddComponent<GK2WheelWindow>();
                window.Setup(ring, template, name, plate, hint, radius, HeaderHeight);
                window.Init();

                Diag.Log($"Wheel window built under {sizeHost.name}: {(big ? "Small" : "Big")} mode, radius {radius}.");
                return window;
            }
            catch
            {
                root.SetActive(false);
                Object.Destroy(root);
                throw;
            }
        }

        private static void Centre(RectTransform r, float x, float y, float width, float height)
        {
            // Centres the rect on its parent with the given offset and fixed size.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(width, height);
        }
    }

    internal static class WheelStrings
    {
        /// <summary>
        /// Key order matches the arrays in Table: index 0 of each language's array is "hint".
        /// </summary>
        private static readonly string[] Keys = new string[] { "hint" };

        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["en"] = new string[] { "Point with a stick, release L3 to open" },
            ["de"] = new string[] { "Mit einem Stick zeigen, L3 loslassen zum Öffnen" },
            ["fr"] = new string[] { "Visez avec un stick, relâchez L3 pour ouvrir" },
            ["es"] = new string[] { "Apunta con un stick y suelta L3 para abrir" },
            ["pt-br"] = new string[] { "Aponte com um analógico e solte L3 para abrir" },
            ["pl"] = new string[] { "Wskaż gałką i puść L3, aby otworzyć" },
            ["ru"] = new string[] { "Наведите стиком и отпустите L3, чтобы открыть" },
            ["tr"] = new string[] { "Bir çubukla seç, açmak için L3'ü bırak" },
            ["ja"] = new string[] { "スティックで選び、L3を離して開く" },
            ["ko"] = new string[] { "스틱으로 가리키고 L3를 놓으면 열립니다" },
            ["zh-cn"] = new string[] { "用摇杆指向，松开 L3 即可打开" },
        };

        private static readonly StringTable Texts = new StringTable(Keys, Table);

        internal static string Hint()
        {
            // Every "L3" in the text is replaced; when the glyph lookup falls back to "L3", the
            // text is unchanged.
            return Texts.Get("hint").Replace("L3", L3Glyph());
        }

        internal static string L3Glyph()
        {
            try
            {
                string source = ControllerIconLibrary.GetIconId(GameKey.LeftStick, null, true) ?? "";
                // An empty id, one with an empty name attribute, or any exception falls back to
                // the plain "L3"; otherwise the id is trimmed.
                return source.Length == 0 || source.Contains("name=\"\"") ? "L3" : source.Trim();
            }
            catch
            {
                return "L3";
            }
        }

        /// <summary>
        /// Sprite names of the hub icons the wheel offers, in display order.
        /// </summary>
        internal static readonly string[] HubIconSprites = { "i_journal_keeper", "i_notebook" };
    }
}
