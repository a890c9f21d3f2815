/*
 * Connects to the running Steam client as the DayZ app and uses the Workshop API to resolve,
 * subscribe, download and verify DayZ mods. The constructor initialises Steam and starts a
 * dispatcher timer that pumps Steam callbacks. Every awaited Steam result in the other methods
 * depends on that pump. SynchronizeAsync takes each mod through fresh details from
 * GetDetailsAsync, an optional subscribe, an optional download and a file check by
 * WorkshopContentVerifier. It then re-checks all mods before returning their install folders in
 * request order. Dispose stops the pump before shutting Steam down.
 */
using DravoTor.Core;
using Microsoft.Win32;
using Steamworks;
using System.Threading;
using System.Windows.Threading;

namespace DravoTor.Services;

public sealed class SteamWorkshop : IDisposable
{
  /// <summary>
  /// App ID the Steam session is bound to; Workshop items and download callbacks are only accepted
  /// when their app ID equals this value.
  /// </summary>
  private const uint DayZ = 221100;

  private readonly DispatcherTimer pump;
  /// <summary>
  /// Kept as a field so the global download-finished handler stays registered until Dispose.
  /// </summary>
  private readonly Callback<DownloadItemResult_t> downloadCallback;

  /// <summary>
  /// Pending downloads keyed by Workshop ID; SynchronizeAsync adds an entry and the download
  /// callback completes it with Steam's result code.
  /// </summary>
  private readonly Dictionary<ulong, TaskCompletionSource<EResult>> downloads = new();
  private bool disposed;
  private readonly Action<string> log;

  public SteamWorkshop(Action<string>? log = null)
  {
    this.log = log ?? (_ => { });
    // The app ID variables are set before SteamAPI.Init so the client attaches this process to
    // that app.
    Environment.SetEnvironmentVariable("SteamAppId", DayZ.ToString());
    Environment.SetEnvironmentVariable("SteamGameId", DayZ.ToString());
    if (!SteamAPI.Init())
      throw new InvalidOperationException("เชื่อมต่อ Steam ไม่ได้ กรุณาเปิด Steam ล็อกอินบัญชีที่มี DayZ และเปิด Launcher ด้วยสิทธิ์เดียวกับ Steam");
    try
    {
      // Init alone does not prove an online session that owns the app, so both are checked before
      // any Workshop call.
      if (!SteamUser.BLoggedOn() || !SteamApps.BIsSubscribedApp(new AppId_t(DayZ)))
        throw new InvalidOperationException("กรุณาล็อกอิน Steam แบบออนไลน์ ด้วยบัญชีที่มีเกม DayZ");
      if (SteamUtils.GetAppID().m_AppId != DayZ)
        throw new InvalidOperationException("Steam เชื่อมต่อผิด App ID กรุณาปิด Launcher แล้วเปิดใหม่");
      // Results for other apps, or for IDs with no pending entry, are dropped; TrySetResult
      // ignores a duplicate result for the same ID.
      downloadCallback = Callback<DownloadItemResult_t>.Create(result =>
      {
        if (result.m_unAppID.m_AppId == DayZ && downloads.TryGetValue(result.m_nPublishedFileId.m_PublishedFileId, out var done))
          done.TrySetResult(result.m_eResult);
      });
      // Steam delivers callbacks and call results only inside RunCallbacks. This timer calls it
      // every 100 ms on the creating thread's dispatcher, so it ticks only while that dispatcher
      // runs; without it every await here would hit its timeout.
      pump = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, (_, _) => SteamAPI.RunCallbacks(), Dispatcher.CurrentDispatcher);
      pump.Start();
    }
    catch { SteamAPI.Shutdown(); throw; }
  }

  /// <summary>
  /// Returns one install folder per mod, in the same order as mods, because each pass adds exactly
  /// one folder or throws. The final loop relies on that index match.
  /// </summary>
  public async Task<IReadOnlyList<string>> SynchronizeAsync(IReadOnlyList<WorkshopMod> mods, Action<ModProgress> report, CancellationToken token)
  {
    var folders = new List<string>();
    foreach (var requested in mods)
    {
      token.ThrowIfCancellationRequested();
      report(new ModProgress(requested.Id, requested.Name, "ตรวจสอบ", 0, "กำลังตรวจเวอร์ชันจาก Steam"));
      var details = await GetDetailsAsync(requested.Id, token);
      var name = string.IsNullOrWhiteSpace(details.m_rgchTitle) ? requested.Name : details.m_rgchTitle;
      report(new ModProgress(requested.Id, name, "ตรวจสอบ", 0, "อ่านข้อมูลจาก Steam แล้ว", ToMod(details, requested.Id)));
      var item = new PublishedFileId_t(requested.Id);
      // GetItemState returns a bit mask, so the flags are tested one by one.
      EItemState state = (EItemState)SteamUGC.GetItemState(item);

      if (!state.HasFlag(EItemState.k_EItemStateSubscribed))
      {
        report(new ModProgress(requested.Id, name, "สมัครรับ Mod", 0, "กำลัง Subscribe ผ่าน Steam"));
        var wait = new TaskCompletionSource<RemoteStorageSubscribePublishedFileResult_t>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = CallResult<RemoteStorageSubscribePublishedFileResult_t>.Create((r, failed) => { if (failed) wait.TrySetException(new IOException("Steam Subscribe ล้มเหลว")); else wait.TrySetResult(r); });
        subscription.Set(SteamUGC.SubscribeItem(item));
        // Waits at most 45 seconds for the subscribe result or until cancellation; a failed call
        // result becomes an IOException.
        RemoteStorageSubscribePublishedFileResult_t subscribed = await wait.Task.WaitAsync(TimeSpan.FromSeconds(45), token);
        if (subscribed.m_eResult != EResult.k_EResultOK)
          throw new IOException($"Subscribe {name} ไม่สำเร็จ: {subscribed.m_eResult}");
      }

      // State is read again because subscribing may have changed it.
      state = (EItemState)SteamUGC.GetItemState(item);
      WorkshopContentCheck? previousContent = null;
      bool installed = SteamUGC.GetItemInstallInfo(item, out _, out string? folder, 8192, out uint timestamp);
      // Content is inspected only for an installed item with no update, download or pending
      // download flag.
      if (installed && state.HasFlag(EItemState.k_EItemStateInstalled) && (state & (EItemState.k_EItemStateNeedsUpdate | EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending)) == 0)
      {
        report(new ModProgress(requested.Id, name, "ตรวจสอบ", 0, "กำลังตรวจไฟล์จริงกับรายการจาก Steam"));
        previousContent = await InspectContentAsync(folder!, details, token);
        log($"Workshop {requested.Id} before: {previousContent.Summary}");
      }

      // The download is skipped only when the item is installed and idle, its timestamp is not
      // older than the published update, Addons holds a PBO and the inspection found it complete.
      // A null previousContent, meaning no inspection ran, always forces the download.
      if (!(installed && state.HasFlag(EItemState.k_EItemStateInstalled) && (state & (EItemState.k_EItemStateNeedsUpdate | EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending)) == 0
        && timestamp >= details.m_rtimeUpdated && HasAddons(folder) && previousContent is { IsComplete: true }))
      {
        if (previousContent is { IsComplete: false })
          report(new ModProgress(requested.Id, name, "ตรวจสอบ", 0, "พบไฟล์ไม่ครบ กำลังให้ Steam ตรวจซ่อม"));

        var done = new TaskCompletionSource<EResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before DownloadItem so the callback can find it; finally removes
        // it so later results for this ID are ignored.
        downloads[requested.Id] = done;
        try
        {
          // Passing true asks Steam to give this download high priority.
          if (!SteamUGC.DownloadItem(item, true))
            throw new IOException($"Steam เริ่มดาวน์โหลด {name} ไม่ได้ กรุณาตรวจอินเทอร์เน็ตและพื้นที่ว่าง");
          // This is a fixed two-hour deadline measured from the start of the download, not from
          // the last progress.
          DateTime stallLimit = DateTime.UtcNow.AddHours(2);
          // The task is polled rather than awaited so that progress, login state, deadline and
          // cancellation are checked every 250 ms. For example, current 52428800 and total
          // 104857600 report 50 percent and 50.0 / 100.0 MB.
          while (!done.Task.IsCompleted)
          {
            token.ThrowIfCancellationRequested();
            if (!SteamUser.BLoggedOn()) throw new IOException("Steam ออฟไลน์ระหว่างอัปเดต กรุณาเชื่อมต่อแล้วลองใหม่");
            if (DateTime.UtcNow > stallLimit) throw new TimeoutException($"ดาวน์โหลด {name} เกิน 2 ชั่วโมง กรุณาตรวจหน้า Downloads ของ Steam แล้วลองใหม่");
            SteamUGC.GetItemDownloadInfo(item, out ulong current, out ulong total);
            report(new ModProgress(requested.Id, name, "กำลังดาวน์โหลด", total == 0 ? 0 : 100.0 * current / total,
              total == 0 ? "รอ Steam เริ่มดาวน์โหลด…" : $"{current / 1048576.0:N1} / {total / 1048576.0:N1} MB"));
            await Task.Delay(250, token);
          }
          var result = await done.Task;
          if (result != EResult.k_EResultOK) throw new IOException($"ดาวน์โหลด {name} ไม่สำเร็จ: {result}");
        }
        finally { downloads.Remove(requested.Id); }
      }
      token.ThrowIfCancellationRequested();
      state = (EItemState)SteamUGC.GetItemState(item);
      // State, folder and Addons are re-checked after any download, because a finished download
      // does not prove the item is usable.
      if (!state.HasFlag(EItemState.k_EItemStateInstalled) || (state & (EItemState.k_EItemStateNeedsUpdate | EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending)) != 0
          || !SteamUGC.GetItemInstallInfo(item, out _, out folder, 8192, out _) || !HasAddons(folder))
        throw new IOException($"{name} ยังไม่พร้อม หรือไม่ใช่ Mod ที่มี Addons กรุณาตรวจ Workshop ID และลองอีกครั้ง");
      // Details are fetched again so the check uses the file list of the version just installed.
      var updatedDetails = await GetDetailsAsync(requested.Id, token);
      var verified = await InspectContentAsync(folder!, updatedDetails, token);
      log($"Workshop {requested.Id} verified: {verified.Summary}");
      if (!verified.IsComplete)
      {
        // An incomplete result without a checked manifest means Steam had no file list to compare
        // against, which is reported as a separate case.
        if (!verified.ManifestChecked)
          throw new IOException($"{name}: Steam ยังไม่มีรายการไฟล์ของม็อดรุ่นล่าสุด กรุณารอ Steam Downloads แล้วลองใหม่");
        report(new ModProgress(requested.Id, name, "ไฟล์ไม่ครบ", 0, $"ขาด {verified.MissingFiles} ไฟล์ / ขนาดผิด {verified.WrongSizeFiles} ไฟล์"));
        throw new IOException($"{name}: ไฟล์ม็อดยังไม่ครบหลัง Steam ตรวจซ่อม (ขาด {verified.MissingFiles}, ขนาดผิด {verified.WrongSizeFiles}) กรุณาตรวจ Steam Downloads และประวัติการกักกันไฟล์ของแอนติไวรัส แล้วลองใหม่");
      }
      folders.Add(folder!);
      report(new ModProgress(requested.Id, name, "พร้อมใช้งาน", 100, $"ตรวจครบ {verified.ExpectedFiles} ไฟล์ • {verified.PboFiles} PBO", ToMod(updatedDetails, requested.Id)));
    }
    // After all mods are done, each one is checked again against fresh details. An update
    // published while later mods were syncing, or a moved folder, fails the whole run instead of
    // returning stale paths.
    for (int i = 0; i < mods.Count; i++)
    {
      var requested = mods[i];
      var detailsCheck = await GetDetailsAsync(requested.Id, token);
      var currentContent = await InspectContentAsync(folders[i], detailsCheck, token);
      var itemCheck = new PublishedFileId_t(requested.Id);
      if ((SteamUGC.GetItemState(itemCheck) & (uint)(EItemState.k_EItemStateNeedsUpdate | EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending)) != 0
          || !currentContent.IsComplete || !SteamUGC.GetItemInstallInfo(itemCheck, out _, out string? currentFolder, 8192, out uint currentTimestamp)
          || currentTimestamp < detailsCheck.m_rtimeUpdated || !string.Equals(currentFolder, folders[i], StringComparison.OrdinalIgnoreCase))
        throw new IOException($"มีอัปเดตใหม่สำหรับ {requested.Name} กรุณาตรวจ Mods อีกครั้งก่อนเข้าเกม");
    }
    return folders;
  }

  public async Task<List<WorkshopMod>> ResolveModsAsync(IReadOnlyList<WorkshopMod> mods, Action<int, WorkshopMod>? report, CancellationToken token)
  {
    var resolved = new List<WorkshopMod>();
    foreach (var requested in mods)
    {
      token.ThrowIfCancellationRequested();
      var details = await GetDetailsAsync(requested.Id, token);
      var mod = ToMod(details, requested.Id);
      resolved.Add(mod);
      // The first argument is the running count, which starts at 1.
      report?.Invoke(resolved.Count, mod);
    }
    return resolved;
  }

  /// <summary>
  /// Blank titles become Workshop followed by the ID; control characters become spaces before
  /// trimming. Size uses the total files size, falls back to a positive primary file size and is
  /// null otherwise. An update time of 0 maps to null.
  /// </summary>
  private static WorkshopMod ToMod(SteamUGCDetails_t details, ulong id) => new(id,
    string.IsNullOrWhiteSpace(details.m_rgchTitle) ? $"Workshop {id}" : new string(details.m_rgchTitle.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim())
  {
    SizeBytes = details.m_ulTotalFilesSize == 0 ? details.m_nFileSize > 0 ? (ulong)details.m_nFileSize : null : details.m_ulTotalFilesSize,
    UpdatedAt = details.m_rtimeUpdated == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(details.m_rtimeUpdated)
  };

  /// <summary>
  /// Builds a one-line diagnostic of session, ownership, item details, state flags and install
  /// folder; like every caller of GetDetailsAsync it throws if the ID fails validation.
  /// </summary>
  public async Task<string> InspectAsync(ulong itemId, CancellationToken token)
  {
    var details = await GetDetailsAsync(itemId, token);
    var item = new PublishedFileId_t(itemId);
    bool installed = SteamUGC.GetItemInstallInfo(item, out _, out string? folder, 8192, out _);
    return $"AppID={SteamUtils.GetAppID().m_AppId}; LoggedOn={SteamUser.BLoggedOn()}; OwnsDayZ={SteamApps.BIsSubscribedApp(new AppId_t(DayZ))}; Item={itemId}; Title={details.m_rgchTitle}; ConsumerApp={details.m_nConsumerAppID.m_AppId}; State={(EItemState)SteamUGC.GetItemState(item)}; Installed={installed}; Folder={folder}";
  }

  private static async Task<SteamUGCDetails_t> GetDetailsAsync(ulong itemId, CancellationToken token)
  {
    // ConsumerAppId ป้องกันเผลอใช้ ID ของ Mod จาก App อื่น
    var query = SteamUGC.CreateQueryUGCDetailsRequest([new PublishedFileId_t(itemId)], 1);
    try
    {
      // Passing 0 disables cached responses, so the update time and file handle are current.
      SteamUGC.SetAllowCachedResponse(query, 0);
      var wait = new TaskCompletionSource<SteamUGCQueryCompleted_t>(TaskCreationOptions.RunContinuationsAsynchronously);
      using var call = CallResult<SteamUGCQueryCompleted_t>.Create((r, failed) =>
      {
        if (failed) wait.TrySetException(new IOException("เรียกข้อมูล Steam Workshop ไม่สำเร็จ")); else wait.TrySetResult(r);
      });
      call.Set(SteamUGC.SendQueryUGCRequest(query));
      var completed = await wait.Task.WaitAsync(TimeSpan.FromSeconds(45), token);
      // Exactly one successful result for the requested ID is required.
      if (completed.m_eResult != EResult.k_EResultOK || completed.m_unNumResultsReturned != 1 || !SteamUGC.GetQueryUGCResult(query, 0, out var details) || details.m_eResult != EResult.k_EResultOK)
        throw new IOException($"อ่าน Workshop ID {itemId} ไม่ได้ อาจเป็น Mod ส่วนตัว ถูกลบ หรือไม่มีสิทธิ์เข้าถึง ({completed.m_eResult})");
      if (details.m_nConsumerAppID.m_AppId != DayZ || details.m_eFileType == EWorkshopFileType.k_EWorkshopFileTypeCollection)
        throw new InvalidDataException($"Workshop ID {itemId} ไม่ใช่ Mod ของ DayZ (ห้ามใช้ ID ของ Collection)");
      if (details.m_nPublishedFileId.m_PublishedFileId != itemId || details.m_bBanned)
        throw new InvalidDataException($"Workshop ID {itemId} ไม่พร้อมใช้งานหรือถูกระงับ");
      return details;
    }
    finally { SteamUGC.ReleaseQueryUGCRequest(query); }
  }

  private static Task<WorkshopContentCheck> InspectContentAsync(string folder, SteamUGCDetails_t details, CancellationToken token)
  {
    // The Steam install path from the current user's registry is passed to the verifier as a
    // search root.
    string? steamRoot = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", "") as string;
    // Inspection runs on the thread pool to keep file work off the dispatcher thread that pumps
    // callbacks.
    return Task.Run(() => WorkshopContentVerifier.Inspect(folder, details.m_hFile.m_UGCHandle, [steamRoot ?? ""], token), token);
  }

  /// <summary>
  /// Only the top level of Addons is searched for .pbo files.
  /// </summary>
  private static bool HasAddons(string? folder)
    => !string.IsNullOrWhiteSpace(folder) && Directory.Exists(Path.Combine(folder, "Addons")) && Directory.EnumerateFiles(Path.Combine(folder, "Addons"), "*.pbo").Any();

  public void Dispose()
  {
    // Repeated calls do nothing after the first.
    if (disposed) return;
    disposed = true;
    // The pump is stopped before Shutdown so RunCallbacks is not called on a closed session.
    pump.Stop();
    downloadCallback.Dispose();
    SteamAPI.Shutdown();
  }
}
