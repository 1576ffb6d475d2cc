/*
 * Coordinates several mods that carry this same code within one AppDomain. Each mod adds a
 * candidate to a record stored as AppDomain data, one candidate is elected to host the shared hub,
 * and each mod lists radial entries under its hub entry. WheelHost polls the controller on every
 * Tick: a short L3 press runs a tap entry, and a hold of HoldSeconds shows the wheel window, whose
 * chosen entry runs on the following Tick. WheelEntryView catches exceptions from each mod's icon,
 * availability and open callbacks and reports them, and WheelArt draws the wheel's sprites pixel
 * by pixel. The shared records hold only framework types such as Dictionary, Action and Func, so
 * copies of these classes compiled into different assemblies can read each other's data.
 */
using System;
using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;

namespace MelviRix {
    // Elects one mod to host the shared hub; every mod's candidate is kept
    // under ServiceRegistry.HubKey.
    internal static class ServiceRegistry {
        /// <summary>
        /// The AppDomain data slot that holds the hub record; every copy that reads this key must
        /// agree on the record layout below.
        /// </summary>
        internal const string HubKey = "melvirix.hub.v1";

        /// <summary>
        /// These are the keys into the hub record and the candidate dictionaries. Every copy of
        /// this class must use the same strings, because the record is shared across assemblies.
        /// </summary>
        private const string Candidates = "candidates";
        private const string Host = "host";
        private const string Guid = "guid";
        private const string KitVersion = "kit";
        private const string Failed = "failed";
        private const string Activate = "activate";
        private const string SourceHash = "hash";
        private const string Open = "open";

        // One candidate per kit that calls this; losers never call their activate.
        internal static void JoinHub(Action activate) {
            // Joining again replaces this kit's old candidate rather than adding a duplicate, so a
            // repeat call also resets its failed flag and its activate callback.
            var candidates = HubCandidates(HubRecord());
            candidates.RemoveAll(c => c.TryGetValue(Guid, out var g) && g as string == Kit.Guid);
            // ElectHubIfNeeded ranks candidates by KitVersion, and WarnIfDrifted compares
            // SourceHash only between candidates that share a version.
            candidates.Add(new Dictionary<string, object> {
                { Guid, Kit.Guid }, { KitVersion, 27 }, { Failed, false },
                { Activate, activate },
                { SourceHash, "ec2d6c549733d30e3aac5b8cd7294a71245abe09a3c644b044f3000ab7797678" }
            });
        }

        /// <summary>
        /// This is null before any election, and an empty string after an election that found no
        /// candidate left.
        /// </summary>
        internal static string HubHost =>
            HubRecord().TryGetValue(Host, out var h) ? h as string : null;

        /// <summary>
        /// This stays null until the host calls SetHubOpen, and becomes null again after
        /// ReportHubFailure steps this kit down as host.
        /// </summary>
        internal static Func<string, object, bool> HubOpen =>
            HubRecord().TryGetValue(Open, out var o) ? o as Func<string, object, bool> : null;

        internal static void SetHubOpen(Func<string, object, bool> open) =>
            HubRecord()[Open] = open;

        // Picks the highest kit version not yet failed (ordinal guid on ties);
        // a throwing activate marks it failed and clears the host.
        internal static void ElectHubIfNeeded() {
            var record = HubRecord();
            // Any Host entry stops a re-election, even an empty one. Only a throwing activate or
            // ReportHubFailure removes it, after which the next call elects again.
            if (record.ContainsKey(Host)) return;
            Dictionary<string, object> host = null;
            foreach (var c in HubCandidates(record)) {
                // A missing or non-bool Failed value counts as not failed.
                bool alreadyFailed = c.TryGetValue(Failed, out var f) && f is bool && (bool)f;
                if (!alreadyFailed && (host == null || Better(c, host))) host = c;
            }
            // When no candidate is eligible, an empty host is stored, which keeps later calls from
            // running the election again.
            var winner = (host != null ? host[Guid] as string : null) ?? "";
            record[Host] = winner;
            Diag.Log(winner.Length == 0
                ? "Hub election: no candidate left, the hub is off for this session."
                : $"Hub election: {winner} (kit {host[KitVersion]}) hosts the hub; " +
                  $"{HubCandidates(record).Count} candidate(s): {Describe(record)}.");
            WarnIfDrifted(record);
            if (host == null) return;
            // Activate runs after Host is stored, so code inside it already sees HubHost set to
            // the winner.
            try { ((Action)host[Activate])(); }
            catch (Exception e) {
                Kit.Log.LogWarning("The mod hub could not start in " + winner +
                    "; trying the next mod. " + e.Message);
                // Marking the winner failed and dropping Host makes the next ElectHubIfNeeded skip
                // it. For example, with kits 27 and 26, a throwing 27 leaves the next call to
                // elect 26.
                host[Failed] = true;
                record.Remove(Host);
            }
        }

        // Marks this kit's candidate failed and, if it hosts, steps it down.
        internal static void ReportHubFailure() {
            var record = HubRecord();
            foreach (var c in HubCandidates(record))
                if (c[Guid] as string == Kit.Guid) c[Failed] = true;
            // Only the host removes Host and Open; a failing non-host just drops out of future
            // elections.
            if ((HubHost ?? "") == Kit.Guid) {
                record.Remove(Host);
                record.Remove(Open);
            }
        }

        private static void WarnIfDrifted(Dictionary<string, object> record) {
            // Maps each kit version to the first non-empty hash seen for it. The first mismatch
            // warns and stops the scan.
            var seen = new Dictionary<int, string>();
            foreach (var c in HubCandidates(record)) {
                if (!(c[KitVersion] is int kit)) continue;
                if (!c.TryGetValue(SourceHash, out var h)) continue;
                var hash = h as string;
                if (hash == null || hash.Length == 0) continue;
                if (seen.TryGetValue(kit, out var known) && known != hash) {
                    Kit.WarnOnce("MelviRix.hub.drift",
                        $"Two of our mods carry different code under the same Kit version {kit} " +
                        $"({Short(known)} vs {Short(hash)}): " +
                        "one of them is not an official build. " +
                        "The hub still works; reinstall the mods from the Workshop or Nexus.");
                    return;
                }
                seen[kit] = hash;
            }
        }

        /// <summary>
        /// Keeps the first 12 characters for log text.
        /// </summary>
        private static string Short(string hash) => hash.Length > 12 ? hash.Substring(0, 12) : hash;

        /// <summary>
        /// Returns true when a should host before b. The higher kit version wins, and a non-int
        /// version counts as 0. On equal versions the ordinally smaller guid wins, so every copy
        /// ranks the same way whatever the join order.
        /// </summary>
        private static bool Better(Dictionary<string, object> a, Dictionary<string, object> b) {
            var va = a[KitVersion] is int x ? x : 0;
            var vb = b[KitVersion] is int y ? y : 0;
            if (va != vb) return va > vb;
            return string.CompareOrdinal(a[Guid] as string, b[Guid] as string) < 0;
        }

        /// <summary>
        /// Builds one log part per candidate: the guid, "kit" and the version, a 12-character hash
        /// prefix when a hash is present, and "failed" when flagged. The parts are joined by
        /// commas.
        /// </summary>
        private static string Describe(Dictionary<string, object> record) {
            var parts = new List<string>();
            foreach (var c in HubCandidates(record)) {
                var hash = c.TryGetValue(SourceHash, out var h) && h as string != null &&
                           (h as string).Length > 0 ? " " + Short(h as string) : "";
                parts.Add($"{c[Guid]} kit {c[KitVersion]}{hash}" +
                    (c[Failed] is bool && (bool)c[Failed] ? " failed" : ""));
            }
            return string.Join(", ", parts);
        }

        private static Dictionary<string, object> HubRecord() {
            // AppDomain data is visible to every assembly loaded in this domain. The first caller
            // creates the record, and every later caller, from any mod, gets that same dictionary
            // instance.
            var record = AppDomain.CurrentDomain.GetData(HubKey) as Dictionary<string, object>;
            if (record != null) return record;
            record = new Dictionary<string, object> {
                { Candidates, new List<Dictionary<string, object>>() }
            };
            AppDomain.CurrentDomain.SetData(HubKey, record);
            return record;
        }

        private static List<Dictionary<string, object>> HubCandidates(
                Dictionary<string, object> record) {
            // A missing or wrongly typed Candidates value is replaced by a new empty list, which
            // discards whatever was stored there.
            if (record.TryGetValue(Candidates, out var value) &&
                value is List<Dictionary<string, object>> list) {
                return list;
            }
            list = new List<Dictionary<string, object>>();
            record[Candidates] = list;
            return list;
        }
    }

    // Radial entries mods register for the controller wheel, stored under
    // each mod's hub entry.
    internal static class Wheel {
        internal const string Field = "wheel";

        internal static void Add(string id, Func<string> label, Func<Sprite> icon,
                Action open, Func<bool> available = null, bool tap = false,
                bool buildMode = false) {
            // Registering the same id again replaces the earlier entry instead of adding a second
            // one.
            var entries = Entries(Hub.OwnEntry());
            entries.RemoveAll(e => (e.TryGetValue("id", out var v) ? v as string : null) == id);
            var entry = new Dictionary<string, object> {
                { "id", id }, { "label", label }, { "open", open }, { "tap", tap }
            };
            // Optional keys are written only when set. All reads a missing build flag as false,
            // and a missing icon or available callback as null.
            if (buildMode) entry["build"] = true;
            if (icon != null) entry["icon"] = icon;
            if (available != null) entry["available"] = available;
            entries.Add(entry);
        }

        /// <summary>
        /// Gathers the entries of every mod into views keyed as mod key, slash, id. The list is
        /// sorted ordinally, so the wheel order does not depend on the order mods joined.
        /// </summary>
        internal static List<WheelEntryView> All() {
            var all = new List<WheelEntryView>();
            foreach (var pair in Hub.ModEntries()) {
                if (!pair.Value.TryGetValue(Field, out var raw) ||
                    !(raw is List<Dictionary<string, object>> entries)) continue;
                // A mod without a title callback falls back to a closure that returns its name, or
                // an empty string.
                var title = pair.Value.TryGetValue("title", out var t) ? t as Func<string> : null;
                var modName = pair.Value.TryGetValue("name", out var n) ? n as string ?? "" : "";
                foreach (var entry in entries) {
                    // Entries that lack an Action open or a Func<string> label are skipped without
                    // a warning.
                    if (!entry.TryGetValue("open", out var o) || !(o is Action open)) continue;
                    if (!entry.TryGetValue("label", out var l) || !(l is Func<string> label)) continue;
                    // For example, mod key "a" with entry id "map" gives the key "a/map"; a
                    // missing id gives "a/".
                    all.Add(new WheelEntryView(pair.Key + "/" +
                            (entry.TryGetValue("id", out var i) ? i as string ?? "" : ""),
                        label,
                        entry.TryGetValue("icon", out var ic) ? ic as Func<Sprite> : null,
                        open,
                        entry.TryGetValue("available", out var a) ? a as Func<bool> : null,
                        entry.TryGetValue("tap", out var p) && p is bool b && b,
                        entry.TryGetValue("build", out var d) && d is bool bd && bd,
                        title ?? (() => modName)));
                }
            }
            all.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
            return all;
        }

        /// <summary>
        /// Creates the mod's wheel list on first use, replacing any non-list value stored under
        /// Field.
        /// </summary>
        private static List<Dictionary<string, object>> Entries(Dictionary<string, object> mod) {
            if (mod.TryGetValue(Field, out var value) &&
                value is List<Dictionary<string, object>> list) return list;
            list = new List<Dictionary<string, object>>();
            mod[Field] = list;
            return list;
        }
    }

    // One radial choice.
    internal sealed class WheelEntryView {
        private readonly Func<string> label;
        private readonly Func<Sprite> icon;
        private readonly Action open;
        private readonly Func<bool> available;
        private readonly Func<string> mod;

        /// <summary>
        /// Key is used for the icon override lookup, the sort order in Wheel.All and the warning
        /// key in Open. A null modTitle makes Mod return an empty string.
        /// </summary>
        internal WheelEntryView(string key, Func<string> label, Func<Sprite> icon,
                Action open, Func<bool> available, bool tap, bool buildMode = false,
                Func<string> modTitle = null) {
            InBuildMode = buildMode;
            mod = modTitle;
            Key = key;
            this.label = label;
            this.icon = icon;
            this.open = open;
            this.available = available;
            IsTap = tap;
        }

        internal string Key { get; }
        internal bool IsTap { get; }
        internal bool InBuildMode { get; }
        internal string Label() => HubModView.Call(label, Key);
        internal string Mod() => mod == null ? "" : HubModView.Call(mod, Key);

        /// <summary>
        /// An override from WheelIcons for this key wins; Icon is called only when that lookup
        /// returns null.
        /// </summary>
        internal Sprite ShownIcon() => WheelIcons.For(Key) ?? Icon();

        /// <summary>
        /// A null callback or a throwing one yields no icon. A throw is reported under one warning
        /// key shared by all entries.
        /// </summary>
        internal Sprite Icon() {
            if (icon == null) return null;
            try { return icon(); }
            catch (Exception e) {
                Kit.WarnOnce("MelviRix.wheel.icon",
                    "A mod's wheel icon (" + Key + ") threw: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// No callback means the entry is always available. A throwing callback counts as
        /// unavailable, so RunTap and Choose skip that entry.
        /// </summary>
        internal bool Available() {
            if (available == null) return true;
            try { return available(); }
            catch (Exception e) {
                Kit.WarnOnce("MelviRix.wheel.available",
                    "A mod's wheel entry (" + Key + ") threw when asked if it is available: " + e.Message);
                return false;
            }
        }

        internal void Open() {
            try { open(); }
            catch (Exception e) {
                // The warning key includes Key, so each failing entry gets its own warning, unlike
                // Icon and Available.
                Kit.WarnOnce("MelviRix.wheel.open." + Key,
                    "A mod's wheel entry (" + Key + ") threw when opened: " + e.Message);
            }
        }
    }

    // Procedural sprites for the wheel.
    internal static class WheelArt {
        /// <summary>
        /// px must hold size*size pixels, with row 0 at the bottom as Unity textures store them.
        /// Apply with makeNoLongerReadable set frees the CPU copy, so the texture cannot be read or
        /// edited afterwards. The sprite pivot is centred, at 100 pixels per unit.
        /// </summary>
        internal static Sprite MakeSprite(Color32[] px, int size, string name) {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = name;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            var sp = Sprite.Create(tex, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sp.name = name;
            return sp;
        }

        /// <summary>
        /// The outline colour drawn around every bronze shape.
        /// </summary>
        private static readonly Color32 Out = new Color32(23, 13, 15, 255);
        /// <summary>
        /// The shades run from darkest at index 0 to brightest at index 5, and callers pick them by
        /// index.
        /// </summary>
        private static readonly Color32[] Bronze = {
            new Color32(51, 22, 6, 255), new Color32(108, 61, 34, 255),
            new Color32(153, 92, 57, 255), new Color32(202, 138, 80, 255),
            new Color32(229, 169, 99, 255), new Color32(255, 200, 117, 255),
        };
        /// <summary>
        /// The face colours are slightly translucent at alpha 238; Border is the colour of the
        /// sector seams.
        /// </summary>
        private static readonly Color32 Face = new Color32(30, 31, 40, 238);
        private static readonly Color32 FaceEdge = new Color32(40, 42, 54, 238);
        private static readonly Color32 Border = new Color32(82, 84, 96, 170);
        private static readonly Color32 Medal = new Color32(26, 24, 32, 255);
        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        /// <summary>
        /// Picks a bronze shade by the pixel's side of the centre. Callers pass (dx, -dy), so slant
        /// is (dy - dx) / distance, which is positive toward the upper left. For example, dx = -5,
        /// dy = 5 gives 10 / 7.07 = 1.41, the lit shade. The lower right gets the dark shade, and
        /// the band where slant lies within ±0.35 gets index (lit + dark) / 2.
        /// </summary>
        private static Color32 Bevel(float x, float y, int lit, int dark) {
            float slant = (-x - y) / Mathf.Max(1f, Mathf.Sqrt(x * x + y * y));
            return slant > 0.35f ? Bronze[lit] : slant < -0.35f ? Bronze[dark] : Bronze[(lit + dark) / 2];
        }

        // The outer bronze band with `count` notches and the faces between them.
        internal static Sprite Ring(int count, int outer, int inner) {
            // Six pixels of margin past outer hold the bevel, outline and notches. For example,
            // outer = 100 gives a 212-pixel square centred at 106.
            int size = 2 * (outer + 6);
            var px = new Color32[size * size];
            float c = size / 2f;
            // Each sector spans step radians. A count of 0 leaves step at 0, and together with the
            // count > 1 checks below this draws a plain ring.
            float step = count > 0 ? 2 * Mathf.PI / count : 0f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    // Sampling at pixel centres keeps the circle symmetric about c.
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    var col = Clear;
                    // The bands, from the outside in: a 1-pixel outline between outer+3 and
                    // outer+4, a 2-pixel bevel, a 1-pixel dark bronze line, then the face down to
                    // inner. The outer 3 pixels of the face use FaceEdge.
                    if (d <= outer + 4 && d > outer + 3) col = Out;
                    else if (d <= outer + 3 && d > outer + 1) col = Bevel(dx, -dy, 4, 1);
                    else if (d <= outer + 1 && d > outer) col = Bronze[1];
                    else if (d <= outer && d > inner) {
                        col = d > outer - 3 ? FaceEdge : Face;
                        if (count > 1) {
                            // Angle from up, clockwise like the stick.
                            float a = Mathf.Atan2(dx, dy);
                            if (a < 0) a += 2 * Mathf.PI;
                            // Subtracting 0.5 puts the seams at a = (i + 0.5) * step, so sector 0
                            // is centred on up. With a count of 8, sector 0 spans -22.5° to 22.5°.
                            float cell = a / step - 0.5f;
                            // The angular distance to the nearest seam, times d, is the arc length
                            // in pixels. This keeps the seam about 1.2 pixels wide at every radius
                            // instead of widening outward.
                            bool seam = Mathf.Abs(cell - Mathf.Round(cell)) * step * d < 0.6f;
                            // Seams stop 3 pixels short of inner and 2 pixels short of outer, so
                            // they leave the edge bands untouched.
                            if (seam && d > inner + 3 && d < outer - 2) col = Border;
                        }
                    }
                    px[y * size + x] = col;
                }
            // The notches between the sectors.
            for (int i = 0; i < count && count > 1; i++) {
                // Each notch sits on a seam angle, centred on the bevel at radius outer+2.
                float ang = (i + 0.5f) * step;
                float nx = c + Mathf.Sin(ang) * (outer + 2), ny = c + Mathf.Cos(ang) * (outer + 2);
                for (int dy = -3; dy <= 3; dy++)
                    for (int dx = -3; dx <= 3; dx++) {
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        int px0 = Mathf.FloorToInt(nx) + dx, py0 = Mathf.FloorToInt(ny) + dy;
                        // A 7x7 stencil, clipped to the texture and to radius 3.2, draws a small
                        // stud. Pixels beyond 2.3 are outline, the upper-left quarter is
                        // brightest, and the core within 1.2 is lighter.
                        if (px0 < 0 || py0 < 0 || px0 >= size || py0 >= size || d > 3.2f) continue;
                        px[py0 * size + px0] = d > 2.3f ? Out
                            : dx <= 0 && dy >= 0 ? Bronze[5] : d < 1.2f ? Bronze[4] : Bronze[2];
                    }
            }
            return MakeSprite(px, size, "fenvera_wheel_ring");
        }

        // A gold sector behind a highlighted ring item: a ring-sized image,
        // one sector of `count` about "up".
        internal static Sprite Slice(int count, int outer, int inner) {
            // Uses the same size and centre as Ring, so the slice lines up with a ring drawn with
            // the same outer.
            int size = 2 * (outer + 6);
            var px = new Color32[size * size];
            float c = size / 2f;
            // Keeps pixels within half a sector of up on either side. A count of 0 falls back to
            // π, which gives a full band around the circle.
            float half = count > 0 ? Mathf.PI / count : Mathf.PI;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Abs(Mathf.Atan2(dx, dy));
                    // Everything outside the band between inner+1 and outer keeps the array
                    // default, which is fully transparent.
                    if (d <= inner + 1 || d >= outer || a > half) continue;
                    // Brighter toward the outer edge, in three steps.
                    float f = (d - inner) / Mathf.Max(1f, outer - inner);
                    byte al = (byte)(f > 0.8f ? 110 : f > 0.45f ? 78 : 52);
                    px[y * size + x] = new Color32(255, 196, 96, al);
                }
            return MakeSprite(px, size, "fenvera_wheel_slice");
        }

        // The hub centre: a dark medallion of `radius` in a bronze ring.
        internal static Sprite Medallion(int radius) {
            // Four pixels of margin outside radius hold the bevel and the outline.
            int size = 2 * (radius + 4);
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    var col = Clear;
                    // The bands, out from the centre: the Medal face, a 1-pixel line of the
                    // darkest bronze, a 2-pixel bevel, then a 1-pixel outline.
                    if (d <= radius + 3 && d > radius + 2) col = Out;
                    else if (d <= radius + 2 && d > radius) col = Bevel(dx, -dy, 3, 1);
                    else if (d <= radius && d > radius - 1) col = Bronze[0];
                    else if (d <= radius - 1) col = Medal;
                    px[y * size + x] = col;
                }
            return MakeSprite(px, size, "fenvera_wheel_medallion");
        }

        // A thin gold arrow pointing up: the cursor needle, turned by
        // rotating the holder.
        internal static Sprite Needle(int radius) {
            int size = 2 * (radius + 4);
            var px = new Color32[size * size];
            float c = size / 2f;
            // The tip stops 4 pixels inside radius.
            float tip = radius - 4f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // width tapers from full at the tail to 0.4 at the tip.
                    float w = dy > 0 && dy < tip ? 2.2f * (1f - dy / tip) + 0.4f : -1f;
                    bool shaft = w > 0 && Mathf.Abs(dx) <= w;
                    bool hub = d <= 4.2f;
                    // The outline is one pixel wider than the needle it surrounds: half-width + 1
                    // along the shaft, 1.4 just below the centre, and a disc out to 5.2 around the
                    // 4.2 hub.
                    bool edge = !shaft && !hub &&
                        ((dy > -1 && dy < tip + 1 && Mathf.Abs(dx) <= (dy > 0 ? 2.2f * (1f - dy / tip) + 1.4f : 1.4f)) ||
                         d <= 5.2f);
                    // Left halves take the brighter shade, so the needle is lit from the upper
                    // left like the ring. The hub centre within 1.6 is dark.
                    px[y * size + x] = hub ? (d < 1.6f ? Bronze[1] : dx < 0 && dy > 0 ? Bronze[5] : Bronze[3]) :
                        shaft ? (dx < 0 ? Bronze[5] : Bronze[3]) :
                        edge ? Out : Clear;
                }
            return MakeSprite(px, size, "fenvera_wheel_needle");
        }

        // The soft gold glow behind the highlighted item.
        internal static Sprite Glow(int size) {
            // Unlike the other sprites, size here is the full texture width, not a radius.
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    // Diamond falloff with a gentle round skirt.
                    float dx = Mathf.Abs(x + 0.5f - c) / c, dy = Mathf.Abs(y + 0.5f - c) / c;
                    // dx and dy are 0 at the centre and 1 at the edge midpoints. f mixes 70% of
                    // the larger axis distance with 30% of the Euclidean distance. For example, dx
                    // 0.7 and dy 0 give 0.70 and alpha 95, while every border pixel has f of at
                    // least 1 and stays clear.
                    float f = Mathf.Max(dx, dy) * 0.7f + Mathf.Sqrt(dx * dx + dy * dy) * 0.3f;
                    byte a = (byte)(f < 0.62f ? 150 : f < 0.8f ? 95 : f < 0.95f ? 45 : 0);
                    px[y * size + x] = new Color32(255, 200, 110, a);
                }
            return MakeSprite(px, size, "fenvera_wheel_glow");
        }
    }

    // Drives the controller wheel: a held L3 opens it, the stick points,
    // releasing L3 chooses; a plain tap runs the tap entry if there is one.
    internal static class WheelHost {
        internal const string WindowName = "GK2WheelWindow";
        /// <summary>
        /// A press held this long, in unscaled seconds, opens the wheel; a shorter press is a tap.
        /// </summary>
        internal const float HoldSeconds = 0.3f;
        /// <summary>
        /// The Rewired action id polled for the L3 press and hold.
        /// </summary>
        private const int L3Action = 20;
        /// <summary>
        /// A stick magnitude below this sends a zero vector to Point.
        /// </summary>
        private const float PointThreshold = 0.5f;

        /// <summary>
        /// Built on first use by Open and reused until Destroy.
        /// </summary>
        private static GK2WheelWindow window;
        /// <summary>
        /// True from an L3 press until the press becomes a tap or a hold, or until input gating
        /// cancels it.
        /// </summary>
        private static bool pressing;
        private static float pressStart;
        /// <summary>
        /// While true, an open wheel ignores the stick and L3. Tick and Close reset it.
        /// </summary>
        private static bool previewing;
        /// <summary>
        /// The chosen entry, which runs at the start of the next Tick after its window has closed.
        /// </summary>
        private static WheelEntryView pending;
        /// <summary>
        /// Set when GetPlayer throws. From then on, Tick only runs pending entries.
        /// </summary>
        private static bool padFailed;
        /// <summary>
        /// Set by RequestRebuild and cleared by Destroy.
        /// </summary>
        private static bool rebuildDue;
        /// <summary>
        /// The cached hub icon. It stays null, and is searched for again, while no matching sprite
        /// is loaded.
        /// </summary>
        private static Sprite hubIcon;

        /// <summary>
        /// Set only by Fail and never cleared here, so after a failure every L3 press goes to
        /// RunTap.
        /// </summary>
        internal static bool Failed { get; private set; }

        // One step of the hold/tap state machine per frame.
        internal static void Tick() {
            // The pending entry runs before any input check, so a chosen entry opens even on a
            // frame where the pad cannot be read.
            if (pending != null) {
                var open = pending;
                pending = null;
                Diag.Log("Wheel: opening " + open.Key + ".");
                open.Open();
            }
            // When Rewired is not ready the frame is simply skipped; only a throwing GetPlayer
            // turns the wheel off.
            if (padFailed || !Rewired.ReInput.isReady) return;
            Rewired.Player pad;
            try { pad = Rewired.ReInput.players.GetPlayer(0); }
            catch (Exception e) {
                padFailed = true;
                Kit.WarnOnce("MelviRix.wheel.pad", "The controller can't be read (game update?): the L3 wheel is off. " + e.Message);
                return;
            }
            // Open: track the stick, close when L3 lets go.
            if (window != null && window.IsShown) {
                if (!Failed && !previewing) TickOpen(pad);
                return;
            }
            // Closed: a pending rebuild drops the old window.
            previewing = false;
            // This runs only on closed frames, so a rebuild request never destroys a window that
            // is showing.
            if (rebuildDue && window != null) Destroy();
            // Clearing pressing here means a press that began before typing started, or before
            // leaving the game, never becomes a tap or an open.
            if (Keys.IsTyping() || !Keys.InGame() || !HubShortcuts.WheelOn) { pressing = false; return; }
            // The press frame only records when the press started; release and hold are checked
            // from the next frame on.
            if (L3Down(pad)) {
                pressing = true;
                pressStart = Time.unscaledTime;
                // A failed wheel turns the press into a tap.
                if (Failed) {
                    pressing = false;
                    RunTap();
                }
            } else if (pressing) {
                // For example, with a press at t = 10.00: a release at 10.20 runs a tap, and a
                // hold still down at 10.31 opens the wheel.
                if (!L3Held(pad)) {
                    pressing = false;
                    RunTap();
                    return;
                }
                // Unscaled time keeps the hold length the same while the game is paused or slowed.
                if (Time.unscaledTime - pressStart >= HoldSeconds) {
                    pressing = false;
                    // When KeeperFree is false the hold is used up: pressing is already cleared,
                    // so no tap follows.
                    if (KeeperFree()) Open();
                }
            }
        }

        private static void TickOpen(Rewired.Player pad) {
            var win = window;
            try {
                // Point with whichever stick is pushed further.
                var ls = new Vector2(pad.GetAxis(0), pad.GetAxis(1));
                var rs = new Vector2(pad.GetAxis(16), pad.GetAxis(17));
                // Comparing squared magnitudes picks the stick that is pushed further.
                var stick = rs.sqrMagnitude > ls.sqrMagnitude ? rs : ls;
                win.Point(stick.magnitude >= PointThreshold ? stick : Vector2.zero);
                // Releasing L3 either chooses the highlighted index or closes the wheel with
                // nothing chosen.
                if (!L3Held(pad)) {
                    if (win.Highlighted >= 0) Choose();
                    else Close();
                }
            } catch (Exception e) {
                // Any throw from reading the pad or from the window turns the wheel off for the
                // session.
                Fail("input", e);
            }
        }

        private static bool L3Down(Rewired.Player pad) =>
            pad.GetButtonDown(L3Action);

        private static bool L3Held(Rewired.Player pad) =>
            pad.GetButton(L3Action);

        // Runs the first available tap entry, if any.
        private static bool RunTap() {
            // Follows the ordinal key order of Wheel.All, so with several tap entries the first
            // available key wins. Returns whether an entry ran.
            foreach (var e in Wheel.All()) {
                if (!e.IsTap || !e.Available()) continue;
                Diag.Log("Wheel: L3 tap runs " + e.Key + ".");
                e.Open();
                return true;
            }
            return false;
        }

        private static bool KeeperFree() {
            if (Keys.IsBlocked(KeyGate.World)) return false;
            var pc = MainGame.Instance != null ? MainGame.PlayerController : null;
            // The wheel opens only when there is a player controller whose controls are enabled,
            // or when build mode is up.
            return pc != null && (pc.IsControlsEnabled || InBuildMode(pc));
        }

        // Build mode is up; a read throwing counts as no build mode, warned once.
        private static bool InBuildMode(PlayerController pc) {
            try {
                var bc = BuildController.Instance;
                // Requires an active BuildController with build mode on, and the player's controls
                // enabled apart from the listed control type.
                return pc != null && bc != null && bc.IsBuildModeActive &&
                    pc.IsControlsEnabledExcept(new[] { TakenControlType.MouseLeftClick27 });
            } catch (Exception e) {
                Kit.WarnOnce("MelviRix.wheel.build",
                    "Build mode could not be read (game update?): the wheel stays closed there. " + e.Message);
                return false;
            }
        }

        internal static List<WheelEntryView> Entries() {
            // In build mode only build entries show; elsewhere the hub's own
            // entry is added.
            var entries = Wheel.All();
            var pc = MainGame.Instance != null ? MainGame.PlayerController : null;
            // Disabled controls together with build mode mean the build view. There only build
            // entries remain, and the list may end up empty, in which case Open keeps the wheel
            // closed.
            if (pc != null && !pc.IsControlsEnabled && InBuildMode(pc)) {
                entries.RemoveAll(e => !e.InBuildMode);
                return entries;
            }
            // The hub entry is appended after the sort in Wheel.All, so it is always last. It has
            // no availability check and is not a tap entry.
            entries.Add(new WheelEntryView("~hub", () => "Keeper's Lantern", HubIcon,
                () => HubHost.Open(false), null, false));
            return entries;
        }

        /// <summary>
        /// A null result is not cached, so the search repeats on each call until the sprite is
        /// loaded.
        /// </summary>
        private static Sprite HubIcon() =>
            hubIcon != null ? hubIcon : hubIcon = GameSprite(WheelStrings.HubIconSprites);

        // The first loaded game sprite matching the names, in their order.
        internal static Sprite GameSprite(params string[] names) {
            // FindObjectsOfTypeAll also returns loaded sprites that belong to no scene. Names are
            // tried in the given order, so an earlier name wins even when a later name's sprite
            // comes first in the list.
            var all = Resources.FindObjectsOfTypeAll<Sprite>();
            foreach (var name in names)
                foreach (var s in all)
                    if (s != null && s.name == name) return s;
            return null;
        }

        private static void Open() {
            try {
                var items = Entries();
                if (items.Count == 0) {
                    Diag.Log("Wheel: no entry for build mode, the wheel stays closed.");
                    return;
                }
                if (window == null) window = WheelBuilder.Build();
                window.Show(items);
                Diag.Log($"Wheel opened, {items.Count} entries, frame {Time.frameCount}.");
            } catch (Exception e) {
                Fail("open", e);
            }
        }

        private static void Choose() {
            // Availability is checked again at release, because it may have changed while the
            // wheel was open.
            var open = window.HighlightedEntry;
            if (open == null || !open.Available()) {
                Diag.Log("Wheel: " + (open?.Key ?? "nothing") + " is not available now, nothing opened.");
                Close();
                return;
            }
            // The entry runs on the next Tick, after Close has hidden the window, rather than
            // while the wheel is still showing.
            pending = open;
            Close();
        }

        internal static void Close() {
            try {
                previewing = false;
                // Closing a window that is already hidden only resets previewing.
                if (window != null && window.IsShown) {
                    window.CloseCore();
                    LazyInput.ClearKeyDown(GameKey.InGameMenu);
                }
            } catch (Exception e) {
                Fail("close", e);
            }
        }

        // The next tick with the wheel closed destroys the window so it is rebuilt.
        internal static void RequestRebuild() => rebuildDue = true;

        internal static void Fail(string where, Exception ex) {
            // Only the first failure is logged and handled; later calls return at once.
            if (Failed) return;
            Failed = true;
            // Dropping pending keeps a choice made just before the failure from running.
            pending = null;
            Kit.Log.LogError($"The controller wheel failed ({where}) - it is off for this session; L3 still opens the build desk. {ex}");
            HubHost.ForceOffStack(window);
            Destroy();
        }

        private static void Destroy() {
            if (window != null) {
                // Object.Destroy takes effect at the end of the frame, so the object is renamed
                // and deactivated first. It disappears at once, and a search by WindowName in the
                // same frame will not match it.
                var go = window.gameObject;
                go.name = "GK2WheelWindow_old";
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            // Clearing window makes the next Open build a fresh one, and clearing rebuildDue ends
            // the pending rebuild.
            window = null;
            rebuildDue = false;
        }
    }
}
