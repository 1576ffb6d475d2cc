using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelviRix
{
    /// <summary>
    /// Registers this mod in a registry shared through the AppDomain: its name, version, an optional title
    /// and description, and its switches. The mod listing reads every registered mod back through All().
    /// </summary>
    internal static class Hub
    {
        /// <summary>The AppDomain key the mod registry is shared under.</summary>
        internal const string ModsKey = "melvirix.mods.v1";

        /// <summary>Sets this mod's description and, optionally, its title.</summary>
        internal static void Describe(Func<string> description, Func<string> title = null)
        {
            var own = Own();
            // Texts are kept as delegates so they are read when listed and can follow a language
            // change.
            own["description"] = description;
            if (title != null) own["title"] = title;
        }

        /// <summary>
        /// Adds a switch bound to the entry to this mod's listing, replacing an earlier one for the same entry.
        /// Label and section are optional and read each time they are shown.
        /// </summary>
        internal static void AddSwitch(ConfigEntry<bool> entry, Func<string> label = null, Func<string> section = null)
        {
            var switches = Switches(Own());
            var key = entry.Definition.Section + "/" + entry.Definition.Key;
            // A switch is keyed by "section/key", so each config entry has at most one row. A
            // replaced row moves to the end of the list.
            switches.RemoveAll(s => (s.TryGetValue("key", out var k) ? k as string : null) == key);
            // The closures read and write the live config entry. The listing never holds a copy of
            // the value.
            var row = new Dictionary<string, object> { ["key"] = key, ["get"] = (Func<bool>)(() => entry.Value), ["set"] = (Action<bool>)(v => entry.Value = v) };
            if (label != null) row["label"] = label;
            if (section != null) row["section"] = section;
            switches.Add(row);
        }

        /// <summary>
        /// Like AddSwitch, with a radio group and an icon: `group` names the group, `icon` provides the
        /// sprite, and `label` the text.
        /// </summary>
        internal static void AddIconSwitch(ConfigEntry<bool> entry, string group, Func<Sprite> icon, Func<string> label)
        {
            AddSwitch(entry, label);
            var switches = Switches(Own());
            // AddSwitch always appends, so the last row is the one just added.
            var row = switches[switches.Count - 1];
            row["group"] = group;
            row["icon"] = icon;
        }

        /// <summary>
        /// Adds a colour switch bound to the entry, which holds "#RRGGBB": the hub shows it as a colour
        /// picker that resets to `def` and shows `preview`'s sprite of the colour being picked. It
        /// replaces an earlier row for the same entry, as AddSwitch does.
        /// </summary>
        internal static void AddColor(ConfigEntry<string> entry, string def, Func<string, Sprite> preview, Func<string> section = null)
        {
            var switches = Switches(Own());
            var key = entry.Definition.Section + "/" + entry.Definition.Key;
            switches.RemoveAll(s => (s.TryGetValue("key", out var k) ? k as string : null) == key);
            // Like a switch row, the closures read and write the live config entry.
            var row = new Dictionary<string, object> { ["key"] = key, ["color"] = (Func<string>)(() => entry.Value), ["setColor"] = (Action<string>)(v => entry.Value = v), ["default"] = def, ["preview"] = preview };
            if (section != null) row["section"] = section;
            switches.Add(row);
        }

        internal static void Register()
        {
            var own = Own();
            // Re-registering overwrites name and version on the existing entry and keeps its
            // switches.
            own["name"] = Kit.Name;
            own["version"] = Kit.Version;
            own["kit"] = 27;
        }

        internal static List<HubModView> All()
        {
            var items = new List<HubModView>();
            foreach (var pair in Mods())
            {
                var entry = pair.Value;
                var view = new HubModView(
                    pair.Key,
                    entry.TryGetValue("name", out var name) ? name as string ?? pair.Key : pair.Key,
                    entry.TryGetValue("version", out var version) ? version as string ?? "" : "",
                    entry.TryGetValue("title", out var title) ? title as Func<string> : null,
                    entry.TryGetValue("description", out var description) ? description as Func<string> : null);

                foreach (var row in Switches(entry))
                {
                    // A colour row has a text getter and setter instead of the bool ones; its bool
                    // side is never shown, so it reads off and ignores a set.
                    if (row.TryGetValue("color", out var color) && color is Func<string> colorGetter
                        && row.TryGetValue("setColor", out var setColor) && setColor is Action<string> colorSetter)
                    {
                        view.Switches.Add(new HubSwitchView(row.TryGetValue("key", out var colorKey) ? colorKey as string ?? "" : "", null, () => false, _ => { },
                            section: row.TryGetValue("section", out var colorPage) ? colorPage as Func<string> : null,
                            color: new HubColorView(colorGetter, colorSetter, row.TryGetValue("default", out var def) ? def as string ?? "" : "",
                                row.TryGetValue("preview", out var preview) ? preview as Func<string, Sprite> : null)));
                        continue;
                    }

                    // A row without a usable getter and setter is skipped. Label, group, icon and
                    // section are optional.
                    if (!row.TryGetValue("get", out var get) || !(get is Func<bool> getter)
                        || !row.TryGetValue("set", out var set) || !(set is Action<bool> setter)) continue;
                    view.Switches.Add(new HubSwitchView(row.TryGetValue("key", out var key) ? key as string ?? "" : "", row.TryGetValue("label", out var label) ? label as Func<string> : null, getter, setter,
                        row.TryGetValue("group", out var group) ? group as string : null, row.TryGetValue("icon", out var icon) ? icon as Func<Sprite> : null,
                        row.TryGetValue("section", out var page) ? page as Func<string> : null));
                }

                items.Add(view);
            }

            // Titles are evaluated during the sort. A throwing title is logged once and sorts
            // under the mod's name.
            items.Sort((a, b) => string.Compare(a.Title(), b.Title(), StringComparison.CurrentCultureIgnoreCase));
            return items;
        }

        /// <summary>This mod's own entry in the registry.</summary>
        internal static Dictionary<string, object> OwnEntry() => Own();

        /// <summary>The mod registry.</summary>
        internal static Dictionary<string, Dictionary<string, object>> ModEntries() => Mods();

        private static Dictionary<string, object> Own()
        {
            var mods = Mods();
            // A new entry gets a name at once, so a mod that adds switches before Register still
            // lists with a name.
            if (!mods.TryGetValue(Kit.Guid, out var own)) mods[Kit.Guid] = own = new Dictionary<string, object> { ["name"] = Kit.Name };
            return own;
        }

        private static List<Dictionary<string, object>> Switches(Dictionary<string, object> entry)
        {
            // A value of another type stored under "switches" is replaced by an empty list.
            if (entry.TryGetValue("switches", out var switches) && switches is List<Dictionary<string, object>> list) return list;
            var made = new List<Dictionary<string, object>>();
            entry["switches"] = made;
            return made;
        }

        /// <summary>The AppDomain registry, created on first use.</summary>
        private static Dictionary<string, Dictionary<string, object>> Mods()
        {
            // The first caller in the process creates and publishes the registry, and every later
            // caller shares that same instance. Only framework types and delegates are stored in
            // it, so entries written by another assembly can be cast back here.
            if (AppDomain.CurrentDomain.GetData(ModsKey) is Dictionary<string, Dictionary<string, object>> mods) return mods;
            mods = new Dictionary<string, Dictionary<string, object>>();
            AppDomain.CurrentDomain.SetData(ModsKey, mods);
            return mods;
        }
    }

    internal sealed class HubModView
    {
        private readonly Func<string> title, description;

        internal HubModView(string guid, string name, string version, Func<string> title, Func<string> description)
        {
            Guid = guid;
            Name = name;
            Version = version;
            this.title = title;
            this.description = description;
        }

        internal string Guid { get; }
        internal string Name { get; }
        internal string Version { get; }
        internal bool NoMaster { get; set; }
        internal int FirstModalSwitch => NoMaster ? 0 : 1;
        internal List<HubSwitchView> Switches { get; } = new List<HubSwitchView>();

        internal string Title() => Call(title, Name);
        internal string Description() => Call(description, "");

        /// <summary>
        /// A null delegate, an empty text and an exception all give the fallback. The warning is
        /// logged only once per key.
        /// </summary>
        internal static string Call(Func<string> f, string fallback)
        {
            if (f == null) return fallback;
            try
            {
                var text = f();
                return string.IsNullOrEmpty(text) ? fallback : text;
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.text", "A mod's hub text threw: " + e.Message);
                return fallback;
            }
        }
    }

    internal sealed class HubSwitchView
    {
        private readonly Func<string> label;
        private readonly Func<bool> get;
        private readonly Action<bool> set;
        private readonly Func<Sprite> icon;
        private readonly Func<string> section;

        internal HubSwitchView(string key, Func<string> label, Func<bool> get, Action<bool> set, string group = null, Func<Sprite> icon = null, Func<string> section = null, HubColorView color = null)
        {
            this.section = section;
            Color = color;
            Key = key;
            this.label = label;
            this.get = get;
            this.set = set;
            // An empty group name counts as no group.
            Group = string.IsNullOrEmpty(group) ? null : group;
            this.icon = icon;
        }

        /// <summary>The switch's "section/key" from its config entry.</summary>
        internal string Key { get; }

        /// <summary>The radio group name, or null for an independent switch.</summary>
        internal string Group { get; }

        /// <summary>The colour a colour switch edits, or null for an on/off switch.</summary>
        internal HubColorView Color { get; }

        /// <summary>The switch's icon, or null when there is none or it could not be read.</summary>
        internal Sprite Icon()
        {
            if (icon == null) return null;
            try
            {
                return icon();
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.icon", "A mod's switch icon (" + Key + ") threw: " + e.Message);
                return null;
            }
        }

        internal string Label(string fallback) => HubModView.Call(label, fallback);
        internal string Section() => HubModView.Call(section, "");

        internal bool Get()
        {
            try
            {
                return get();
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.switch", "Reading a mod's switch (" + Key + ") threw: " + e.Message);
                // A switch that cannot be read is shown as off.
                return false;
            }
        }

        internal void Set(bool value)
        {
            try
            {
                set(value);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.switch", "Setting a mod's switch (" + Key + ") threw: " + e.Message);
            }
        }
    }

    /// <summary>
    /// A colour switch's value as "#RRGGBB", its reset value and an optional sample sprite, read
    /// through the owning mod's delegates.
    /// </summary>
    internal sealed class HubColorView
    {
        private readonly Func<string> get;
        private readonly Action<string> set;
        private readonly Func<string, Sprite> preview;

        internal HubColorView(Func<string> get, Action<string> set, string def, Func<string, Sprite> preview)
        {
            this.get = get;
            this.set = set;
            Default = def;
            this.preview = preview;
        }

        /// <summary>The colour Reset goes back to.</summary>
        internal string Default { get; }

        internal bool HasPreview => preview != null;

        internal string Get()
        {
            try
            {
                return get();
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.color", "Reading a mod's colour threw: " + e.Message);
                // A colour that cannot be read is shown as the default.
                return Default;
            }
        }

        internal void Set(string hex)
        {
            try
            {
                set(hex);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.color", "Setting a mod's colour threw: " + e.Message);
            }
        }

        /// <summary>The sample sprite in the colour, or null when there is none or it could not be made.</summary>
        internal Sprite Preview(string hex)
        {
            if (preview == null) return null;
            try
            {
                return preview(hex);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.colorpreview", "A mod's colour sample threw: " + e.Message);
                return null;
            }
        }
    }
}
