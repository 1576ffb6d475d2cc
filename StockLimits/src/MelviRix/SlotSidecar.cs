using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace MelviRix
{
    // Binds small files to the game's own save slots: a mod's extra per-save data is loaded,
    // written and deleted together with the save it belongs to.
    //
    // Files: <data folder>\<slot><extension> for normal saves, <data folder>\demo\<slot><extension>
    // for demo saves, and <game save folder>\<slot>.<mod id><extension> for normal saves when
    // nextToSave is true.
    //
    // Each file records the playthrough id of the save it was written with. A loaded file of
    // another playthrough is not used; it is moved to the archive folder (<data folder>\archive)
    // when the game is next saved into that slot. A damaged file is archived at load. A file
    // from a newer mod version is never touched, and nothing is written for it in that session.
    //
    // Writes go to a temp file first and are then banked by replace: the old file becomes
    // <name>.bak. A leftover <name>.tmp from an interrupted write is recovered at load.
    internal sealed class SlotSidecar
    {
        // How many archived files with the same extension are kept.
        private const int ArchiveKeep = 20;

        // WriteNow writes to <slot>.pending<extension> before the first save of a new game, or
        // while the slot holds another playthrough's file. Pending files are deleted at the next
        // load or new game, and after a save that replaces the slot's file.
        private const string PendingMark = ".pending";

        /// <summary>
        /// Must equal SidecarFile.HeaderPrefix: it guards the payload against lines Parse would
        /// take as headers.
        /// </summary>
        private const string HeaderMark = "#MelviRix ";

        internal static bool HooksActive { get; private set; }

        private static bool hooksRequested;
        /// <summary>
        /// Every sidecar of the mod, in creation order; the hooks load, write and delete them in
        /// this order.
        /// </summary>
        private static readonly List<SlotSidecar> all = new List<SlotSidecar>();

        // Whether a file's playthrough id is checked against the one of the loaded or saved game.
        internal static bool CheckPlaythrough { get; set; } = true;

        internal event Action<string> Loaded;
        internal event Action NewGameStarted;
        internal event Action<string> Saved;

        // Which save slot is being played, set whenever the game loads, starts or writes one;
        // null before any game action.
        internal static string CurrentSlot { get; private set; }

        // Whether the current slot is a demo save.
        internal static bool CurrentIsDemo { get; private set; }

        // The playthrough of the loaded or last saved game; null when it could not be determined.
        // New Game clears it until the first save.
        internal static string CurrentPlaythrough { get; private set; }

        // True from New Game until the first save of that game.
        internal static bool UnsavedPlaythrough { get; private set; }

        // Subfolder of the data folder that old files are moved to, kept, not deleted.
        private static string ArchiveFolder { get { return Path.Combine(Kit.DataFolder, "archive"); } }

        private static string FolderFor(bool demo) { return demo ? Path.Combine(Kit.DataFolder, DemoMark) : Kit.DataFolder; }

        // Subfolder of the data folder a demo save's files are kept in; a demo save's name is the
        // same as a normal slot's name, so they can't share a file. Archive files stamped with
        // "demo-<name>" mean this folder.
        private const string DemoMark = "demo";

        // Backup slots named "<name>_backup_<n>" may start from the file of their base slot.
        private static readonly Regex BackupName = new Regex(@"^(.+)_backup_\d+$");

        /// <summary>
        /// Demo saves always use the data folder, even with nextToSave. Example: slot "Slot 1" with
        /// ".tsv" gives "Slot_1.tsv", or "Slot_1.&lt;mod id&gt;.tsv" next to the save.
        /// </summary>
        internal string PathFor(string slotName, bool demo = false)
        {
            return nextToSave && !demo
                ? Path.Combine(SaveSystem.SaveFolder, SafeName(slotName) + "." + Kit.ModId + Extension)
                : Path.Combine(FolderFor(demo), SafeName(slotName) + Extension);
        }

        /// <summary>
        /// Always in the data folder, including with nextToSave, because DeletePendingFiles only
        /// looks there.
        /// </summary>
        private string PendingPathFor(string slotName, bool demo)
        {
            return Path.Combine(FolderFor(demo), SafeName(slotName) + PendingMark + Extension);
        }

        // Names a slot in log messages.
        private static string Describe(string slot, bool demo, bool capital = false)
        {
            return (demo ? capital ? "Demo save slot" : "demo save slot" : capital ? "Save slot" : "save slot")
                + " '" + slot + "'";
        }

        /// <summary>
        /// Example: demo slot "A" with reason "unreadable" gives "demo-A_unreadable"; Archive adds
        /// the stamp and extension.
        /// </summary>
        private static string ArchiveName(string slot, bool demo, string reason)
        {
            return (demo ? DemoMark + "-" : "") + SafeName(slot) + "_" + reason;
        }

        // Letters, digits, '-' and '_' are kept, all other characters become '_'; an empty name
        // becomes "unnamed". Two names that differ only this way share one file.
        internal static string SafeName(string slotName)
        {
            StringBuilder sb = new StringBuilder();
            string n = slotName ?? "";
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                // char.IsLetterOrDigit also keeps non-ASCII letters; example: "My Save!" gives
                // "My_Save_".
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            if (sb.Length == 0) sb.Append("unnamed");
            return sb.ToString();
        }

        private readonly Func<string> serialize;
        private readonly Action<string> deserialize;
        private readonly Action reset;
        private readonly Func<string, string> legacyPayload;
        private readonly bool nextToSave;
        private readonly bool seedFromBase;

        internal string Extension { get; }

        /// <summary>
        /// Set when the slot's file must stay as it is; only the next load or new game clears it.
        /// </summary>
        internal bool Blocked { get; private set; }
        internal bool ForeignFile { get; private set; }   // a file of another play-through is in the slot until the next save

        internal SlotSidecar(string extension, Func<string> serialize, Action<string> deserialize,
            Action reset, Func<string, string> legacyPayload = null, bool nextToSave = false,
            bool seedFromBase = false)
        {
            if (!Kit.IsInitialized)
                throw new InvalidOperationException("Call Kit.Init before creating a SlotSidecar.");
            if (!IsValidExtension(extension))
                throw new ArgumentException("Invalid sidecar extension '" + extension
                    + "': use a dot and letters or digits, e.g. \".tsv\".", "extension");
            // Compared ignoring case, since names differing only in case can name the same file on
            // Windows.
            foreach (SlotSidecar other in all)
                if (string.Equals(other.Extension, extension, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Another sidecar of this mod already uses '" + extension + "'.", "extension");

            Extension = extension;
            this.serialize = serialize;
            this.deserialize = deserialize;
            this.reset = reset;
            this.legacyPayload = legacyPayload;
            this.nextToSave = nextToSave;
            this.seedFromBase = seedFromBase;
            all.Add(this);

            // The hooks are requested once, when the first sidecar is created.
            if (!hooksRequested)
            {
                hooksRequested = true;
                // ApplyHooks is static and serves every sidecar, so it is registered only once.
                Patching.WhenApplied(ApplyHooks);
            }
        }

        // Writes the current data now instead of at the next save. Before the first save of a new
        // game, or while the slot holds another playthrough's file, it goes to a pending file.
        internal bool WriteNow()
        {
            string slot = CurrentSlot;
            if (!HooksActive || Blocked || slot == null || !TrySerialize(slot, out string payload))
                return false;
            // Before the first save the slot's file belongs to the previous playthrough, and a
            // foreign file must stay unchanged until it is archived, so neither may be overwritten
            // here.
            bool pending = UnsavedPlaythrough || ForeignFile;
            string path = pending ? PendingPathFor(slot, CurrentIsDemo) : PathFor(slot, CurrentIsDemo);
            try
            {
                // With seedFromBase an empty payload still leaves a header-only file: SeedFromBase
                // runs only when a slot has no file, so a backup slot with its own empty data is
                // not refilled from its base.
                if (string.IsNullOrEmpty(payload) && seedFromBase && !pending && CurrentPlaythrough != null)
                    SidecarFile.WriteAtomic(path, SidecarFile.Compose("", CurrentPlaythrough));
                else if (string.IsNullOrEmpty(payload))
                    SidecarFile.DeleteFamily(path);
                else
                    SidecarFile.WriteAtomic(path,
                        SidecarFile.Compose(payload, UnsavedPlaythrough ? null : CurrentPlaythrough));
                return true;
            }
            catch (Exception e)
            {
                Kit.Log.LogError("Could not write " + path + ": " + e);
                return false;
            }
        }

        internal static void OnContinueGame(SaveSlotData slotData, GameSave gameSave)
        {
            // Without hooks no file is read; every sidecar only returns to its reset state.
            if (!HooksActive)
            {
                ResetAllInactive();
                return;
            }
            string slot = slotData == null ? "" : slotData.slotName ?? "";
            bool demo = slotData != null && slotData.isDemoSave;
            string playthrough = PlaythroughOf(gameSave);
            // Set before loading, so Loaded handlers and WriteNow see the loaded slot.
            CurrentSlot = slot;
            CurrentIsDemo = demo;
            CurrentPlaythrough = playthrough;
            UnsavedPlaythrough = false;
            Diag.Log(Describe(slot, demo, true) + " is being loaded, playthrough " + (playthrough ?? "unknown") + ".");
            foreach (SlotSidecar b in all) b.Load(slot, demo, playthrough);
        }

        internal static void OnNewGame(string slotName, bool demo)
        {
            if (!HooksActive)
            {
                ResetAllInactive();
                return;
            }
            CurrentSlot = slotName ?? "";
            CurrentIsDemo = demo;
            CurrentPlaythrough = null;
            UnsavedPlaythrough = true;
            Diag.Log("New game on " + Describe(CurrentSlot, demo) + ".");
            foreach (SlotSidecar b in all) b.StartNewGame();
        }

        internal static void OnSaveSucceeded(SaveSlotData slotData, GameSave gameSave)
        {
            if (!HooksActive) return;
            // Compared by reference: a save of any state other than the live game's does not match
            // the data held in memory.
            if (gameSave != null && MainGame.Instance != null
                && gameSave != MainGame.Instance.GameSave)
            {
                Kit.WarnOnce("MelviRix.sidecar.otherSave" + slotData.slotName,
                    "Save slot '" + slotData.slotName
                    + "' was written from another game state than the one being played: " + Kit.Name
                    + "'s data is not written with it.");
                return;
            }
            string slot = slotData.slotName ?? "";
            bool demo = slotData.isDemoSave;
            string playthrough = PlaythroughOf(gameSave);
            // Read before the state below changes; each sidecar needs it to archive the slot's
            // previous file.
            bool firstSave = UnsavedPlaythrough;
            Diag.Log(Describe(slot, demo, true) + " saved, playthrough " + (playthrough ?? "unknown")
                + (firstSave ? ", first save of a new game" : "") + ".");
            foreach (SlotSidecar b in all) b.WriteAfterSave(slot, demo, playthrough, firstSave);
            CurrentSlot = slot;
            CurrentIsDemo = demo;
            CurrentPlaythrough = playthrough;
            UnsavedPlaythrough = false;
        }

        internal static void OnSlotRemoved(SaveSlotData slotData)
        {
            if (!HooksActive || slotData == null) return;
            foreach (SlotSidecar b in all) b.DeleteSlot(slotData.slotName, slotData.isDemoSave);
        }

        // With the hooks inactive nothing is loaded: every sidecar starts from its reset state.
        private static void ResetAllInactive()
        {
            foreach (SlotSidecar b in all)
            {
                b.Blocked = false;
                b.ForeignFile = false;
                b.ResetState();
            }
        }

        private void Load(string slot, bool demo, string playthrough)
        {
            // Flags and data are reset before reading, so a failed or missing file never leaves
            // the previous slot's data loaded.
            Blocked = false;
            ForeignFile = false;
            ResetState();
            // Removes pending files of every slot in both folders, not only this one.
            DeletePendingFilesLogged();
            string path = PathFor(slot, demo);
            try
            {
                // Leftover files of an interrupted write are tried too; candidates that were there
                // but could not be used are collected.
                List<SidecarFile.Content> rejected = new List<SidecarFile.Content>();
                SidecarFile.Content content = SidecarFile.ReadBest(path, legacyPayload, rejected);
                if (content.Kind == SidecarFile.Kind.Newer)
                {
                    Blocked = true; // a sidecar file of an incompatible (newer) mod version: must not be touched
                    Kit.Log.LogWarning(content.Path + " was written by a newer version of " + Kit.Name
                        + ": it stays unchanged and is not used this session.");
                }
                else if (!content.Usable)
                {
                    // An empty rejected list means no file was there at all; only then is a base
                    // slot tried.
                    if (rejected.Count > 0)
                    {
                        // Files exist but none could be used: the damaged content is moved to the
                        // archive folder and the slot starts without it.
                        string moved = SidecarFile.Archive(path, ArchiveFolder,
                            ArchiveName(slot, demo, "unreadable"), ArchiveKeep, legacyPayload);
                        Kit.Log.LogWarning(Path.GetFileName(path)
                            + " for " + Describe(slot, demo)
                            + " is damaged (" + rejected[0].Kind + "); moved it to " + moved
                            + " and started without it.");
                    }
                    else
                    {
                        Diag.Log("No " + Extension + " file for " + Describe(slot, demo) + ".");
                        SeedFromBase(slot, demo, playthrough);
                    }
                }
                else if (CheckPlaythrough && content.Playthrough != null && playthrough != null
                    && content.Playthrough != playthrough)
                {
                    ForeignFile = true;
                    Kit.Log.LogWarning(Path.GetFileName(path) + " belongs to another playthrough than "
                        + Describe(slot, demo) + ": started without it. It stays unchanged until this"
                        + " game is saved into the slot, then it is moved to the archive.");
                }
                else
                {
                    try { deserialize(content.Payload); }
                    catch (Exception e)
                    {
                        ResetState();
                        Blocked = true; // must not be touched: its bytes may still parse differently with a newer version
                        Kit.Log.LogError("Could not read " + content.Path + ": it stays unchanged, and "
                            + Kit.Name + " writes no " + Extension + " data for this playthrough this session. "
                            + e);
                    }
                    // The data came from the .tmp or .bak; the next save writes the main file
                    // again.
                    if (!Blocked && content.Path != path)
                        Kit.Log.LogWarning("Recovered " + Path.GetFileName(path) + " for "
                            + Describe(slot, demo) + " from " + Path.GetFileName(content.Path) + ".");
                    if (!Blocked && content.Kind == SidecarFile.Kind.Legacy)
                        Kit.Log.LogInfo(Path.GetFileName(path)
                            + " is in an older format; it is rewritten at the next save.");
                }
            }
            catch (Exception e)
            {
                ResetState();
                Blocked = true; // must not be touched: it may be locked by antivirus right now and read fine later
                Kit.Log.LogError("Could not load " + path + ": it stays unchanged, and " + Kit.Name
                    + " writes no " + Extension + " data for this playthrough this session. " + e);
            }
            // Raised on every path, including blocked and failed loads, after the state has been
            // reset or loaded.
            Raise(() => { Loaded?.Invoke(slot); }, "Loaded");
        }

        // No file of its own yet: a backup slot (the name with a trailing _backup_<n>) starts from
        // the file of its base slot when that file is of the same playthrough. The next save writes
        // it under this slot's name; the base slot's own file stays as it is.
        private void SeedFromBase(string slot, bool demo, string playthrough)
        {
            // Needs a known playthrough: a base file without one never equals it, so legacy files
            // never seed a backup slot.
            if (!seedFromBase || !CheckPlaythrough || playthrough == null) return;
            try
            {
                string baseSlot = slot;
                Match m;
                SidecarFile.Content content;
                // Backup names can chain (<name>_backup_1_backup_2); the first base slot that has
                // a file of its own is the one used.
                do
                {
                    // The greedy group strips only the last suffix: "a_backup_1_backup_2" tries
                    // "a_backup_1", then "a". PathFor sanitizes each name.
                    m = BackupName.Match(baseSlot);
                    if (!m.Success) return;
                    baseSlot = m.Groups[1].Value;
                    content = SidecarFile.ReadBest(PathFor(baseSlot, demo), legacyPayload);
                } while (content.Kind == SidecarFile.Kind.Missing);
                if (!content.Usable || content.Playthrough != playthrough) return;
                try
                {
                    deserialize(content.Payload);
                    Kit.Log.LogInfo(Describe(slot, demo, true) + " has no " + Extension
                        + " file of its own yet: started from " + Path.GetFileName(content.Path)
                        + " (its base slot, same playthrough). It is written under this slot's name"
                        + " at its next save.");
                }
                catch (Exception e)
                {
                    ResetState();
                    Kit.Log.LogWarning("Could not start " + Describe(slot, demo) + " from "
                        + Path.GetFileName(content.Path) + ": started without it. " + e.Message);
                }
            }
            catch (Exception e)
            {
                Kit.Log.LogWarning("Looking for the base slot's " + Extension + " file failed: started without one. " + e.Message);
            }
        }

        private void StartNewGame()
        {
            // The flags and data are cleared here as on load, so the new game starts without the
            // previous slot's state.
            Blocked = false; // a fresh start may clear a transient file problem
            ForeignFile = false;
            ResetState();
            DeletePendingFilesLogged(); // leftovers of an aborted game
            Raise(() => { NewGameStarted?.Invoke(); }, "NewGameStarted");
        }

        // Only reached with hooks active.
        private void WriteAfterSave(string slot, bool demo, string playthrough, bool firstSave)
        {
            // A blocked sidecar writes nothing until the next load or new game clears the flag.
            if (Blocked)
            {
                Kit.WarnOnce("MelviRix.sidecar.blocked" + Extension,
                    "Not writing " + Kit.Name + "'s " + Extension + " data: its file could not be read at load"
                    + " (see above) and stays unchanged.");
                return;
            }
            // Serialized before the file is replaced: a broken serialize should not cost the
            // previous data.
            if (!TrySerialize(slot, out string payload)) return;

            string path = PathFor(slot, demo);
            // A file of a different play-through may be on disk (a first save over a slot, or a
            // slot holding another playthrough's file): it goes to the archive folder, stamped.
            bool foreign = firstSave || ForeignFile;
            // A failure to archive is only logged; the write below then replaces the old file,
            // which survives as .bak.
            ArchiveBeforeWrite(path, slot, demo, playthrough, firstSave);
            try
            {
                // A header-only file instead of a delete, for the same reason as in WriteNow.
                if (string.IsNullOrEmpty(payload) && seedFromBase && playthrough != null)
                    SidecarFile.WriteAtomic(path, SidecarFile.Compose("", playthrough));
                else if (string.IsNullOrEmpty(payload))
                    SidecarFile.DeleteFamily(path);
                else
                    SidecarFile.WriteAtomic(path, SidecarFile.Compose(payload, playthrough));
            }
            catch (Exception e)
            {
                Kit.Log.LogError("Could not write " + path + " for this save: " + e);
                return;
            }
            // Cleared only after the write succeeded, so a failed write keeps later WriteNow calls
            // on the pending file.
            ForeignFile = false;
            // The slot's file now holds this playthrough: pending files are no longer needed.
            if (foreign) DeletePendingFilesLogged();
            Raise(() => { Saved?.Invoke(slot); }, "Saved");
        }

        // Before the first save of a new game, and whenever a slot's file is damaged, of a newer
        // format or of another play-through: the existing one is archived as is.
        private void ArchiveBeforeWrite(string path, string slot, bool demo, string playthrough, bool firstSave)
        {
            try
            {
                string reason;
                // On a first save the file is archived without being read, whatever playthrough it
                // holds.
                if (firstSave) reason = "previous-playthrough";
                else
                {
                    // Leftovers of an interrupted write count too.
                    List<SidecarFile.Content> rejected = new List<SidecarFile.Content>();
                    SidecarFile.Content old = SidecarFile.ReadBest(path, legacyPayload, rejected);
                    reason = old.Kind == SidecarFile.Kind.Newer
                        ? "newer-format"
                        : !old.Usable && rejected.Count > 0
                            ? "unreadable"
                            : CheckPlaythrough && playthrough != null && old.Playthrough != null
                                && old.Playthrough != playthrough
                                    ? "other-playthrough"
                                    : null;
                }
                // A file of this playthrough, or one without an id, is simply replaced.
                if (reason == null) return;
                string moved = SidecarFile.Archive(path, ArchiveFolder, ArchiveName(slot, demo, reason),
                    ArchiveKeep, legacyPayload);
                if (moved != null)
                    Kit.Log.LogInfo(firstSave
                        ? "New playthrough on " + Describe(slot, demo) + ": moved the previous "
                            + Path.GetFileName(path) + " to " + moved + "."
                        : Describe(slot, demo, true) + " now holds this playthrough: moved its previous "
                            + Path.GetFileName(path) + " (" + reason + ") to " + moved + ".");
            }
            catch (Exception e)
            {
                Kit.Log.LogWarning("Could not move the previous " + Path.GetFileName(path) + " of "
                    + Describe(slot, demo)
                    + " to the archive; it is replaced by this save's data: " + e.Message);
            }
        }

        private void DeleteSlot(string slotName, bool demo)
        {
            string path = PathFor(slotName, demo);
            try
            {
                // Checked before deleting, only to decide whether to log.
                bool had = File.Exists(path) || File.Exists(path + ".tmp") || File.Exists(path + ".bak");
                SidecarFile.DeleteFamily(path);
                // Pending files of the removed slot go too.
                SidecarFile.DeleteFamily(PendingPathFor(slotName, demo));
                if (had) Kit.Log.LogInfo(Describe(slotName ?? "", demo, true) + " was deleted: removed "
                    + Path.GetFileName(path) + ".");
            }
            catch (Exception e)
            {
                Kit.Log.LogError("Could not remove " + path + " of the deleted "
                    + Describe(slotName ?? "", demo) + ": " + e.Message);
            }
        }

        private void DeletePendingFilesLogged()
        {
            try { DeletePendingFiles(FolderFor(false)); DeletePendingFiles(FolderFor(true)); }
            catch (Exception e)
            {
                Kit.Log.LogError("Could not remove old pending " + Extension + " files: " + e.Message);
            }
        }

        // Pending files, their leftover write files and their leftover backups are removed together.
        private void DeletePendingFiles(string folder)
        {
            if (!Directory.Exists(folder)) return;
            string mark = PendingMark + Extension; // "<name>.pending<extension>[.tmp|.bak]"
            HashSet<string> bases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The pattern also matches the family's .tmp and .bak files, and their names are cut
            // back to the pending file's name.
            foreach (string f in Directory.GetFiles(folder, "*" + mark + "*"))
            {
                string baseName = f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                    ? f.Substring(0, f.Length - 4) : f;
                // Skips files where the mark sits in the middle of the name; the set keeps each
                // family from being deleted twice.
                if (baseName.EndsWith(mark, StringComparison.OrdinalIgnoreCase)) bases.Add(baseName);
            }
            foreach (string b in bases) SidecarFile.DeleteFamily(b);
        }

        private bool TrySerialize(string slot, out string payload)
        {
            try
            {
                // A null payload counts as empty: the file is deleted, or written header-only with
                // seedFromBase.
                payload = serialize();
                // A payload line starting with the header marker would read back as a damaged
                // file on every later load; keeps the previous file instead of producing one.
                if (payload != null && (payload.StartsWith(HeaderMark, StringComparison.Ordinal)
                    || payload.Contains("\n" + HeaderMark)))
                {
                    Kit.Log.LogError(Kit.Name + "'s " + Extension + " data has a line starting with \""
                        + HeaderMark + "\" (escape it in the mod): its file stays as it was.");
                    payload = null;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                payload = null;
                Kit.Log.LogError("Could not collect " + Kit.Name + "'s " + Extension + " data for save"
                    + " slot '" + slot + "': its file stays as it was. " + e);
                return false;
            }
        }

        private void ResetState()
        {
            // A failing reset is only logged, so the remaining sidecars in the loop still load or
            // reset.
            try { reset(); }
            catch (Exception e) { Kit.Log.LogError("Resetting " + Kit.Name + "'s " + Extension + " data failed: " + e); }
        }

        private static void Raise(System.Action raise, string eventName)
        {
            // A failing handler is only logged, so the other sidecars are still processed.
            try { raise(); }
            catch (Exception e) { Kit.Log.LogError("A SlotSidecar." + eventName + " handler failed: " + e); }
        }

        private static bool IsValidExtension(string extension)
        {
            if (extension == null || extension.Length < 2 || extension[0] != '.') return false;
            for (int i = 1; i < extension.Length; i++)
                if (!char.IsLetterOrDigit(extension[i])) return false;
            string lower = extension.ToLowerInvariant();
            // ".tmp" and ".bak" would clash with the leftover and backup names, and ".pending"
            // with the pending mark.
            return lower != ".tmp" && lower != ".bak" && lower != PendingMark && lower != ".info";
        }

        private static string PlaythroughOf(GameSave gameSave)
        {
            // The playthrough id is the unique id of the save's inventory data; a save without it
            // has none, and the playthrough checks are skipped for it.
            try
            {
                // Any missing link in the chain yields null; an exception from a getter is caught
                // below.
                string id = gameSave?.playerData?.inventory?.Data?.UniqueId?.Id;
                if (!string.IsNullOrEmpty(id)) return id;
            }
            catch (Exception e) { Kit.WarnOnce("MelviRix.playthrough.error", "Could not read the playthrough id: " + e.Message); }
            // Reached on failure as well as on a missing id.
            Kit.InfoOnce("MelviRix.playthrough",
                "The save has no playthrough id: per-save files are not checked against it this session.");
            return null;
        }

        private static void ApplyHooks(HarmonyLib.Harmony harmony)
        {
            bool save = Patching.TryApply(harmony, typeof(SidecarSaveHook));
            bool load = Patching.TryApply(harmony, typeof(SidecarLoadHook));
            bool newGame = Patching.TryApply(harmony, typeof(SidecarNewGameHook));
            bool remove = Patching.TryApply(harmony, typeof(SidecarRemoveHook));
            // The remove hook is optional: without it, files of deleted slots simply stay.
            HooksActive = save && load && newGame;
            if (!HooksActive)
            {
                Kit.Log.LogError(Kit.Name + "'s per-save data can't follow the game's saves this session:"
                    + " nothing is loaded or written, and the files in " + Kit.DataFolder
                    + " stay unchanged.");
                return;
            }
            if (!remove)
                Kit.Log.LogWarning(Kit.Name + ": files of save slots deleted in the menu are not removed"
                    + " this session.");
        }
    }

    // Wraps the save's success callback, so the data is written only after the game's save succeeded.
    [KitHook]
    [HarmonyPatch(typeof(SaveSystem), "Save")]
    internal static class SidecarSaveHook
    {
        private static void Prefix(SaveSlotData slotData, GameSave gameSave, ref Action callbackSuccessful)
        {
            // With the hooks inactive the game's callback is left as is.
            if (slotData == null || !SlotSidecar.HooksActive) return;
            Action original = callbackSuccessful;
            callbackSuccessful = () =>
            {
                // The game's own callback always runs after the sidecar write, even when that
                // write throws.
                try { SlotSidecar.OnSaveSucceeded(slotData, gameSave); }
                catch (Exception e) { Kit.Log.LogError("Could not write " + Kit.Name + "'s per-save data: " + e); }
                original?.Invoke();
            };
        }
    }

    // Runs before a saved game is continued.
    [KitHook]
    [HarmonyPatch(typeof(MainGame), "ContinueGame")]
    internal static class SidecarLoadHook
    {
        private static void Prefix(SaveSlotData saveSlotData, GameSave gameSave)
        {
            try { SlotSidecar.OnContinueGame(saveSlotData, gameSave); }
            catch (Exception e) { Kit.Log.LogError("Could not load " + Kit.Name + "'s per-save data: " + e); }
        }
    }

    // Runs before a new game is created and started.
    [KitHook]
    [HarmonyPatch(typeof(MainGame), "CreateGameSaveAndStart")]
    internal static class SidecarNewGameHook
    {
        private static void Prefix(MainGame __instance)
        {
            try
            {
                SaveSlotData slot = __instance.SaveSlotData;
                // A missing slot gives an empty slot name.
                SlotSidecar.OnNewGame(slot == null ? null : slot.slotName, slot != null && slot.isDemoSave);
            }
            catch (Exception e) { Kit.Log.LogError("Could not reset " + Kit.Name + "'s per-save data for the new game: " + e); }
        }
    }

    // Runs after a save slot was removed successfully.
    [KitHook]
    [HarmonyPatch(typeof(SaveSystem), "Remove")]
    internal static class SidecarRemoveHook
    {
        private static void Postfix(SaveSlotData slotData, bool __result)
        {
            // A failed removal leaves the slot in place, so its files stay too.
            if (!__result) return;
            try { SlotSidecar.OnSlotRemoved(slotData); }
            catch (Exception e) { Kit.Log.LogError("Could not remove " + Kit.Name + "'s files of the deleted save: " + e); }
        }
    }
}
