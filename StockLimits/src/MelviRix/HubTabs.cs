using System;
using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;

namespace MelviRix
{
    // MOD CONFIG, THE MENU'S PAGES. The registry where a mod adds its own pages to the hub menu.
    internal static class HubTabs
    {
        // The mod entry's field that holds its registered pages.
        internal const string Field = "tabs";

        // Pages that threw: never shown again this session (marked by HubModTabView).
        private static readonly HashSet<string> failedPages = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A set, so marking the same key twice does nothing more. It is static, so a mark lasts
        /// until the process ends.
        /// </summary>
        internal static void MarkFailed(string key) { failedPages.Add(key); }

        // Adds one page of the own mod to the hub: `id` one per mod, `title` its tab caption, `order` its place in the
        // strip, `build` fills its area; the other callbacks are optional. Re-adding the SAME id replaces the old page.
        internal static void Add(string id, Func<string> title, int order, Action<RectTransform, GamepadNavigationController, Action> build, Action show = null, Action hide = null, Action teardown = null, Func<GameKey, bool> key = null, Func<bool> back = null, Func<List<LazyGameKeyTip>> tips = null, Action<object> focus = null)
        {
            string id2 = id;
            Action<object> focus2 = focus;
            // The own mod's list of pages, created in its entry on first use.
            List<Dictionary<string, object>> list = Tabs(Hub.OwnEntry());
            // Drops every earlier page with this id, so an id occurs at most once per mod. An
            // entry without a string id compares as null and goes only when id itself is null.
            list.RemoveAll(t => { object o; return (t.TryGetValue("id", out o) ? o as string : null) == id2; });
            Dictionary<string, object> tab = new Dictionary<string, object>() { ["id"] = id2, ["title"] = title, ["order"] = order, ["build"] = build };
            // A null callback leaves no key at all. Get in All() reads a missing key as null, so
            // both mean "none".
            Action<string, object> put = (name, value) => { if (value != null) tab[name] = value; };
            put("show", show); put("hide", hide); put("teardown", teardown); put("key", key); put("back", back); put("tips", tips);
            put("focus", focus2 == null ? (object)null : (Action<object>)(arg => focus2(arg)));
            list.Add(tab);
        }

        // Opens the hub at a page of this mod through the host's ServiceRegistry.HubOpen; false when no host offers it
        // or the call threw.
        internal static bool Open(string id, object arg = null)
        {
            // Read once, so the null check and the call use the same delegate.
            Func<string, object, bool> open = ServiceRegistry.HubOpen;
            if (open == null) { Kit.InfoOnce("MelviRix.hub.openTab", "The mod hub can't open a mod's page: its host is older than Kit 13 or off."); return false; }
            // The page key is the mod guid, a slash and the id, the same form All() builds. For
            // example, id "main" gives Kit.Guid + "/main".
            try { return open(Kit.Guid + "/" + id, arg); }
            catch (Exception e) { Kit.WarnOnce("MelviRix.hub.openTab.throw", "Opening the mod hub at a page threw: " + e.Message); return false; }
        }

        // All registered pages of all mods, sorted by order, then by key. Entries without a title or build are skipped,
        // and so is a page that failed this session.
        internal static List<HubModTabView> All()
        {
            List<HubModTabView> pages = new List<HubModTabView>();
            foreach (KeyValuePair<string, Dictionary<string, object>> mod in Hub.ModEntries())
            {
                object o;
                // A mod entry without a page list, or with something else in that field, adds no
                // pages.
                if (!mod.Value.TryGetValue(Field, out o)) continue;
                List<Dictionary<string, object>> tabs = o as List<Dictionary<string, object>>;
                if (tabs == null) continue;
                foreach (Dictionary<string, object> t in tabs)
                {
                    // A page without a string id gets the key "<mod>/". All such pages of one mod
                    // share that key, so one failing hides them all.
                    string key = mod.Key + "/" + (t.TryGetValue("id", out o) && o as string != null ? (string)o : "");
                    if (failedPages.Contains(key)) continue; // it already failed THIS session: it stays hidden until a game start
                    object title, build; Func<string> ftitle; Action<RectTransform, GamepadNavigationController, Action> fbuild;
                    if (!t.TryGetValue("title", out title) || (ftitle = title as Func<string>) == null || !t.TryGetValue("build", out build) || (fbuild = build as Action<RectTransform, GamepadNavigationController, Action>) == null) continue;
                    // A missing order, or one that is not an int, counts as 0.
                    pages.Add(new HubModTabView(key, t.TryGetValue("order", out o) && o is int ? (int)o : 0, ftitle, fbuild, Get<Action>(t, "show"), Get<Action>(t, "hide"), Get<Action>(t, "teardown"), Get<Func<GameKey, bool>>(t, "key"), Get<Func<bool>>(t, "back"), Get<Func<List<LazyGameKeyTip>>>(t, "tips"), Get<Action<object>>(t, "focus")));
                }
            }
            // Equal orders fall back to an ordinal compare of the keys, so the strip does not
            // depend on the order of ModEntries. For example, order 0 "b/x" and order 0 "a/y" give
            // "a/y" first.
            pages.Sort((a, b) => a.Order == b.Order ? string.CompareOrdinal(a.Key, b.Key) : a.Order.CompareTo(b.Order));
            return pages;
        }

        private static T Get<T>(Dictionary<string, object> d, string name) where T : class { object o; return d.TryGetValue(name, out o) ? o as T : null; }
        private static List<Dictionary<string, object>> Tabs(Dictionary<string, object> mod)
        {
            object o; List<Dictionary<string, object>> list;
            // An entry whose field holds anything but a page list gets a new list in its place.
            // Later Adds then append to that same list.
            if (mod.TryGetValue(Field, out o) && (list = o as List<Dictionary<string, object>>) != null) return list;
            list = new List<Dictionary<string, object>>();
            mod[Field] = list;
            return list;
        }
    }

    // ONE MOD PAGE: its build / show / hide / teardown / key / back / tips / focus callbacks, each run through Run. A PAGE
    // NEVER TAKES THE MENU DOWN: the first exception marks the page failed and hides it for the session
    // (HubTabs.MarkFailed, All() skips it).
    internal sealed class HubModTabView
    {
        private readonly Func<string> title;
        private readonly Action<RectTransform, GamepadNavigationController, Action> build;
        private readonly Action show, hide, teardown;
        private readonly Func<GameKey, bool> key;
        private readonly Func<bool> back;
        private readonly Func<List<LazyGameKeyTip>> tips;
        private readonly Action<object> focus;

        /// <summary>
        /// key is the page key kept in Key; the key handler comes in as keyHandler.
        /// </summary>
        internal HubModTabView(string key, int order, Func<string> title, Action<RectTransform, GamepadNavigationController, Action> build, Action show, Action hide, Action teardown, Func<GameKey, bool> keyHandler, Func<bool> back, Func<List<LazyGameKeyTip>> tips, Action<object> focus)
        {
            Key = key; Order = order; this.title = title; this.build = build;
            this.show = show; this.hide = hide; this.teardown = teardown;
            this.key = keyHandler; this.back = back; this.tips = tips; this.focus = focus;
        }

        internal string Key { get; }
        internal int Order { get; }
        /// <summary>
        /// Set only by Run, and only ever from false to true.
        /// </summary>
        internal bool Failed { get; private set; }

        // The caption through HubModView.Call, and the area fill through Run.
        internal string Title() { return HubModView.Call(title, Key); }
        internal bool Build(RectTransform area, GamepadNavigationController nav, Action reinit) { return Run("build", () => build(area, nav, reinit)); }
        internal void Show() { Run("show", show); }
        internal void Hide() { Run("hide", hide); }
        /// <summary>
        /// Run lets a failed page through only for the label "teardown", so this label must not
        /// change.
        /// </summary>
        internal void Teardown() { bool was = Failed; Run("teardown", teardown); Failed |= was; } // teardown also reaches a page that already failed, which stays failed

        // Hands the page the argument it was opened with.
        internal void Focus(object arg) { Run("focus", focus == null ? (Action)null : () => focus(arg)); }

        // A game key: true when the page took it.
        internal bool HandleKey(GameKey k)
        {
            if (key == null || Failed) return false;
            bool handled = false;
            // handled stays false when the handler throws.
            Run("key " + k, () => handled = key(k));
            return handled;
        }

        // Esc: true when the page took the step back itself; otherwise it falls through.
        internal bool Back()
        {
            if (back == null || Failed) return false;
            bool handled = false;
            Run("back", () => handled = back());
            return handled;
        }

        // The page's hints for the footer; an empty list when it has none or failed.
        internal List<LazyGameKeyTip> Tips() { List<LazyGameKeyTip> result = null; if (tips != null && !Failed) Run("tips", () => result = tips()); return result ?? new List<LazyGameKeyTip>(); }

        // Returns true when the page works on; false when it threw: the page is hidden for the session, the hub stays.
        private bool Run(string what, Action action)
        {
            // A missing optional callback counts as success and never fails the page.
            if (action == null) return true;
            if (Failed && what != "teardown") return false; // a page that died answers no more, bar its teardown
            try { action(); return true; }
            catch (Exception e) { Failed = true; HubTabs.MarkFailed(Key); Kit.Log.LogError("A mod's hub page (" + Key + ") failed (" + what + "): it is hidden for this session, the hub stays. " + e); return false; }
        }
    }
}
