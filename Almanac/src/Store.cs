namespace Almanac;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using MelviRix;

using UnityEngine;

// One pinned line; a line with a parent nests under that line, and Amount is its count.
internal sealed class Pin
{
    internal string Key = "";
    /// <summary>
    /// Kept at least 1: PinEntry and Deserialize both clamp, so 0 or -3 becomes 1.
    /// </summary>
    internal int Amount = 1;
    /// <summary>
    /// Null means top level; it is stored as "-".
    /// </summary>
    internal string? Parent;
}

// Durable state for the Almanac (format version 1): the player's notes, pinned lines, and
// expanded-quest set, in a small line-based sidecar
//
//   v <int>                      format version
//   note\t<escaped>              notes text (only if non-empty)
//   pin\t<key>\t<int>\t<parent>  pinned line ("-" = top level; escapes as keys)
//   qopen\t<key>                 expanded quest-detail entry
//   qfold\t0|1                   whole-list quest-overview fold
//   pfold\t0|1                   the "Your pins" section fold
//   met\t<vendor-id>             vendor met
//   <any other tab-separated line>  ignored, KEPT across rewrites
//
// Escaping: tab, backslash, LF, CR (escaped `\t \\ \n \r`), other C0 controls as `\u%04x`,
// nothing else, so every stored string is one line.
//
// Writes are debounced by about a second and go through MelviRix.SlotSidecar.WriteNow; a failed
// write warns once.
internal static class Store
{
    private const int FormatVersion = 1;
    private static MelviRix.SlotSidecar? sidecar;
    private static bool writingNow;

    internal static string Notes { get; private set; } = "";
    internal static readonly List<Pin> Pins = [];
    internal static readonly HashSet<string> OverviewOpen = new(StringComparer.Ordinal);
    internal static bool OverviewFolded { get; private set; }

    internal static bool PinsFolded { get; private set; }
    internal static int Version { get; private set; }
    internal static bool WriteFailed { get; private set; }
    internal static bool Blocked => sidecar?.Blocked ?? false;

    internal static void Init()
    {
        sidecar = new MelviRix.SlotSidecar(".dat",
            Serialize,
            Deserialize,
            Reset,
            null, true, true);

        // After a successful write, this session's meetings count as saved.
        sidecar.Saved += _ =>
        {
            // Widen the saved set before clearing the session set; in the other order this
            // session's meetings would be lost.
            metSaved.UnionWith(metSession);
            metSession.Clear();
        };

        // After a sidecar loaded, or a new game started without one.
        sidecar.Loaded += _ =>
        {
            // Version is bumped before Reloaded listeners run, so they see the new state as a
            // change.
            Changed();
            Reloaded?.Invoke();
        };
        sidecar.NewGameStarted += () =>
        {
            Changed();
            Reloaded?.Invoke();
        };
    }

    // Fires after a sidecar loads or a new game starts.
    internal static event Action? Reloaded = null!;

    // ---- Notes text ----

    internal static void SetNotes(string text)
    {
        // Same text means no Version bump and no write scheduled.
        if (text == Notes) return;
        Notes = text;
        Changed();
        ScheduleWrite();
    }

    // ---- Pins ----

    internal static Pin? FindPin(string key, string? parent = null) =>
        Pins.Find(p => p.Key == key && p.Parent == parent);

    /// <summary>
    /// Only top-level lines count; a nested line with this key does not.
    /// </summary>
    internal static bool IsPinned(string key) =>
        Pins.Exists(p => p.Key == key && p.Parent == null);

    internal static void PinEntry(string key, int amount, string? parent = null)
    {
        // Key plus parent stays unique here: pinning again updates the amount in place instead of
        // adding a second line.
        Pin? pin = FindPin(key, parent);
        if (pin == null)
            Pins.Add(new Pin { Key = key, Amount = Math.Max(1, amount), Parent = parent });
        else
            pin.Amount = Math.Max(1, amount);
        Changed();
        ScheduleWrite();
    }

    // Unpinning a top-level line also lets go of the lines nested under it.
    internal static void Unpin(string key, string? parent = null)
    {
        // With no parent, every line whose Parent is this key goes too, one level deep, even if no
        // top-level line with this key exists.
        if (Pins.RemoveAll(p => (p.Key == key && p.Parent == parent)
                                || (parent == null && p.Parent == key)) > 0)
        {
            Changed();
            ScheduleWrite();
        }
    }

    internal static void ClearPins()
    {
        if (Pins.Count == 0) return;
        Pins.Clear();
        Changed();
        ScheduleWrite();
    }

    // ---- Expanded quest-detail set + its two folds ----

    internal static void SetOverviewOpen(string questId, bool open)
    {
        // Add and Remove return false when the set already matches, so a no-op costs no Version
        // bump and no write.
        bool changed = open ? OverviewOpen.Add(questId) : OverviewOpen.Remove(questId);
        if (!changed) return;
        Changed();
        ScheduleWrite();
    }

    internal static void SetOverviewFolded(bool folded)
    {
        if (OverviewFolded == folded) return;
        OverviewFolded = folded;
        Changed();
        ScheduleWrite();
    }

    internal static void SetPinsFolded(bool folded)
    {
        if (PinsFolded == folded) return;
        PinsFolded = folded;
        Changed();
        ScheduleWrite();
    }

    // ---- Met ----

    internal static bool HasMet(string vendorId) =>
        metSaved.Contains(vendorId) || metSession.Contains(vendorId);

    // Record a meeting; it is written by whatever sidecar write comes next.
    internal static void Meet(string vendorId)
    {
        // Null, empty and repeat meetings are ignored. No write is scheduled here.
        if (string.IsNullOrEmpty(vendorId) || HasMet(vendorId)) return;
        metSession.Add(vendorId);
        Changed();
    }

    // ---- Internals ----

    private static void Changed() => ++Version;

    // The saved set widens to include this session's meetings after each successful write.
    private static readonly HashSet<string> metSaved = new(StringComparer.Ordinal);
    private static readonly HashSet<string> metSession = new(StringComparer.Ordinal);
    /// <summary>
    /// Negative means no write is pending.
    /// </summary>
    private static float writeDueAt = -1f;

    // Lines this version doesn't model, kept verbatim across writes.
    private static readonly List<string> unknownLines = [];

    // ---- Debounced writes ----

    private static void ScheduleWrite() =>
        writeDueAt = Time.unscaledTime + 1.0f;

    internal static void Tick()
    {
        if (writeDueAt >= 0 && Time.unscaledTime >= writeDueAt)
            Flush();
    }

    internal static void Flush()
    {
        // Nothing pending, or Init has not run yet.
        if (writeDueAt < 0 || sidecar == null) return;
        // Cleared before writing, so a failed write is not retried until the next change schedules
        // one.
        writeDueAt = -1f;
        // Serialize leaves this session's meetings out while this write runs.
        writingNow = true;
        // The finally resets the flag even if WriteNow throws.
        try { WriteFailed = !sidecar.WriteNow(); }
        finally { writingNow = false; }
        if (WriteFailed)
            Kit.WarnOnce("Almanac.store.write",
                "The Almanac's notes and pins could not be written this session (see the lines above).");
    }

    // ---- Serialize / deserialize ----

    private static string Serialize()
    {
        var sb = new StringBuilder();
        sb.Append("v\t").Append(FormatVersion).Append('\n');
        if (Notes.Length > 0)
            sb.Append("note\t").Append(Escape(Notes)).Append('\n');
        foreach (var pin in Pins)
            sb.Append("pin\t").Append(Escape(pin.Key)).Append('\t')
              .Append(pin.Amount.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(pin.Parent == null ? "-" : Escape(pin.Parent)).Append('\n');
        var opens = new List<string>(OverviewOpen);
        // Sorted so the same set always writes the same bytes, whatever the hash order.
        opens.Sort(StringComparer.Ordinal);
        foreach (string id in opens)
            sb.Append("qopen\t").Append(Escape(id)).Append('\n');
        if (OverviewFolded)
            sb.Append("qfold\t1\n");
        if (PinsFolded)
            sb.Append("pfold\t1\n");
        // While writing, this session's meetings stay out of the file.
        var metOut = new List<string>(metSaved);
        if (!writingNow) metOut.AddRange(metSession);
        metOut.Sort(StringComparer.Ordinal);
        foreach (string id in metOut)
            sb.Append("met\t").Append(Escape(id)).Append('\n');
        foreach (string line in unknownLines)
            sb.Append(line).Append('\n');
        // Nothing worth keeping yields null rather than a payload holding only the version line.
        // During a Flush, session meetings don't count toward this.
        return (Notes.Length == 0 && Pins.Count == 0 && metOut.Count == 0 && opens.Count == 0
                && !OverviewFolded && !PinsFolded && unknownLines.Count == 0)
               ? null : sb.ToString();
    }

    // Lines that don't parse are kept verbatim like unknown ones; a NEWER format version is
    // refused by throwing.
    private static void Deserialize(string payload)
    {
        // Reset first so a load replaces the previous slot's state instead of merging into it.
        Reset();
        foreach (string line in payload.Split('\n'))
        {
            // The trailing newline leaves an empty last element.
            if (line.Length == 0) continue;
            string[] fields = line.Split('\t');
            // Recognised lines end with continue; a break falls through and keeps the line
            // verbatim.
            switch (fields[0])
            {
                case "v":
                    if (fields.Length >= 2)
                    {
                        // Older, equal or unparseable versions are read as they are. The throw
                        // comes after Reset, so anything parsed before it is already in state.
                        if (int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                         out int v) && v > FormatVersion)
                            throw new InvalidOperationException(
                                $"written by a newer Almanac (format {v})");
                        continue;
                    }
                    break;
                case "note":
                    if (fields.Length >= 2) { Notes = Unescape(fields[1]); continue; }
                    break;
                case "pin":
                    if (fields.Length >= 3 &&
                        int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                     out int amount))
                    {
                        Pins.Add(new Pin
                        {
                            Key = Unescape(fields[1]),
                            Amount = Math.Max(1, amount),
                            Parent = fields.Length >= 4 && fields[3] != "-"
                                ? Unescape(fields[3])
                                : null
                        });
                        continue;
                    }
                    break;
                case "qopen":
                    if (fields.Length >= 2) { OverviewOpen.Add(Unescape(fields[1])); continue; }
                    break;
                case "qfold":
                    // Any value other than "1" reads as unfolded.
                    if (fields.Length >= 2) { OverviewFolded = fields[1] == "1"; continue; }
                    break;
                case "pfold":
                    if (fields.Length >= 2) { PinsFolded = fields[1] == "1"; continue; }
                    break;
                case "met":
                    // Loaded meetings go straight to the saved set.
                    if (fields.Length >= 2) { metSaved.Add(Unescape(fields[1])); continue; }
                    break;
            }
            unknownLines.Add(line);
        }
        Changed();
    }

    // ---- Reset and escaping ----

    private static void Reset()
    {
        Notes = "";
        Pins.Clear();
        metSaved.Clear();
        metSession.Clear();
        OverviewOpen.Clear();
        OverviewFolded = false;
        PinsFolded = false;
        unknownLines.Clear();
        // A write pending from the previous slot is dropped, not carried into this one.
        writeDueAt = -1f;
        WriteFailed = false;
        Changed();
    }

    internal static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    // Only C0 controls are escaped; DEL and non-ASCII characters stay raw.
                    if (c < 0x20)
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        return sb.ToString();
    }

    internal static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; ++i)
        {
            char c = s[i];
            // A backslash at the very end is kept literally.
            if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
            char next = s[++i];
            switch (next)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u':
                    if (i + 4 < s.Length && int.TryParse(s.AsSpan(i + 1, 4),
                        NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                    {
                        sb.Append((char)code);
                        i += 4;
                    }
                    else sb.Append(next);
                    break;
                // This also turns \\ back into one backslash.
                default: sb.Append(next); break; // tolerate unknown escapes
            }
        }
        return sb.ToString();
    }
}
