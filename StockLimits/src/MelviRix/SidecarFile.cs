using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelviRix
{
    // The on-disk format of a per-save sidecar file, and its fail-safe reading and writing.
    internal static class SidecarFile
    {
        /// <summary>
        /// Files with a higher version read as Kind.Newer and are left alone, so raising this makes
        /// older builds stop touching files written by newer ones.
        /// </summary>
        internal const int FormatVersion = 1;

        /// <summary>
        /// Magic and EndMarker both start with HeaderPrefix; Parse checks Magic on the first line,
        /// and the header loop stops before the end marker line.
        /// </summary>
        private const string Magic = "#MelviRix sidecar ";
        private const string HeaderPrefix = "#MelviRix ";
        private const string EndMarker = "#MelviRix end";
        private const string PlaythroughField = "playthrough ";

        // Reading and renaming a file right after a save can be blocked for a moment by
        // antivirus, indexing, or a sync client handing it over.
        private const int Attempts = 5;

        // How a sidecar file is read, and what the game does about it.
        internal enum Kind
        {
            Missing,        // there is no file
            Complete,       // a sidecar file with a finished write marker
            Legacy,         // a file in an old format, from before the sidecar format: whole-file payload
            Incomplete,     // non-empty content without a write marker: damaged or half written, ignored
            Unrecognized,   // non-empty content in no known format: not this mod's file, ignored
            Newer,          // a sidecar file from an incompatible (newer) mod version: is left untouched
        }

        /// <summary>
        /// One read result. Path names the file it came from (main, .tmp or .bak), so callers can
        /// tell a recovered read from a normal one.
        /// </summary>
        internal readonly struct Content
        {
            internal readonly Kind Kind;
            internal readonly string Payload;
            internal readonly string Playthrough;
            internal readonly string Path;

            internal Content(Kind kind, string path, string payload = "", string playthrough = null)
            {
                Kind = kind;
                Path = path;
                Payload = payload;
                Playthrough = playthrough;
            }

            /// <summary>
            /// Newer is not usable but ends a search just the same, so callers check it separately.
            /// </summary>
            internal bool Usable { get { return Kind == Kind.Complete || Kind == Kind.Legacy; } }
        }

        internal static string Compose(string payload, string playthrough)
        {
            StringBuilder sb = new StringBuilder(payload.Length + 200);
            sb.Append(Magic).Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(HeaderPrefix).Append("mod ").Append(Kit.Guid).Append('\n');
            if (!string.IsNullOrEmpty(playthrough))
                sb.Append(HeaderPrefix).Append(PlaythroughField).Append(playthrough).Append('\n');
            sb.Append(HeaderPrefix).Append("written ")
                .Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                .Append('\n');
            sb.Append(payload);
            if (payload.Length > 0 && payload[payload.Length - 1] != '\n')
                sb.Append('\n');
            sb.Append(EndMarker).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Written without a byte order mark, so the file's first characters are the magic text
        /// itself.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        internal static Content Parse(string path, string text, Func<string, string> legacy)
        {
            // Normalized first so a file saved with CRLF line ends still matches the markers; the
            // legacy reader gets the normalized text too.
            string t = text.Replace("\r\n", "\n");
            if (!t.StartsWith(Magic, StringComparison.Ordinal))
            {
                string payload = legacy != null ? legacy(t) : null;
                return payload != null
                    ? new Content(Kind.Legacy, path, payload)
                    : new Content(Kind.Unrecognized, path);
            }

            string[] lines = t.Split('\n');
            // Substring is safe here because StartsWith matched; " 1" and "1" both read as version
            // 1.
            if (!int.TryParse(lines[0].Substring(Magic.Length).Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int version) || version < 1)
                return new Content(Kind.Unrecognized, path);
            // Checked before the end marker, so a newer file counts as Newer even when its write
            // marker is missing or different.
            if (version > FormatVersion)
                return new Content(Kind.Newer, path);

            // Trailing empty lines are skipped; the last is always empty because Compose ends with
            // '\n'. end stays above 0 only when there is a line after the magic line.
            int end = lines.Length - 1;
            while (end > 0 && lines[end].Length == 0) end--;
            if (end <= 0 || lines[end] != EndMarker)
                return new Content(Kind.Incomplete, path);

            string playthrough = null;
            int i = 1;
            // Every line after the magic line that starts with the prefix is a header, up to the
            // first one that doesn't; that is why a payload may not start a line with it. Unknown
            // headers such as "mod" and "written" are skipped.
            while (i < end && lines[i].StartsWith(HeaderPrefix, StringComparison.Ordinal))
            {
                string h = lines[i].Substring(HeaderPrefix.Length);
                if (h.StartsWith(PlaythroughField, StringComparison.Ordinal))
                    playthrough = h.Substring(PlaythroughField.Length).Trim();
                i++;
            }
            // Example: Compose("x\n", "p") splits into magic, mod, playthrough, written, "x", end
            // marker, "". end is 5, the headers are 1 to 3, and the body is "x\n". A non-empty
            // body always ends with '\n'.
            string body = i < end
                ? string.Join("\n", lines, i, end - i) + "\n"
                : "";
            // An empty id is stored as null, so it counts as unknown and the playthrough checks
            // skip it.
            return new Content(Kind.Complete, path, body, string.IsNullOrEmpty(playthrough) ? null : playthrough);
        }

        // The file at path, a leftover from an interrupted write, or the backup; a leftover .tmp is
        // tried first when it is at least as new as the main file. A candidate that is not usable
        // yields to the next one; candidates that were there but unusable are added to rejected
        // (may be null) so the caller can set the damaged file aside.
        internal static Content ReadBest(string path, Func<string, string> legacy, List<Content> rejected = null)
        {
            string tmp = path + ".tmp";
            string bak = path + ".bak";
            bool hasMain = File.Exists(path);

            // A leftover is taken first only when it is at least as new as the main file; otherwise
            // the main file comes from a later write and the leftover is only tried after it.
            bool tmpIsLatest = File.Exists(tmp) && (!hasMain || File.GetLastWriteTimeUtc(tmp) >= File.GetLastWriteTimeUtc(path));

            // Without a main file only the leftover is tried; a .bak on its own is not read.
            string[] order = !hasMain ? new[] { tmp }
                : tmpIsLatest ? new[] { tmp, path, bak }
                : new[] { path, tmp, bak };

            for (int i = 0; i < order.Length; i++)
            {
                string candidate = order[i];
                if (!File.Exists(candidate)) continue;
                string text = "";
                Retry(() => text = File.ReadAllText(candidate, Utf8));
                // Only the main file and .bak may be in the legacy format; a .tmp comes from
                // WriteAtomic, so it is accepted only in the sidecar format.
                Content parsed = Parse(candidate, text, candidate == path || candidate == bak ? legacy : null);
                // A newer file ends the search, so an older .tmp or .bak is never used in its
                // place.
                if (parsed.Usable || parsed.Kind == Kind.Newer) return parsed;
                rejected?.Add(parsed);
            }
            return new Content(Kind.Missing, path);
        }

        // Writes to a temp file first, then banks by replace: the previous content survives as
        // path + ".bak". A missing target is created by a rename instead.
        internal static void WriteAtomic(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            // WriteAllText overwrites a leftover .tmp from an earlier interrupted write.
            Retry(() => File.WriteAllText(tmp, content, Utf8));
            Retry(() =>
            {
                // File.Replace needs an existing target and File.Move fails on one, hence the
                // branch; each replace overwrites the previous .bak.
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
                else File.Move(tmp, path);
            });
        }

        // Removes path, path + ".tmp" and path + ".bak".
        internal static void DeleteFamily(string path)
        {
            // The .tmp goes first: once the main file is gone ReadBest reads only the .tmp, so a
            // delete that stops partway leaves nothing it would recover.
            foreach (string file in new[] { path + ".tmp", path, path + ".bak" })
                if (File.Exists(file)) Retry(() => File.Delete(file));
        }

        // Moves the best content of a slot's sidecar files (else the main file, else a leftover
        // .tmp) into the archive folder, stamped with the current time and the given name, and
        // removes the rest of the family. Of the archived files with the same extension, the
        // newest `keep` are kept, the older ones deleted. Returns the target path, or null if there
        // was nothing to archive.
        internal static string Archive(string path, string archiveFolder, string name, int keep,
            Func<string, string> legacy)
        {
            Content best = ReadBest(path, legacy);
            // A file that is there but unusable is still moved as is: the main file first, else
            // the .tmp.
            string source = best.Usable || best.Kind == Kind.Newer
                ? best.Path
                : File.Exists(path) ? path : File.Exists(path + ".tmp") ? path + ".tmp" : null;
            // Only a lone .bak or nothing is left; the family is cleared anyway.
            if (source == null) { DeleteFamily(path); return null; }

            string ext = Path.GetExtension(path);
            // Fixed width, so ordinal order of the names follows the clock and Prune removes the
            // oldest first.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            string suffix = "_" + name + ext;

            Directory.CreateDirectory(archiveFolder);
            string target;
            int n = 0;
            // The counter separates archives stamped in the same millisecond:
            // <stamp>-00_<name><ext>, then -01.
            do
            {
                target = Path.Combine(archiveFolder, stamp + "-" + n.ToString("00", CultureInfo.InvariantCulture) + suffix);
                n++;
            } while (File.Exists(target));

            Retry(() => File.Move(source, target));
            // Removes whatever was not moved, including a .bak and a .tmp that lost out to the
            // main file.
            DeleteFamily(path);
            Prune(archiveFolder, ext, keep);
            return target;
        }

        private static void Prune(string folder, string extension, int keep)
        {
            // The count is across all slots and reasons that share the extension, not per slot.
            List<string> files = new List<string>(Directory.GetFiles(folder, "*" + extension));
            // A Windows search pattern with a three-letter extension also matches longer ones, so
            // the exact end is checked again.
            files.RemoveAll(f => !f.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
            files.Sort(StringComparer.Ordinal);
            // Example: 23 files with keep 20 delete the three with the lowest names.
            for (int i = 0; i < files.Count - keep; i++)
            {
                string old = files[i];
                Retry(() => File.Delete(old));
            }
        }

        // Transient conditions are retried with a growing pause; a missing file or folder would
        // fail again at once, so it and everything but plausible locks is rethrown directly.
        private static void Retry(Action io)
        {
            // Five attempts with pauses of 40, 80, 120 and 160 ms, at most 400 ms in all; the
            // fifth failure propagates to the caller.
            for (int attempt = 1; ; attempt++)
            {
                try { io(); return; }
                catch (Exception e) when (IsBusy(e) && attempt < Attempts)
                {
                    System.Threading.Thread.Sleep(40 * attempt);
                }
            }
        }

        private static bool IsBusy(Exception ex)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // they have to be excluded by name.
            return (ex is IOException && !(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException))
                || ex is UnauthorizedAccessException;
        }
    }
}
