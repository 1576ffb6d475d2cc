/*
 * Builds and runs an in-page colour picker: a saturation/value square, a hue bar, a preview
 * swatch, a hex label and an optional reset button, all created as child objects by Build. Mouse
 * drags and gamepad directions both feed Set, which stores hue, saturation and value, derives the
 * hex string, redraws the square's texture only when the hue changes, and moves the cursor,
 * marker, label and preview. Nothing reaches the view until Commit runs, which happens when a drag
 * or pad input ends, when picking ends, on reset and on destroy, and only if the hex differs from
 * the last saved one. Attach hooks the page's focus-change event so picking ends when focus leaves
 * the square; OnDestroy unhooks it and frees both textures.
 */
using System;
using Rewired;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using System.Runtime.CompilerServices;
using BepInEx;
using LazyBearTechnology;
using Steamworks;

namespace MelviRix
{
    /// <summary>
    /// A colour picker built into the page: a saturation and value square, a
    /// hue slider below it, a preview, the hex value and a reset button. A
    /// change is saved as soon as the drag or the pad input ends.
    ///
    /// While a gamepad has the square picked (selecting it toggles picking),
    /// the square takes Up and Down for itself; its own directions are put
    /// back when picking ends. Back ends picking before it closes the page.
    /// </summary>
    internal sealed class HubColorPicker : MonoBehaviour
    {
        /// <summary>
        /// Interior size of the square in layout units; the square and hue textures are created at
        /// this size and Set places the cursor and marker with it, so one texel matches one unit.
        /// </summary>
        const float SquareWidth = 160f;
        const float SquareHeight = 84f;
        const float BarHeight = 10f;
        const float Border = 3f;
        const float BarGap = 8f;
        const float SideGap = 18f;
        const float PreviewScale = 2f;
        const float ButtonWidth = 118f;
        const float ButtonHeight = 26f;
        const float CursorSize = 11f;
        const float CursorSizePicking = 15f;
        /// <summary>
        /// Pad movement speed in fractions of the full range per second: it starts at MinSpeed and
        /// grows by Acceleration each second up to MaxSpeed, so from 0.2 it reaches 0.9 after about
        /// 0.78 seconds of held input.
        /// </summary>
        const float MinSpeed = 0.2f;
        const float MaxSpeed = 0.9f;
        const float Acceleration = 0.9f;

        /// <summary>
        /// Fixed layout height of the whole picker, passed to Place in Build.
        /// </summary>
        internal const float Height = 114f;

        /// <summary>
        /// The two colours of the built-in pixel sprites: Pixels maps 'L' to Light and 'D' to Dark.
        /// </summary>
        static readonly Color32 Light = new Color32(255, 236, 200, 255);
        static readonly Color32 Dark = new Color32(40, 20, 8, 255);

        HubColorView view;
        GK2HubWindow window;
        RectTransform squareArea, barArea;
        RawImage squareImage;
        Texture2D squareTexture, barTexture;
        RectTransform cursor, marker;
        Image preview;
        TMP_Text hexLabel;
        GamepadNavigationItem squareItem, barItem, resetItem;
        Canvas rootCanvas;

        /// <summary>
        /// drawnHue starts at -1, a hue no input can reach, so the first Set always draws the
        /// square and Load can tell that no hue has been shown yet.
        /// </summary>
        float hue, saturation, value, drawnHue = -1f;
        /// <summary>
        /// committed is the last hex handed to the view and previewed the last hex a preview was
        /// built for; both let repeated calls skip work.
        /// </summary>
        string hex = "", committed = "", previewed = "";

        bool picking;
        Drag drag;
        /// <summary>
        /// The square's Up and Down targets from before picking, put back when picking ends.
        /// </summary>
        GamepadNavigationItem savedUp, savedDown;
        GamepadNavigationController nav;
        float speed = MinSpeed;

        /// <summary>
        /// Shared by every picker and built once on first use.
        /// </summary>
        static Sprite ring, outline, markerSprite;

        /// <summary>
        /// Gamepad stops in order; the reset item is left out when Build found no navigation item
        /// on the button, using Unity's null test.
        /// </summary>
        internal GamepadNavigationItem[] Stops
        {
            get
            {
                return resetItem
                    ? new GamepadNavigationItem[] { squareItem, barItem, resetItem }
                    : new GamepadNavigationItem[] { squareItem, barItem };
            }
        }

        internal bool Picking => picking;
        internal bool SquareFocused => squareItem != null && squareItem.IsFocused;

        /// <summary>
        /// Creates the picker under parent at (x, y) and returns it ready to use; Attach still has
        /// to be called for focus tracking. The width fits the square column plus a side column
        /// wide enough for the button or the swatch, whichever is wider.
        /// </summary>
        internal static HubColorPicker Build(RectTransform parent, string name,
            float x, float y, HubColorView view, TMP_Text sample, Image frameSource,
            GameObject focusSource, GK2HubWindow window, string hexStyle)
        {
            GameObject root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)root.transform;

            float pw, ph;
            Vector2 swatch = PixelSize(view, out ph);
            pw = Mathf.Round(swatch.x);
            // For example, a 66-wide swatch gives 18 + 160 + 6 + max(118, 66) = 302.
            float width = SideGap + SquareWidth + 2 * Border
                + Mathf.Max(ButtonWidth, pw);
            HubWindowBuilder.Place(rt, x, y, width, Height);

            HubColorPicker pk = root.AddComponent<HubColorPicker>();
            pk.view = view;
            pk.window = window;
            // Kept for converting between screen points and the fields' local space in Mouse and
            // ScreenRect.
            pk.rootCanvas = parent.GetComponentInParent<Canvas>()?.rootCanvas;

            RectTransform sf = Frame(rt, "GK2Hub_ColorSquare", 0, 0,
                SquareWidth + 2 * Border, SquareHeight + 2 * Border,
                frameSource);
            // The field inside the frame is inset by Border on each side, which leaves exactly
            // SquareWidth by SquareHeight, matching this texture.
            pk.squareTexture = NewTexture("GK2Hub_ColorSquare", (int)SquareWidth, (int)SquareHeight);
            pk.squareImage = Field(sf, "Field", pk.squareTexture);
            pk.squareArea = pk.squareImage.rectTransform;
            pk.cursor = Cursor(pk.squareArea);
            pk.squareItem = Stop(sf.gameObject, focusSource);

            RectTransform hf = Frame(rt, "GK2Hub_ColorHue", 0,
                SquareHeight + BarGap + 2 * Border, SquareWidth + 2 * Border, BarHeight + 2 * Border,
                frameSource);
            pk.barTexture = NewTexture("GK2Hub_ColorHue", (int)SquareWidth, 1);
            // A one-row rainbow: texel i gets hue i / 159, so the first texel is hue 0 and the
            // last is hue 1, matching Set's marker at h * SquareWidth.
            Color32[] row = new Color32[(int)SquareWidth];
            for (int i = 0; i < row.Length; i++)
                row[i] = (Color32)Color.HSVToRGB(i / (row.Length - 1f), 1f, 1f);
            pk.barTexture.SetPixels32(row);
            pk.barTexture.Apply(false);
            pk.barArea = Field(hf, "Field", pk.barTexture).rectTransform;
            pk.marker = Marker(pk.barArea);
            pk.barItem = Stop(hf.gameObject, focusSource);

            // Left edge of the side column, just past the square's frame and the gap.
            float side = SideGap + SquareWidth + 2 * Border;

            // The swatch's own size wins; it is only ever drawn pixel-perfect.
            GameObject pg = new GameObject("GK2Hub_ColorPreview", typeof(RectTransform));
            pg.transform.SetParent(rt, false);
            pk.preview = pg.AddComponent<Image>();
            pk.preview.raycastTarget = false;
            pk.preview.preserveAspect = true;
            pk.preview.enabled = false;
            // Centred in the button column; a swatch wider than the button gets a negative offset
            // and overhangs it equally on both sides.
            HubWindowBuilder.Place((RectTransform)pg.transform,
                side + Mathf.Round((ButtonWidth - pw) / 2f), 0, pw, ph);

            // Under the preview, in the button column.
            pk.hexLabel = HubWindowBuilder.Label(rt, "GK2Hub_ColorHex", hexStyle,
                sample, TextAlignmentOptions.Midline);
            HubWindowBuilder.Place(pk.hexLabel.rectTransform, side, ph + 2,
                ButtonWidth, SideGap);

            RectTransform rb = HubWindowBuilder.DialogButton(rt, "GK2Hub_ColorReset",
                HubStrings.Get("color_reset"), ButtonWidth, ButtonHeight,
                new Action(pk.Reset));
            if (rb != null)
            {
                HubWindowBuilder.Place(rb, side, 88, ButtonWidth, ButtonHeight);
                // The button's navigation component carries the live item.
                pk.resetItem = rb.GetComponentInChildren<GamepadNavigationItem>(true);
            }

            // Left/right stay on the slider everywhere. Up and Down keep their
            // own behaviour until the square is picked, then are taken over.
            foreach (GamepadNavigationItem stop in new[] { pk.squareItem, pk.barItem })
            {
                // Pointing Left and Right at the item itself keeps focus in place, so Pad can use
                // those directions to change the colour.
                stop.SetCustomDirectionItem(GUIDirection.Left, stop, false);
                stop.SetCustomDirectionItem(GUIDirection.Right, stop, false);
            }

            // Each select on the square flips picking on or off.
            pk.squareItem.OnSelect.AddListener(new UnityAction(pk.TogglePicking));

            // The saved colour is loaded and marked as committed, so opening the picker does not
            // write the same value back.
            pk.Load(view.Get());
            pk.committed = pk.hex;
            return pk;
        }

        /// <summary>
        /// Follows the page's navigation, so that moving the focus off the
        /// square ends picking and the tips are refreshed.
        /// </summary>
        internal void Attach(GamepadNavigationController controller)
        {
            nav = controller;
            if (nav != null)
            {
                nav.OnFocusedItemChanged += FocusChanged;
            }
            LogState("opened");
        }

        void LogState(string what)
        {
            // Writes one diagnostic line with the colour, picking state, focused stop and the
            // screen rectangles of both fields.
            string at = squareItem.IsFocused ? "square"
                : barItem.IsFocused ? "bar"
                : resetItem != null && resetItem.IsFocused ? "reset" : "none";
            Diag.Log(FormattableString.Invariant(
                $"Hub colour picker state: {what} | hex {hex} | hsv {hue:0.000} {saturation:0.000} {value:0.000} | picking {(picking ? "on" : "off")} | focus {at} | square {ScreenRect(squareArea)} | bar {ScreenRect(barArea)}"));
        }

        /// <summary>
        /// Reports a rectangle as x,y,width,height in screen pixels with y measured from the top; a
        /// field with its bottom-left at (100, 500) and top-right at (266, 590) on a 1080-high
        /// screen gives 100,490,166,90.
        /// </summary>
        string ScreenRect(RectTransform r)
        {
            Vector3[] c = new Vector3[4];
            r.GetWorldCorners(c);
            // Overlay canvases take a null camera in RectTransformUtility; other render modes use
            // the canvas camera.
            Camera cam = rootCanvas == null || rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : rootCanvas.worldCamera;
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            return FormattableString.Invariant(
                $"{bl.x:0},{Screen.height - tr.y:0},{tr.x - bl.x:0},{tr.y - bl.y:0}");
        }

        /// <summary>
        /// Back closes the picker and keeps the page open, instead of closing
        /// both at once. Returns false when there is nothing to give back, so
        /// the page's own Back still works.
        /// </summary>
        internal bool Back()
        {
            if (!picking) return false;
            SetPicking(false);
            return true;
        }

        /// <summary>
        /// Runs from the controller's event, so exceptions are caught and warned about once instead
        /// of escaping into the navigation code.
        /// </summary>
        void FocusChanged(GamepadNavigationItem item)
        {
            try
            {
                // Only a move away from the square ends picking; the tips are refreshed on every
                // focus change.
                if (picking && item != squareItem) SetPicking(false);
                window?.RefreshTips();
            }
            catch (Exception ex)
            { Kit.WarnOnce("MelviRix.hub.colorfocus",
                "The colour picker could not follow the focus: " + ex.Message); }
        }

        void TogglePicking() { SetPicking(!picking); }

        /// <summary>
        /// Picking makes Up and Down loop back to the square, so navigation stays put and Pad moves
        /// the value instead. Ending restores the saved targets and commits the colour. The early
        /// return keeps a repeated start from saving the square's own self-links as the targets to
        /// restore.
        /// </summary>
        void SetPicking(bool on)
        {
            if (picking == on) return;
            picking = on;
            if (on)
            {
                savedUp = squareItem.GetCustomDirectionItem(GUIDirection.Up);
                savedDown = squareItem.GetCustomDirectionItem(GUIDirection.Down);
                squareItem.SetCustomDirectionItem(GUIDirection.Up, squareItem, false);
                squareItem.SetCustomDirectionItem(GUIDirection.Down, squareItem, false);
            }
            else
            {
                squareItem.SetCustomDirectionItem(GUIDirection.Up, savedUp, false);
                squareItem.SetCustomDirectionItem(GUIDirection.Down, savedDown, false);
                Commit();
            }
            // Acceleration starts over with each change, and the cursor grows while picking to
            // show the mode.
            speed = MinSpeed;
            float size = on ? CursorSizePicking : CursorSize;
            cursor.sizeDelta = new Vector2(size, size);
            LogState(on ? "picking started" : "picking ended");
            window?.RefreshTips();
        }

        /// <summary>
        /// Mouse runs before Pad, and Pad does nothing while a mouse drag is active. Any exception
        /// disables the component, so the error is warned about once and the picker stops reacting
        /// instead of throwing every frame.
        /// </summary>
        void Update()
        {
            try
            {
                Mouse();
                Pad();
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("MelviRix.hub.colorupdate",
                    "The colour picker stopped reacting: " + ex.Message);
                enabled = false;
            }
        }

        void Mouse()
        {
            Camera cam = rootCanvas == null || rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : rootCanvas.worldCamera;

            // The drag target is chosen only on the press; moving off the field while held keeps
            // dragging it, with the position clamped to its edges.
            if (Input.GetMouseButtonDown(0))
                drag = Inside(squareArea, cam) ? Drag.Square
                    : Inside(barArea, cam) ? Drag.Bar : Drag.None;
            if (drag == Drag.None) return;
            // Releasing the button ends the drag and saves.
            if (!Input.GetMouseButton(0))
            {
                drag = Drag.None;
                Commit();
                return;
            }
            RectTransform area = drag == Drag.Square ? squareArea : barArea;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                area, (Vector2)Input.mousePosition, cam, out Vector2 p);
            Rect r = area.rect;
            // Normalised position within the field; 40 units right of the left edge of the
            // 160-wide square gives saturation 0.25. On the bar only x is used and becomes the
            // hue.
            float x = Mathf.Clamp01((p.x - r.xMin) / r.width);
            float y = Mathf.Clamp01((p.y - r.yMin) / r.height);
            if (drag == Drag.Square) Set(hue, x, y);
            else Set(x, saturation, value);
        }

        static bool Inside(RectTransform area, Camera cam)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(area, Input.mousePosition, cam);
        }

        /// <summary>
        /// Moves the colour while the pad is active and either the square is being picked or the
        /// bar has focus; with neither, the speed is reset and nothing moves.
        /// </summary>
        void Pad()
        {
            if (!LazyInput.IsGamepadActive || drag != Drag.None) return;

            bool on = picking && squareItem.IsFocused;
            bool onBar = barItem.IsFocused;
            if (!on && !onBar) { speed = MinSpeed; return; }

            // Stick and D-pad add up and are then clamped to length 1, so pressing both does not
            // move faster.
            Vector2 v = LazyInput.GetDirection();
            if (LazyInput.GetKey(GameKey.DpadLeft)) v.x -= 1;
            if (LazyInput.GetKey(GameKey.DpadRight)) v.x += 1;
            if (LazyInput.GetKey(GameKey.DpadUp)) v.y += 1;
            if (LazyInput.GetKey(GameKey.DpadDown)) v.y -= 1;
            // The slider only takes its own direction.
            if (onBar) v.y = 0;
            v = Vector2.ClampMagnitude(v, 1f);
            // Below a length of 0.2 the input counts as released: speed resets and the colour is
            // saved, which runs on every idle frame, but Commit skips an unchanged hex.
            if (v.sqrMagnitude < 0.04f)
            {
                speed = MinSpeed;
                Commit();
                return;
            }

            // Unscaled time keeps the speed the same when the game's time scale is changed or
            // paused.
            float t = Time.unscaledDeltaTime;
            speed = Mathf.Min(MaxSpeed, speed + Acceleration * t);
            // Value moves SquareWidth / SquareHeight (about 1.9) times faster in range terms, so
            // the cursor crosses the same number of units per second on both axes.
            if (on)
                Set(hue, Mathf.Clamp01(saturation + v.x * speed * t),
                    Mathf.Clamp01(value + v.y * speed * t * SquareWidth / SquareHeight));
            else
                Set(Mathf.Clamp01(hue + v.x * speed * t), saturation, value);
        }

        /// <summary>
        /// Goes back to the view's default and saves it at once.
        /// </summary>
        void Reset()
        {
            Load(view.Default);
            Commit();
            LogState("reset");
        }

        /// <summary>
        /// Parses an HTML colour string, falling back to the view's default and then to white if
        /// neither parses.
        /// </summary>
        void Load(string text)
        {
            if (!ColorUtility.TryParseHtmlString(text, out Color c)
                && !ColorUtility.TryParseHtmlString(view.Default, out c)) c = Color.white;
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // A grey or black value has no real hue, and taking the zero Unity
            // reports for it draws the square in the wrong colours. Keep the
            // hue the sliders already point at. The first time the square is
            // drawn it has to be real, though: it starts out unset.
            Set(s > 0 || drawnHue < 0 ? h : hue, s, v);
        }

        /// <summary>
        /// Every input path ends here; s 0.5 and v 0.5 put the cursor at (80, 42) within the
        /// square.
        /// </summary>
        void Set(float h, float s, float v)
        {
            hue = h; saturation = s; value = v;
            // For example h 0, s 1, v 1 gives #FF0000.
            hex = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(h, s, v));

            // drawnHue tracks the hue now in the texture, so saturation or value changes do not
            // redraw all 13,440 texels.
            if (!Mathf.Approximately(h, drawnHue)) DrawSquare(h);

            // Whole pixels, so the cursor and marker land exactly on a sprite
            // pixel.
            cursor.anchoredPosition = new Vector2(
                Mathf.Round(s * SquareWidth), Mathf.Round(v * SquareHeight));
            // The marker moves only along x; a hue of 0.5 puts it at 80.
            marker.anchoredPosition = new Vector2(Mathf.Round(h * SquareWidth), 0);
            hexLabel.text = hex;
            // The preview is only rebuilt when the hex changes.
            if (hex != previewed)
            {
                previewed = hex;
                Sprite sprite = view.Preview(hex);
                preview.sprite = sprite;
                preview.enabled = sprite != null;
            }
        }

        /// <summary>
        /// Fills the square for one hue: x is saturation and y is value, each from 0 at the first
        /// texel to 1 at the last, with row 0 at the bottom as Texture2D stores it, so the
        /// top-right texel is full saturation and value.
        /// </summary>
        void DrawSquare(float h)
        {
            drawnHue = h;
            int w = squareTexture.width, hh = squareTexture.height;
            Color32[] buffer = new Color32[w * hh];
            for (int y = 0; y < hh; y++)
            {
                float value = y / (hh - 1f);
                for (int x = 0; x < w; x++)
                    buffer[y * w + x] = (Color32)Color.HSVToRGB(h, x / (w - 1f), value);
            }
            squareTexture.SetPixels32(buffer);
            // Apply uploads the pixels to the GPU; until then the RawImage keeps showing the old
            // square.
            squareTexture.Apply(false);
        }

        /// <summary>
        /// Hands the colour to the view only when it is non-empty and differs from the last one
        /// saved, so callers can call it as often as they like.
        /// </summary>
        void Commit()
        {
            if (hex.Length == 0 || hex == committed) return;
            committed = hex;
            view.Set(hex);
            LogState("saved");
        }

        /// <summary>
        /// Saves any change still pending, then unhooks the focus event. The textures are destroyed
        /// outside the try so they go even if saving throws.
        /// </summary>
        void OnDestroy()
        {
            try
            {
                Commit();
                if (nav != null) nav.OnFocusedItemChanged -= FocusChanged;
            }
            catch (Exception ex)
            { Kit.WarnOnce("MelviRix.hub.colorclose",
                "The colour picker could not save on close: " + ex.Message); }
            UnityEngine.Object.Destroy(squareTexture);
            UnityEngine.Object.Destroy(barTexture);
        }

        /// <summary>
        /// Returns the preview swatch's drawn size: the current preview sprite at PreviewScale,
        /// scaled down if needed so its height is a whole number of at most 66, keeping the aspect.
        /// A 40 by 30 sprite becomes 80 by 60; a 40 by 40 sprite becomes 80 by 80, then 66 by 66.
        /// Without a preview both are zero.
        /// </summary>
        static Vector2 PixelSize(HubColorView view, out float height)
        {
            Sprite s = view.HasPreview ? view.Preview(view.Get()) : null;
            Vector2 size = s != null ? s.rect.size * PreviewScale : Vector2.zero;
            // A whole number of pixels or the swatch lands between two.
            height = Mathf.Round(Mathf.Min(size.y, 66f));
            if (size.y > 0 && height < size.y) size *= height / size.y;
            return size;
        }

        static Texture2D NewTexture(string name, int width, int height)
        {
            Texture2D t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.name = Kit.ObjectName(name);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        /// <summary>
        /// Creates a framed box that takes raycasts, borrowing the page's frame sprite, type and
        /// tint when one is given, else a plain dark colour.
        /// </summary>
        static RectTransform Frame(RectTransform parent, string name,
            float x, float y, float width, float height, Image source)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            HubWindowBuilder.Place(rt, x, y, width, height);
            Image img = go.AddComponent<Image>();
            img.raycastTarget = true;
            if (source != null && source.sprite != null)
            {
                img.sprite = source.sprite;
                img.type = source.type;
                img.color = source.color;
                img.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            else img.color = new Color32(32, 22, 18, 255);
            // Drag events go to the nearest object with a drag handler, so this keeps mouse drags
            // on the field from reaching handlers further up.
            go.AddComponent<DragSink>();
            return rt;
        }

        /// <summary>
        /// Stretches a raw image over the frame minus Border on each side; it takes no raycasts, so
        /// clicks land on the frame.
        /// </summary>
        static RawImage Field(RectTransform frame, string name, Texture2D texture)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(frame, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(Border, Border);
            rt.offsetMax = new Vector2(-Border, -Border);
            RawImage raw = go.AddComponent<RawImage>();
            raw.texture = texture;
            raw.raycastTarget = false;
            return raw;
        }

        /// <summary>
        /// Makes the frame a navigation stop, with a hidden focus frame
        /// behind it copied from the page or drawn as a plain outline.
        /// </summary>
        static GamepadNavigationItem Stop(GameObject go, GameObject focusSource)
        {
            GamepadNavigationItem nav = go.AddComponent<GamepadNavigationItem>();
            GameObject focus;
            if (focusSource != null)
            {
                focus = UnityEngine.Object.Instantiate(focusSource, go.transform, false);
                focus.name = "GK2Hub_Focus";
                HubWindowBuilder.StripAdaptiveComponents(focus);
            }
            else
            {
                focus = new GameObject("GK2Hub_Focus", typeof(RectTransform));
                focus.transform.SetParent(go.transform, false);
                focus.AddComponent<Image>().sprite = Outline();
                focus.GetComponent<Image>().type = Image.Type.Sliced;
            }
            RectTransform rt = (RectTransform)focus.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The focus frame overhangs the stop by 3 units on each side, is made the first
            // sibling so it draws behind the field, takes no raycasts and starts hidden.
            rt.offsetMin = new Vector2(-3, -3);
            rt.offsetMax = new Vector2(3, 3);
            foreach (Graphic g in focus.GetComponentsInChildren<Graphic>(true))
                g.raycastTarget = false;
            focus.transform.SetAsFirstSibling();
            focus.SetActive(false);
            nav.focusFrame = focus;
            return nav;
        }

        /// <summary>
        /// Copies the map's own virtual cursor; the drawn ring is only a
        /// fallback. Only its transforms and graphics are kept, all of them
        /// active and none of them a raycast target.
        /// </summary>
        static RectTransform Cursor(RectTransform area)
        {
            GameObject go = null;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects; the first one whose private
                // cursorRectTransform field is set is copied, and the loop stops there.
                foreach (MapVirtualCursor host
                         in UnityEngine.Resources.FindObjectsOfTypeAll<MapVirtualCursor>())
                {
                    RectTransform source = host != null
                        ? Traverse.Create(host).Field<RectTransform>("cursorRectTransform").Value : null;
                    if (source == null) continue;
                    go = UnityEngine.Object.Instantiate(source.gameObject, area, false);
                    // Everything except transforms, graphics and canvas renderers is removed at
                    // once, leaving only what draws.
                    foreach (Component component in go.GetComponentsInChildren<Component>(true))
                    {
                        if (component is Transform || component is Graphic
                            || component is CanvasRenderer) continue;
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                    go.SetActive(true);
                    foreach (Transform child in go.GetComponentsInChildren<Transform>(true))
                        child.gameObject.SetActive(true);
                    Diag.Log(string.Format(
                        "Hub colour picker: cursor copied from the map ({0}, {1}x{2}).",
                        source.name, source.sizeDelta.x, source.sizeDelta.y));
                    break;
                }
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("MelviRix.hub.colorcursor",
                    "The map's cursor could not be copied for the colour picker; it draws its own. "
                    + ex.Message);
                // A half-built copy is discarded so the drawn ring takes its place.
                if (go != null) { UnityEngine.Object.DestroyImmediate(go); go = null; }
            }
            if (go == null)
            {
                go = new GameObject("GK2Hub_Cursor", typeof(RectTransform));
                go.transform.SetParent(area, false);
                go.AddComponent<Image>().sprite = Ring();
            }
            go.name = "GK2Hub_Cursor";
            foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true))
                g.raycastTarget = false;
            RectTransform rt = (RectTransform)go.transform;
            // Anchored at the field's bottom-left with a centred pivot, so Set's anchoredPosition
            // of (s * width, v * height) centres the cursor on the chosen colour.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(CursorSize, CursorSize);
            return rt;
        }

        static RectTransform Marker(RectTransform area)
        {
            GameObject go = new GameObject("GK2Hub_Marker", typeof(RectTransform));
            go.transform.SetParent(area, false);
            Image img = go.AddComponent<Image>();
            img.sprite = MarkerSprite();
            img.raycastTarget = false;
            RectTransform rt = (RectTransform)go.transform;
            // Anchored at the bar's left middle so an x of h * SquareWidth centres it on the hue.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(5f, 18f);
            return rt;
        }

        static Sprite Ring()
        {
            // Built once and cached in the static field.
            return ring != null ? ring : (ring = Pixels("Ring", new[]
            {
                "..DDDDD..",
                ".DLLLLLD.",
                "DLLDDDLLD",
                "DLD...DLD",
                "DLD...DLD",
                "DLD...DLD",
                "DLLDDDLLD",
                ".DLLLLLD.",
                "..DDDDD..",
            }));
        }

        static Sprite MarkerSprite()
        {
            return markerSprite != null ? markerSprite : (markerSprite = Pixels("Marker", new[]
            {
                "DDDDD",
                "DLLLD",
                "DLDLD", "DLDLD", "DLDLD", "DLDLD", "DLDLD",
                "DLDLD", "DLDLD", "DLDLD", "DLDLD", "DLDLD",
                "DLLLD",
                "DDDDD",
            }));
        }

        static Sprite Outline()
        {
            // Pixels makes a plain 3 by 3 sprite; it is rebuilt from the same texture with a
            // one-pixel border on each side, so the Sliced image stretches only the centre and
            // keeps the edges one pixel wide.
            if (outline == null)
            {
                outline = Pixels("Outline", new[] { "LLL", "L.L", "LLL" });
                outline = Sprite.Create(outline.texture, new Rect(0, 0, 3, 3),
                    new Vector2(0.5f, 0.5f), 1f, 0, SpriteMeshType.FullRect, new Vector4(1, 1, 1, 1));
            }
            return outline;
        }

        /// <summary>
        /// Turns rows of characters into a point-filtered sprite at one pixel per unit: 'L' is
        /// Light, 'D' is Dark and any other character is transparent. Every row is taken to be as
        /// long as the first.
        /// </summary>
        static Sprite Pixels(string name, string[] rows)
        {
            int width = rows[0].Length, height = rows.Length;
            Texture2D t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.name = Kit.ObjectName("Picker" + name);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                // The first string is the top row while texture row 0 is the bottom, so rows are
                // read in reverse.
                string row = rows[height - 1 - y];
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = row[x] == 'L' ? Light
                        : row[x] == 'D' ? Dark : new Color32(0, 0, 0, 0);
            }
            t.SetPixels32(pixels);
            t.Apply(false);
            return Sprite.Create(t, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 1f);
        }

        /// <summary>
        /// Which field a held mouse button is dragging.
        /// </summary>
        enum Drag { None, Square, Bar }

        /// <summary>
        /// Lets the colour fields take mouse drags themselves. The empty
        /// handlers are the whole point; they only need to exist.
        /// </summary>
        private sealed class DragSink : MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler
        {
            public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData) { }
            public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData) { }
            public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData) { }
        }
    }
}
