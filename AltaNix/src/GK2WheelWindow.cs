/*
 * Builds and runs a radial picker window made from Unity UI objects. WheelBuilder.Build clears any
 * leftover wheel under the game's UI root and creates the window with its dim backdrop, a ring
 * holding generated art, name and mod labels, and a template slot cloned from a pooled item cell.
 * It then hands these parts to GK2WheelWindow.Setup and Init, and Setup has to run before Show,
 * which reads the stored references. Show lays the entries out on a circle, copying extra
 * WheelSlot instances from the template as needed, and opens the window. Point turns a direction
 * into the highlighted index, Refresh redraws labels, slice and selection from it, and Animate,
 * run from Update, eases slots, glow and needle each frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace MelviRix
{
    // A game window built in code. It joins the game's window stack when
    // opened, and every close path goes through WheelHost.
    internal sealed class GK2WheelWindow : LazyWindow<LazyWidgetDataBase>
    {
        // Highlighted entry, -1 for none.
        internal int Highlighted { get; private set; } = -1;

        /// <summary>
        /// Parent of the slots, art and name labels; Show scales it as a whole to fit the window
        /// height.
        /// </summary>
        private RectTransform ring;
        /// <summary>
        /// Inactive slot that Show copies for each extra entry; it is never activated itself and is
        /// not part of slots.
        /// </summary>
        private WheelSlot template;
        private TMP_Text label;
        private RectTransform plate;
        /// <summary>
        /// Parented to the window, not the ring, so Show multiplies its offset by the ring scale
        /// itself.
        /// </summary>
        private TMP_Text hint;
        private TMP_Text modLabel;
        private Image ringImage;
        private Image slice;
        private Image medallion;
        private Image needle;
        private Image glow;
        /// <summary>
        /// Key of the ring and slice art currently placed; it starts empty and every real key
        /// contains slashes, so the first Show always builds art.
        /// </summary>
        private string artFor = "";
        /// <summary>
        /// Grows to the largest entry count shown so far and never shrinks; surplus slots are only
        /// deactivated.
        /// </summary>
        private readonly List<WheelSlot> slots = new List<WheelSlot>();
        /// <summary>
        /// Slot positions from the last Show, in entry order; Animate multiplies them by the open
        /// progress.
        /// </summary>
        private readonly List<Vector2> targets = new List<Vector2>();
        /// <summary>
        /// The list passed to Show, kept by reference until the next Show.
        /// </summary>
        private List<WheelEntryView> entries = new List<WheelEntryView>();
        // The ring is never narrower than this.
        private float minRadius;
        /// <summary>
        /// Unscaled slot width used for spacing and clearance; slotScale is each slot's resting
        /// localScale.
        /// </summary>
        private float slotSize;
        private float slotScale;
        /// <summary>
        /// Receives the builder's medallion span value; the layout treats it as the keep-out radius
        /// around the centre.
        /// </summary>
        private int medallionRadius;
        /// <summary>
        /// Unscaled time of the last Show, the start of the open animation.
        /// </summary>
        private float openedAt;
        private float needleAngle;
        /// <summary>
        /// Rotation in degrees set by Point; needleAngle eases toward it in Animate.
        /// </summary>
        private float needleTarget;
        private bool needleShown;

        private const float OpenSeconds = 0.14f;
        /// <summary>
        /// Multiplier on slotScale for the highlighted slot; it also widens the span used for the
        /// ring art.
        /// </summary>
        private const float PointedScale = 1.18f;

        /// <summary>
        /// Null when nothing is highlighted or the index lies outside the current entries.
        /// </summary>
        internal WheelEntryView HighlightedEntry =>
            Highlighted >= 0 && Highlighted < entries.Count ? entries[Highlighted] : null;

        /// <summary>
        /// Stores the built parts; nothing is laid out until Show. The label, plate, hint, mod and
        /// art arguments may be null because every use checks them, while ringRect and slotTemplate
        /// are used without a check.
        /// </summary>
        internal void Setup(RectTransform ringRect, WheelSlot slotTemplate, TMP_Text title, RectTransform titlePlate,
                            TMP_Text help, float ringRadius, float slot, float scale, TMP_Text mod,
                            Image ringArt, Image sliceArt, Image medallionArt, Image needleArt, Image glowArt, int medallionSize)
        {
            ring = ringRect;
            template = slotTemplate;
            label = title;
            plate = titlePlate;
            hint = help;
            minRadius = ringRadius;
            slotSize = slot;
            slotScale = scale;
            modLabel = mod;
            ringImage = ringArt;
            slice = sliceArt;
            medallion = medallionArt;
            needle = needleArt;
            glow = glowArt;
            medallionRadius = medallionSize;
        }

        // Where the name block sits: centre height, half width and half height.
        private (float centre, float halfWidth, float halfHeight) NameBlock(float plateHalfW)
        {
            // Without a plate, the block is sized as if the plate were 26 high.
            float plateH = plate != null ? plate.sizeDelta.y : 26f;
            // The block's top sits 6 below the medallion radius and its height is the plate plus
            // 15; with radius 24 and plate 26 the half height is 20.5 and the centre is -24 - 6 -
            // 20.5 = -50.5.
            return (-medallionRadius - 6f - (plateH + 15f) / 2f, plateHalfW, (plateH + 15f) / 2f);
        }

        internal void Show(List<WheelEntryView> list)
        {
            entries = list;
            // Copies only the shortfall, naming each copy by its index.
            while (slots.Count < entries.Count)
                slots.Add(template.Copy(ring, slots.Count));

            // With two or more entries the radius puts neighbouring slot centres 1.62 slot widths
            // apart, because the chord between adjacent points is 2r·sin(π/n). For example, 8
            // entries with slotSize 63 give 102.06 / 0.765 ≈ 133.4. Fewer than two entries keep
            // minRadius, which also keeps the division away from sin(π) and from a zero count.
            float r = entries.Count < 2
                ? minRadius
                : Mathf.Max(minRadius, slotSize * 1.62f / (2f * Mathf.Sin(Mathf.PI / entries.Count)));
            // One block the width of the widest name or mod line.
            float plateHalfW = 40f;
            if (label != null)
                foreach (WheelEntryView e in entries)
                    plateHalfW = Mathf.Max(plateHalfW, Mathf.Round(label.GetPreferredValues(e.Label()).x) / 2f + 14f);
            if (modLabel != null)
            {
                foreach (WheelEntryView e in entries)
                    plateHalfW = Mathf.Max(plateHalfW, Mathf.Round(modLabel.GetPreferredValues(e.Mod()).x) / 2f + 6f);
                // The unavailable text is measured too, since Refresh can show it in place of the
                // mod line.
                plateHalfW = Mathf.Max(plateHalfW, Mathf.Round(modLabel.GetPreferredValues(WheelStrings.Unavailable()).x) / 2f + 6f);
            }
            var nb = NameBlock(plateHalfW);
            float blockCentre = nb.centre, blockHalfW = nb.halfWidth, blockHalfH = nb.halfHeight;
            // Half a slot plus 4: how far a slot centre must stay from the block's edges and from
            // the medallion.
            float clearance = slotSize / 2f + 4f;

            // Grow the wheel until no slot's footprint reaches the name's box
            // or the medallion.
            targets.Clear();
            // Each try places every slot, starting at the top (angle π/2) and stepping clockwise
            // by 2π/n. A try fails if any centre lies inside the name box widened by the
            // clearance, or within medallionRadius + clearance + 6 of the centre. A failure adds 4
            // and retries; after 120 tries (480 extra) the last positions are kept even if they
            // still overlap.
            for (int tries = 0; tries < 120; tries++)
            {
                // Cleared each try so targets holds only the final positions.
                targets.Clear();
                bool ok = true;
                for (int i = 0; i < entries.Count; i++)
                {
                    float a = Mathf.PI / 2f - i * 2f * Mathf.PI / entries.Count;
                    Vector2 p = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
                    targets.Add(p);
                    bool overTitle = Mathf.Abs(p.x) < blockHalfW + clearance
                                  && Mathf.Abs(p.y - blockCentre) < blockHalfH + clearance;
                    if (overTitle || p.magnitude < medallionRadius + clearance + 6f)
                    { ok = false; }
                }
                if (ok) break;
                r += 4f;
            }
            // Whole pixels.
            r = Mathf.Round(r);
            // Bounding circle, enlarged slots and a margin included.
            int span = Mathf.RoundToInt(r + slotSize * PointedScale / 2f + 10f);
            // The targets above were computed before r was rounded, so they stay fractional until
            // Animate rounds them.
            int medallionSpan = medallionRadius + 4;
            // Scale the ring down when it would not fit the window's height.
            float designHalf = ((RectTransform)transform).rect.height / 2f - 34f;
            // Example: with r = 134 and slotSize 63, span = 134 + 37.17 + 10 → 181. A window 400
            // high gives designHalf 166, and 181 + 8 = 189 exceeds it, so scale = 166 / 189 ≈
            // 0.88. A non-positive designHalf leaves the scale at 1.
            float scale = designHalf > 0f && span + 8f > designHalf ? designHalf / (span + 8f) : 1f;
            // Plate, labels, art and slots are children of ring and shrink with it; the hint does
            // not.
            ring.localScale = new Vector3(scale, scale, 1f);
            // The ring art is rebuilt only when its size or entry count changes.
            string artKey = entries.Count + "/" + span + "/" + medallionSpan;
            // Place destroys the old textures, so skipping an unchanged key avoids rebuilding and
            // freeing them on every open.
            if (artKey != artFor)
            {
                artFor = artKey;
                Place(ringImage, WheelArt.Ring(entries.Count, span, medallionSpan));
                Place(slice, WheelArt.Slice(entries.Count, span, medallionSpan));
            }
            if (plate != null)
            {
                // Lines the plate's top up with the block's top: with the example block (centre
                // -50.5, half height 20.5) and plate height 26, y = -50.5 + 20.5 - 13 = -43.
                plate.anchoredPosition = new Vector2(0f, Mathf.Round(blockCentre + blockHalfH - plate.sizeDelta.y / 2f));
                if (label != null)
                    // Same centre as the plate.
                    ((RectTransform)label.transform).anchoredPosition = plate.anchoredPosition;
            }
            // With the example block: -50.5 - 20.5 + 7 = -64.
            if (modLabel != null)
                // At the bottom of the name block.
                ((RectTransform)modLabel.transform).anchoredPosition =
                    new Vector2(0f, Mathf.Round(blockCentre - blockHalfH + 7f));
            // Below the scaled ring.
            if (hint != null)
                ((RectTransform)hint.transform).anchoredPosition = new Vector2(0f, Mathf.Round(-(span + 6f) * scale - 18f));
            // Surplus slots from a larger earlier list are hidden. Live ones are reset to the
            // centre and resting scale, so the open animation starts the same way each time.
            for (int i = 0; i < slots.Count; i++)
            {
                bool on = i < entries.Count;
                slots[i].Root.gameObject.SetActive(on);
                if (!on) continue;
                // Starts at the ring centre; Animate moves it out.
                slots[i].Root.anchoredPosition = Vector2.zero;
                slots[i].Root.localScale = new Vector3(slotScale, slotScale, 1f);
                // The icon and the unavailable overlay come from the entry.
                slots[i].Set(entries[i].ShownIcon(), entries[i].Available());
            }
            // Reset before Refresh, so the new list opens with nothing highlighted and the needle
            // dimmed.
            openedAt = Time.unscaledTime;
            Highlighted = -1;
            needleShown = false;
            // Runs before the object is activated and Open is called, so the labels already match
            // the cleared highlight.
            Refresh();
            gameObject.SetActive(true);
            Open(null);
            // first: true snaps scales to their targets. Positions still follow the open curve,
            // which is at p = 0 here, so the slots begin at the centre.
            Animate(first: true);
        }

        /// <summary>
        /// Frees the previous sprite's texture before swapping, since WheelArt is called again for
        /// each new art key; the image is then sized to the sprite's pixel rect.
        /// </summary>
        private static void Place(Image image, Sprite sprite)
        {
            if (image == null) return;
            if (image.sprite != null && image.sprite.texture != null) Destroy(image.sprite.texture);
            image.sprite = sprite;
            image.rectTransform.sizeDelta = sprite.rect.size;
        }

        /// <summary>
        /// Maps a direction to the nearest entry. The angle is measured clockwise from straight up,
        /// and dividing by the step 2π/n and rounding picks the slot whose centre is closest.
        /// Example with 4 entries: (1,0) gives angle π/2 and index 1, the right slot. Refresh runs
        /// only when the index changes.
        /// </summary>
        internal void Point(Vector2 dir)
        {
            // The first entry sits at the top and selection reads clockwise.
            if (entries.Count == 0 || dir == Vector2.zero)
            {
                needleShown = false;  // faded out by Animate, not snapped off
                if (Highlighted != -1) { Highlighted = -1; Refresh(); }
                return;
            }
            float theta = Mathf.Atan2(dir.y, dir.x);
            float angle = Mathf.PI / 2f - theta;  // 0 = straight up

            // Negative because positive z rotation turns counter-clockwise in Unity, while angle
            // grows clockwise.
            needleTarget = -angle * Mathf.Rad2Deg;
            needleShown = true;

            float step = 2f * Mathf.PI / entries.Count;
            int idx = Mathf.RoundToInt(angle / step) % entries.Count;
            // Upper-left directions give a negative angle and can give a negative index, which %
            // keeps negative. Adding n wraps it: (-1,0) gives θ = π, angle -π/2, round(-1) = -1,
            // and that becomes 3, the left slot.
            if (idx < 0) idx += entries.Count;

            if (idx == Highlighted) return;
            Highlighted = idx;
            Refresh();
        }

        /// <summary>
        /// Rewrites everything that depends on Highlighted: selection frames, name and plate width,
        /// mod line and colour, slice rotation and hint text. It is called from Show and from Point
        /// when the highlight changes.
        /// </summary>
        private void Refresh()
        {
            for (int i = 0; i < entries.Count && i < slots.Count; i++)
                slots[i].SetSelected(i == Highlighted);

            WheelEntryView e = HighlightedEntry;
            if (label != null)
            {
                label.text = e != null ? e.Label() : "";
                // The plate tracks the name's width.
                if (plate != null)
                {
                    // The plate hides when nothing is highlighted; its width is the name's
                    // preferred width plus 28 (14 each side), and its height is unchanged.
                    plate.gameObject.SetActive(e != null);
                    if (e != null)
                        plate.sizeDelta = new Vector2(
                            Mathf.Round(label.GetPreferredValues(label.text).x) + 28f, plate.sizeDelta.y);
                }
            }
            if (modLabel != null)
            {
                bool unavailable = e != null && !e.Available();
                string m = e == null ? "" : e.Mod();
                // With nothing highlighted the line is empty, and an unavailable entry shows the
                // unavailable text. A mod name equal to the label is blanked, so the name is not
                // printed twice.
                modLabel.text = e == null ? "" : unavailable ? WheelStrings.Unavailable()
                    : m == e.Label() ? "" : m;
                // A reddish tint marks the unavailable text; otherwise a muted tone is used.
                modLabel.color = unavailable
                    ? new Color32(214, 120, 96, 255)
                    : new Color32(170, 160, 142, 255);
            }
            if (slice != null)
            {
                slice.gameObject.SetActive(e != null);
                if (e != null)
                {
                    // Each entry spans 360/n degrees, rotated clockwise from the top to match
                    // Point; for example, entry 2 of 8 sits at -90.
                    var rt = slice.rectTransform;
                    // The slice turns to the pointed entry.
                    rt.localEulerAngles = new Vector3(0f, 0f, -Highlighted * 360f / entries.Count);
                    // Unavailable entries keep the slice at 45% alpha.
                    slice.color = e.Available() ? Color.white : new Color(1f, 1f, 1f, 0.45f);
                }
            }
            if (hint != null)
                hint.text = WheelStrings.Hint();
        }

        /// <summary>
        /// Animates only while shown; an exception goes to WheelHost.Fail with the tag "animate"
        /// instead of leaving Update.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (IsShown)
                try { Animate(first: false); }
                catch (Exception ex) { WheelHost.Fail("animate", ex); }
        }

        // Open animation: each entry eases out from the centre, the pointed
        // entry grows, and the glow and needle follow the selection. Driven by
        // unscaled time so it runs while the game is paused.
        private void Animate(bool first)
        {
            // Open progress runs from 0 at Show to 1 after 0.14 seconds; at 0.07 s, p = 0.5 and
            // the eased factor is 1 - 0.125 = 0.875.
            float p = Mathf.Clamp01((Time.unscaledTime - openedAt) / OpenSeconds);
            // Cubic ease out.
            float eased = 1f - (1f - p) * (1f - p) * (1f - p);
            // The first frame snaps to the target states.
            float ease = first ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f);
            // The scale smoothing is frame-rate independent: at 60 fps each frame closes about 26%
            // of the gap (1 - e^-0.3). Positions instead follow the open curve exactly, and the
            // loop stops at the shortest of the three lists.
            for (int i = 0; i < entries.Count && i < slots.Count && i < targets.Count; i++)
            {
                RectTransform rt = slots[i].Root;
                // Whole pixels, as in Show.
                Vector2 at = targets[i] * eased;
                rt.anchoredPosition = new Vector2(Mathf.Round(at.x), Mathf.Round(at.y));
                float target = slotScale * (i == Highlighted ? PointedScale : 1f);
                // Lerps from the current scale, so a highlight change shrinks the old slot and
                // grows the new one smoothly.
                float scale = Mathf.Lerp(first ? slotScale : rt.localScale.x, target, ease);
                rt.localScale = new Vector3(scale, scale, 1f);
            }

            if (glow != null)
            {
                // Shown behind the pointed entry once the wheel is fully open.
                bool glowOn = Highlighted >= 0 && Highlighted < slots.Count && p >= 1f;
                glow.gameObject.SetActive(glowOn);
                if (glowOn)
                {
                    RectTransform rt = slots[Highlighted].Root;
                    // Glow and slots are both children of ring, so copying anchoredPosition
                    // centres the glow on the slot.
                    glow.rectTransform.anchoredPosition = rt.anchoredPosition;
                    glow.color = HighlightedEntry != null && HighlightedEntry.Available()
                        ? Color.white : new Color(1f, 1f, 1f, 0.35f);
                }
            }

            // When needleShown is false the target is the current angle, so the needle stays put.
            // LerpAngle takes the shorter way round, so crossing straight down does not swing the
            // needle through the top.
            if (needle != null)
            {
                // A lost pointer leaves the needle where it last pointed, dimmed.
                needleAngle = Mathf.LerpAngle(needleAngle, needleShown ? needleTarget : needleAngle,
                    first ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime * 22f));
                var nrt = needle.rectTransform;
                // Whole degrees.
                nrt.localEulerAngles = new Vector3(0f, 0f, Mathf.Round(needleAngle));
                // Dimmed to 55% alpha while no direction is given.
                needle.color = needleShown ? Color.white : new Color(1f, 1f, 1f, 0.55f);
            }
        }

        /// <summary>
        /// Both close entry points route to WheelHost.Close, so the window's own close calls never
        /// reach the base close except through CloseCore.
        /// </summary>
        public override void Close() => WheelHost.Close();

        public override void CloseWithoutCallback() => WheelHost.Close();

        // The base close, for use after WheelHost's own teardown.
        internal void CloseCore() => base.Close();

        /// <summary>
        /// Reports true for a back press and does nothing else here.
        /// </summary>
        protected override bool OnPressedBack() => true;

        /// <summary>
        /// Both base hooks are left empty for this window.
        /// </summary>
        protected override void PrintTips() { }

        protected override void TestDraw() { }
    }

    /// <summary>
    /// One ring cell: a root transform plus icon, selection and disabled images found inside it,
    /// any of which may be null. Instances come once from FromGameCell and then from Copy.
    /// </summary>
    internal sealed class WheelSlot
    {
        internal RectTransform Root { get; }
        private readonly Image icon;
        private readonly Image selection;
        private readonly Image disabled;
        /// <summary>
        /// Icon size captured on the first Set with a non-zero rect; later Sets fit into this area
        /// even after sizeDelta has changed.
        /// </summary>
        private Vector2 iconArea;

        private WheelSlot(RectTransform root, Image icon, Image selection, Image disabled)
        {
            Root = root;
            this.icon = icon;
            this.selection = selection;
            this.disabled = disabled;
        }

        /// <summary>
        /// Borrows a pooled item cell to learn its layout, builds a plain-art copy under parent,
        /// and returns the cell to the pool in finally whether or not the copy succeeds. Fields are
        /// read through Harmony's Traverse and turned into child paths, because the copy has
        /// different object references but the same child names.
        /// </summary>
        internal static WheelSlot FromGameCell(Transform parent, float scale)
        {
            UIPrefabsPooler pool = UIPrefabsPooler.Instance
                ?? throw new InvalidOperationException("UIPrefabsPooler not found");
            // The cell's art children are remembered as paths relative to the
            // cell, so they can be found again in the copy.
            UIItemCell cell = pool.GetElementFromPool<UIItemCell>(parent);
            try
            {
                Traverse t = Traverse.Create(cell);
                // PathOf yields null for a null field and Find later turns null into null, so an
                // absent image becomes a null slot part.
                string iconPath = PathOf(cell.transform, t.Field("icon").GetValue<Image>());
                string selectionPath = PathOf(cell.transform, t.Field("selection").GetValue<Image>());
                string disabledPath = PathOf(cell.transform, t.Field("nonInteractableItemImg").GetValue<Image>());
                var hidePaths = new List<string>
                {
                    PathOf(cell.transform, t.Field("starIcon").GetValue<Image>()),
                    PathOf(cell.transform, t.Field("iconLabelPlaceholder").GetValue<TextMeshProUGUI>()),
                    PathOf(cell.transform, t.Field("selectionNonInteractable").GetValue<Image>()),
                    PathOf(cell.transform, t.Field("countLabel").GetValue<TextMeshProUGUI>()),
                    PathOf(cell.transform, t.Field("priceLabel").GetValue<TextMeshProUGUI>()),
                    PathOf(cell.transform, t.Field("statusIcon").GetValue<Image>()),
                };

                // The callback strips the copy; the returned object is then renamed, centred and
                // scaled.
                GameObject go = HubHost.InstantiateQuiet(cell.gameObject, parent, "fenvera_wheel_slot", copy =>
                {
                    // The copy is plain art: no cell logic, no selectables, no
                    // gamepad navigation.
                    foreach (UIItemCell remove in copy.GetComponentsInChildren<UIItemCell>(true))
                        UnityEngine.Object.DestroyImmediate(remove);
                    foreach (UnityEngine.UI.Selectable selectable in copy.GetComponentsInChildren<UnityEngine.UI.Selectable>(true))
                        UnityEngine.Object.DestroyImmediate(selectable);
                    foreach (LazyBearTechnology.GamepadNavigationItem nav in copy.GetComponentsInChildren<LazyBearTechnology.GamepadNavigationItem>(true))
                        UnityEngine.Object.DestroyImmediate(nav);
                    foreach (UnityEngine.UI.Graphic graphic in copy.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
                        graphic.raycastTarget = false;  // the panel's input is ours
                });
                go.name = "GK2Wheel_Slot";
                RectTransform root = (RectTransform)go.transform;
                // Centred anchors and pivot make Show's targets offsets from the ring centre.
                root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
                root.pivot = new Vector2(0.5f, 0.5f);
                root.localScale = new Vector3(scale, scale, 1f);
                // Children recorded in hidePaths are switched off; a path that does not resolve is
                // skipped.
                foreach (string off in hidePaths)
                {
                    Transform hidden = Find(root, off);
                    if (hidden != null) hidden.gameObject.SetActive(false);
                }
                Image img = go.GetComponent<Image>();
                // The root's own image, if any, is reset to white.
                if (img != null) img.color = Color.white;
                var slot = new WheelSlot(root,
                    Find(root, iconPath)?.GetComponent<Image>(),
                    Find(root, selectionPath)?.GetComponent<Image>(),
                    Find(root, disabledPath)?.GetComponent<Image>());
                // Left inactive; it serves only as the source for Copy.
                go.SetActive(false);
                return slot;
            }
            finally { pool.ReleaseElementToPool(cell); }
        }

        // A second slot copied off this one, for the rest of the ring.
        internal WheelSlot Copy(Transform parent, int index)
        {
            // worldPositionStays false keeps the local layout under the new parent; the copy
            // inherits this slot's active state and scale, and Show resets both.
            GameObject go = UnityEngine.Object.Instantiate(Root.gameObject, parent, false);
            go.name = "GK2Wheel_Slot" + index;
            RectTransform root = (RectTransform)go.transform;
            // Parts are matched by their path under Root; for example, an icon at Root/Frame/Icon
            // maps to newRoot.Find("Frame/Icon").
            return new WheelSlot(root, Same(root, icon), Same(root, selection), Same(root, disabled));
        }

        /// <summary>
        /// Shows the sprite scaled down, never up, to fit the icon's first-seen area, and toggles
        /// the disabled overlay. With an area of 60×60, a 128×64 sprite gives fit = min(1, 0.469,
        /// 0.9375) = 0.469, about 60×30; a 32×32 sprite keeps fit 1 and stays 32×32.
        /// </summary>
        internal void Set(Sprite sprite, bool available)
        {
            if (icon != null)
            {
                icon.gameObject.SetActive(sprite != null);
                icon.sprite = sprite;
                // Fit inside the icon's original area at the sprite's own aspect.
                icon.preserveAspect = true;
                RectTransform iconRt = icon.rectTransform;
                // Read before the anchors change below; if the rect is still zero-sized, the
                // capture is retried on the next call.
                if (iconArea == Vector2.zero) iconArea = iconRt.rect.size;
                if (sprite != null && iconArea.x > 0f && iconArea.y > 0f)
                {
                    Vector2 s = sprite.rect.size;
                    float fit = Mathf.Min(1f, Mathf.Min(iconArea.x / s.x, iconArea.y / s.y));
                    // With both anchors at the centre, sizeDelta equals the rect size.
                    iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                    iconRt.sizeDelta = s * fit;
                }
                icon.color = Color.white;
            }
            disabled?.gameObject.SetActive(!available);
        }

        internal void SetSelected(bool on) => selection?.gameObject.SetActive(on);

        private Image Same(Transform newRoot, Image original)
        {
            if (original == null) return null;
            return Find(newRoot, PathOf(Root, original))?.GetComponent<Image>();
        }

        /// <summary>
        /// Slash-joined names from just below root down to the component. The root itself gives an
        /// empty string and a null component gives null.
        /// </summary>
        private static string PathOf(Transform root, Component c)
        {
            if (c == null) return null;
            var parts = new List<string>();
            for (Transform t = c.transform; t != null && t != root; t = t.parent)
                parts.Insert(0, t.name);
            return string.Join("/", parts);
        }

        /// <summary>
        /// Mirrors PathOf: null stays null, and an empty path returns root itself.
        /// </summary>
        private static Transform Find(Transform root, string path) =>
            path == null ? null : path.Length == 0 ? root : root.Find(path);
    }

    // Builds the wheel window under the game's UI root.
    internal static class WheelBuilder
    {
        /// <summary>
        /// Resting slot localScale, also passed to Setup.
        /// </summary>
        private const float SlotScale = 1.5f;

        /// <summary>
        /// Throws InvalidOperationException when GUIElements or the settings window is unavailable.
        /// The object is built inactive, then activated just before GK2WheelWindow is added, and
        /// Setup and Init are called on it. Any failure inside the try deactivates and destroys the
        /// partial object and rethrows.
        /// </summary>
        internal static GK2WheelWindow Build()
        {
            GUIElements gui = GUIElements.Instance
                ?? throw new InvalidOperationException("GUIElements not found");
            // Uses the uiFitter field's transform when it is set, and otherwise the GUI root.
            Transform parent = Traverse.Create(gui).Field("uiFitter").GetValue<UIFitter>()?.transform ?? gui.Root;
            UIGameSettingsWindow settings = LazyUI.GetWindow<UIGameSettingsWindow>()
                ?? throw new InvalidOperationException("settings window not available");

            // The small window size gives a 72 minimum ring radius and a 20 medallion span;
            // otherwise 90 and 24.
            bool smallMode = gui.UIWindowSizeType == UIWindowSizeType.Small;
            float radius = smallMode ? 72f : 90f;

            // Take every leftover wheel under the same parent down first.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                // Any child with the window's name is an earlier wheel; it is forced off the
                // window stack before it is destroyed.
                Transform child = parent.GetChild(i);
                if (child.name != "GK2WheelWindow") continue;
                HubHost.ForceOffStack(child.GetComponent<LazyWindow<LazyWidgetDataBase>>());
                // Renamed first: Destroy is deferred to the end of the frame.
                child.name += "_old";
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // The cleanup loop above searches for exactly this name on the next Build.
            GameObject go = new GameObject("GK2WheelWindow", typeof(RectTransform));
            // Dormant until built.
            go.SetActive(false);
            // Same layer as the settings window.
            go.layer = settings.gameObject.layer;
            // false keeps the local values, so the stretch anchors below fill the parent.
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            // A Canvas and raycaster of its own let the window take UI pointer input; the
            // navigation controller starts with an empty group list.
            go.AddComponent<Canvas>();
            go.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            go.AddComponent<LazyBearTechnology.GamepadNavigationController>().navigationGroupSources =
                new List<LazyBearTechnology.GamepadNavigationController.NavigationGroupSource>();

            try
            {
                // Full-screen dim behind the wheel.
                GameObject dim = new GameObject("GK2Wheel_Dim", typeof(RectTransform));
                dim.transform.SetParent(go.transform, false);
                RectTransform dimRt = (RectTransform)dim.transform;
                dimRt.anchorMin = Vector2.zero;
                dimRt.anchorMax = Vector2.one;
                dimRt.offsetMin = Vector2.zero;
                dimRt.offsetMax = Vector2.zero;
                Image dimImg = dim.AddComponent<Image>();
                dimImg.color = new Color(0f, 0f, 0f, 0.55f);
                // Unlike the art and slots, the dim takes raycasts across the whole window.
                dimImg.raycastTarget = true;

                GameObject ringGo = new GameObject("GK2Wheel_Ring", typeof(RectTransform));
                ringGo.transform.SetParent(go.transform, false);
                RectTransform ring = (RectTransform)ringGo.transform;
                // A zero-size centred ring, so its children are positioned as offsets from the
                // window centre.
                ring.anchorMin = ring.anchorMax = ring.pivot = new Vector2(0.5f, 0.5f);
                ring.sizeDelta = Vector2.zero;
                ring.anchoredPosition = Vector2.zero;

                // Centred Image under ring that takes no raycasts; sibling order sets drawing
                // order, so ring, slice, glow, medallion and needle draw in that order, each above
                // the last.
                RectTransform CreateArt(string name)
                {
                    GameObject artGo = new GameObject(name, typeof(RectTransform));
                    artGo.transform.SetParent(ring, false);
                    RectTransform art = (RectTransform)artGo.transform;
                    art.anchorMin = art.anchorMax = art.pivot = new Vector2(0.5f, 0.5f);
                    art.anchoredPosition = Vector2.zero;
                    artGo.AddComponent<Image>().raycastTarget = false;
                    return art;
                }
                Image ringImage = CreateArt("GK2Wheel_Plate_Ring").GetComponent<Image>();
                Image sliceImage = CreateArt("GK2Wheel_Slice").GetComponent<Image>();
                Image glowImage = CreateArt("GK2Wheel_Glow").GetComponent<Image>();
                // Rounds to 110; the glow sprite and its rect use the same square size.
                int glowSpan = Mathf.RoundToInt(110.25f);
                glowImage.sprite = WheelArt.Glow(glowSpan);
                glowImage.rectTransform.sizeDelta = new Vector2(glowSpan, glowSpan);
                int medallionSpan = smallMode ? 20 : 24;
                Image medallionImage = CreateArt("GK2Wheel_Medallion").GetComponent<Image>();
                medallionImage.sprite = WheelArt.Medallion(medallionSpan);
                // Sized to the sprite's pixel rect, as Place does for the ring art.
                medallionImage.rectTransform.sizeDelta = medallionImage.sprite.rect.size;
                Image needleImage = CreateArt("GK2Wheel_Needle").GetComponent<Image>();
                needleImage.sprite = WheelArt.Needle(medallionSpan);
                needleImage.rectTransform.sizeDelta = needleImage.sprite.rect.size;

                // Slots are added after the art, so they draw above it.
                WheelSlot template = WheelSlot.FromGameCell(ring, SlotScale);

                // The settings window's font.
                TMP_Text uiFont = settings.GetComponentInChildren<TMP_Text>(true);

                // A plate under the name, only when the game's header sprite
                // is available.
                RectTransform titlePlate = null;
                // A null sprite means no plate; Setup then gets a null titlePlate and Refresh
                // skips it.
                Sprite headerSlice = WheelHost.GameSprite("main_window-header_1");
                if (headerSlice != null)
                {
                    GameObject plateGo = new GameObject("GK2Wheel_Plate", typeof(RectTransform));
                    plateGo.transform.SetParent(ring, false);
                    titlePlate = (RectTransform)plateGo.transform;
                    // Sized per entry at refresh.
                    Centre(titlePlate, 0f, 0f, 120f, 26f);
                    Image plateImage = plateGo.AddComponent<Image>();
                    plateImage.sprite = headerSlice;
                    // Sliced only when the sprite defines borders, so it can stretch to the name
                    // width without distorting its edges.
                    plateImage.type = headerSlice.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                    plateImage.raycastTarget = false;
                }
                TMP_Text wheelLabel = HubWindowBuilder.Label(ring, "GK2Wheel_Label",
                    "small_font_bold-header_1-text_1", uiFont, TextAlignmentOptions.Center);
                // Fixed sizes here; Show moves the label and mod line to the name block, and
                // Refresh resizes only the plate.
                Centre((RectTransform)wheelLabel.transform, 0f, 0f, 240f, 16f);

                TMP_Text modName = HubWindowBuilder.Label(ring, "GK2Wheel_Mod",
                    "small_font-regular_text_3", uiFont, TextAlignmentOptions.Center);
                Centre((RectTransform)modName.transform, 0f, 0f, 300f, 14f);

                // The hint under the ring; Show places it finally.
                TMP_Text wheelHint = HubWindowBuilder.Label(go.transform, "GK2Wheel_Hint",
                    "small_font-regular_text_3", uiFont, TextAlignmentOptions.Center);
                // Initial placement below the minimum radius; Show overwrites it.
                Centre((RectTransform)wheelHint.transform, 0f, -radius - 40f, 320f, 16f);

                // Runs while go is still inactive, before the window component exists.
                HubWindowBuilder.StripAdaptiveComponents(go);
                // Activated before the window is added, so GK2WheelWindow's Unity callbacks run on
                // add, before Setup has stored anything.
                go.SetActive(true);
                GK2WheelWindow window = go.AddComponent<GK2WheelWindow>();
                window.Setup(ring, template, wheelLabel, titlePlate, wheelHint, radius, 63f, SlotScale, modName,
                    ringImage, sliceImage, medallionImage, needleImage, glowImage, medallionSpan);
                window.Init();

                Diag.Log($"Wheel window built under {parent.name}: {(smallMode ? "Small" : "Big")} mode, radius {radius}.");
                return window;
            }
            catch
            {
                // Deactivated first, since Destroy only takes effect at the end of the frame.
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
                throw;
            }
        }

        /// <summary>
        /// Centred anchors and pivot, so x and y are offsets of the rect's centre from the parent's
        /// centre.
        /// </summary>
        private static void Centre(RectTransform r, float x, float y, float width, float height)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(width, height);
        }
    }

}
