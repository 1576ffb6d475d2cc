using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace StockLimits;

/// <summary>
/// Added once per zombie window. It borrows the window's Character and Perks buttons and its two
/// content widgets, and adds a third tab beside them. Slimming, seam alignment and label modes are
/// all undone when the window hides.
/// </summary>
internal sealed class ProductionTab : MonoBehaviour
{
    // The exact visible name of the new window tab.
    internal const string UiName = "The Production tab";

    // Whether this tab was the last one the player opened.
    private static bool lastOpen;

    private UIZombieWorkerWindow window;
    private ZombieWindowTabButton characterTab;
    private ZombieWindowTabButton perksTab;
    private ZombieWindowTabButton tab;
    private GameObject mainTab;
    private GameObject progressionTab;
    private LimitsPanel panel;
    private WgoData workplace;
    private bool active;

    // The stock tab width, whether the tabs are slimmed, and each label's
    // modes from before slimming.
    private float originalTabWidth;
    private bool slimTabs;
    private readonly Dictionary<TMPro.TMP_Text, (TMPro.TextWrappingModes wrap, TMPro.TextOverflowModes overflow)>
        savedLabelModes = new Dictionary<TMPro.TMP_Text, (TMPro.TextWrappingModes, TMPro.TextOverflowModes)>();

    // The thin seam under the Perks window: its width and its offset from the
    // Perks button's centre.
    private RectTransform perksSeam;
    private Vector2 perksSeamPos;
    private Vector2 perksSeamSize;
    private float perksSeamOffset;
    private bool perksSeamMeasured;

    private const float LabelInset = 8f;

    internal bool Available => workplace != null;

    internal static ProductionTab Attach(UIZombieWorkerWindow window)
    {
        // Init may run again on the same window, so an existing tab is reused rather than adding a
        // second button and panel.
        var existing = window.GetComponent<ProductionTab>();
        if (existing != null) return existing;

        var traverse = Traverse.Create(window);
        // Each of the four window fields is required. A missing one throws before any component or
        // object is added, so a failure leaves the window untouched.
        var character = traverse.Field("characterTabButton").GetValue<ZombieWindowTabButton>()
            ?? throw new System.InvalidOperationException("characterTabButton not found");
        var perks = traverse.Field("perksTabButton").GetValue<ZombieWindowTabButton>()
            ?? throw new System.InvalidOperationException("perksTabButton not found");
        var mainTab = traverse.Field("mainTabWidget").GetValue<GameObject>()
            ?? throw new System.InvalidOperationException("mainTabWidget not found");
        var progression = traverse.Field("zombieProgressionWidget").GetValue<MonoBehaviour>()
            ?? throw new System.InvalidOperationException("zombieProgressionWidget not found");

        var tab = window.gameObject.AddComponent<ProductionTab>();
        tab.window = window;
        tab.characterTab = character;
        tab.perksTab = perks;
        tab.mainTab = mainTab;
        tab.progressionTab = progression.gameObject;

        // Its own complete copy of the Perks button, sitting right after it.
        var tabObject = UnityEngine.Object.Instantiate(perks.gameObject, perks.transform.parent, false);
        tabObject.name = "StockLimits_ProductionTabButton";
        // The new button sits right after Perks, so the row reads Character, Perks, Production.
        tabObject.transform.SetSiblingIndex(perks.transform.GetSiblingIndex() + 1);

        // The copy's labels keep the text set here instead of localizing their own.
        foreach (var extra in tabObject.GetComponentsInChildren<LazyBearTechnology.LocalizedLabel>(true))
            extra.IgnoreLocalize = true;

        tab.tab = tabObject.GetComponent<ZombieWindowTabButton>();
        tab.tab.Init(tab.OnTabPressed);
        tab.tab.UpdateActionIndicatorStatus(false);
        tab.tab.UpdateText(Strings.Get("tab"));
        // The button stays hidden until a redraw finds a workplace for the zombie.
        tabObject.SetActive(false);

        // This is read here, before any slim layout can run, so it holds the stock width that
        // every later layout and the restore depend on.
        tab.originalTabWidth = ((RectTransform)character.transform).sizeDelta.x;

        tab.panel = LimitsPanel.Create(mainTab.transform.parent);
        // The panel is placed just after the main tab's content, in the same parent.
        tab.panel.transform.SetSiblingIndex(mainTab.transform.GetSiblingIndex() + 1);

        Plugin.Log.LogInfo("Production tab added to the zombie window.");
        return tab;
    }

    // Slimmed, the three tabs share the width the two stock tabs took; the
    // seam under the Perks window keeps its offset from the Perks tab's centre.
    private void LayoutTabs(bool slim)
    {
        // Nothing to undo when the tabs are already at stock width.
        if (!slim && !slimTabs) return;

        ZombieWindowTabButton[] all = { characterTab, perksTab, tab };
        var parent = (RectTransform)perksTab.transform.parent;

        // Measured before the first slim layout, while the seam still holds
        // its stock geometry.
        if (slim && !slimTabs) MeasurePerksSeam();

        var widths = new float[3];
        if (slim)
        {
            // The two stock tabs' row, less its padding and the three tabs' two gaps.
            var group = parent.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            float spacing = group != null ? group.spacing : 0f;
            float padding = group != null ? group.padding.left + group.padding.right : 0f;
            // The terms reduce to 2 × width − spacing. For example, with stock width 120 and
            // spacing 4 the budget is 236, so floorWidth is 78.
            float budget = 2f * originalTabWidth + spacing + padding - padding - 2f * spacing;

            // Whole pixels.
            float floorWidth = Mathf.Floor(budget / 3f);
            var need = new float[3];
            float totalNeed = 0f;
            float largestNeed = 0f;
            for (int i = 0; i < 3; i++)
            {
                TMPro.TMP_Text label = LabelOf(all[i]);
                // A label's need is its preferred text width, rounded up, plus the inset and 2. A
                // button without a label asks for just the even share.
                need[i] = label == null ? floorWidth
                    : Mathf.Ceil(label.GetPreferredValues(label.text).x) + LabelInset + 2f;
                totalNeed += need[i];
                largestNeed = Mathf.Max(largestNeed, need[i]);
            }

            // Using budget 236 (floor 78): needs 70, 90, 60 total 220, so each gets its need plus
            // 5. Needs 120, 100, 80 total 300, so they get 94, 78, 62.
            for (int i = 0; i < 3; i++)
            {
                // An even share when every label fits it; otherwise each
                // label's need plus an even share of what is left, or, when
                // the needs overflow, the budget pro rata to them.
                if (largestNeed <= floorWidth)
                    widths[i] = floorWidth;
                else if (totalNeed <= budget)
                    widths[i] = need[i] + Mathf.Floor((budget - totalNeed) / 3f);
                else
                    widths[i] = Mathf.Floor(need[i] * budget / totalNeed);
            }
        }
        else
        {
            widths[0] = widths[1] = widths[2] = originalTabWidth;
        }

        for (int i = 0; i < 3; i++)
        {
            var rect = (RectTransform)all[i].transform;
            rect.sizeDelta = new Vector2(widths[i], rect.sizeDelta.y);
            SetEllipsis(LabelOf(all[i]), slim);
        }

        // Set before the seam is aligned, and before a later restore reads it to decide whether
        // anything needs undoing.
        slimTabs = slim;
        // Rebuilt at once so the Perks tab's width is current before the seam
        // is aligned to it.
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
        AlignPerksSeam(slim);
    }

    // The Perks page's active-tab marker, its stock geometry and its offset
    // from the Perks tab's centre, taken once.
    private void MeasurePerksSeam()
    {
        // Taken only once, so the seam's geometry is never read back after it has been moved.
        if (perksSeamMeasured) return;
        perksSeamMeasured = true;

        perksSeam = progressionTab.transform.Find(
            "Talent Tabs Content/ActiveElementForTab") as RectTransform;
        if (perksSeam == null)
        {
            Plugin.Log.LogWarning(
                "Perks tab seam element not found - the Perks tab may show a seam line with three tabs.");
            return;
        }

        perksSeamPos = perksSeam.anchoredPosition;
        perksSeamSize = perksSeam.sizeDelta;
        // The offset is kept relative to the Perks centre, so the seam follows the button wherever
        // the slimmed row puts it.
        perksSeamOffset = perksSeamPos.x - PerksCentreInSeamParent();
    }

    private void AlignPerksSeam(bool slim)
    {
        if (perksSeam == null) return;
        if (!slim)
        {
            perksSeam.anchoredPosition = perksSeamPos;
            perksSeam.sizeDelta = perksSeamSize;
            return;
        }

        float actualWidth = ((RectTransform)perksTab.transform).rect.width;
        perksSeam.sizeDelta = new Vector2(
            perksSeamSize.x + (actualWidth - originalTabWidth), perksSeamSize.y);
        perksSeam.anchoredPosition = new Vector2(
            PerksCentreInSeamParent() + perksSeamOffset, perksSeamPos.y);
    }

    // The Perks button's rect centre in x, relative to the centre of the
    // seam's parent.
    private float PerksCentreInSeamParent()
    {
        var buttonRect = (RectTransform)perksTab.transform;
        var parent = (RectTransform)perksSeam.parent;
        return parent.InverseTransformPoint(buttonRect.TransformPoint(buttonRect.rect.center)).x
            - parent.rect.center.x;
    }

    private static TMPro.TMP_Text LabelOf(ZombieWindowTabButton button)
    {
        return button.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
    }

    // Slim tabs cut long labels with an ellipsis; each label's own modes come
    // back when the tabs widen again.
    private void SetEllipsis(TMPro.TMP_Text label, bool on)
    {
        if (label == null) return;

        if (on)
        {
            // Only the first slimming saves the modes. Repeat slim layouts, such as after a Perks
            // label change, would otherwise save the ellipsis modes as the originals.
            if (!savedLabelModes.ContainsKey(label))
                savedLabelModes[label] = (label.textWrappingMode, label.overflowMode);
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        }
        else if (savedLabelModes.TryGetValue(label, out var modes))
        {
            label.textWrappingMode = modes.wrap;
            label.overflowMode = modes.overflow;
            savedLabelModes.Remove(label);
        }
    }

    // A changed Perks label is measured again while the tabs are slim.
    internal void OnPerksLabelChanged()
    {
        if (slimTabs) LayoutTabs(true);
    }

    internal void OnRedraw(ZombieWgoData zombie, bool reopen)
    {
        // While effects are inactive there is no workplace, so the tab hides and the tabs return
        // to stock width.
        workplace = MelviRix.Safety.EffectsActive ? Workplaces.OfZombie(zombie) : null;
        tab.gameObject.SetActive(workplace != null);
        tab.UpdateText(Strings.Get("tab"));
        LayoutTabs(workplace != null);

        // Reopens on this tab when it was the one last shown.
        if (workplace != null && reopen)
        {
            // Activate shows the panel and marks this tab active, so the inactive-state handling
            // below is skipped.
            Activate(false);
            return;
        }

        tab.UpdateState(false, window.Canvas);
        // A panel left open after its workplace went away is closed.
        if (workplace == null && active)
        {
            panel.Hide();
            active = false;
        }
    }

    // Character and Perks both show wherever this tab stood: the production
    // panel closes under whichever content they draw into.
    internal void OnOtherTabShown(bool byPlayer)
    {
        if (active)
        {
            panel.Hide();
            active = false;
        }
        tab.UpdateState(false, window.Canvas);

        // Only the player's own switch forgets that this tab was last open.
        if (byPlayer) lastOpen = false;
    }

    // Closing the window puts the tabs back as they were.
    internal void OnHide()
    {
        panel.Hide();
        active = false;
        tab.gameObject.SetActive(false);
        LayoutTabs(false);
    }

    internal static bool WasOpenLast => lastOpen;

    private void OnTabPressed()
    {
        Activate(false);
    }

    private void Activate(bool playSound)
    {
        if (workplace == null) return;

        if (playSound) LazyBearTechnology.LazyAudio.PlayAndForget("tab_click");

        mainTab.SetActive(false);
        progressionTab.SetActive(false);
        characterTab.UpdateState(false, window.Canvas);
        perksTab.UpdateState(false, window.Canvas);
        tab.UpdateState(true, window.Canvas);

        panel.Show(workplace);
        active = true;
        lastOpen = true;

        UnityEngine.UI.UIExtensions.RefreshContentFitter(window.transform as RectTransform);
        if (LazyBearTechnology.LazyInput.IsGamepadActive)
            Traverse.Create(window).Property("GamepadNavigationController")
                .GetValue<LazyBearTechnology.GamepadNavigationController>()
                ?.ReinitItems(true, null, null);
    }

    // One step this way or the other through Character, Perks and this tab.
    // The game's own redraws show the other two.
    internal bool Cycle(int direction)
    {
        if (workplace == null) return false;
        // Tabs are indexed 0 Character, 1 Perks, 2 this tab. An inactive Perks page counts as
        // Character.
        int current = active ? 2 : (progressionTab.activeSelf ? 1 : 0);
        // Adding 3 keeps a step back from 0 non-negative: (0 − 1 + 3) % 3 = 2.
        int target = (current + direction + 3) % 3;

        if (target == 2)
        {
            Activate(true);
            return true;
        }

        LazyBearTechnology.LazyAudio.PlayAndForget("tab_click");
        // When either redraw method is missing, nothing is shown, yet the step still counts as
        // handled.
        AccessTools.Method(typeof(UIZombieWorkerWindow),
            target == 0 ? "RedrawCharacterTab" : "RedrawPerksTab", null, null)
            ?.Invoke(window, null);

        if (LazyBearTechnology.LazyInput.IsGamepadActive)
            Traverse.Create(window).Property("GamepadNavigationController")
                .GetValue<LazyBearTechnology.GamepadNavigationController>()
                ?.ReinitItems(true, null, null);
        return true;
    }
}

// Builds the tab the first time the zombie window comes about.
[MelviRix.UiCritical]
[HarmonyPatch(typeof(UIZombieWorkerWindow), "Init")]
internal static class ProductionTabInit
{
    private static void Postfix(UIZombieWorkerWindow __instance)
    {
        try { ProductionTab.Attach(__instance); }
        catch (Exception ex) { MelviRix.Safety.UiFailed(ProductionTab.UiName, ex); }
    }
}

[MelviRix.UiCritical]
[HarmonyPatch]
internal static class ProductionTabPatches
{
    private static bool inRedraw;
    private static bool reopen;

    // Redraw also runs as a refresh: the tab reopens when it was the last one
    // shown, and a stock tab drawn during it is not the player's choice.
    [HarmonyPatch(typeof(UIZombieWorkerWindow), "Redraw")]
    [HarmonyPrefix]
    private static void RedrawPrefix()
    {
        inRedraw = true;
        // Read at the start, before any stock tab drawn during the redraw is handled.
        reopen = ProductionTab.WasOpenLast;
    }

    [HarmonyPatch(typeof(UIZombieWorkerWindow), "Redraw")]
    [HarmonyPostfix]
    private static void RedrawPostfix(UIZombieWorkerWindow __instance)
    {
        try
        {
            var zombie = Traverse.Create(__instance).Field("data").GetValue<UIZombieWorkerWindowData>()
                ?.ZombieWgoData;
            __instance.GetComponent<ProductionTab>()?.OnRedraw(zombie, reopen);
        }
        catch (Exception ex) { MelviRix.Safety.UiFailed(ProductionTab.UiName, ex); }
        finally
        {
            // Cleared in finally so a throw cannot leave later player switches flagged as part of
            // a redraw.
            inRedraw = false;
            reopen = false;
        }
    }

    // Either stock tab shown closes this one.
    [HarmonyPatch(typeof(UIZombieWorkerWindow), "RedrawCharacterTab")]
    [HarmonyPostfix]
    private static void CharacterShown(UIZombieWorkerWindow __instance)
    {
        OtherTab(__instance);
    }

    [HarmonyPatch(typeof(UIZombieWorkerWindow), "RedrawPerksTab")]
    [HarmonyPostfix]
    private static void PerksShown(UIZombieWorkerWindow __instance)
    {
        OtherTab(__instance);
    }

    private static void OtherTab(UIZombieWorkerWindow window)
    {
        try { window.GetComponent<ProductionTab>()?.OnOtherTabShown(!inRedraw); }
        catch (Exception ex) { MelviRix.Safety.UiFailed(ProductionTab.UiName, ex); }
    }

    // A new Perks label may need other widths.
    [HarmonyPatch(typeof(UIZombieWorkerWindow), "RedrawPerksTabLabel")]
    [HarmonyPostfix]
    private static void PerksLabelChanged(UIZombieWorkerWindow __instance)
    {
        try { __instance.GetComponent<ProductionTab>()?.OnPerksLabelChanged(); }
        catch (Exception ex) { MelviRix.Safety.UiFailed(ProductionTab.UiName, ex); }
    }

    // Next and previous step through all three tabs; without the new tab the
    // game's own step runs.
    [HarmonyPatch(typeof(UIZombieWorkerWindow), "OnPressedNextTab")]
    [HarmonyPrefix]
    private static bool NextTab(UIZombieWorkerWindow __instance, ref bool __result, bool __runOriginal)
    {
        // Another prefix already skipped the game's method, so it stays skipped.
        if (!__runOriginal) return false;
        return CycleTab(__instance, 1, ref __result);
    }

    [HarmonyPatch(typeof(UIZombieWorkerWindow), "OnPressedPrevTab")]
    [HarmonyPrefix]
    private static bool PrevTab(UIZombieWorkerWindow __instance, ref bool __result, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        return CycleTab(__instance, -1, ref __result);
    }

    private static bool CycleTab(UIZombieWorkerWindow window, int direction, ref bool result)
    {
        try
        {
            var tab = window.GetComponent<ProductionTab>();
            if (tab != null && tab.Available && tab.Cycle(direction))
            {
                result = true;
                // Returning false skips the game's own step, and its result reports the step as
                // handled.
                return false;
            }
        }
        catch (Exception ex) { MelviRix.Safety.UiFailed(ProductionTab.UiName, ex); }
        // When the tab is absent, has no workplace, or fails, the game's own two-tab step runs.
        return true;
    }

    [HarmonyPatch(typeof(UIZombieWorkerWindow), "Hide")]
    [HarmonyPostfix]
    private static void HidePostfix(UIZombieWorkerWindow __instance)
    {
        try { __instance.GetComponent<ProductionTab>()?.OnHide(); }
        catch (Exception ex) { MelviRix.Safety.UiFailed(ProductionTab.UiName, ex); }
    }
}
