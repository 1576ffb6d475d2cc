using System;
using System.Globalization;
using MelviRix;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Almanac.Hud;

/// <summary>
/// The frame common to the almanac panels: where a panel sits, how a drag moves
/// it, how the grip sizes it, and the mark that shows it can be dragged.
/// Coordinates are the HUD canvas's own: origin top-left, y running down.
/// </summary>
internal sealed class PanelFrame
{
    /// <summary>What a live gesture does.</summary>
    internal enum Gesture { None, Move, Resize }

    /// <summary>
    /// Edge is the margin a panel snaps to, and Snap is how near a margin it must come to be pulled
    /// in.
    /// </summary>
    internal const float Edge = 4f, Snap = 8f, GripHeight = 7f;
    /// <summary>The move mark's colour at rest, and while hovered or dragged.</summary>
    internal static readonly Color MarkIdle = new(1f, 1f, 1f, .85f);
    internal static readonly Color MarkLit = new(1f, 1f, 1f, 1f);
    private static readonly Color GripLine = new Color32(150, 120, 90, 255);

    /// <summary>Where a panel sits, counted from its nearest corner, and how tall it is.</summary>
    private struct Placement
    {
        internal bool Right, Bottom;
        internal float X, Y;
        internal float Height;
    }

    private readonly string name;
    private readonly Func<BepInEx.Configuration.ConfigEntry<string>> config;
    private readonly Action relayout;
    /// <summary>
    /// No config value is expected to hold this, so the first call to Current always parses.
    /// </summary>
    private string parsedFrom = "\0";
    private Placement? saved;

    internal RectTransform Root, Canvas;
    internal Gesture Busy { get; private set; }

    /// <summary>A resize never makes the panel shorter than this.</summary>
    internal float MinHeight = 40f;

    internal PanelFrame(string name, Func<BepInEx.Configuration.ConfigEntry<string>> config, Action relayout)
    {
        this.name = name;
        this.config = config;
        this.relayout = relayout;
    }

    /// <summary>True when a placement is stored for the panel.</summary>
    internal bool Placed => Current() != null;

    // The value, parsed. Cached by the raw string so one config change is one parse.
    private Placement? Current()
    {
        // A null value is read the same as an empty one, as no placement.
        string value = config().Value ?? "";
        if (value == parsedFrom) return saved;
        parsedFrom = value;
        saved = null;
        string[] part = value.Split(',');
        // Exactly five comma-separated parts are needed, or there is no placement. "R,B,12,30,0"
        // sits 12 from the right and 30 from the bottom at the default height. Any first part but
        // "R" counts as left, and any second part but "B" counts as top.
        if (part.Length == 5
            && float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(part[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            && float.TryParse(part[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float h))
            saved = new Placement
            {
                Right = part[0] == "R",
                Bottom = part[1] == "B",
                X = Mathf.Max(0, x), Y = Mathf.Max(0, y),
                Height = Mathf.Max(0, h),   // 0: the default height
            };
        return saved;
    }

    private void Store(Placement? p)
    {
        // A null placement is stored as an empty string, which splits into a single part and so
        // reads back as no placement.
        string text = p is Placement a
            ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:0.#},{3:0.#},{4:0.#}",
                a.Right ? "R" : "L", a.Bottom ? "B" : "T", a.X, a.Y, a.Height)
            : "";
        if (config().Value != text) config().Value = text;
        // A placed panel and home placement cannot both win, so placing one turns the other off.
        if (p != null && Plugin.PanelsHome.Value) Plugin.PanelsHome.Value = false;
    }

    // Measure and apply

    /// <summary>The canvas's own size in its own points, which are not pixels.</summary>
    internal Vector2 Screen => Canvas != null ? Canvas.rect.size : new Vector2(640, 360);

    /// <summary>The height a panel may grow to: a live resize's height, else the stored height, else defaultMax.</summary>
    internal float MaxHeight(float defaultMax)
        => Busy == Gesture.Resize ? resizeHeight
           : Current() is Placement p && p.Height > 0 ? p.Height : defaultMax;

    /// <summary>True while a resize is live.</summary>
    internal bool Stretching => Busy == Gesture.Resize;

    // The point a live gesture has reached, the size last applied, and where the panel is drawn.
    private Vector2 raw;
    private float width, height;
    private Vector2 topLeft;

    /// <summary>Lays the panel out at the live gesture's place, the stored placement
    /// or the default, kept on screen, and returns the top-left used.</summary>
    internal Vector2 Apply(float w, float h, Vector2 defaultTopLeft)
    {
        width = w; height = h;
        Vector2 screen = Screen;
        Vector2 tl = Busy == Gesture.Move ? SnapPlace(raw, w, h)
            : Busy == Gesture.Resize ? topLeft
            : Current() is Placement p
                ? new Vector2(p.Right ? screen.x - p.X - w : p.X,
                              p.Bottom ? screen.y - p.Y - h : p.Y)   // X and Y count from the nearest edges
                : defaultTopLeft;
        // The upper bound never drops below 0, so a panel wider than the screen pins to the left
        // edge instead of flipping the clamp range. A 700-wide panel on a 640 canvas gets x 0.
        tl.x = Mathf.Clamp(tl.x, 0, Mathf.Max(0, screen.x - w));
        tl.y = Mathf.Clamp(tl.y, 0, Mathf.Max(0, screen.y - h));
        topLeft = tl;
        Put(tl, w, h);
        return tl;
    }

    private void Put(Vector2 tl, float w, float h)
    {
        if (Root == null || Canvas == null) return;
        Rect c = Canvas.rect;
        // With the pivot at the top-left, the position set below is the panel's top-left corner.
        Root.pivot = new Vector2(0, 1);
        // Canvas local y runs up from the rect's bottom, so the y-down hud value is subtracted
        // from yMax.
        Vector3 world = Canvas.TransformPoint(new Vector3(c.xMin + tl.x, c.yMax - tl.y, 0));
        Root.position = new Vector3(world.x, world.y, Root.position.z);
        Root.sizeDelta = new Vector2(w, h);
    }

    private Vector2 SnapPlace(Vector2 p, float w, float h)
    {
        Vector2 screen = Screen;
        // A panel within Edge + Snap (12) of a margin jumps to Edge (4). On a 640 canvas with a
        // panel 200 wide, any x above 428 becomes 436.
        if (p.x < Edge + Snap) p.x = Edge;
        else if (p.x > screen.x - w - Edge - Snap) p.x = screen.x - w - Edge;
        if (p.y < Edge + Snap) p.y = Edge;
        else if (p.y > screen.y - h - Edge - Snap) p.y = screen.y - h - Edge;
        return p;
    }

    /// <summary>World position to this canvas's top-left-origin, y-down coordinates,
    /// the same convention every other position here uses.</summary>
    internal static Vector2 HudPoint(RectTransform canvas, Vector3 world)
    {
        Vector3 pt = canvas.InverseTransformPoint(world);
        Rect r = canvas.rect;
        return new Vector2(pt.x - r.xMin, r.yMax - pt.y);
    }

    /// <summary>Where the panel is drawn right now: the position a gesture grabs from.</summary>
    internal Vector2 LastTopLeft => topLeft;

    // Where the top edge will sit: the drawn top while a gesture is live, else the
    // stored placement's (Edge when it is anchored to the bottom), else the default.
    internal float TopEstimate(Vector2 defaultTopLeft)
        => Busy != Gesture.None ? topLeft.y
           : Current() is Placement p ? (p.Bottom ? Edge : p.Y) : defaultTopLeft.y;

    // Where a screen point falls, in the same top-left, y-down hud coordinates the raw gesture uses.
    internal Vector2 ToHud(Vector2 screenPoint, Camera cam)
    {
        if (Canvas == null) return Vector2.zero;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(Canvas, screenPoint, cam, out Vector2 local);
        Rect r = Canvas.rect;
        return new Vector2(local.x - r.xMin, r.yMax - local.y);
    }

    // The placement before the live gesture, put back on cancel, and the height a resize has reached.
    private Placement? before;
    private float resizeHeight;

    // Lit-mark state (idle / hover / dragging) lives in PanelHandle.Tint; Gesture above is this panel's own move/resize.
    internal void Begin(Gesture g)
    {
        // A second Begin while one gesture is live is ignored, so two handles cannot fight over
        // one frame.
        if (Busy != Gesture.None || g == Gesture.None) return;   // a gesture already live wins
        before = Current();
        Busy = g;
        // A move starts at the panel's corner; a resize at its bottom edge.
        raw = g == Gesture.Move ? topLeft : new Vector2(0, topLeft.y + height);
        resizeHeight = height;
        Diag.Log($"Almanac {name}: {(g == Gesture.Move ? "move" : "resize")} begins at {topLeft.x:0},{topLeft.y:0} ({width:0}x{height:0}).");
    }

    // Moves the live gesture to a hud point and lays the panel out again.
    internal void To(Vector2 rawPoint)
    {
        if (Busy == Gesture.None) return;
        raw = rawPoint;
        if (Busy == Gesture.Resize)
        {
            float y = raw.y, bottom = Screen.y - Edge;
            if (Mathf.Abs(y - bottom) < Snap) y = bottom;   // snap to the bottom margin
            // The upper bound is raised to at least MinHeight so the clamp range stays valid when
            // the top sits near the bottom. On a 360-high canvas with top 100, a point at 350
            // snaps to 356 and gives a height of 256.
            resizeHeight = Mathf.Clamp(y - topLeft.y, MinHeight, Mathf.Max(MinHeight, Screen.y - topLeft.y));
        }
        relayout();
    }

    internal void By(Vector2 delta) => To(raw + delta);

    /// <summary>Keeps what the gesture did, stored against the nearest corner, or
    /// drops it and puts back the placement from before it.</summary>
    internal void End(bool keep)
    {
        if (Busy == Gesture.None) return;
        Gesture g = Busy;
        // Height and kind are read, and Busy cleared, before anything is stored, so the relayout
        // at the end sees no live gesture and draws from the stored placement.
        float h = resizeHeight;
        Busy = Gesture.None;
        if (keep)
        {
            // With no placement stored, the height starts at 0, which after a move still means the
            // default height.
            var p = Current() ?? default;
            if (g == Gesture.Resize) p.Height = Mathf.Round(h);
            // Keep the nearest corner.
            Vector2 screen = Screen;
            // A resize stores its new height, and a move keeps the height last applied, so the
            // corner distances match the box as drawn.
            float height = g == Gesture.Resize ? h : this.height;
            // The nearest corner is picked by the panel's centre. On a 640x360 canvas, a panel at
            // x 500 and 100 wide has its centre at 550, past 320, so it is stored as Right with X
            // = 640 - 500 - 100 = 40.
            p.Right = topLeft.x + width / 2 > screen.x / 2;
            p.Bottom = topLeft.y + height / 2 > screen.y / 2;
            p.X = Mathf.Round(p.Right ? screen.x - topLeft.x - width : topLeft.x);
            p.Y = Mathf.Round(p.Bottom ? screen.y - topLeft.y - height : topLeft.y);
            Store(p);
        }
        else Store(before);          // back where it was before the gesture
        Diag.Log($"Almanac {name}: {(g == Gesture.Move ? "move" : "resize")} {(keep ? "kept" : "cancelled")}: '{config().Value}'.");
        relayout();
    }

    /// <summary>Ends any gesture and forgets the stored placement, which puts the
    /// panel home.</summary>
    internal void Home()
    {
        Busy = Gesture.None;
        if (config().Value.Length > 0) config().Value = "";
        relayout();
    }

    /// <summary>State line for diagnostics.</summary>
    internal string Describe()
        => $"{name} at {topLeft.x:0},{topLeft.y:0} size {width:0}x{height:0} screen {Screen.x:0}x{Screen.y:0}, place '{config().Value}', busy {Busy}";

    // Art

    private static Sprite moveMark;

    /// <summary>The move mark: a plus sign with chevrons across its arms, eleven
    /// pixels square with a one-pixel outline, built once.</summary>
    internal static Sprite MoveMark()
    {
        if (moveMark != null) return moveMark;
        Color32 fill = new(224, 170, 108, 255), edge = new(32, 24, 23, 255);
        var t = new Texture2D(11, 11, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[121];
        for (int py = 0; py < 11; py++)
            for (int sx = 0; sx < 11; sx++)
            {
                // The 9x9 icon is inset one pixel on each side of the 11x11 texture.
                int x = sx - 1, y = py - 1;                 // one-pixel margin, so the outline never walks off the quad
                bool icon = In(x, y);
                // An outline pixel lies outside the icon and shares an edge with one of its
                // pixels.
                bool ink = !icon && (In(x - 1, y) || In(x + 1, y) || In(x, y - 1) || In(x, y + 1));
                // Texture rows start at the bottom, so the y-down grid row py is written to row 10
                // - py.
                px[(10 - py) * 11 + sx] = icon ? fill : ink ? edge : new Color32(0, 0, 0, 0);
            }
        t.SetPixels32(px);
        t.Apply();
        // The pivot is centred, at 100 pixels per unit.
        moveMark = Sprite.Create(t, new Rect(0, 0, 11, 11), new Vector2(.5f, .5f), 100);
        moveMark.name = "almanac_move_mark";
        return moveMark;

        // The icon on a 9x9 grid: y down, centre at 4, arms four long.
        static bool In(int x, int y)
        {
            if (x is < 0 or > 8 || y is < 0 or > 8) return false;          // outside the 9x9 grid
            if (y == 4 || x == 4) return true;                             // the four straight rays
            return ((x is 1 or 7) && y is >= 3 and <= 5)                   // the horizontal chevron bodies
                || ((y is 1 or 7) && x is >= 3 and <= 5);                  // the vertical ones
        }
    }

    // An Image showing the move mark, placed under parent.
    internal static Image MakeMoveMark(Transform parent)
    {
        var go = new GameObject("MoveMark", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.raycastTarget = false;                 // the handle's own box is what a drag grabs, never its picture
        img.sprite = MoveMark();
        return img;
    }

    // The resize grip: a clear strip with three short shaded lines across its middle.
    internal static RectTransform MakeGrip(Transform parent, PanelFrame frame)
    {
        var go = new GameObject("ResizeGrip", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var bar = go.AddComponent<Image>();
        // The bar is fully transparent yet still a raycast target, so it catches the pointer over
        // the whole strip.
        bar.color = new Color(0, 0, 0, 0);
        bar.raycastTarget = true;
        for (int i = 0; i < 3; i++)
        {
            var line = new GameObject("Line" + i, typeof(RectTransform));
            line.transform.SetParent(go.transform, false);
            var img = line.AddComponent<Image>();
            img.raycastTarget = false;
            img.color = GripLine;
            var rt = (RectTransform)line.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            // The lines sit at y 2, 0 and -2 and are 12, 9 and 6 wide.
            rt.anchoredPosition = new Vector2(0, 2 - 2 * i);
            rt.sizeDelta = new Vector2(12 - 3 * i, 1);
        }
        // Any finger anywhere on its bar is a resize, so the whole strip carries
        // the one handle rather than a sliver of it.
        go.AddComponent<PanelHandle>().Set(frame, Gesture.Resize, null);
        return (RectTransform)go.transform;
    }
}

/// <summary>
/// A drag handle for a panel frame: dragging it moves or resizes the panel, and it
/// lights the frame's mark while hovered or while its gesture is live.
/// </summary>
internal sealed class PanelHandle : MonoBehaviour,
    IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler
{
    private PanelFrame frame;
    private PanelFrame.Gesture gesture;
    private Image mark;                 // the mark to light while this handle is hovered or being dragged; null for none
    private Vector2 grab;               // move: press point minus the panel's top-left, in hud
    private bool hover;                 // the pointer is over this handle

    internal void Set(PanelFrame f, PanelFrame.Gesture g, Image lightUp)
    { frame = f; gesture = g; mark = lightUp; }

    /// <summary>
    /// A press that never moves past the drag threshold stays a click and starts no gesture.
    /// </summary>
    public void OnInitializePotentialDrag(PointerEventData e) => e.useDragThreshold = true;

    public void OnBeginDrag(PointerEventData e)
    {
        // Only the left button starts a gesture.
        if (frame == null || e.button != PointerEventData.InputButton.Left) return;
        Safety.Guard("Almanac panel", () =>
        {
            frame.Begin(gesture);
            Vector2 now = frame.ToHud(e.position, e.pressEventCamera), pressed = frame.ToHud(e.pressPosition, e.pressEventCamera);
            // The grab offset is taken from the panel's drawn corners, so the panel keeps its
            // place under the pointer instead of jumping its corner to it.
            grab = gesture == PanelFrame.Gesture.Move ? pressed - CurrentTopLeft() : Vector2.zero;
            Tint();
            // The first step is applied at once, so the pointer's movement up to the drag
            // threshold is not lost.
            frame.To(gesture == PanelFrame.Gesture.Move ? now - grab : now);
        });
    }

    public void OnDrag(PointerEventData e)
    {
        // A drag is ignored unless this handle's own gesture is the live one, including when Begin
        // was refused.
        if (frame == null || frame.Busy != gesture) return;
        Safety.Guard("Almanac panel", () =>
        {
            Vector2 now = frame.ToHud(e.position, e.pressEventCamera);
            frame.To(gesture == PanelFrame.Gesture.Move ? now - grab : now);
        });
    }

    public void OnEndDrag(PointerEventData e)
    {
        if (frame == null || frame.Busy != gesture) return;
        Safety.Guard("Almanac panel", () => frame.End(true));
        // Tint runs after End has cleared Busy, so the mark drops to idle unless it is still
        // hovered.
        Tint();
    }

    public void OnPointerEnter(PointerEventData e) { hover = true; Tint(); }
    public void OnPointerExit(PointerEventData e) { hover = false; Tint(); }

    // A handle disabled mid-drag still ends its gesture, keeping where it got to.
    private void OnDisable()
    {
        if (frame != null && frame.Busy == gesture) Safety.Guard("Almanac panel", () => frame.End(true));
        hover = false;          // no exit event will arrive to clear it; the shared mark must not stay lit
        Tint();
    }

    private Vector2 CurrentTopLeft()
    {
        if (frame?.Root == null || frame.Canvas == null) return Vector2.zero;
        var corners = new Vector3[4];
        frame.Root.GetWorldCorners(corners);        // bottom-left, top-left, top-right, bottom-right
        Vector3 tl = frame.Canvas.InverseTransformPoint(corners[1]);
        Rect r = frame.Canvas.rect;
        return new Vector2(tl.x - r.xMin, r.yMax - tl.y);
    }

    // Lit while hovered or while this handle's gesture is live.
    private void Tint()
    {
        // && binds tighter than ||, so the mark is lit when hovered or when this handle's gesture
        // is live.
        if (mark != null) mark.color = (hover || frame != null && frame.Busy == gesture) ? PanelFrame.MarkLit : PanelFrame.MarkIdle;
    }
}
