/*
 * Hides a station's craft hint balloon while its current craft entry is held by a stock limit. It
 * floats a pause badge over stations stopped by their limits, and adds a limit badge with a
 * tooltip to the crafting amount windows' output item. Harmony postfixes on the hint widget run
 * one hide-or-restore routine on redraw, on a half-second poll from its update, and on hide; a
 * HintBubbleState component on each widget carries the poll time and whether it is hidden. A
 * MonoBehaviour re-evaluates each stored workplace once a second and keeps a static key-to-badge
 * map in step with the result. UiKit holds shared UI helpers, including the code-drawn badge
 * sprites and the tooltip markup.
 */
using System;
using System.Collections.Generic;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StockLimits;

// While a station's current craft entry is held by a stock limit, its craft hint balloon is hidden
// (faded out and collapsed to zero size); once the hold ends the balloon's alpha and layout size
// are restored.
[HarmonyPatch(typeof(UICraftHintWidget))]
internal static class HintBubblePatches
{
    /// <summary>
    /// After the game redraws the hint, re-hide it if the entry is still held; afterGameLayout is
    /// true because the game has just set the status icon itself.
    /// </summary>
    [HarmonyPatch("RedrawCraftHint", new Type[0])]
    [HarmonyPostfix]
    private static void AfterRedraw(UICraftHintWidget __instance)
    {
        Apply(__instance, true);
    }

    /// <summary>
    /// Per-frame hook throttled by HintBubbleState.NextCheck, which Apply pushes half a second
    /// ahead. A widget with no state yet goes straight to Apply, which creates the state.
    /// </summary>
    [HarmonyPatch("CustomUpdate")]
    [HarmonyPostfix]
    private static void AfterUpdate(UICraftHintWidget __instance)
    {
        HintBubbleState st = ((Component)__instance).GetComponent<HintBubbleState>();
        if ((UnityEngine.Object)st != (UnityEngine.Object)null && UnityEngine.Time.unscaledTime < st.NextCheck)
            return;
        Apply(__instance, false);
    }

    /// <summary>
    /// When the game hides the widget, a balloon this code collapsed gets its alpha and size back,
    /// so it does not reappear at zero size next time.
    /// </summary>
    [HarmonyPatch("Hide")]
    [HarmonyPostfix]
    private static void AfterHide(UICraftHintWidget __instance)
    {
        HintBubbleState st = ((Component)__instance).GetComponent<HintBubbleState>();
        if ((UnityEngine.Object)st != (UnityEngine.Object)null && st.Shown)
            Restore(__instance, st, Traverse.Create(__instance));
    }

    /// <summary>
    /// Held means the component's queue is delayed and Visuals confirms the current element is a
    /// paused entry. A null component, or a craftable object that is not a WgoData, is passed on as
    /// is to that check.
    /// </summary>
    internal static bool IsHeldEntry(CraftComponent component)
    {
        return component != null && component.IsQueueDelayed
            && Visuals.IsPausedEntry(component.CraftableObject as WgoData, component.CurrentCraftElement, out _);
    }

    private const float PollSeconds = 0.5f;

    /// <summary>
    /// Shared by the redraw hook and the poll: hides the balloon while the entry is held, restores
    /// it once the hold ends, and changes nothing when it was never hidden.
    /// </summary>
    private static void Apply(UICraftHintWidget widget, bool afterGameLayout)
    {
        try
        {
            // The state component is added on first use and reused afterwards.
            HintBubbleState st = ((Component)widget).GetComponent<HintBubbleState>()
                ?? ((Component)widget).gameObject.AddComponent<HintBubbleState>();
            // Scheduling the next check here means a redraw also delays the poll by half a second.
            st.NextCheck = UnityEngine.Time.unscaledTime + PollSeconds;
            Traverse t = Traverse.Create(widget);
            // The widget's private data field gives the craft component; a missing data object
            // leads to a null component, which counts as not held.
            CraftComponent component = t.Field("data").GetValue<UICraftHintWidgetData>()?.CraftComponent;
            if (!IsHeldEntry(component))
            {
                if (st.Shown)
                {
                    Restore(widget, st, t);
                    // Only on the poll path is the result cell's status icon refreshed from the
                    // current element's craft status, since after a redraw the game has already
                    // set it.
                    if (!afterGameLayout && component?.CurrentCraftElement != null)
                        t.Field("craftResultItem").GetValue<UIItemCell>()?.UpdateStatusIcon(component.CurrentCraftElement.CraftStatus, default(ItemType));
                }
                return;
            }
            (((Component)widget).GetComponent<CanvasGroup>() ?? ((Component)widget).gameObject.AddComponent<CanvasGroup>()).alpha = 0f;
            SetSize(t, Vector2.zero);
            st.Shown = true;
        }
        catch (Exception ex)
        {
            // Any exception is routed to Safety.Fail under this label instead of escaping into the
            // game's UI code.
            Safety.Fail("Workplace bubble", ex);
        }
    }

    private static void Restore(UICraftHintWidget widget, HintBubbleState state, Traverse t)
    {
        CanvasGroup group = ((Component)widget).GetComponent<CanvasGroup>();
        if ((UnityEngine.Object)group != (UnityEngine.Object)null)
            group.alpha = 1f;
        // The size to restore is read from the widget's own fields: the big layout when isItemBig
        // is set, otherwise the default one.
        Vector2 size = t.Field("isItemBig").GetValue<bool>()
            ? t.Field("bigLayoutSize").GetValue<Vector2>()
            : t.Field("defaultLayoutSize").GetValue<Vector2>();
        // A stored size with no positive height is not applied, leaving the current size, but
        // Shown is still cleared below.
        if (size.y > 0f)
            SetSize(t, size);
        state.Shown = false;
    }

    /// <summary>
    /// Writes both the LayoutElement minimum size and the RectTransform sizeDelta; either one is
    /// skipped when its field is null.
    /// </summary>
    private static void SetSize(Traverse t, Vector2 size)
    {
        LayoutElement layout = t.Field("layoutElement").GetValue<LayoutElement>();
        RectTransform rect = t.Field("rectTransform").GetValue<RectTransform>();
        if ((UnityEngine.Object)layout != (UnityEngine.Object)null)
        {
            layout.minWidth = size.x;
            layout.minHeight = size.y;
        }
        if ((UnityEngine.Object)rect != (UnityEngine.Object)null)
            rect.sizeDelta = size;
    }
}

// Once a second, every station with stored limits is checked; stations paused by their limits get a
// floating pause badge above them, and badges of stations no longer paused are removed.
internal sealed class PauseIconTracker : MonoBehaviour
{
    /// <summary>
    /// Badge objects keyed by the workplace key string, which Update also parses as an SGuid. The
    /// map is static, so it is shared by every tracker instance.
    /// </summary>
    private static readonly Dictionary<string, GameObject> badges = new Dictionary<string, GameObject>();

    private float next;
    private static Material material;
    /// <summary>
    /// Field accessor for the gardener's private executing-order id, used to tell whether an order
    /// is in progress.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZombieWgoData, SGuid> ExecutingOrder =
        AccessTools.FieldRefAccess<ZombieWgoData, SGuid>("gardenerExecutingOrder");

    internal static bool StoppedByLimits(WgoData station)
    {
        // Only an idle gardener with no order in progress and a farm tool in hand can be waiting on a
        // limit; he is when no gardener order is left and a harvest was held back by a limit.
        if (!(station.Worker is ZombieWgoData zd) || zd.ZombieType != ZombieType.Gardener
            || station.WorldZoneData == null
            || zd.GardenerState != ZombieWgoData.ZombieGardenerState.Idle || !SGuid.IsNullOrEmpty(ExecutingOrder(zd))
            || zd.Hand == null || zd.Hand.IsEmpty)
            return false;
        ItemDef held = zd.Hand.Definition;
        if (held == null || held.type != ItemType.farmTool)
            return false;
        // LastHeldByLimit is a single static value, not one per station, so any gardener passing
        // the checks above counts as stopped once any harvest has been held back.
        return station.WorldZoneData.GetOrderForGardener(zd, null, null) == null && GardenerHarvestGate.LastHeldByLimit > 0;
    }

    // An idle station whose every active limit is reached.
    private static bool IdleAtLimits(WgoData bench)
    {
        // Only with the "Gate" switch on, a non-endless station, a zone to count stock in, a
        // dweller or magician worker and an empty craft queue.
        if (!Safety.IsOn("Gate") || Workplaces.IsEndlessStation(bench) || bench.WorldZoneData == null)
            return false;
        if (!(bench.Worker is ZombieWgoData { ZombieType: ZombieType.Dweller or ZombieType.Magician }))
            return false;
        if (bench.CraftComponent == null || bench.CraftComponent.CraftElementsQueue.Count > 0)
            return false;
        bool anyLimit = false;
        // Example: limits A=10 with 12 in stock and B switched off gives true. With A's stock at 9
        // the result is false, and with no enabled limits it is false too.
        foreach ((string item, LimitSetting setting) in LimitStore.For(Workplaces.KeyOf(bench)))
        {
            if (!setting.On)
                continue;
            anyLimit = true;
            if (StockCounter.Count(bench.WorldZoneData, item).Total < setting.Limit)
                return false; // somewhere there's still room
        }
        return anyLimit;
    }

    internal static bool ShouldShow(WgoData workplace)
    {
        // Garden stations use the gardener test only; other stations show the badge when idle at
        // their limits or when their current entry is held.
        return Workplaces.IsGardenStation(workplace) ? StoppedByLimits(workplace) : IdleAtLimits(workplace) || HintBubblePatches.IsHeldEntry(workplace.CraftComponent);
    }

    private void Update()
    {
        if (UnityEngine.Time.unscaledTime < next)
            return;
        // Unscaled time, so the once-a-second refresh keeps running while the game is paused.
        next = UnityEngine.Time.unscaledTime + 1f;
        try
        {
            HashSet<string> live = new HashSet<string>();
            // With no loaded save, or with effects inactive, the live set stays empty and the loop
            // below removes every badge.
            if (MainGame.Instance?.GameSave != null && Safety.EffectsActive)
                foreach (string key in LimitStore.WorkplaceKeys())
                {
                    WgoData workplace = MainGame.WorldData.GetWgoData(new SGuid(key));
                    // A key is live only if its station exists, should show a badge and Place
                    // managed to position it; a station without an active view loses its badge.
                    if (workplace != null && ShouldShow(workplace) && Place(key, workplace))
                        live.Add(key);
                }
            // Keys are copied to a list first because entries are removed during the loop.
            foreach (string key in new List<string>(badges.Keys))
                if (!live.Contains(key))
                {
                    if (badges[key] != null)
                        UnityEngine.Object.Destroy(badges[key]);
                    badges.Remove(key);
                }
        }
        catch (Exception ex)
        {
            Safety.Fail("Pause icon", ex);
            // After a failure every badge is destroyed and the map emptied, so no stale badges
            // stay on screen.
            foreach (GameObject badge in badges.Values)
                if (badge != null)
                    UnityEngine.Object.Destroy(badge);
            badges.Clear();
        }
    }

    private static bool Place(string key, WgoData workplace)
    {
        // Returns false when the station has no active view object, so Update then drops its
        // badge.
        Wgo body = GameScene.GetWgoViewGlobal(workplace.UniqueId);
        if (body == null || !body.isActiveAndEnabled)
            return false;
        // The station's visible body: the bounds of its 3D and vertical-sprite renderers.
        Bounds? bounds = null;
        foreach (UnityEngine.Renderer r in body.GetComponentsInChildren<UnityEngine.Renderer>())
        {
            string materialName = r.sharedMaterial != null ? r.sharedMaterial.name : "";
            // Only enabled renderers whose shared material name starts with one of the two
            // prefixes count; others are skipped.
            if (!r.enabled || !(materialName.StartsWith("3DObject") || materialName.StartsWith("VerticalSprite")))
                continue;
            if (bounds.HasValue)
            {
                Bounds grown = bounds.Value;
                grown.Encapsulate(r.bounds);
                bounds = grown;
            }
            else
                bounds = r.bounds;
        }
        UnityEngine.Camera mainCamera = UnityEngine.Camera.main;
        // Without a main camera, a fixed pitch rotation of the forward vector stands in for the
        // view direction.
        UnityEngine.Vector3 view = mainCamera != null ? mainCamera.transform.forward
            : UnityEngine.Quaternion.Euler(53.13f, 0f, 0f) * UnityEngine.Vector3.forward;
        // Without renderer bounds, the station position raised 0.4 is used, with its near face
        // taken at 0.3 below its z.
        UnityEngine.Vector3 above = bounds.HasValue ? bounds.Value.center : workplace.Position + new UnityEngine.Vector3(0f, 0.4f, 0f);
        float wall = bounds.HasValue ? bounds.Value.min.z : workplace.Position.z - 0.3f;
        float limit = wall - 0.02f;
        // Pull the badge back along the view ray until it sits just in front of the body's near face.
        if (above.z > limit && view.z > 0.01f)
            above -= view * ((above.z - limit) / view.z);
        // A badge is created when missing or when its object was destroyed outside this map.
        if (!badges.TryGetValue(key, out UnityEngine.GameObject icon) || icon == null)
        {
            icon = new UnityEngine.GameObject("StockLimits_PauseBadge");
            UnityEngine.SpriteRenderer renderer = icon.AddComponent<UnityEngine.SpriteRenderer>();
            renderer.sprite = UiKit.PauseBadgeSprite;
            UnityEngine.Material shared = Material();
            // Without the shared fog material the renderer keeps its default material.
            if (shared != null)
                renderer.sharedMaterial = shared;
            badges[key] = icon;
        }
        // Stretch vertically by 1/cos(pitch) so the flat badge reads as a square under the tilted camera.
        float cosPitch = UnityEngine.Mathf.Cos((mainCamera != null ? mainCamera.transform.eulerAngles.x : 53.13f) * UnityEngine.Mathf.Deg2Rad);
        // Example: a 60 degree pitch gives cos 0.5 and a scale of 2. When |cos| is 0.1 or less, a
        // fixed 1.67 is used instead.
        float scaleUp = UnityEngine.Mathf.Abs(cosPitch) > 0.1f ? 1f / UnityEngine.Mathf.Abs(cosPitch) : 1.67f;
        icon.transform.SetPositionAndRotation(above, UnityEngine.Quaternion.identity);
        icon.transform.localScale = new UnityEngine.Vector3(1f, scaleUp, 1f);
        return true;
    }

    /// <summary>
    /// Returns the first shared material on the player's sprite renderers (inactive ones included)
    /// whose shader has the given name. Once found it is cached; until then each call searches
    /// again and may return null.
    /// </summary>
    private static UnityEngine.Material Material()
    {
        if (material != null)
            return material;
        UnityEngine.Transform player = MainGame.PlayerController != null ? MainGame.PlayerController.transform : null;
        if (player != null)
            foreach (UnityEngine.SpriteRenderer reference in player.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true))
                if (reference.sharedMaterial != null && reference.sharedMaterial.shader != null && reference.sharedMaterial.shader.name == "Custom/Sprites Unlit + Fog")
                {
                    material = reference.sharedMaterial;
                    break;
                }
        return material;
    }
}

// The crafting amount windows get a limit badge on the output item, with a tooltip listing the
// station's limits.
[HarmonyPatch]
internal static class AmountWindowPatches
{
    /// <summary>
    /// Both crafting amount windows share UIBaseCraftSelectionWindow, so one Apply serves both
    /// Redraw postfixes.
    /// </summary>
    [HarmonyPatch(typeof(UICraftSelectionWindow), "Redraw")]
    [HarmonyPostfix]
    private static void Selection(UIBaseCraftSelectionWindow __instance)
    {
        Apply(__instance);
    }

    [HarmonyPatch(typeof(UISingleCraftWindow), "Redraw")]
    [HarmonyPostfix]
    private static void Single(UIBaseCraftSelectionWindow __instance)
    {
        Apply(__instance);
    }

    private static void Apply(UIBaseCraftSelectionWindow window)
    {
        try
        {
            Traverse t = Traverse.Create(window);
            UIBaseCraftSelectionWindowData d = t.Field("data").GetValue<UIBaseCraftSelectionWindowData>();
            // Without an output cell there is nothing to decorate.
            UIItemCell output = t.Field("outputItem").GetValue<UICraftSelectionOutputItemCell>()?.UIItemCell;
            if (output == null)
                return;
            // With no window data, -1 is passed to Visuals.Badge as the limit.
            int effective = d == null ? -1 : Visuals.ProductLimit(d.WgoData, d.CraftDefinition);
            UnityEngine.GameObject badge = Visuals.Badge(output, effective);
            // Visuals.Badge may return null; a tooltip is attached only to a badge it returns.
            if (badge != null)
            {
                WgoData wp = d?.WgoData;
                CraftDef def = d?.CraftDefinition;
                // The tooltip text is built when it is shown, from the captured workplace and
                // recipe: limit lines, a blank line, then the change hint. With no workplace the
                // text is empty.
                UIMouseTooltip.AttachCustom(badge, () => UITooltip.ShowSimpleInfo(badge.transform,
                    UiKit.Tip(wp == null ? "" : Visuals.LimitLines(wp, def) + "\n\n" + Strings.Get("change_hint")), default, null),
                    true, false, default, default);
            }
        }
        catch (Exception ex)
        {
            Safety.Fail("Amount window hint", ex);
        }
    }
}

// Shared UI pieces: pixel sprites drawn in code, tooltip markup, text styles and layout helpers.
internal static class UiKit
{
    /// <summary>
    /// Name prefix for every object and texture created here.
    /// </summary>
    internal const string Prefix = "StockLimits_";
    private static UnityEngine.Sprite pauseSprite;
    private static TextStyle greenStyle;
    private static Dictionary<string, TextStyle> styles;

    /// <summary>
    /// Sprites are built on first access and cached in static fields.
    /// </summary>
    internal static UnityEngine.Sprite PauseSprite => pauseSprite ??= PixelSprite(PauseRows, "Pause");
    internal static UnityEngine.Sprite PauseBadgeSprite => pauseBadgeSprite ?? (pauseBadgeSprite = PixelSprite(BadgeRows(), "PauseBadge"));

    private static readonly string[] PauseRows =
    {
        "...........",
        ".aaaa.aaaa.",
        ".alda.alda.",
        ".adba.adba.",
        ".adba.adba.",
        ".adba.adba.",
        ".adba.adba.",
        ".adba.adba.",
        ".adba.adba.",
        ".adba.adba.",
        ".adba.adba.",
        ".abba.abba.",
        ".aaaa.aaaa.",
        "..........."
    };

    // 15x18 badge: a dark outline with cut corners, an inner ring and a dark fill; the pause mark is
    // drawn on top.
    private static UnityEngine.Sprite pauseBadgeSprite;

    /// <summary>
    /// Builds an 18x15 grid: transparent corners, an 'a' outer edge, an 'r' inner ring, 'f' fill.
    /// The pause rows are copied in with a 2-pixel offset; their '.' cells are skipped so the fill
    /// shows through.
    /// </summary>
    private static string[] BadgeRows()
    {
        char[,] shape = new char[18, 15]; // row 0 is the top line
        for (int y = 0; y < 18; y++)
            for (int x = 0; x < 15; x++)
            {
                bool corner = (x == 0 || x == 14) && (y == 0 || y == 17);
                bool outer = x == 0 || y == 0 || x == 14 || y == 17;
                bool core = x == 1 || y == 1 || x == 13 || y == 16;
                shape[y, x] = corner ? '.' : outer ? 'a' : core ? 'r' : 'f';
            }
        for (int y = 0; y < PauseRows.Length; y++)
            for (int x = 0; x < PauseRows[y].Length; x++)
            {
                if (PauseRows[y][x] == '.')
                    continue;
                // The 14x11 pause rows land in rows 2-15 and columns 2-12, inside the inner ring.
                shape[y + 2, x + 2] = PauseRows[y][x];
            }
        string[] rows = new string[18];
        for (int y = 0; y < 18; y++)
        {
            char[] line = new char[15];
            for (int x = 0; x < 15; x++)
                line[x] = shape[y, x];
            rows[y] = new string(line);
        }
        return rows;
    }

    internal static UnityEngine.Sprite LimitSprite => limitSprite ?? (limitSprite = PixelSprite(LimitRows, "Limit"));
    private static UnityEngine.Sprite limitSprite;

    // 9x9 limit mark: an upward arrow stopped under a bar.
    private static readonly string[] LimitRows =
    {
        ".aaaaaaa.",
        "alllllllа",
        "addddddda",
        "...ala...",
        "..allla..",
        ".alllllа.",
        "...ada...",
        "...ada...",
        "...aaa...",
    };

    private static UnityEngine.Sprite PixelSprite(string[] rows, string name)
    {
        // Pixels per unit come from the game's craft_status_wait sprite so these sprites match its
        // scale; 100 is used if it is missing.
        UnityEngine.Sprite reference = LazySingletonSO<EasySpritesCollection>.Instance.GetSprite("craft_status_wait", null);
        float ppu = reference != null ? reference.pixelsPerUnit : 100f;
        // Width comes from the first row; shorter rows are padded with transparent pixels by the
        // check below.
        int width = rows[0].Length;
        int height = rows.Length;
        UnityEngine.Texture2D texture = new UnityEngine.Texture2D(width, height, UnityEngine.TextureFormat.RGBA32, false)
        {
            filterMode = UnityEngine.FilterMode.Point,
            wrapMode = UnityEngine.TextureWrapMode.Clamp,
            name = Prefix + name
        };
        UnityEngine.Color32[] pixels = new UnityEngine.Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            // Texture row 0 is the bottom, so the rows, written top-first, are read in reverse.
            string row = rows[height - 1 - y];
            for (int x = 0; x < width; x++)
            {
                UnityEngine.Color32 color;
                // Each letter maps to a fixed colour; '.' and any unknown letter become fully
                // transparent.
                switch (x < row.Length ? row[x] : '.')
                {
                    case 'a':
                    case 'а':
                        color = new UnityEngine.Color32(56, 27, 1, 255);
                        break;
                    case 'l':
                        color = new UnityEngine.Color32(246, 152, 70, 255);
                        break;
                    case 'd':
                        color = new UnityEngine.Color32(196, 102, 20, 255);
                        break;
                    case 'b':
                        color = new UnityEngine.Color32(143, 68, 1, 255);
                        break;
                    case 'r':
                        color = new UnityEngine.Color32(74, 54, 42, 255);
                        break;
                    case 'f':
                        color = new UnityEngine.Color32(40, 31, 29, 255);
                        break;
                    default:
                        color = new UnityEngine.Color32(0, 0, 0, 0);
                        break;
                }
                pixels[y * width + x] = color;
            }
        }
        texture.SetPixels32(pixels);
        // Uploads without mipmaps and frees the CPU copy of the pixels, so the texture can't be
        // read back afterwards.
        texture.Apply(false, true);
        UnityEngine.Sprite sprite = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, width, height),
            new UnityEngine.Vector2(0.5f, 0.5f), ppu);
        sprite.name = Prefix + name;
        return sprite;
    }

    // Tooltip markup: left-aligned text.
    internal static string Tip(string text) => "<align=\"left\">" + text;

    /// <summary>
    /// Example: 999 gives "999", 1500 gives "1.5k", 2000 gives "2k", and 12345 gives "12k". Values
    /// from 10000 up are truncated to whole thousands.
    /// </summary>
    internal static string Compact(int value) => value < 1000 ? value.ToString()
        : value < 10000 ? (value / 100) % 10 == 0 ? value / 1000 + "k" : ((value / 100) / 10) + "." + ((value / 100) % 10) + "k"
        : value / 1000 + "k";

    // Styles are looked up by name among the loaded instances; a missing name triggers a rescan at
    // most every five seconds.
    private static float lastStyleScan = -100f;

    /// <summary>
    /// Rebuilds the name map on first use, or when the name is missing and more than five seconds
    /// have passed. If two styles share a name, the first one found is kept; an unknown name
    /// returns null.
    /// </summary>
    internal static TextStyle Style(string name)
    {
        if (styles == null || (!styles.ContainsKey(name) && UnityEngine.Time.realtimeSinceStartup - lastStyleScan > 5f))
        {
            lastStyleScan = UnityEngine.Time.realtimeSinceStartup;
            styles = new Dictionary<string, TextStyle>();
            foreach (TextStyle candidate in UnityEngine.Resources.FindObjectsOfTypeAll<TextStyle>())
                if (candidate != null && !styles.ContainsKey(candidate.name))
                    styles[candidate.name] = candidate;
        }
        return styles.TryGetValue(name, out TextStyle found) ? found : null;
    }

    // The crafting window's green talent style.
    internal static TextStyle GreenStyle
    {
        get
        {
            // Read from the crafting window's private field and cached once non-null; while the
            // window or style is missing, each access tries again.
            if (greenStyle == null)
            {
                UICraftSelectionWindow window = LazyUI.GetWindow<UICraftSelectionWindow>();
                greenStyle = window == null ? null : Traverse.Create(window).Field("greenTalentStyle").GetValue<TextStyle>();
            }
            return greenStyle;
        }
    }

    /// <summary>
    /// Creates a label under parent that ignores raycasts, does not wrap and ends overflow with an
    /// ellipsis.
    /// </summary>
    internal static TextMeshProUGUI CreateLabel(UnityEngine.Transform parent, string name, TextStyle style, TMP_Text sample = null, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        UnityEngine.GameObject holder = new UnityEngine.GameObject(Prefix + name, typeof(UnityEngine.RectTransform));
        holder.transform.SetParent(parent, false);
        TextMeshProUGUI text = holder.AddComponent<TextMeshProUGUI>();
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.alignment = alignment;
        ApplyStyle(text, style, sample);
        return text;
    }

    // Applies the given style, else the sample's style, through the game's style component; with no
    // style at all the sample's font, size and colour are copied.
    internal static void ApplyStyle(TMP_Text label, TextStyle style, TMP_Text sample = null)
    {
        if (style == null && sample != null && sample.GetComponent<TextStyleComponent>()?.CurrentTextStyle is TextStyle current)
            style = current;
        if (style != null)
            (label.GetComponent<TextStyleComponent>() ?? label.gameObject.AddComponent<TextStyleComponent>()).SetTextStyle(style);
        else if (sample != null)
        {
            label.font = sample.font;
            label.fontSharedMaterial = sample.fontSharedMaterial;
            label.fontSize = sample.fontSize;
            label.color = sample.color;
        }
        // A 36pt size is brought down to 16pt.
        if (UnityEngine.Mathf.Approximately(label.fontSize, 36f))
            label.fontSize = 16f;
    }

    // Top-left anchored and pivoted, position and size rounded to whole pixels.
    internal static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        // Y grows downward from the parent's top-left corner, hence the negated y.
        rect.anchorMin = rect.anchorMax = new UnityEngine.Vector2(0f, 1f);
        rect.pivot = new UnityEngine.Vector2(0f, 1f);
        rect.anchoredPosition = new UnityEngine.Vector2(UnityEngine.Mathf.Round(x), -UnityEngine.Mathf.Round(y));
        rect.sizeDelta = new UnityEngine.Vector2(UnityEngine.Mathf.Round(width), UnityEngine.Mathf.Round(height));
    }

    // One of the settings window's switches (VSync, else fullscreen).
    internal static UISwitchButton SettingsSwitch()
    {
        // Returns null when the settings window can't be fetched.
        UIGameSettingsWindow settings = LazyUI.GetWindow<UIGameSettingsWindow>();
        if (settings == null)
            return null;
        Traverse st = Traverse.Create(settings);
        return st.Field("vSyncButton").GetValue<UISwitchButton>() ?? st.Field("fullscreenButton").GetValue<UISwitchButton>();
    }

    private static UnityEngine.Sprite divider;
    private static bool dividerLooked;

    // The game's dark horizontal separator sprite, looked up by name.
    internal static UnityEngine.Sprite DividerSprite
    {
        get
        {
            // A scan over all loaded sprites runs whenever no sprite is cached yet, so a missing
            // name is searched for again on each access.
            if (!dividerLooked || divider == null)
            {
                dividerLooked = true;
                foreach (UnityEngine.Sprite sprite in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>())
                    if (sprite.name == "craft_window-separator_hor-drk_2")
                    {
                        divider = sprite;
                        break;
                    }
            }
            return divider;
        }
    }

    /// <summary>
    /// Fills the parent exactly: full anchors and zero offsets.
    /// </summary>
    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = UnityEngine.Vector2.zero;
        rect.anchorMax = UnityEngine.Vector2.one;
        rect.offsetMin = UnityEngine.Vector2.zero;
        rect.offsetMax = UnityEngine.Vector2.zero;
    }
}
