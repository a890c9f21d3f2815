// Plain stand-in for the Steam client API (Steamworks.NET), a host program these machines lack.
// It holds only the types and members that DravoTor's SteamWorkshop uses. SteamAPI.Init answers
// false, as the real call does where no Steam client runs, so SteamWorkshop reports that Steam is
// not available; every other member returns its type's default.
namespace Steamworks;

public enum EResult
{
    k_EResultOK = 1
}

[Flags]
public enum EItemState : uint
{
    k_EItemStateSubscribed = 1,
    k_EItemStateInstalled = 4,
    k_EItemStateNeedsUpdate = 8,
    k_EItemStateDownloading = 16,
    k_EItemStateDownloadPending = 32
}

public enum EWorkshopFileType
{
    k_EWorkshopFileTypeCollection = 2
}

public struct AppId_t
{
    public uint m_AppId;
    public AppId_t(uint value) => m_AppId = value;
}

public struct PublishedFileId_t
{
    public ulong m_PublishedFileId;
    public PublishedFileId_t(ulong value) => m_PublishedFileId = value;
}

public struct UGCHandle_t
{
    public ulong m_UGCHandle;
}

public struct UGCQueryHandle_t
{
}

public struct SteamAPICall_t
{
}

public struct DownloadItemResult_t
{
    public AppId_t m_unAppID;
    public PublishedFileId_t m_nPublishedFileId;
    public EResult m_eResult;
}

public struct RemoteStorageSubscribePublishedFileResult_t
{
    public EResult m_eResult;
}

public struct SteamUGCQueryCompleted_t
{
    public EResult m_eResult;
    public uint m_unNumResultsReturned;
}

public struct SteamUGCDetails_t
{
    public PublishedFileId_t m_nPublishedFileId;
    public EResult m_eResult;
    public EWorkshopFileType m_eFileType;
    public AppId_t m_nConsumerAppID;
    public string m_rgchTitle;
    public uint m_rtimeUpdated;
    public bool m_bBanned;
    public UGCHandle_t m_hFile;
    public int m_nFileSize;
    public ulong m_ulTotalFilesSize;
}

public static class SteamAPI
{
    public static bool Init() => false;

    public static void RunCallbacks()
    {
    }

    public static void Shutdown()
    {
    }
}

public static class SteamUser
{
    public static bool BLoggedOn() => false;
}

public static class SteamApps
{
    public static bool BIsSubscribedApp(AppId_t appId) => false;
}

public static class SteamUtils
{
    public static AppId_t GetAppID() => default;
}

public static class SteamUGC
{
    public static uint GetItemState(PublishedFileId_t item) => 0;

    public static SteamAPICall_t SubscribeItem(PublishedFileId_t item) => default;

    public static bool GetItemInstallInfo(PublishedFileId_t item, out ulong sizeOnDisk, out string? folder, uint folderSize, out uint timeStamp)
    {
        sizeOnDisk = 0;
        folder = null;
        timeStamp = 0;
        return false;
    }

    public static bool DownloadItem(PublishedFileId_t item, bool highPriority) => false;

    public static bool GetItemDownloadInfo(PublishedFileId_t item, out ulong bytesDownloaded, out ulong bytesTotal)
    {
        bytesDownloaded = 0;
        bytesTotal = 0;
        return false;
    }

    public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] items, uint count) => default;

    public static bool SetAllowCachedResponse(UGCQueryHandle_t query, uint maxAgeSeconds) => false;

    public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t query) => default;

    public static bool GetQueryUGCResult(UGCQueryHandle_t query, uint index, out SteamUGCDetails_t details)
    {
        details = default;
        return false;
    }

    public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t query) => false;
}

/// <summary>
/// Holds a handler for a broadcast callback; without a Steam client none is ever delivered.
/// </summary>
public sealed class Callback<T> : IDisposable where T : struct
{
    Action<T>? handler;

    Callback(Action<T> handler) => this.handler = handler;

    public static Callback<T> Create(Action<T> handler) => new(handler);

    public void Dispose() => handler = null;
}

/// <summary>
/// Holds a handler for one call's result; without a Steam client none is ever delivered.
/// </summary>
public sealed class CallResult<T> : IDisposable where T : struct
{
    Action<T, bool>? handler;

    CallResult(Action<T, bool> handler) => this.handler = handler;

    public static CallResult<T> Create(Action<T, bool> handler) => new(handler);

    public void Set(SteamAPICall_t apiCall)
    {
    }

    public void Dispose() => handler = null;
}
