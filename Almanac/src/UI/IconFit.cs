using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.UI
{
    // <summary>
    // EVERY icon in this game gets drawn with the same fixed share of its own cell box.
    // Settings keeps 18px pictures in 22px cells (0.818), while the character sheet used to
    // stop at 0.722. Every shape is different inside that box, so a tall one stood up out of
    // it. Reads the share each game uses from its own cell prefab and keeps any inventory
    // picture fully inside its box.
    //
    // A game can still go BIGGER than that where its box allows it - an item icon in the
    // character sheet gets 62px in a 67px cell and says so in its `Size` box. The limit is
    // the cell box itself, so nothing ever leaves it and no neighbour is overlaid.
    // </summary>
    internal sealed class IconFit : MonoBehaviour
    {
        // <summary>
        // How much of its cell box a picture may occupy, in each direction. Every game sizes
        // its own icons by this share and keeps real clearance: Settings 18px in 22px, the
        // inventory 51 in 67. Going closer than this is what made the letters sit on top of it.
        // </summary>
        internal const float OversizeFill = 0.92f;
        // <summary>
        // EVERY game contains its own cells, and the size of a cell is that game's own layout:
        // Settings' pictures are 18px inside 22px cells, while the character sheet's projector
        // uses 50px inside 67px cells. The share belongs to the cell, not to any of
        // those games.
        // </summary>
        internal static Vector2 CellShare = new Vector2(0.75f, 0.75f);
        internal static bool CellPreserveAspect = true;
        internal static string ShareSource = "default (prefab not read)";

        private Image icon;
        private RectTransform cell;
        private bool self;
        private Vector2 share;
        private Vector2 lastBox = new Vector2(-1f, -1f);
        private Sprite lastSprite;
        private Vector2 applied = new Vector2(-1f, -1f);
        private Vector2 appliedPos = new Vector2(float.NaN, float.NaN);
        private Vector2 boxPos;
        private Vector2 box;

        // <summary>
        // Read the share out of the picture box inside the game's own cell prefab. The game's
        // snapshot is per-game and discarded, but every cell of THIS game is cloned from this
        // very prefab, so sizing from it holds right up against the picture, in every state.
        // </summary>
        internal static void ReadPrefab(Component cellPrefab, Image prefabIcon)
        {
            // Without an icon in the prefab there is nothing to measure, so the previous share
            // stays in force.
            if (prefabIcon == null) return;
            Vector2 cellBox = ((RectTransform)cellPrefab.transform).rect.size;
            Vector2 picture = prefabIcon.rectTransform.rect.size;
            // A zero or negative size means layout has not run on the prefab yet; dividing by it
            // would store an infinite or negative share.
            if (cellBox.x <= 0f || cellBox.y <= 0f || picture.x <= 0f || picture.y <= 0f) return;
            // Settings' 18px picture in a 22px cell gives 18/22 = 0.818 on each axis.
            CellShare = new Vector2(picture.x / cellBox.x, picture.y / cellBox.y);
            CellPreserveAspect = prefabIcon.preserveAspect;
            ShareSource = string.Format("prefab cell {0:0}x{1:0}, icon {2:0}x{3:0}, preserveAspect {4}, type {5}",
                cellBox.x, cellBox.y, picture.x, picture.y, prefabIcon.preserveAspect, prefabIcon.type);
        }

        // <summary>
        // A cell as the game built it - Settings tabs and progress cards. Watching that cell's
        // own box is what keeps duplicated content inside it: set the picture once and the game
        // can still move or rescale it afterwards.
        // </summary>
        internal static void OnCell(Component cellRoot, Image cellIcon)
        {
            if (cellIcon == null) return;
            // An existing component is reused, so calling this again for the same cell re-targets
            // it instead of stacking a second fitter.
            IconFit f = cellRoot.gameObject.GetComponent<IconFit>() ?? cellRoot.gameObject.AddComponent<IconFit>();
            f.icon = cellIcon;
            f.cell = (RectTransform)cellRoot.transform;
            f.self = false;
            // Use the cell's own proportions exactly where they are known. CellShare is global
            // and the last screen opened can leave it wrong for the NEXT screen to use.
            Vector2 cellBox = f.cell.rect.size;
            Vector2 picture = cellIcon.rectTransform.rect.size;
            // The character sheet's 50px picture in a 67px cell gives 50/67 = 0.746. Any
            // unmeasurable size falls back to the global share.
            f.share = cellBox.x > 0f && cellBox.y > 0f && picture.x > 0f && picture.y > 0f
                ? new Vector2(picture.x / cellBox.x, picture.y / cellBox.y)
                : CellShare;
        }

        // <summary>
        // A screen-local picture box. Its own size is a picture box - there is no cell box to
        // follow - and it stays inside it by construction.
        // </summary>
        internal static void OnImage(Image image)
        {
            IconFit f = image.gameObject.GetComponent<IconFit>() ?? image.gameObject.AddComponent<IconFit>();
            f.icon = image;
            f.cell = image.rectTransform;
            f.self = true;
            // A negative share makes Share fall back to CellShare as it stands at each Apply.
            f.share = new Vector2(-1f, -1f);
        }

        /// <summary>
        /// Only x is tested. A share set here always has both axes positive or both negative.
        /// </summary>
        private Vector2 Share { get { return share.x > 0f ? share : CellShare; } }

        private static readonly Dictionary<Sprite, Rect> contentCache = new Dictionary<Sprite, Rect>();

        // <summary>
        // Where a sprite's own picture sits in the SPRITE - not the picture the box claims.
        // A settings option's mesh is narrower than its rect: the box is 41px, the drawn mass
        // 29px, anchored under the pivot. The cell can be perfectly clear while the PICTURE
        // is not, when element rects are compared instead of content.
        // </summary>
        internal static Rect Content(Sprite s, out string how)
        {
            how = "mesh";
            Rect cached;
            // Results are kept per sprite for the life of the process, so a sprite's mesh is
            // scanned once.
            if (contentCache.TryGetValue(s, out cached)) return cached;
            Rect result = new Rect(0f, 0f, 1f, 1f); // the whole rect, as a last resort
            try
            {
                Vector2[] verts = s.vertices;
                // Guards the division below. Without a positive pixels-per-unit the mesh is
                // measured at 100.
                float ppu = s.pixelsPerUnit > 0f ? s.pixelsPerUnit : 100f;
                float w = s.rect.width / ppu, h = s.rect.height / ppu;
                if (verts != null && verts.Length > 0 && w > 0f && h > 0f)
                {
                    float lx = float.MaxValue, ly = float.MaxValue, hx = float.MinValue, hy = float.MinValue;
                    foreach (Vector2 v in verts)
                    {
                        lx = Mathf.Min(lx, v.x); hx = Mathf.Max(hx, v.x);
                        ly = Mathf.Min(ly, v.y); hy = Mathf.Max(hy, v.y);
                    }
                    // Vertices are relative to the pivot, in units. Adding the pivot makes them
                    // relative to the rect's bottom-left. For a 64px sprite at 100 ppu with a 32px
                    // pivot, a vertex at -0.2 maps to (-0.2 + 0.32) / 0.64 = 0.19.
                    float px = s.pivot.x / ppu, py = s.pivot.y / ppu;
                    result = Rect.MinMaxRect(
                        Mathf.Clamp01((lx + px) / w), Mathf.Clamp01((ly + py) / h),
                        Mathf.Clamp01((hx + px) / w), Mathf.Clamp01((hy + py) / h));
                }
            }
            catch { how = "none"; }
            contentCache[s] = result;
            return result;
        }

        // <summary>
        // Shrink the box until WHAT IS DRAWN fits in it - not until the rect says so. A sprite's
        // outline is bounded by more than half its rect in places, and that is what stood the
        // letters' arcs up inside the cell while the rect claimed 0.75 held.
        // </summary>
        private Vector2 BoxFor(Vector2 cellBox, Sprite sprite)
        {
            Vector2 share = Vector2.Scale(cellBox, Share);
            if (sprite == null) return share;
            string how;
            Rect content = Content(sprite, out how);
            // The picture is centred, so the farther side sets the width. Content spanning
            // 0.10-0.95 gives max(0.40, 0.45) = 0.45, drawn across 0.9 of the box.
            float hw = Mathf.Max(0.5f - content.xMin, content.xMax - 0.5f);
            float hh = Mathf.Max(0.5f - content.yMin, content.yMax - 0.5f);
            float contentW = share.x * hw * 2f, contentH = share.y * hh * 2f;
            // ONE factor across both axes, or the picture is squashed.
            float fit = Mathf.Min(1f,
                contentW > 0f ? cellBox.x * OversizeFill / contentW : 1f,
                contentH > 0f ? cellBox.y * OversizeFill / contentH : 1f);
            // The fit only applies when something is drawn outside the cell; a box already inside
            // keeps its full share.
            if (contentW <= cellBox.x && contentH <= cellBox.y) return share; // already inside
            return share * fit;
        }

        private void LateUpdate()
        {
            try { Apply(); }
            catch (System.Exception e)
            {
                // A faulting LateUpdate stops every LateUpdate behind it - which for the tip
                // stars and the smoke effects is much of the scene - so that is said once.
                MelviRix.Kit.WarnOnce("Almanac.iconfit", "An item icon could not be fitted into its cell: " + e.Message);
                // Disabling stops further Apply calls, so the warning and the exception are not
                // repeated every frame.
                enabled = false;
            }
        }

        // <summary>
        // No cell in this game carries its pictures as snapshot overrides: they live UNDER the
        // cell root, where the game positions them. The game assigns those values on EVERY
        // layout pass and never marks the cell dirty, so the visual is corrected every frame
        // instead: cheap, it never reruns layout, and by the default order this runs after
        // the game's update anyway.
        // </summary>
        internal void Apply()
        {
            // Unity's null check is also true once the icon or cell has been destroyed.
            if (icon == null || cell == null) return;
            RectTransform rect = icon.rectTransform;
            if (self)
            {
                // Read the game's own box and position only where it actually changed. Writing
                // it when unchanged dirtied layout, somewhere inside the rebuild that measures
                // it - the recursion this routine is here to avoid.
                if (rect.sizeDelta != applied || rect.anchoredPosition != appliedPos)
                {
                    // Only a value the game wrote lands here. Our own write matches
                    // applied/appliedPos and leaves the baseline alone.
                    box = rect.sizeDelta;
                    boxPos = rect.anchoredPosition;
                    // Forces a recompute even when the new game box equals the last one seen.
                    lastBox = new Vector2(-1f, -1f);
                }
            }
            else box = cell.rect.size;
            Sprite sprite = icon.sprite;
            // Nothing is written when neither the box nor the sprite changed.
            if (box == lastBox && sprite == lastSprite) return;
            lastBox = box;
            lastSprite = sprite;
            Vector2 target = BoxFor(box, sprite);
            if (self)
            {
                // preserveAspect decides where the picture sits in its box - off, it stands up
                // against the bottom edge; on, it centres - so the cell prefab's own setting is
                // carried over.
                icon.preserveAspect = CellPreserveAspect;
                rect.sizeDelta = target;
                // Centres the smaller box in the game's: a 40x40 box with a 30x30 target moves 5
                // right and 5 down.
                rect.anchoredPosition = boxPos + new Vector2((box.x - target.x) / 2f, -(box.y - target.y) / 2f);
                // Remembered so the next frame can tell its own write from a new one by the game.
                applied = target;
                appliedPos = rect.anchoredPosition;
            }
            else
            {
                // 0.5/0.5 ON THE MAX AS WELL, not only the min. The anchors origin from the
                // centre when the two match, so the picture always sits at the middle of its
                // parent - WHICHEVER cell that parent is.
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                // With min and max anchors equal, sizeDelta is the full rect size.
                rect.sizeDelta = target;
            }
        }

        // <summary>
        // Whether the picture actually fits INSIDE its cell, and if not, how far out - what a
        // test reads.
        // </summary>
        internal string Check()
        {
            if (icon == null || cell == null || icon.sprite == null || !icon.gameObject.activeInHierarchy) return null;
            // Applying first means the check measures this frame's result, not one the game has
            // since overwritten.
            Apply();
            Vector2 wantedBox = box;
            Vector2 wantedShare = BoxFor(wantedBox, icon.sprite);
            // The rendered rect size, not the applied field it shadows.
            Vector2 applied = icon.rectTransform.rect.size;
            string assetName = icon.sprite.name;
            string how;
            Rect content = Content(icon.sprite, out how);
            float hxm = Mathf.Max(0.5f - content.xMin, content.xMax - 0.5f);
            float hym = Mathf.Max(0.5f - content.yMin, content.yMax - 0.5f);
            Vector2 contentBox = new Vector2(applied.x * hxm * 2f, applied.y * hym * 2f);
            // What is DRAWN, against the CELL - not the anchor box, which is never what is seen.
            if (contentBox.x > wantedBox.x + 0.5f || contentBox.y > wantedBox.y + 0.5f)
            {
                return string.Format("icon {0} picture {1:0}x{2:0} reaches out of its cell {3:0}x{4:0}",
                    assetName, contentBox.x, contentBox.y, wantedBox.x, wantedBox.y);
            }
            // Within 2% of the box the cell's own proportion gives.
            if (applied.x + 0.5f < wantedShare.x * 0.98f || applied.y + 0.5f < wantedShare.y * 0.98f)
            {
                return string.Format("icon {0} box {1:0}x{2:0} smaller than the game's cell gives {3:0}x{4:0}",
                    assetName, applied.x, applied.y, wantedShare.x, wantedShare.y);
            }
            return null;
        }

        internal string Describe()
        {
            if (icon == null || icon.sprite == null) return "-";
            string how;
            Rect content = Content(icon.sprite, out how);
            return string.Format("{0} sprite {1:0}x{2:0} content {3:0.00}-{4:0.00}/{5:0.00}-{6:0.00} ({7}, {8} v) box {9:0}x{10:0} in {11:0}x{12:0}",
                icon.sprite.name, icon.sprite.rect.width, icon.sprite.rect.height,
                content.xMin, content.xMax, content.yMin, content.yMax, how, icon.sprite.vertices.Length,
                icon.rectTransform.rect.width, icon.rectTransform.rect.height, box.x, box.y);
        }
    }
}
