// Stand-in for Steamworks.NET, a host service: it answers from what a run put into it. The Workshop is
// SteamUGC.Items (items with title, metadata, children and subscription); user stats, overlay and Big Picture
// are plain fields. Call results and callbacks are delivered by SteamAPI.RunCallbacks, which Engine.Step runs
// at the start of every frame, so an answer arrives on the frame after the call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2, k_EResultFileNotFound = 9 }

    [Flags]
    public enum EItemState { k_EItemStateNone = 0, k_EItemStateSubscribed = 1 }

    public enum EGamepadTextInputMode { k_EGamepadTextInputModeNormal, k_EGamepadTextInputModePassword }
    public enum EGamepadTextInputLineMode { k_EGamepadTextInputLineModeSingleLine, k_EGamepadTextInputLineModeMultipleLines }

    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;
        public PublishedFileId_t(ulong value) { m_PublishedFileId = value; }
    }

    public struct UGCQueryHandle_t : IEquatable<UGCQueryHandle_t>
    {
        public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t(ulong.MaxValue);
        public ulong m_UGCQueryHandle;
        public UGCQueryHandle_t(ulong value) { m_UGCQueryHandle = value; }
        public static bool operator ==(UGCQueryHandle_t a, UGCQueryHandle_t b) => a.m_UGCQueryHandle == b.m_UGCQueryHandle;
        public static bool operator !=(UGCQueryHandle_t a, UGCQueryHandle_t b) => !(a == b);
        public bool Equals(UGCQueryHandle_t o) => this == o;
        public override bool Equals(object o) => o is UGCQueryHandle_t h && this == h;
        public override int GetHashCode() => m_UGCQueryHandle.GetHashCode();
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall == b.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) => !(a == b);
        public bool Equals(SteamAPICall_t o) => this == o;
        public override bool Equals(object o) => o is SteamAPICall_t c && this == c;
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
    }

    public struct SteamUGCQueryCompleted_t
    {
        public UGCQueryHandle_t m_handle;
        public EResult m_eResult;
        public uint m_unNumResultsReturned;
    }

    public struct SteamUGCDetails_t
    {
        public PublishedFileId_t m_nPublishedFileId;
        public EResult m_eResult;
        public string m_rgchTitle;
        public uint m_unNumChildren;
    }

    public struct RemoteStorageSubscribePublishedFileResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; }
    public struct RemoteStorageUnsubscribePublishedFileResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; }
    public struct RemoteStoragePublishedFileSubscribed_t { public PublishedFileId_t m_nPublishedFileId; }
    public struct RemoteStoragePublishedFileUnsubscribed_t { public PublishedFileId_t m_nPublishedFileId; }
    public struct GamepadTextInputDismissed_t { public bool m_bSubmitted; public uint m_unSubmittedText; }

    public static class SteamAPI
    {
        private static ulong lastCall;
        private static readonly List<(ulong call, object result)> finished = new List<(ulong, object)>();
        private static readonly List<object> posted = new List<object>();
        internal static readonly Dictionary<ulong, Action<object>> waiting = new Dictionary<ulong, Action<object>>();
        internal static readonly List<Action<object>> listeners = new List<Action<object>>();

        /// <summary>A call that has its answer ready for the next RunCallbacks.</summary>
        internal static SteamAPICall_t Finish(object result)
        {
            finished.Add((++lastCall, result));
            return new SteamAPICall_t(lastCall);
        }

        internal static void Post(object callback) => posted.Add(callback);

        /// <summary>Hands the finished calls to their CallResult and the posted callbacks to every Callback of their type.</summary>
        public static void RunCallbacks()
        {
            var calls = finished.ToArray();
            var callbacks = posted.ToArray();
            finished.Clear();
            posted.Clear();
            foreach (var (call, result) in calls)
                if (waiting.TryGetValue(call, out Action<object> receive)) { waiting.Remove(call); receive(result); }
            foreach (object callback in callbacks)
                foreach (Action<object> listen in listeners.ToArray()) listen(callback);
        }
    }

    public sealed class CallResult<T> where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate func;
        private ulong call;

        public static CallResult<T> Create(APIDispatchDelegate func) => new CallResult<T> { func = func };

        /// <summary>Waits for the call; a second Set drops the call set before.</summary>
        public void Set(SteamAPICall_t hAPICall)
        {
            SteamAPI.waiting.Remove(call);
            call = hAPICall.m_SteamAPICall;
            // The delegate always gets bIOFailure as false here; in Steamworks.NET it can be true
            // when the call fails.
            SteamAPI.waiting[call] = result => func?.Invoke((T)result, false);
        }
    }

    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        public static Callback<T> Create(DispatchDelegate func)
        {
            // The listener stays registered for the rest of the run; the returned object has no
            // link to it and cannot remove it.
            SteamAPI.listeners.Add(o => { if (o is T t) func(t); });
            return new Callback<T>();
        }
    }

    /// <summary>A Workshop item as a run puts it into SteamUGC.Items.</summary>
    public sealed class WorkshopItem
    {
        public string Title = "";
        public string Metadata = "";
        public List<ulong> Children = new List<ulong>();
        public bool Subscribed;
    }

    public static class SteamUGC
    {
        /// <summary>The Workshop by item id.</summary>
        public static readonly Dictionary<ulong, WorkshopItem> Items = new Dictionary<ulong, WorkshopItem>();
        /// <summary>What every query answers with; set another to make queries fail.</summary>
        public static EResult QueryResult = EResult.k_EResultOK;

        private sealed class Query { internal ulong[] ids; internal bool children, metadata; }
        private static readonly Dictionary<ulong, Query> queries = new Dictionary<ulong, Query>();
        private static ulong lastHandle;

        /// <summary>The queries created and not released yet.</summary>
        public static int OpenQueries => queries.Count;

        public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] pvecPublishedFileID, uint unNumPublishedFileIDs)
        {
            var ids = new ulong[unNumPublishedFileIDs];
            for (int i = 0; i < ids.Length; i++) ids[i] = pvecPublishedFileID[i].m_PublishedFileId;
            queries[++lastHandle] = new Query { ids = ids };
            return new UGCQueryHandle_t(lastHandle);
        }

        public static bool SetReturnChildren(UGCQueryHandle_t handle, bool bReturnChildren) => Set(handle, q => q.children = bReturnChildren);
        public static bool SetReturnMetadata(UGCQueryHandle_t handle, bool bReturnMetadata) => Set(handle, q => q.metadata = bReturnMetadata);
        /// <summary>
        /// The maximum age is ignored; every answer is read from Items.
        /// </summary>
        public static bool SetAllowCachedResponse(UGCQueryHandle_t handle, uint unMaxAgeSeconds) => Set(handle, q => { });

        private static bool Set(UGCQueryHandle_t handle, Action<Query> set)
        {
            if (!queries.TryGetValue(handle.m_UGCQueryHandle, out Query q)) return false;
            set(q);
            return true;
        }

        public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
        {
            if (!queries.TryGetValue(handle.m_UGCQueryHandle, out Query q)) return SteamAPICall_t.Invalid;
            return SteamAPI.Finish(new SteamUGCQueryCompleted_t
            {
                m_handle = handle, m_eResult = QueryResult,
                m_unNumResultsReturned = QueryResult == EResult.k_EResultOK ? (uint)q.ids.Length : 0,
            });
        }

        private static bool Result(UGCQueryHandle_t handle, uint index, out Query q, out WorkshopItem item)
        {
            item = null;
            return queries.TryGetValue(handle.m_UGCQueryHandle, out q) && index < q.ids.Length && Items.TryGetValue(q.ids[index], out item);
        }

        public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
        {
            pDetails = default;
            if (!queries.TryGetValue(handle.m_UGCQueryHandle, out Query q) || index >= q.ids.Length) return false;
            bool known = Items.TryGetValue(q.ids[index], out WorkshopItem item);
            pDetails = new SteamUGCDetails_t
            {
                m_nPublishedFileId = new PublishedFileId_t(q.ids[index]),
                m_eResult = known ? EResult.k_EResultOK : EResult.k_EResultFileNotFound,
                m_rgchTitle = known ? item.Title : "",
                m_unNumChildren = known ? (uint)item.Children.Count : 0,
            };
            return true;
        }

        public static bool GetQueryUGCChildren(UGCQueryHandle_t handle, uint index, PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            if (!Result(handle, index, out Query q, out WorkshopItem item) || !q.children) return false;
            for (int i = 0; i < Math.Min(cMaxEntries, item.Children.Count); i++) pvecPublishedFileID[i] = new PublishedFileId_t(item.Children[i]);
            return true;
        }

        public static bool GetQueryUGCMetadata(UGCQueryHandle_t handle, uint index, out string pchMetadata, uint cchMetadatasize)
        {
            pchMetadata = "";
            if (!Result(handle, index, out Query q, out WorkshopItem item) || !q.metadata) return false;
            pchMetadata = item.Metadata.Length < cchMetadatasize ? item.Metadata : item.Metadata.Substring(0, (int)cchMetadatasize - 1);
            return true;
        }

        public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle) => queries.Remove(handle.m_UGCQueryHandle);

        public static uint GetItemState(PublishedFileId_t nPublishedFileID) =>
            Items.TryGetValue(nPublishedFileID.m_PublishedFileId, out WorkshopItem item) && item.Subscribed ? (uint)EItemState.k_EItemStateSubscribed : 0u;

        /// <summary>Subscribes a known item at once; the subscribed callback and the call's result arrive with the next RunCallbacks.</summary>
        public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            EResult result = Subscribe(nPublishedFileID, true);
            return SteamAPI.Finish(new RemoteStorageSubscribePublishedFileResult_t { m_eResult = result, m_nPublishedFileId = nPublishedFileID });
        }

        public static SteamAPICall_t UnsubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            EResult result = Subscribe(nPublishedFileID, false);
            return SteamAPI.Finish(new RemoteStorageUnsubscribePublishedFileResult_t { m_eResult = result, m_nPublishedFileId = nPublishedFileID });
        }

        private static EResult Subscribe(PublishedFileId_t id, bool subscribe)
        {
            if (!Items.TryGetValue(id.m_PublishedFileId, out WorkshopItem item)) return EResult.k_EResultFileNotFound;
            if (item.Subscribed == subscribe) return EResult.k_EResultOK;
            item.Subscribed = subscribe;
            if (subscribe) SteamAPI.Post(new RemoteStoragePublishedFileSubscribed_t { m_nPublishedFileId = id });
            else SteamAPI.Post(new RemoteStoragePublishedFileUnsubscribed_t { m_nPublishedFileId = id });
            return EResult.k_EResultOK;
        }
    }

    public static class SteamUtils
    {
        public static bool OverlayEnabled = true;
        public static bool BigPicture;
        public static bool SteamDeck;
        /// <summary>What the keyboard was opened with last (header, text, max length), null before any opening.</summary>
        public static (string header, string text, uint max)? GamepadTextShown;
        private static string entered = "";

        public static bool IsOverlayEnabled() => OverlayEnabled;
        public static bool IsSteamInBigPictureMode() => BigPicture;
        public static bool IsSteamRunningOnSteamDeck() => SteamDeck;

        /// <summary>Opens only in Big Picture or on a Steam Deck, as Steam does.</summary>
        public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode, string pchDescription, uint unCharMax, string pchExistingText)
        {
            if (!BigPicture && !SteamDeck) return false;
            GamepadTextShown = (pchDescription, pchExistingText, unCharMax);
            return true;
        }

        /// <summary>The player closes the keyboard: submitted with a text, or cancelled with null. The dismissed callback arrives with the next RunCallbacks.</summary>
        public static void DismissGamepadText(string submitted)
        {
            entered = submitted ?? "";
            SteamAPI.Post(new GamepadTextInputDismissed_t { m_bSubmitted = submitted != null, m_unSubmittedText = (uint)entered.Length });
        }

        public static uint GetEnteredGamepadTextLength() => (uint)entered.Length;

        public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText)
        {
            pchText = entered.Length < cchText ? entered : entered.Substring(0, (int)cchText - 1);
            return true;
        }
    }

    public static class SteamFriends
    {
        /// <summary>The pages a run asked the overlay to show, in order.</summary>
        public static readonly List<string> OverlayPages = new List<string>();
        public static void ActivateGameOverlayToWebPage(string pchURL) => OverlayPages.Add(pchURL);
    }

    public static class SteamUserStats
    {
        /// <summary>The game ships Steamworks.NET as its own assembly: a lookup by that assembly's name finds these types.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AnswerToTheGamesAssemblyName() =>
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                new AssemblyName(e.Name).Name == "com.rlabrecque.steamworks.net" ? typeof(SteamUserStats).Assembly : null;

        /// <summary>The achievements Steam knows, by API name, with whether they are earned.</summary>
        public static readonly Dictionary<string, bool> Achievements = new Dictionary<string, bool>();
        /// <summary>Display attributes by (achievement, key), e.g. ("ACH_1", "hidden") = "1".</summary>
        public static readonly Dictionary<(string name, string key), string> DisplayAttributes = new Dictionary<(string, string), string>();

        public static bool GetAchievement(string pchName, out bool pbAchieved) => Achievements.TryGetValue(pchName, out pbAchieved);
        public static string GetAchievementDisplayAttribute(string pchName, string pchKey) => DisplayAttributes.TryGetValue((pchName, pchKey), out string v) ? v : "";
    }
}
