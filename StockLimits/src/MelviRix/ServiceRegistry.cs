using System;
using System.Collections.Generic;

namespace MelviRix
{
    // The shared hub record. Keys in the AppDomain are global, so every copy of the Kit loaded in the process finds the same record
    // under HubKey, registers itself as a candidate, and one copy is elected to host the hub.
    internal static class ServiceRegistry
    {
        internal const string HubKey = "melvirix.hub.v1";

        // Each candidate is a dictionary with its GUID, Kit version, failure flag, the action that starts its hub and its source hash;
        // "host" holds the GUID of the elected copy.
        private const string Candidates = "candidates";
        private const string Host = "host";
        private const string Guid = "guid";
        private const string KitVersion = "kit";
        private const string Failed = "failed";
        private const string Activate = "activate";
        private const string SourceHash = "hash";

        // The callback the hosting copy registers to open the hub window.
        private const string Open = "open";

        // Announces this copy as a candidate, replacing any earlier entry under its own GUID.
        internal static void JoinHub(Action activate)
        {
            List<Dictionary<string, object>> candidates = HubCandidates(HubRecord());
            // Without this removal, a copy that joins twice would stand as two candidates.
            candidates.RemoveAll(c => c.TryGetValue(Guid, out var g) && g as string == Kit.Guid);
            candidates.Add(new Dictionary<string, object> {
                [Guid] = Kit.Guid,
                [KitVersion] = 20,
                [Failed] = false,
                [Activate] = activate,
                [SourceHash] = "c712fd38adf74e91a60fde2a99d0d579616bb8d4d131fd2e5d2c77b1f3a6ee4e",
            });
        }

        internal static string HubHost => HubRecord().TryGetValue(Host, out var h) ? h as string : null;
        internal static Func<string, object, bool> HubOpen => HubRecord().TryGetValue(Open, out var w) ? w as Func<string, object, bool> : null;

        internal static void SetHubOpen(Func<string, object, bool> open) => HubRecord()[Open] = open;

        // Chooses this session's hub host, once: the newest Kit that has not failed wins, ties broken by the ordinal order of the GUIDs.
        // If the winner's hub cannot start, it is marked failed and the host is cleared, so the next call elects another candidate.
        internal static void ElectHubIfNeeded()
        {
            var record = HubRecord();
            // An empty host also counts as done. Once no candidate was left, later joins do not
            // start a second election this session.
            if (record.ContainsKey(Host)) return;
            Dictionary<string, object> best = null;
            foreach (var candidate in HubCandidates(record))
                if (!(candidate.TryGetValue(Failed, out var f) && f is bool b && b) && (best == null || Better(candidate, best))) best = candidate;
            string chosen = best != null ? best[Guid] as string ?? "" : "";
            // The host is written before the winner's activate action runs, so a nested call
            // during activation returns at once instead of electing again.
            record[Host] = chosen;
            Diag.Log(chosen.Length == 0
                ? "Hub election: no candidate left, the hub is off for this session."
                : $"Hub election: {chosen} (kit {best[KitVersion]}) hosts the hub; {HubCandidates(record).Count} candidate(s): {Describe(record)}.");
            WarnIfDrifted(record);
            if (best == null) return;

            // A missing or non-Action activate entry throws here and takes the same path as a hub
            // that fails to start.
            try { ((Action)best[Activate])(); }
            catch (Exception ex)
            {
                Kit.Log.LogWarning("The mod hub could not start in " + chosen + "; trying the next mod. " + ex.Message);
                best[Failed] = true;
                // Removing the host reopens the election, and the failed flag keeps this candidate
                // out, so the next call picks the runner-up. Nothing is retried within this call.
                record.Remove(Host);
            }
        }

        // This copy's hub could not be shown: it is marked failed and, if it was the host, the host and its open callback are cleared.
        internal static void ReportHubFailure()
        {
            var record = HubRecord();
            foreach (var c in HubCandidates(record)) if (c[Guid] as string == Kit.Guid) c[Failed] = true;
            // The open callback is cleared as well, so HubOpen returns null rather than the failed
            // copy's window.
            if ((HubHost ?? "") == Kit.Guid) { record.Remove(Host); record.Remove(Open); }
        }

        // Two candidates carrying different code under the same Kit version: one of them is not an official build, which is warned once.
        private static void WarnIfDrifted(Dictionary<string, object> record)
        {
            var seen = new Dictionary<int, string>();
            foreach (var candidate in HubCandidates(record))
            {
                if (candidate[KitVersion] is not int version) continue;
                if (!candidate.TryGetValue(SourceHash, out var hash) || hash is not string h || h.Length == 0) continue;
                // Each version keeps the last hash seen for it. The first mismatch warns and ends
                // the scan.
                if (seen.TryGetValue(version, out var other) && other != h)
                {
                    Kit.WarnOnce("MelviRix.hub.drift", $"Two of our mods carry different code under the same Kit version {version} ({Short(other)} vs {Short(h)}): " +
                        "one of them is not an official build. The hub still works; reinstall the mods from the Workshop or Nexus.");
                    return;
                }
                seen[version] = h;
            }
        }

        /// <summary>
        /// A 64-character hash is shown as its first 12 characters.
        /// </summary>
        private static string Short(string hash) => hash.Length > 12 ? hash.Substring(0, 12) : hash;

        // The winner of the election: prefer the newest Kit, then the earliest GUID, ordinally.
        private static bool Better(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            // A version that is not an int counts as 0 and loses to any real version.
            int av = a[KitVersion] is int i ? i : 0, bv = b[KitVersion] is int j ? j : 0;
            if (av != bv) return av > bv;
            // The comparison is ordinal, so every copy ranks the same way whatever the culture.
            // Equal GUIDs keep the earlier candidate.
            return string.CompareOrdinal(a[Guid] as string, b[Guid] as string) < 0;
        }

        // Every candidate this session had, for the log.
        private static string Describe(Dictionary<string, object> record)
        {
            var parts = new List<string>();
            foreach (var c in HubCandidates(record))
            {
                string hash = c.TryGetValue(SourceHash, out var h) && h is string s && s.Length > 0 ? " " + Short(s) : "";
                parts.Add($"{c[Guid]} kit {c[KitVersion]}{hash}{(c[Failed] is bool f && f ? " failed" : "")}");
            }
            return string.Join(", ", parts);
        }

        // The record under HubKey, created on first use.
        private static Dictionary<string, object> HubRecord()
        {
            // Only framework types and delegates go into the record. A type declared in the Kit
            // would be a separate type in each loaded copy, so the "is" checks of other copies
            // would never match it.
            if (AppDomain.CurrentDomain.GetData(HubKey) is Dictionary<string, object> existing) return existing;
            var record = new Dictionary<string, object> { [Candidates] = new List<Dictionary<string, object>>() };
            AppDomain.CurrentDomain.SetData(HubKey, record);
            return record;
        }

        /// <summary>
        /// A missing or wrongly typed candidates value is replaced by an empty list.
        /// </summary>
        private static List<Dictionary<string, object>> HubCandidates(Dictionary<string, object> record) =>
            record.TryGetValue(Candidates, out var c) && c is List<Dictionary<string, object>> l ? l : (record[Candidates] = new List<Dictionary<string, object>>()) as List<Dictionary<string, object>>;
    }

}
