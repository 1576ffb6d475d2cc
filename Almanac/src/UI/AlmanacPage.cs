using System;
using System.Collections.Generic;
using System.Diagnostics;
using Almanac.Data;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Almanac.UI;

// The Almanac: one Hub page whose pills switch between the sections.
//
//   * A persistent rail at the top carries a pill per section, switched on or off in the mod's
//     settings. The sub-tab keys move between them.
//   * Only the selected section's view is built. The rest stay unbuilt until first shown.
//   * The selected section is remembered for the session, so reopening the Almanac brings you
//     back to where you were.
internal static class AlmanacPage
{
    internal const string TabId = "almanac";
    internal const string RecipesId = "recipes";

    private const float RowHeight   = 26f;
    private const float RowGap      = 4f;
    private const int   MaxHitsPerSection = 20;

    private static PageContext ctx;
    private static SectionStrip strip;

    // The section currently shown (null while the hub is closed).
    private static SectionInfo current;
    private static bool shown;

    // The id of the section to show on the next open.
    private static string currentId = RecipesId;

    // Counts how often the page has been shown.
    internal static int Showing { get; private set; }

    // Id of the radial wheel entry that clears the active waypoint.
    internal const string WaypointWheelId = "waypoint";

    // --- Sections ---

    // The switchable sections, in the order their pills sit.
    private static readonly List<SectionInfo> registry = new();

    internal static IReadOnlyList<SectionInfo> Sections => registry;

    // The Recipes section's view.
    internal static RecipesView Recipes => (RecipesView)Find(RecipesId).View;

    internal static bool IsShown => shown;

    internal static RectTransform Root => ctx?.Area;

    internal static Widgets W => ctx?.W;

    // Looks a section up by id, or null while none (or none any longer) is registered with it.
    internal static SectionInfo Find(string id)
    {
        return registry.Find(s => s.Id == id);
    }

    // Places a section among the others by Order. Re-adding an id replaces the earlier
    // registration rather than doubling it.
    internal static void Add(SectionInfo info)
    {
        registry.RemoveAll(s => s.Id == info.Id);
        // The new entry goes before the first one with a strictly greater Order, so equal Orders
        // keep registration order. An Order of 36 would land between chests (35) and zombies (38).
        int at = registry.FindIndex(s => s.Order > info.Order);
        registry.Insert(at < 0 ? registry.Count : at, info);
        // Dropped because the registry changed; CurrentSection sets it again on the next Show.
        // Until then RunCurrent reaches no section.
        current = null;
    }

    // Registers the sections, the hub tab and the radial wheel entries.
    internal static void Register()
    {
        // Recipes first: it is the primary section and has no switch, so it is always on.
        Add(new SectionInfo { Id = RecipesId, Order = 0, View = new RecipesView() });
        Add(new SectionInfo { Id = "alchemy", Order = 10,
            View = new AlchemyView(), Switch = Plugin.SectionAlchemy });
        Add(new SectionInfo { Id = "week", Order = 20,
            View = new WeekView(), Switch = Plugin.SectionWeek });
        Add(new SectionInfo { Id = "orders", Order = 30,
            View = new OrdersView(), Switch = Plugin.SectionOrders });
        Add(new SectionInfo { Id = "chests", Order = 35,
            View = new ChestsView(), Switch = Plugin.SectionChests });
        Add(new SectionInfo { Id = "zombies", Order = 38,
            View = new ZombiesView(), Switch = Plugin.SectionZombies });
        Add(new SectionInfo { Id = "graveyard", Order = 39,
            View = new GraveyardView(), Switch = Plugin.SectionGraveyard });
        Add(new SectionInfo { Id = "quests", Order = 40,
            View = new QuestsView(), Switch = Plugin.SectionQuests });
        Add(new SectionInfo { Id = "achievements", Order = 45,
            View = new AchievementsView(), Switch = Plugin.SectionAchievements });
        Add(new SectionInfo { Id = "notes", Order = 50,
            View = new NotesView(), Switch = Plugin.SectionNotes });

        HubTabs.Add(TabId, () => Strings.Get("tab"), 10, Build, Show, Hide, Teardown, Key, Back, Tips, Focus);

        // One book in the radial wheel: the section pills switch inside the page instead.
        Wheel.Add(TabId, () => Strings.Get("wheel"), BookIcon, () => HubTabs.Open(TabId),
            () => Safety.EffectsActive);

        // Clears the active waypoint, offered only while one is set.
        Wheel.Add(WaypointWheelId, () => ChestText.Get("clear_wp"), Hud.WaypointArt.ClearIcon,
            () => Hud.Waypoint.Clear("wheel"),
            () => Safety.EffectsActive && Hud.Waypoint.Active);
    }

    // The Almanac's book icon, with fallbacks in case this game's version moved it.
    private static Sprite BookIcon()
    {
        return Names.Sprite("i_book_hard")
            ?? Names.Sprite("i_b_alchemy_recipe_book")
            ?? Names.Sprite("tech_tab_building");
    }

    // --- Lifecycle ---

    // The hub created the page: lay out the rail and one holder per section.
    private static void Build(RectTransform area, GamepadNavigationController nav, Action reinit)
    {
        // The context stays null here, so Show, Hide, Select, Focus and Tick all return early for
        // this page.
        if (!Safety.EffectsActive)
        {
            // The synced toggle is off: say so rather than show an empty Almanac.
            Widgets.Label(area, "AlmanacOff", "small_font-regular_text_3",
                TextAlignmentOptions.Center).text = Strings.Get("off");
            return;
        }

        // Built before any section view builds against the recipe lookup.
        Data.Recipes.EnsureBuilt();

        ctx = new PageContext(area, nav, reinit, Widgets.Create(area));

        float w = area.sizeDelta.x;
        float h = area.sizeDelta.y;

        strip = new SectionStrip(ctx, area, w, RowHeight, registry,
            id => Select(id), d => Step(d, wrap: false));

        // Each section's holder: the shared rect under the strip, kept off until it is shown.
        foreach (SectionInfo info in registry)
        {
            // Every Build makes fresh holders, so each view builds again lazily, even if it was
            // built before a Teardown.
            info.Built = false;
            info.Area = Widgets.Rect(area, "Almanac_" + info.View.GetType().Name);
            // Each holder sits below the rail and its gap. With a height of 600, it starts at y =
            // 30 and is 570 tall.
            HubWindowBuilder.Place(info.Area, 0f, RowHeight + RowGap, w, h - RowHeight - RowGap);
            info.Area.gameObject.SetActive(false);
        }

        Diag.Log($"Almanac page built: {w}x{h}, {registry.Count} sections.");
    }

    // Builds a section's view the first time it is shown, logging how long it took. Returns
    // whether it built just now, so the page can be re-laid out once after the build.
    private static bool EnsureBuilt(SectionInfo info)
    {
        if (info.Built || ctx == null || info.Area == null) return false;

        // Marked built before the build runs, so a view that throws is not retried on later shows;
        // only Teardown clears the mark.
        info.Built = true;
        var timer = Stopwatch.StartNew();
        try { info.View.Build(ctx, info.Area); }
        catch (Exception e)
        {
            // Keep the rail usable: a section that fails to build stays empty.
            Kit.Log.LogError($"Building the Almanac's {info.View.Title()} section failed; it stays empty. {e}");
        }
        Diag.Log($"Almanac section {info.Id} built in {timer.ElapsedMilliseconds} ms.");
        return true;
    }

    // The section to open: the remembered one, falling back to the first switched on (if the
    // player switched the remembered section off in between, they get something shown).
    private static SectionInfo CurrentSection()
    {
        SectionInfo info = Find(currentId);
        if (info == null || !info.On)
        {
            // The first switched-on section in pill order is used. If none is on, currentId stays
            // as it was and nothing is shown.
            info = registry.Find(s => s.On);
            if (info != null) currentId = info.Id;
        }

        current = info;
        return info;
    }

    private static void Show()
    {
        if (ctx == null) return;

        shown = true;
        // Counts every Show that had a built page, reopenings included.
        Showing++;

        // Heal a remembered section that is off or gone, then lay the rail out.
        SectionInfo info = CurrentSection();
        strip?.Layout(registry, currentId);

        // A null section means every section is switched off, so every holder stays hidden.
        if (info != null) ShowSection(info);
    }

    // Builds and shows one section's view; a fresh build re-lays out the page once.
    private static void ShowSection(SectionInfo info)
    {
        bool fresh = EnsureBuilt(info);

        // Only the chosen area is active; the rest are hidden.
        foreach (SectionInfo other in registry)
        {
            // SetActive is called only when the state actually changes.
            bool show = other == info;
            if (other.Area != null && other.Area.gameObject.activeSelf != show)
                other.Area.gameObject.SetActive(show);
        }

        // Refreshes the shown section: its data may have changed while another was up.
        Run(info, s => s.Show());

        // Reinit runs only once, after the first build of this section.
        if (fresh) ctx?.Reinit();
    }

    private static void Hide()
    {
        if (ctx == null) return;

        SectionInfo shownSection = current;
        // A section that never built has nothing to hide.
        if (shownSection != null && shownSection.Built) Run(shownSection, s => s.Hide());

        shown = false;
        Store.Flush();
    }

    private static void Teardown()
    {
        // Every built section tears itself down; all of them drop their areas.
        foreach (SectionInfo info in registry)
        {
            if (info.Built)
            {
                try { info.View.Teardown(); }
                catch (Exception e) { Kit.WarnOnce("Almanac.page.teardown", $"Tearing down an Almanac section failed: {e.Message}"); }
            }

            // Cleared for every section, built or not. currentId is kept, so the remembered
            // section survives a rebuild of the page.
            info.Built = false;
            info.Area = null;
        }

        strip?.Teardown();
        strip = null;
        // With no context, every entry point returns early until the next Build.
        ctx = null;
        shown = false;
    }

    // --- Sections ---

    // Shows one section's view. The previous section's view is kept while hidden, so
    // switching sections never rebuilds the one you came from; only the first open of a
    // section pays the build.
    internal static void Select(string id)
    {
        SectionInfo info = Find(id);
        // Choosing the section already shown does nothing, not even a refresh, which is why
        // callers still call Reinit themselves.
        if (ctx == null || id == currentId || info == null || !info.On) return;

        SectionInfo previous = current;
        // The previous view is hidden but keeps its built state, so returning to it skips the
        // build.
        if (previous != null && previous.Built) Run(previous, s => s.Hide());
        currentId = id;
        current = info;
        strip?.Layout(registry, currentId);
        ShowSection(info);
        ctx.Reinit();
        Diag.Log($"Almanac section {info.View.Title()}");
    }

    // Shows the section at a pill index.
    internal static void SelectAt(int index)
    {
        // The index counts every registered section, switched off or not. Select ignores ones that
        // are off.
        if (index >= 0 && index < registry.Count) Select(registry[index].Id);
    }

    // Moves to the neighbouring switched-on section, wrapping at either end unless told not to.
    private static void Step(int direction, bool wrap = true)
    {
        List<SectionInfo> on = registry.FindAll(s => s.On);
        if (on.Count == 0) return;

        int i = on.FindIndex(s => s.Id == currentId);
        // A current id that is missing from the switched-on list counts as index 0, so stepping
        // moves from the first section.
        int n = (i < 0 ? 0 : i) + direction;
        // The pill strip steps without wrapping, so a step past either end does nothing.
        if (!wrap) { if (n < 0 || n >= on.Count) return; }
        // The double modulo keeps the index in range for a negative step. With four sections on, n
        // = -1 gives ((-1 % 4) + 4) % 4 = 3, the last pill.
        Select(on[((n % on.Count) + on.Count) % on.Count].Id);
    }

    // --- Input ---

    // The sub-tab keys move between sections; everything else goes to the shown section.
    private static bool Key(GameKey key)
    {
        if (key == GameKey.PrevSubTab || key == GameKey.NextSubTab)
        {
            Step(key == GameKey.NextSubTab ? 1 : -1);
            return true;
        }

        bool handled = false;
        // Stays false while no built section is current, so the key passes back to the hub.
        RunCurrent(s => handled = s.Key(key));
        return handled;
    }

    private static bool Back()
    {
        bool handled = false;
        RunCurrent(s => handled = s.Back());
        return handled;
    }

    // The hint strip shows the section switch, then the shown section's own tips.
    private static List<LazyGameKeyTip> Tips()
    {
        var tips = new List<LazyGameKeyTip>
        {
            new LazyGameKeyTip(GameKey.NextSubTab, Strings.Get("tip_sections"), true, true, false),
        };
        RunCurrent(s => tips.AddRange(s.Tips()));
        return tips;
    }

    // A "section:<id>[:<target>]" request opens that section, revealing the target if given;
    // any other handle opens Recipes on its card.
    private static void Focus(object arg)
    {
        // Only a non-empty string is handled. Any other argument is ignored.
        if (ctx == null || arg is not string target || target.Length == 0) return;

        if (target.StartsWith("section:", StringComparison.Ordinal))
        {
            string spec = target.Substring("section:".Length);
            int colon = spec.IndexOf(':');
            // Only the first colon splits the spec. "section:quests:a:b" gives id "quests" and
            // target "a:b"; "section:week" gives target null.
            string id = colon < 0 ? spec : spec.Substring(0, colon);
            string inner = colon < 0 ? null : spec.Substring(colon + 1);

            // A section that is gone, or switched off, falls back to Recipes and says so once.
            SectionInfo info = Find(id);
            if (info == null || !info.On)
            {
                Kit.InfoOnce("Almanac.focus." + id,
                    "The Almanac was asked for the section '" + id + "', which is unknown or switched off: Recipes shown instead.");
                Select(RecipesId);
                ctx?.Reinit();
                return;
            }

            Select(id);
            if (inner != null && info.View is ISearchable searchable)
                Safety.Guard("Almanac", () => searchable.Reveal(new SearchHit { SectionId = id, Target = inner }));
            ctx?.Reinit();
            return;
        }

        // A bare handle opens Recipes on its card.
        Select(RecipesId);
        Recipes.Open(target);
        ctx.Reinit();
    }

    // --- Search ---

    // Hits for the query across every switched-on searchable section but Recipes, grouped by
    // section. Unbuilt sections answer too.
    internal static List<(SectionInfo Section, List<SearchHit> Hits)> SearchOthers(string query)
    {
        var groups = new List<(SectionInfo, List<SearchHit>)>();
        query = query.Trim();
        // After trimming, a query of fewer than two characters yields no groups.
        if (query.Length < 2) return groups;

        foreach (SectionInfo info in registry)
        {
            if (info.Id == RecipesId || !info.On || info.View is not ISearchable searchable) continue;
            try
            {
                // Each section returns at most MaxHitsPerSection (20) hits.
                List<SearchHit> hits = searchable.Find(query, MaxHitsPerSection);
                // A section with no hits is left out, so every group returned has at least one
                // hit.
                if (hits.Count > 0) groups.Add((info, hits));
            }
            catch (Exception e)
            {
                // A section's own search failing should not take the other results with it.
                Kit.WarnOnce("Almanac.search." + info.Id,
                    $"Searching the Almanac's {info.View.Title()} section failed: {e.Message}");
            }
        }

        return groups;
    }

    internal static void Reveal(SearchHit hit)
    {
        SectionInfo info = Find(hit.SectionId);
        // A hit whose section was switched off or removed since the search is dropped.
        if (ctx == null || info == null || !info.On) return;

        Select(info.Id);
        if (info.View is ISearchable searchable)
            Safety.Guard("Almanac", () => searchable.Reveal(hit));
        ctx?.Reinit();
        Diag.Log($"Almanac search: opened a hit in {info.Id}.");
    }

    // --- Per-frame checks ---

    // Hoisted so the per-frame path does not allocate a delegate.
    private static readonly Action<ISection> tickAction = s => s.Tick();

    internal static void Tick()
    {
        if (!shown || ctx == null) return;

        RunCurrent(tickAction);

        // The Inventory key closes the Almanac on keyboard and mouse.
        if (shown && !LazyInput.IsGamepadActive && LazyInput.GetKeyDown(GameKey.Inventory))
            CloseForInventory();
    }

    private static void CloseForInventory()
    {
        CloseHub("Inventory key");
    }

    // Closes the hub window through its ordinary Close path, but only while it is the
    // active window.
    internal static void CloseHub(string why)
    {
        LazyWidgetBase active = LazyWindowsStackController.ActiveWindow;
        // The hub is matched by type name, so it closes only while it is the top window. Nothing
        // happens while another window is above it.
        if (active == null || active.GetType().Name != "GK2HubWindow"
            || active is not LazyWindow<LazyWidgetDataBase> current) return;

        Diag.Log(why + ": the Almanac closes.");
        current.Close();
    }

    // --- Navigation ---

    // Opens the Recipes section on an item.
    internal static void OpenItem(string itemId)
    {
        OpenCard(Data.Lookup.ForItem(itemId), asItem: true);
    }

    // Opens the Recipes section on a raw handle.
    internal static void OpenCard(string target, bool asItem)
    {
        if (ctx == null) return;

        Select(RecipesId);
        Recipes.Navigate(target, false, asItem);
        ctx?.Reinit();
    }

    // --- Helpers ---

    private static void RunCurrent(Action<ISection> action)
    {
        SectionInfo info = current;
        if (info != null && info.Built) Run(info, action);
    }

    /// <summary>
    /// Errors are logged here and not rethrown, so one section throwing never reaches the hub's
    /// callbacks.
    /// </summary>
    private static void Run(SectionInfo info, Action<ISection> action)
    {
        try { action(info.View); }
        catch (Exception e)
        {
            Kit.Log.LogError($"The Almanac's {info.View.Title()} section failed: {e}");
        }
    }
}
