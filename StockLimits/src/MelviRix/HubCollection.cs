/*
 * Loads a Steam Workshop collection through two asynchronous Steam queries and offers its items to
 * the mod listing, with subscribe, unsubscribe and page-opening actions. EnsureLoaded sends the
 * collection query. Its handler OnCollection reads the child ids and sends a details query. That
 * query's handler OnDetails refills the shared item list, sorts it by name and sets State to
 * Loaded. Load results, failures, subscribe results and subscription notices for listed items
 * raise Changed so the page can redraw. A failed attempt, or one made without Steam, leaves State
 * at Failed or NoSteam, so the next EnsureLoaded call tries again. Loaded and LoaderHasCopy match
 * items against plugins that BepInEx has loaded and against folders on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelviRix
{
    internal sealed class CollectionItem
    {
        internal CollectionItem(ulong id, string title, int nexusId)
        {
            Id = id;
            Title = title;
            NexusId = nexusId;
            // Splits at the first " - ": "Stock Limits - More shelves" gives Name "Stock Limits"
            // and Subtitle "More shelves". A title without the separator, or one that starts with
            // it (index 0), keeps the whole trimmed title as Name and an empty Subtitle.
            var split = title.IndexOf(" - ", StringComparison.Ordinal);
            Name = split > 0 ? title.Substring(0, split).Trim() : title.Trim();
            Subtitle = split > 0 ? title.Substring(split + 3).Trim() : "";
        }

        /// <summary>
        /// The Workshop published file id, used to match Steam notices and item state and to name
        /// the item's loader subfolder.
        /// </summary>
        internal ulong Id { get; }
        internal string Title { get; }
        /// <summary>The bare mod name: the title before the first " - ".</summary>
        internal string Name { get; }
        /// <summary>The title after the first " - ", or "".</summary>
        internal string Subtitle { get; }
        /// <summary>This mod's Nexus Mods page id, or 0. Read from the item's metadata ("nexus=N;").</summary>
        internal int NexusId { get; }
    }

    /// <summary>
    /// Reads the project's Steam Workshop collection for the Collection page of the in-game mod listing,
    /// and subscribes to, unsubscribes from and opens the pages of its items.
    /// </summary>
    internal static class HubCollection
    {
        /// <summary>The project's Steam Workshop collection.</summary>
        internal const ulong CollectionId = 3809885473UL;
        /// <summary>The plugin folder Workshop items are copied into, one subfolder per item id.</summary>
        internal const string LoaderFolder = "_GK2Collection";
        /// <summary>The game's Nexus Mods page prefix for a mod, and the project's profile listing.</summary>
        internal const string NexusModUrl = "https://www.nexusmods.com/graveyardkeeper2/mods/";
        internal const string NexusAllUrl = "https://www.nexusmods.com/profile/Melletor/mods?gameId=10208";

        /// <summary>
        /// EnsureLoaded stops only on Loading and Loaded, so NotLoaded, Failed and NoSteam all lead
        /// to a new attempt.
        /// </summary>
        internal enum Status { NotLoaded, Loading, Loaded, Failed, NoSteam }

        /// <summary>
        /// Each call result is created once and reused. Set hands it the pending Steam call for one
        /// step, and its handler runs when that call completes.
        /// </summary>
        private static CallResult<SteamUGCQueryCompleted_t> collectionQuery;
        private static CallResult<SteamUGCQueryCompleted_t> detailsQuery;
        private static CallResult<RemoteStorageSubscribePublishedFileResult_t> subscribeResult;
        private static CallResult<RemoteStorageUnsubscribePublishedFileResult_t> unsubscribeResult;
        /// <summary>
        /// These notices fire for any item; Notify passes on only those for items in the loaded
        /// list.
        /// </summary>
        private static Callback<RemoteStoragePublishedFileSubscribed_t> subscribedCallback;
        private static Callback<RemoteStoragePublishedFileUnsubscribed_t> unsubscribedCallback;
        /// <summary>
        /// Filled only by OnDetails and cleared just before each fill, so it stays empty until a
        /// details query succeeds.
        /// </summary>
        private static readonly List<CollectionItem> items = new List<CollectionItem>();

        internal static Status State { get; private set; } = Status.NotLoaded;
        internal static IReadOnlyList<CollectionItem> Items => items;
        /// <summary>
        /// Raised from inside Steam result handlers, not from EnsureLoaded or Subscribe directly.
        /// </summary>
        internal static event Action Changed;

        /// <summary>
        /// False while Time.frameCount is still 0 or the game's Steam wrapper is not initialized;
        /// the Steam calls in this class are gated on it.
        /// </summary>
        internal static bool SteamReady => Time.frameCount > 0 && SteamManager.Initialized;
        /// <summary>
        /// Checks only that the folder exists, not what it holds.
        /// </summary>
        internal static bool LoaderInstalled => Directory.Exists(Path.Combine(Paths.PluginPath, LoaderFolder));

        /// <summary>Queries the collection unless it is loading or loaded; safe to call every draw.</summary>
        internal static void EnsureLoaded()
        {
            if (State == Status.Loading || State == Status.Loaded) return;
            // Without Steam nothing is sent, logged or announced; State just becomes NoSteam.
            if (!SteamReady) { State = Status.NoSteam; return; }
            try
            {
                // The subscription notices are hooked before the first query; HookCallbacks
                // creates them only once.
                HookCallbacks();
                // Asks for the collection item itself; SetReturnChildren makes its result carry
                // the ids of the items it contains.
                var query = SteamUGC.CreateQueryUGCDetailsRequest(new[] { new PublishedFileId_t(CollectionId) }, 1);
                if (query == UGCQueryHandle_t.Invalid) { Fail("the collection query could not be created"); return; }
                SteamUGC.SetReturnChildren(query, true);
                // Steam may answer from a cached response up to 300 seconds old.
                SteamUGC.SetAllowCachedResponse(query, 300);
                if (collectionQuery == null) collectionQuery = CallResult<SteamUGCQueryCompleted_t>.Create(OnCollection);
                collectionQuery.Set(SteamUGC.SendQueryUGCRequest(query));
                // State becomes Loading only after the query has been sent, so an exception above
                // goes through Fail and stays retryable.
                State = Status.Loading;
            }
            catch (Exception e) { Fail(e.Message); }
        }

        private static void OnCollection(SteamUGCQueryCompleted_t result, bool ioFailure)
        {
            // The finally block releases the query handle on every path, including early returns
            // and exceptions, after any follow-up query has been sent.
            try
            {
                // The collection must come back as result 0. An error, an I/O failure, an empty
                // result or an unreadable entry fails the whole load.
                if (ioFailure || result.m_eResult != EResult.k_EResultOK || result.m_unNumResultsReturned == 0
                    || !SteamUGC.GetQueryUGCResult(result.m_handle, 0, out var collection))
                {
                    Fail("collection query: " + result.m_eResult + (ioFailure ? ", I/O failure" : "")); return;
                }

                var childIds = new PublishedFileId_t[collection.m_unNumChildren];
                // A collection with no children is treated as a failure rather than loaded as an
                // empty list.
                if (childIds.Length == 0 || !SteamUGC.GetQueryUGCChildren(result.m_handle, 0, childIds, (uint)childIds.Length))
                { Fail("the collection has no readable items"); return; }

                var query = SteamUGC.CreateQueryUGCDetailsRequest(childIds, (uint)childIds.Length);
                if (query == UGCQueryHandle_t.Invalid) { Fail("the details query could not be created"); return; }
                SteamUGC.SetAllowCachedResponse(query, 300);
                // Metadata is requested so that OnDetails can read each item's Nexus id.
                SteamUGC.SetReturnMetadata(query, true);
                if (detailsQuery == null) detailsQuery = CallResult<SteamUGCQueryCompleted_t>.Create(OnDetails);
                // State stays Loading until OnDetails runs.
                detailsQuery.Set(SteamUGC.SendQueryUGCRequest(query));
            }
            catch (Exception e) { Fail(e.Message); }
            finally { SteamUGC.ReleaseQueryUGCRequest(result.m_handle); }
        }

        private static void OnDetails(SteamUGCQueryCompleted_t result, bool ioFailure)
        {
            try
            {
                if (ioFailure || result.m_eResult != EResult.k_EResultOK)
                { Fail("details query: " + result.m_eResult + (ioFailure ? ", I/O failure" : "")); return; }

                // Earlier items are discarded only once a successful details result has arrived.
                items.Clear();
                for (uint i = 0; i < result.m_unNumResultsReturned; i++)
                {
                    // Items that fail on their own or have no title are skipped, so the list can
                    // be shorter than the collection.
                    if (!SteamUGC.GetQueryUGCResult(result.m_handle, i, out var details)
                        || details.m_eResult != EResult.k_EResultOK || string.IsNullOrEmpty(details.m_rgchTitle)) continue;
                    // Reads up to 5000 characters of metadata. Unreadable metadata becomes "",
                    // which ParseNexusId turns into 0.
                    var meta = SteamUGC.GetQueryUGCMetadata(result.m_handle, i, out var metadata, 5000) ? metadata : "";
                    items.Add(new CollectionItem(details.m_nPublishedFileId.m_PublishedFileId, details.m_rgchTitle, ParseNexusId(meta)));
                }
                // Sorting is by Name without case, so the listing does not follow the collection's
                // own order.
                items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
                State = Status.Loaded;
                Diag.Log("Hub collection: " + items.Count + " mod(s) from the Workshop collection: "
                    + string.Join(", ", items.ConvertAll(i => i.Name + " (Nexus " + i.NexusId + ")")) + ".");
                Changed?.Invoke();
            }
            catch (Exception e) { Fail(e.Message); }
            finally { SteamUGC.ReleaseQueryUGCRequest(result.m_handle); }
        }

        private static void Fail(string why)
        {
            // The item list is left as it was. Changed lets the page show the failure, and the
            // message promises a retry on the next open.
            State = Status.Failed;
            Kit.Log.LogWarning("The mod hub could not load the Keeper's Lantern collection from the Steam Workshop: "
                + why + ". It tries again the next time the page opens.");
            Changed?.Invoke();
        }

        private static void HookCallbacks()
        {
            subscribedCallback ??= Callback<RemoteStoragePublishedFileSubscribed_t>.Create(r => Notify(r.m_nPublishedFileId.m_PublishedFileId));
            unsubscribedCallback ??= Callback<RemoteStoragePublishedFileUnsubscribed_t>.Create(r => Notify(r.m_nPublishedFileId.m_PublishedFileId));
        }

        private static void Notify(ulong id)
        {
            // Ids of items that are not listed are ignored. Before loading the list is empty, so
            // nothing is raised.
            if (items.Exists(i => i.Id == id)) Changed?.Invoke();
        }

        internal static bool IsSubscribed(ulong id)
        {
            // GetItemState returns a bit set, and only the subscribed bit is tested. An exception
            // or a missing Steam counts as not subscribed.
            try { return SteamReady && (SteamUGC.GetItemState(new PublishedFileId_t(id)) & (uint)EItemState.k_EItemStateSubscribed) != 0; }
            catch (Exception) { return false; }
        }

        /// <summary>Subscribes/unsubscribes one of the collection's items; the outcome arrives through the call results.</summary>
        internal static bool Subscribe(ulong id, bool subscribe)
        {
            // Only items of the loaded collection can be changed. False means no request was made;
            // true only means the request was sent.
            if (!SteamReady || !items.Exists(i => i.Id == id)) return false;
            try
            {
                var fileId = new PublishedFileId_t(id);
                var call = subscribe ? SteamUGC.SubscribeItem(fileId) : SteamUGC.UnsubscribeItem(fileId);
                // An invalid call handle means Steam did not accept the request.
                if (call == SteamAPICall_t.Invalid) return false;
                if (subscribe)
                {
                    // One call result per direction is created lazily; Done logs a failure and
                    // raises Changed in both directions.
                    subscribeResult ??= CallResult<RemoteStorageSubscribePublishedFileResult_t>.Create(
                        (r, io) => Done("subscribe", r.m_nPublishedFileId.m_PublishedFileId, r.m_eResult, io));
                    subscribeResult.Set(call);
                }
                else
                {
                    unsubscribeResult ??= CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.Create(
                        (r, io) => Done("unsubscribe", r.m_nPublishedFileId.m_PublishedFileId, r.m_eResult, io));
                    unsubscribeResult.Set(call);
                }
                Kit.Log.LogInfo("Mod hub: " + (subscribe ? "subscribing to" : "unsubscribing from") + " Workshop item " + id + ".");
                return true;
            }
            catch (Exception e) { Kit.Log.LogWarning("Mod hub: " + (subscribe ? "subscribing" : "unsubscribing") + " failed: " + e.Message); return false; }
        }

        private static void Done(string what, ulong id, EResult result, bool ioFailure)
        {
            // A failure is only logged. Changed is raised either way, so the page reads
            // IsSubscribed again.
            if (ioFailure || result != EResult.k_EResultOK)
                Kit.Log.LogWarning("Mod hub: " + what + " of Workshop item " + id + " failed (" + result + (ioFailure ? ", I/O failure" : "") + ").");
            Changed?.Invoke();
        }

        /// <summary>A metadata string is "nexus=N;", optionally ahead of free text. Zero when there is none.</summary>
        internal static int ParseNexusId(string meta)
        {
            // Each ';'-separated part is trimmed and checked, and the first valid one wins.
            // "nexus=123; notes" gives 123, while "nexus=0" and "nexus=abc" are skipped.
            foreach (var part in meta.Split(';'))
            {
                var token = part.Trim();
                if (token.StartsWith("nexus=", StringComparison.Ordinal) && int.TryParse(token.Substring(6), out var id) && id > 0)
                    return id;
            }

            // Also reached for "", whose single empty part matches nothing.
            return 0;
        }

        /// <summary>Opens a Nexus page in the default browser and logs the address.</summary>
        internal static void OpenNexus(string url)
        {
            Kit.Log.LogInfo("Mod hub: opening " + url);
            Application.OpenURL(url);
        }

        /// <summary>Opens a Workshop item's page: in the Steam overlay when it is enabled, else in the default browser.</summary>
        internal static void OpenPage(ulong id)
        {
            var url = "https://steamcommunity.com/sharedfiles/filedetails/?id=" + id;
            // Any exception from the overlay calls falls through to the default browser below.
            try { if (SteamReady && SteamUtils.IsOverlayEnabled()) { SteamFriends.ActivateGameOverlayToWebPage(url); return; } }
            catch (Exception) { /* fall through to the default browser */ }
            Application.OpenURL(url);
        }

        /// <summary>
        /// Finds the loaded "fenvera." plugin copied from this item's folder in the loader folder, and one with the
        /// item's mod name loaded from anywhere else (a manual install).
        /// </summary>
        internal static void Loaded(CollectionItem item, out PluginInfo fromSteam, out PluginInfo manual)
        {
            fromSteam = null;
            manual = null;
            // Separators on both sides keep item 123 from matching a folder named 1234, as in
            // "/_GK2Collection/123/" on Unix.
            var copyFolder = Path.DirectorySeparatorChar + LoaderFolder + Path.DirectorySeparatorChar + item.Id + Path.DirectorySeparatorChar;
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                // Only loaded plugins with a "fenvera." GUID and a known location are considered.
                if (plugin?.Metadata == null || !plugin.Metadata.GUID.StartsWith("fenvera.", StringComparison.Ordinal) || plugin.Location == null) continue;
                // Slashes are converted to the platform separator before the case-insensitive
                // search. A plugin under the item's folder becomes fromSteam; otherwise a plugin
                // whose name equals the item's Name becomes manual. Later matches overwrite
                // earlier ones.
                if (plugin.Location.Replace('/', Path.DirectorySeparatorChar).IndexOf(copyFolder, StringComparison.OrdinalIgnoreCase) >= 0) fromSteam = plugin;
                else if (string.Equals(plugin.Metadata.Name, item.Name, StringComparison.OrdinalIgnoreCase)) manual = plugin;
            }
        }

        /// <summary>
        /// True as soon as the item's subfolder exists, whether or not a plugin from it was loaded;
        /// Loaded tells those cases apart.
        /// </summary>
        internal static bool LoaderHasCopy(ulong id)
            => Directory.Exists(Path.Combine(Path.Combine(Paths.PluginPath, LoaderFolder), id.ToString()));
    }
}
