// MelviRix, mods' hub tabs: a mod's own pages in the mod hub window.
//
// A mod lists its tabs under the <c>"tabs"</c> field of its hub entry - a
// <c>List&lt;Dictionary&lt;string, object&gt;&gt;</c>, one entry per tab. Keys the hub reads:
//   "id"       - the tab's key within its mod, string
//   "title"    - a Func&lt;string&gt; (required)
//   "order"    - where it sorts among the mods' tabs, int (0 when absent; ties sort by key)
//   "build"    - Action&lt;RectTransform area, GamepadNavigationController nav, Action reinit&gt; (required)
//   "show"     - Action, the tab comes up (optional)
//   "hide"     - Action, the tab goes away (optional)
//   "teardown" - Action, the host lets the page go (optional)
//   "key"      - Func&lt;GameKey, bool&gt;: the window's shortcut keys while the tab is shown, true = handled
//   "back"     - Func&lt;bool&gt;: Esc while the tab is shown, true = handled
//   "tips"     - Func&lt;List&lt;LazyGameKeyTip&gt;&gt;: the page's own hint strip
//   "focus"    - Action&lt;object&gt;: the argument the hub was opened at this page with
//
// A tab whose delegate throws is hidden for the rest of the session: a mod's broken
// page never hurts another mod or the game.

using System;
using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace MelviRix
{
    /// <summary>A mods' hub tabs: each mod's pages in the hub window.</summary>
    internal static class HubTabs
    {
        /// <summary>The field the tabs are listed under on a mod's entry.</summary>
        internal const string Field = "tabs";

        /// <summary>
        /// Page keys in the form "modGuid/id", compared ordinally. Entries are only ever added, so
        /// a failed page stays out of All for the rest of the process.
        /// </summary>
        private static readonly HashSet<string> failedPages = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>A mod's own page threw: it never comes up again this session.</summary>
        internal static void MarkFailed(string key) => failedPages.Add(key);

        /// <summary>Add a tab to this mod's hub entry, replacing a tab with the same id.</summary>
        internal static void Add(string id, Func<string> title, int order,
            Action<RectTransform, GamepadNavigationController, Action> build,
            Action show = null, Action hide = null, Action teardown = null,
            Func<GameKey, bool> key = null, Func<bool> back = null,
            Func<List<LazyGameKeyTip>> tips = null, Action<object> focus = null)
        {
            // Tabs creates the list on this mod's entry when the field is missing or holds any
            // other type, and that replaces the old value.
            var own = Tabs(Hub.OwnEntry());
            // Only the newest tab per id stays. A stored tab whose id is not a string compares as
            // null, so Add with a null id removes it.
            own.RemoveAll(t => (t.TryGetValue("id", out var existing) ? existing as string : null) == id);

            var tab = new Dictionary<string, object>
            {
                ["id"] = id, ["title"] = title, ["order"] = order, ["build"] = build
            };
            // Optional delegates are stored only when given. All reads an absent key and a null
            // the same way.
            if (show != null) tab["show"] = show;
            if (hide != null) tab["hide"] = hide;
            if (teardown != null) tab["teardown"] = teardown;
            if (key != null) tab["key"] = key;
            if (back != null) tab["back"] = back;
            if (tips != null) tab["tips"] = tips;
            if (focus != null)
            {
                tab["focus"] = new Action<object>(arg => focus(arg));
            }

            own.Add(tab);
        }

        /// <summary>Open the mod hub at one of this mod's pages. False: nothing opened,
        ///  the host is missing or the call threw.</summary>
        internal static bool Open(string id, object arg = null)
        {
            // A null hook means the hub host is absent or predates page opening. The caller gets
            // false, and the log entry goes out under one key.
            var open = ServiceRegistry.HubOpen;
            if (open == null)
            {
                Kit.InfoOnce("MelviRix.hub.openTab", "The mod hub can't open a mod's page: its host is older than Kit 13 or off.");
                return false;
            }

            try
            {
                // The page key is built the way All builds it, for example Guid "a.b" and id "x"
                // give "a.b/x", so the host can find the page by that key.
                return open(Kit.Guid + "/" + id, arg);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("MelviRix.hub.openTab.throw", "Opening the mod hub at a page threw: " + ex.Message);
                return false;
            }
        }

        /// <summary>Every mod's hub page that has a title and a build and hasn't failed,
        ///  sorted by order, then by key.</summary>
        internal static List<HubModTabView> All()
        {
            var pages = new List<HubModTabView>();
            foreach (var kvp in Hub.ModEntries())
            {
                // A mod whose tabs field is not exactly a List<Dictionary<string, object>>
                // contributes no pages and produces no error.
                if (!kvp.Value.TryGetValue(Field, out var raw) || !(raw is List<Dictionary<string, object>> tabs))
                {
                    continue;
                }

                foreach (var tab in tabs)
                {
                    // A tab without a string id gets the key "modGuid/". Two such tabs in one mod
                    // share that key, so one failure hides both.
                    var key = kvp.Key + "/" + (tab.TryGetValue("id", out var id) ? id as string ?? "" : "");
                    // Title and build must have exactly these delegate types. A tab with anything
                    // else is skipped without a log entry.
                    if (failedPages.Contains(key) || !tab.TryGetValue("title", out var title) || !(title is Func<string> t) ||
                        !tab.TryGetValue("build", out var b) || !(b is Action<RectTransform, GamepadNavigationController, Action> build))
                    {
                        continue;
                    }

                    // Order counts only as a boxed int. A long, a string or an absent value sorts
                    // as 0.
                    pages.Add(new HubModTabView(key,
                        tab.TryGetValue("order", out var o) && o is int i ? i : 0,
                        t, build,
                        Get<Action>(tab, "show"), Get<Action>(tab, "hide"), Get<Action>(tab, "teardown"),
                        Get<Func<GameKey, bool>>(tab, "key"), Get<Func<bool>>(tab, "back"),
                        Get<Func<List<LazyGameKeyTip>>>(tab, "tips"), Get<Action<object>>(tab, "focus")));
                }
            }

            // Lower order comes first, and equal orders go by ordinal key. For example, (0, "b/x")
            // comes before (1, "a/y"), and at equal order "a/y" comes before "b/x".
            pages.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Key, b.Key));
            return pages;
        }

        /// <summary>
        /// A value of the wrong type reads as null, the same as an absent key.
        /// </summary>
        private static T Get<T>(Dictionary<string, object> d, string name) where T : class =>
            d.TryGetValue(name, out var value) ? value as T : null;

        private static List<Dictionary<string, object>> Tabs(Dictionary<string, object> mod)
        {
            if (mod.TryGetValue(Field, out var raw))
            {
                if (raw is List<Dictionary<string, object>> tabs)
                {
                    return tabs;
                }
            }

            var fresh = new List<Dictionary<string, object>>();
            mod[Field] = fresh;
            return fresh;
        }
    }

    /// <summary>One mod's hub page, read off its entry - the read side of
    ///  <see cref="HubTabs"/>: the window only touches this view and the delegates it
    ///  carries. Every call is supervised: a page that throws gets hidden, the
    ///  hub stays.</summary>
    internal sealed class HubModTabView
    {
        private readonly Func<string> title;
        private readonly Action<RectTransform, GamepadNavigationController, Action> build;
        private readonly Action show, hide, teardown;
        private readonly Func<GameKey, bool> key;
        private readonly Func<bool> back;
        private readonly Func<List<LazyGameKeyTip>> tips;
        private readonly Action<object> focus;

        internal HubModTabView(string key, int order, Func<string> title,
            Action<RectTransform, GamepadNavigationController, Action> build,
            Action show, Action hide, Action teardown,
            Func<GameKey, bool> keyHandler, Func<bool> back, Func<List<LazyGameKeyTip>> tips,
            Action<object> focus)
        {
            Key = key;
            Order = order;
            this.title = title;
            this.build = build;
            this.show = show;
            this.hide = hide;
            this.teardown = teardown;
            this.key = keyHandler;
            this.back = back;
            this.tips = tips;
            this.focus = focus;
        }

        internal string Key { get; }
        internal int Order { get; }
        internal bool Failed { get; private set; }

        internal string Title() => HubModView.Call(title, Key);

        internal bool Build(RectTransform area, GamepadNavigationController nav, Action reinit) =>
            Run("build", () => build(area, nav, reinit));

        internal void Show() => Run("show", show);
        internal void Hide() => Run("hide", hide);

        /// <summary>The host lets the page go: this runs even after an earlier throw,
        ///  and a page that failed before stays failed.</summary>
        internal void Teardown()
        {
            // Run never clears Failed, so a failed page stays failed whether or not teardown
            // throws.
            var wasFailed = Failed;
            Run("teardown", teardown);
            Failed |= wasFailed;
        }

        /// <summary>Hands the page the argument the hub was opened with. A page with
        ///  nothing to focus ignores it; a throw hides the page.</summary>
        internal void Focus(object arg) => Run("focus", focus == null ? null : () => focus(arg));

        /// <summary>The window routes its own shortcut keys to the page while it's on top:
        ///  true handles the key, false lets it travel on - and a page that throws here
        ///  is hidden, false after the first fault like every call of this page.</summary>
        internal bool HandleKey(GameKey k)
        {
            // With no handler or after a fault, the key travels on to the window.
            if (key == null || Failed)
            {
                return false;
            }

            // Stays false when the handler throws, so a faulting page lets the key through.
            var handled = false;
            Run("key " + k, () => handled = key(k));
            return handled;
        }

        /// <summary>Esc while the page is on top: true handles it, false lets the window
        ///  close - and a page that throws here is hidden, false after the
        ///  first fault like every call of this page.</summary>
        internal bool Back()
        {
            if (back == null || Failed)
            {
                return false;
            }

            var handled = false;
            Run("back", () => handled = back());
            return handled;
        }

        /// <summary>The page's own hint strip, read while it's on top.</summary>
        internal List<LazyGameKeyTip> Tips()
        {
            List<LazyGameKeyTip> result = null;
            if (tips != null && !Failed)
            {
                Run("tips", () => result = tips());
            }

            // Callers never get null: a throw, a failed page or a null from the page all give an
            // empty strip.
            return result ?? new List<LazyGameKeyTip>();
        }

        /// <summary>Run one delegate under the contract: a failure logs and the page is
        ///  hidden for the session, the hub stays. A missing action counts as done; a
        ///  failed page runs nothing but its teardown.</summary>
        private bool Run(string what, Action action)
        {
            // A missing optional delegate counts as success, so Build, Show and Hide report true
            // for pages without them.
            if (action == null)
            {
                return true;
            }

            // Only the exact name "teardown" gets past a fault. Every other call, including "key
            // ...", is refused.
            if (Failed && what != "teardown")
            {
                return false;
            }

            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                // Setting Failed stops this view at once. MarkFailed keeps the key out of every
                // later All list.
                Failed = true;
                HubTabs.MarkFailed(Key);
                Kit.Log.LogError($"A mod's hub page ({Key}) failed ({what}): it is hidden for this session, the hub stays. {ex}");
                return false;
            }
        }
    }
}
