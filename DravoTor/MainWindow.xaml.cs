/*
 * Runs the launcher's main window as a bindable view model over two configured servers. It polls
 * server health, syncs workshop mods, checks for blocked programs and starts the game, and it also
 * runs a news carousel, a backdrop slideshow and a self-update flow. Most state lives in private
 * flags that computed properties read; methods that change a flag call Changed(null) or Notify so
 * bindings re-read, and UpdateAnimationPlayback recomputes which timers, animations and video
 * should run. Startup goes constructor, OnLoaded, a server choice click, then
 * StartSelectedServerAsync. Closing is deferred while busy: the close is recorded, running work is
 * cancelled, and each operation's finally calls Close again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using DravoTor.Controls;
using DravoTor.Core;
using DravoTor.Services;

namespace DravoTor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Shared client for the news manifest and remote news images. Redirects are disabled, so a 3xx
    /// answer reaches EnsureSuccessStatusCode as a non-success status and throws instead of being
    /// followed. Each request is limited to 15 seconds.
    /// </summary>
    private static readonly HttpClient NewsHttp = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Viewbox rectangles in relative units for the backdrop pan. Both keep a 0.9 by 0.96 window,
    /// so animating from PanStart to PanEnd only slides the visible area left by 0.05 of the image
    /// width.
    /// </summary>
    private static readonly Rect PanStart = new(0.06, 0.02, 0.9, 0.96);
    private static readonly Rect PanEnd = new(0.01, 0.02, 0.9, 0.96);
    /// <summary>
    /// Used for update comparisons, version labels and receipts; the literal is used only when the
    /// assembly reports no version.
    /// </summary>
    private static readonly Version CurrentVersion = typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 9, 14, 0);
    /// <summary>
    /// Separate client for manifest checks and installer downloads, with a 10 minute limit because
    /// installers are large. Redirects are disabled here as well.
    /// </summary>
    private static readonly HttpClient UpdateHttp = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Per-user data folder under local application data. It holds the player settings, the user
    /// copies of both server profiles, news history, logs, update downloads and the update result
    /// file.
    /// </summary>
    private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnevexDayZLauncher");
    private static readonly string PlayerFile = Path.Combine(DataDirectory, "player.json");
    private static readonly string ServerFile = Path.Combine(DataDirectory, "server.json");
    /// <summary>
    /// Index 1 uses this file and index 0 uses ServerFile; CurrentServerFile and ApplyReportedMods
    /// choose between them the same way.
    /// </summary>
    private static readonly string ServerTwoFile = Path.Combine(DataDirectory, "server2.json");

    /// <summary>
    /// The player and its stream are kept as fields because LoadAsync reads the stream after
    /// PlayStartupSound returns; both are disposed in the Closed handler added by
    /// InitializeStartupFeatures.
    /// </summary>
    private SoundPlayer? startupSoundPlayer;
    private Stream? startupSoundStream;
    /// <summary>
    /// Makes sure the sound is tried at most once per window, even if OnLoaded runs again.
    /// </summary>
    private bool startupSoundPlayed;
    /// <summary>
    /// Set only through SetPreviewRestartTime; when null, RestartNow falls back to the real UTC
    /// clock.
    /// </summary>
    private DateTimeOffset? previewRestartNow;
    private readonly DispatcherTimer restartClockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private RestartScheduleCatalog restartSchedules = new();

    /// <summary>
    /// Guard state: guardResult stays null until a check succeeds, and a non-empty guardError means
    /// the last check threw. GuardAllowsLaunch reads both.
    /// </summary>
    private bool guardChecking;
    private bool guardDialogOpen;
    private LaunchGuardResult? guardResult;
    private string guardError = "";
    /// <summary>
    /// Process names that the preview-mode guard check treats as running.
    /// </summary>
    private string[] previewGuardNames = Array.Empty<string>();

    /// <summary>
    /// Window position and state captured by BeginCompactLaunch so that EndCompactLaunch can put
    /// the window back.
    /// </summary>
    private Rect launchRestoreBounds;
    private WindowState launchRestoreState;
    /// <summary>
    /// Set only when the launcher minimizes itself after the game window appears; the StateChanged
    /// handler applies it the next time the user restores the window.
    /// </summary>
    private WindowState? restoreStateAfterLaunch;
    private readonly GameLaunchPresentation launchPresentation = new();
    private readonly DispatcherTimer launchWindowTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>
    /// News state. newsRevision is bumped whenever the catalog is reset, and async work compares it
    /// with its own snapshot to drop stale results. newsRefreshPending remembers a refresh asked
    /// for while another refresh or slide change was running.
    /// </summary>
    private bool newsRefreshing;
    private bool newsChanging;
    private bool newsPaused;
    private bool previewNewsPlaying;
    private bool newsRefreshPending;
    private int newsRevision;
    private string? previewLocalizedNewsRoot;
    /// <summary>
    /// Key of the image on screen, built as "Location|Version", so a slide whose file was replaced
    /// with a new version is reloaded instead of treated as already shown.
    /// </summary>
    private string? displayedNewsKey;
    private bool newsViewerOpen;
    private readonly DispatcherTimer newsSlideTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    private readonly DispatcherTimer newsRefreshTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private LauncherNewsSettings newsSettings = new();
    private NewsSequence newsSequence = new(null, null);
    /// <summary>
    /// Small decoded-image cache keyed the same way as displayedNewsKey; LoadNewsImageAsync empties
    /// it once it holds three entries.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> newsImages = new();
    /// <summary>
    /// Language code the current news catalog was loaded for. ChangeNewsLanguage compares it with
    /// Strings.Code to skip needless reloads.
    /// </summary>
    private string newsLanguage = "th";

    private bool nameDialogOpen;
    private string nameDialogError = "";

    /// <summary>
    /// Slideshow state. backdropTransition is true only between TransitionBackdropAsync and
    /// FinishBackdropTransition, and backdropCompletion lets callers await the end of that
    /// crossfade.
    /// </summary>
    private int backdropIndex;
    private int incomingBackdropIndex;
    private bool slideshowPlaying;
    private bool backdropTransition;
    private bool previewSlideshowEnabled;
    private TaskCompletionSource? backdropCompletion;
    private readonly DispatcherTimer slideshowTimer = new() { Interval = TimeSpan.FromSeconds(9) };
    private readonly List<BitmapImage> backdrops = new();

    /// <summary>
    /// Update state. updateHandoff becomes true once the installer helper has started, and from
    /// then on update, launch and scheduling paths stop. automaticUpdateAttempt and
    /// automaticUpdateScheduled keep automatic attempts from overlapping or being queued twice.
    /// </summary>
    private bool checkingLauncher;
    private bool launcherUpdating;
    private bool updateHandoff;
    private bool updateDialogOpen;
    private bool previewUpdateReady;
    private bool verifyingInstaller;
    private LauncherRelease? pendingRelease;
    private string? pendingInstaller;
    private CancellationTokenSource? launcherDownload;
    private TaskCompletionSource? updateDialogDismissed;
    private bool automaticUpdateAttempt;
    private bool automaticUpdateScheduled;
    /// <summary>
    /// Set after a failed install result so that the next startup does not also start a mod
    /// download.
    /// </summary>
    private bool skipStartupModsAfterUpdateFailure;
    private readonly DispatcherTimer launcherUpdateTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly LauncherUpdateDecision updateDecision = new();
    /// <summary>
    /// Stored in its Thai source form; the getter translates on every read, so a language switch
    /// changes it without rewriting the field.
    /// </summary>
    private string launcherUpdateText = "v" + CurrentVersion.ToString(3) + " · ตรวจอัปเดต";
    private string updateDialogError = "";
    /// <summary>
    /// ReadUpdateResult moves this five minutes ahead after a failed install so automatic updates
    /// do not retry at once.
    /// </summary>
    private DateTimeOffset automaticRetryNotBefore = DateTimeOffset.MinValue;

    private readonly bool preview;
    private readonly bool deferStartupDownloads;
    /// <summary>
    /// Index into the two-element serverProfiles and serverHealth arrays. Many properties read the
    /// selected entry through server and health.
    /// </summary>
    private int selectedServerIndex;
    /// <summary>
    /// True until the user picks a server on the start screen; while set, editing, launching and
    /// the launcher surface are disabled.
    /// </summary>
    private bool serverChoicePending;
    private bool serverRuntimeStarted;
    /// <summary>
    /// Token source of the running mod update or launch, linked to lifetime; CancelClick and
    /// Closing cancel it.
    /// </summary>
    private CancellationTokenSource? operation;
    private Storyboard? idleAnimation;
    private DiscordPresence? discordPresence;
    private bool loaded;
    private bool busy;
    private bool polling;
    private bool closed;
    private bool serverHeroVideoAvailable;
    private bool serverHeroVideoPlaying;
    private bool closeRequested;
    private bool notice;
    private double totalProgress;
    private readonly DispatcherTimer nameSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly DispatcherTimer serverTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer gameTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly GameSessionState gameSession = new();
    private readonly DispatcherTimer noticeTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Cancelled once when the window really closes, which stops polling, news loading, update
    /// downloads and queries tied to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Serializes server queries so a timer poll, a server switch and a launch re-check never query
    /// at the same time.
    /// </summary>
    private readonly SemaphoreSlim queryGate = new(1, 1);
    private readonly ServerHealth[] serverHealth = { new ServerHealth(), new ServerHealth() };
    private readonly ServerProfile[] serverProfiles = { new ServerProfile(), new ServerProfile() };
    private PlayerSettings player = new();
    private string statusTitle = "";
    private string statusDetail = "";
    private DateTimeOffset metadataCheckedAt = DateTimeOffset.MinValue;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<ModRow> ModRows { get; } = new();

    public LauncherLanguage Strings { get; } = new();

    /// <summary>
    /// Clock for restart countdowns; preview mode can pin it to a fixed moment.
    /// </summary>
    private DateTimeOffset RestartNow => previewRestartNow ?? DateTimeOffset.UtcNow;

    /// <summary>
    /// Looks up the next scheduled restart for the selected server's host and port; null when there
    /// is no matching schedule.
    /// </summary>
    private DateTimeOffset? NextRestartAt => restartSchedules.NextRestart(server.Host, server.Port, RestartNow);

    public bool StartupSoundEnabled => player.StartupSoundEnabled;

    public string StartupSoundOpacity => StartupSoundEnabled ? "1" : "0.4";

    public string StartupSoundHint => Strings.IsEnglish
        ? "Startup sound: " + (StartupSoundEnabled ? "on" : "off") + " · click to toggle"
        : "เสียงเปิดโปรแกรม: " + (StartupSoundEnabled ? "เปิด" : "ปิด") + " · คลิกเพื่อเปลี่ยน";

    public string RestartTitle => Strings.IsEnglish ? "SCHEDULED RESTART IN" : "รีสตาร์ตตามเวลาในอีก";

    /// <summary>
    /// The countdown replaces the normal status caption only in the last ten minutes before a
    /// scheduled restart.
    /// </summary>
    public bool RestartCountdownVisible => NextRestartAt is DateTimeOffset next && next - RestartNow <= TimeSpan.FromMinutes(10);

    public string ServerStatusCaption => RestartCountdownVisible ? RestartTitle : Strings["ServerStatus"];

    public string RestartCountdownText
    {
        get
        {
            if (NextRestartAt is not DateTimeOffset next) return "—";
            // Rounds up so a partly elapsed second still shows as a full second, and clamps at
            // zero so a restart time just passed shows 00:00:00 rather than a negative value.
            long seconds = Math.Max(0L, (long)Math.Ceiling((next - RestartNow).TotalSeconds));
            // Example: 3725.2 seconds left rounds up to 3726, which prints 01:02:06 (3726 / 3600 =
            // 1, 3726 / 60 % 60 = 2, 3726 % 60 = 6).
            return $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";
        }
    }

    public string RestartCountdownColor =>
        NextRestartAt is DateTimeOffset next && next - RestartNow <= TimeSpan.FromMinutes(10) ? "#FFD27A" : "#87DCFF";

    public string RestartScheduleDetail
    {
        get
        {
            if (NextRestartAt is not DateTimeOffset next)
                return Strings.IsEnglish ? "No restart schedule available" : "ยังไม่มีตารางรีสตาร์ต";
            // Formats with the invariant culture so the time digits do not follow the selected UI
            // culture.
            return (Strings.IsEnglish ? "Next " : "รอบถัดไป ") + next.ToString("HH:mm", CultureInfo.InvariantCulture) +
                (Strings.IsEnglish ? " · Thailand time" : " น. · เวลาไทย");
        }
    }

    /// <summary>
    /// Lists every configured restart time of the selected server, joined with " · "; with no
    /// schedule only the explanatory suffix remains.
    /// </summary>
    public string RestartScheduleHint =>
        string.Join(" · ", restartSchedules.Find(server.Host, server.Port)?.Times ?? new List<string>()) +
        (Strings.IsEnglish
            ? " (UTC+7). Scheduled restarts only; manual and mod-update restarts may occur earlier."
            : " (เวลาไทย) นับตามตารางปกติ การรีสตาร์ตโดยแอดมินหรืออัปเดตม็อดอาจเกิดก่อนเวลานี้");

    /// <summary>
    /// Loads the restart schedule catalog shipped next to the executable and wires the one-second
    /// countdown refresh. NextRestart is called once per profile and the results are discarded, so
    /// an exception raised for these endpoints happens here, and the previous empty catalog stays
    /// in place with only a log entry.
    /// </summary>
    private void InitializeStartupFeatures()
    {
        try
        {
            RestartScheduleCatalog catalog = ConfigStore.Read<RestartScheduleCatalog>(Path.Combine(AppContext.BaseDirectory, "restart-schedules.json"));
            foreach (ServerProfile profile in serverProfiles)
                catalog.NextRestart(profile.Host, profile.Port, DateTimeOffset.UtcNow);
            restartSchedules = catalog;
        }
        catch (Exception ex)
        {
            Log("Restart schedule: " + ex.Message);
        }

        // The clock starts on Loaded and stops on Closed, so countdown bindings are only refreshed
        // while the window exists.
        restartClockTimer.Tick += (_, _) => RefreshRestartClock();
        Loaded += (_, _) =>
        {
            RefreshRestartClock();
            restartClockTimer.Start();
        };
        Closed += (_, _) =>
        {
            restartClockTimer.Stop();
            startupSoundPlayer?.Stop();
            startupSoundPlayer?.Dispose();
            startupSoundStream?.Dispose();
        };
    }

    /// <summary>
    /// Raises change notifications for every countdown-dependent property; it holds no state of its
    /// own, so calling it each second simply re-evaluates the schedule.
    /// </summary>
    private void RefreshRestartClock()
    {
        Notify("RestartTitle", "RestartCountdownText", "RestartCountdownColor", "RestartScheduleDetail",
            "RestartScheduleHint", "RestartCountdownVisible", "ServerStatusCaption");
    }

    /// <summary>
    /// Plays the embedded startup sound once, outside preview mode, if the player has it enabled.
    /// Loading is asynchronous, and the LoadCompleted handler checks closed and the setting again,
    /// so closing the window or turning the sound off during loading suppresses playback.
    /// </summary>
    private void PlayStartupSound()
    {
        if (preview || startupSoundPlayed || !StartupSoundEnabled) return;
        startupSoundPlayed = true;
        try
        {
            // A missing resource is turned into an exception so it is reported through the same
            // log path as other sound failures.
            startupSoundStream = typeof(MainWindow).Assembly.GetManifestResourceStream("DravoTor.Startup.wav")
                ?? throw new FileNotFoundException("Startup sound resource missing");
            SoundPlayer soundPlayer = new(startupSoundStream);
            startupSoundPlayer = soundPlayer;
            soundPlayer.LoadCompleted += (_, e) =>
            {
                try
                {
                    if (e.Error == null && !closed && StartupSoundEnabled)
                        soundPlayer.Play();
                    else if (e.Error != null)
                        Log("Startup sound: " + e.Error.Message);
                }
                catch (Exception ex)
                {
                    Log("Startup sound: " + ex.Message);
                }
            };
            soundPlayer.LoadAsync();
        }
        catch (Exception ex)
        {
            Log("Startup sound: " + ex.Message);
        }
    }

    /// <summary>
    /// Flips the saved preference and stops a sound already playing when it is turned off; the
    /// choice is persisted at once rather than waiting for the name-save debounce.
    /// </summary>
    private void StartupSoundClick(object sender, RoutedEventArgs e)
    {
        player.StartupSoundEnabled = !player.StartupSoundEnabled;
        if (!player.StartupSoundEnabled) startupSoundPlayer?.Stop();
        SavePlayerQuietly();
        Notify("StartupSoundEnabled", "StartupSoundOpacity", "StartupSoundHint");
    }

    /// <summary>
    /// Preview hook that freezes the restart clock at a given moment and refreshes the countdown
    /// bindings.
    /// </summary>
    internal void SetPreviewRestartTime(DateTimeOffset now)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        previewRestartNow = now;
        RefreshRestartClock();
    }

    /// <summary>
    /// Health and profile of the selected server; changing selectedServerIndex redirects every
    /// property built on these.
    /// </summary>
    private ServerHealth health => serverHealth[selectedServerIndex];

    private ServerProfile server
    {
        get => serverProfiles[selectedServerIndex];
        // Replaces the profile in the array slot of the selected server, so the other server's
        // profile is untouched.
        set => serverProfiles[selectedServerIndex] = value;
    }

    /// <summary>
    /// User copy of the selected server's profile; RunAsync and ReadMetadataAsync save updated mod
    /// lists here.
    /// </summary>
    private string CurrentServerFile => selectedServerIndex == 0 ? ServerFile : ServerTwoFile;

    public bool GuardDialogOpen => guardDialogOpen;

    public bool ServerChoicePending => serverChoicePending;

    public bool GuardHasMatches => GuardMatches.Count > 0;

    public IReadOnlyList<BlockedProgramMatch> GuardMatches => guardResult?.Matches ?? Array.Empty<BlockedProgramMatch>();

    /// <summary>
    /// Launch is allowed before any check has run (result null) and after a passing check, but
    /// never while the last check ended in an error.
    /// </summary>
    public bool GuardAllowsLaunch => guardError.Length == 0 && (guardResult == null || guardResult.Passed);

    /// <summary>
    /// Maps the three guard states onto localized keys: checking first, then allowed (split into
    /// not yet checked and passed), otherwise blocked.
    /// </summary>
    public string GuardStatus => Strings[guardChecking
        ? "GuardChecking"
        : GuardAllowsLaunch ? (guardResult == null ? "GuardBeforeLaunch" : "GuardPassed") : "GuardBlocked"];

    public string GuardColor
    {
        get
        {
            if (guardChecking) return "#82CFFF";
            if (!GuardAllowsLaunch) return "#F6C76A";
            return guardResult != null ? "#6BE7AF" : "#9DBBD8";
        }
    }

    public string GuardDialogTitle => Strings[guardError.Length > 0 ? "GuardUnavailable" : "GuardClosePrograms"];

    public string GuardDialogDetail => guardError.Length > 0 ? Strings.Translate(guardError) : Strings["GuardBlockInfo"];

    /// <summary>
    /// Rechecking is refused while any other operation runs, while the game is running or starting,
    /// and during compact launch.
    /// </summary>
    public bool CanRecheckGuard => !busy && !launcherUpdating && !guardChecking && !gameSession.IsBlocked && !IsLaunchCompact;

    public bool IsLaunchCompact => launchPresentation.Active;

    public bool IsFullLauncher => !IsLaunchCompact;

    /// <summary>
    /// The compact launch view can be cancelled only while mods are being prepared; once the launch
    /// was sent the view waits for the game window instead.
    /// </summary>
    public bool CanCancelLaunchPreparation => IsLaunchCompact && !launchPresentation.WaitingForWindow;

    public string LaunchCompactTitle => Strings[launchPresentation.WaitingForWindow ? "LaunchWaiting" : "LaunchPreparing"];

    public string LaunchCompactHint => Strings[launchPresentation.WaitingForWindow ? "LaunchWindowHint" : "LaunchModsHint"];

    public bool LaunchProgressIndeterminate => launchPresentation.WaitingForWindow;

    internal (double, double, double) PreviewTukTukPose => LaunchTukTuk.Pose;

    private IReadOnlyList<NewsSlide> newsSlides => newsSequence.Slides;

    private int newsIndex => newsSequence.Index;

    /// <summary>
    /// Index 1 reads news from a Server2 subfolder; for index 0 combining with an empty string
    /// leaves the News folder itself.
    /// </summary>
    private string NewsFolder => Path.Combine(AppContext.BaseDirectory, "News", selectedServerIndex == 1 ? "Server2" : "");

    private string NewsHistoryPath => Path.Combine(DataDirectory, "news-history.json");

    /// <summary>
    /// Requires a decoded image on screen, not just a catalog, so a catalog whose images all failed
    /// still counts as no news.
    /// </summary>
    public bool HasNews => newsSlides.Count > 0 && NewsImage?.Source != null;

    public bool NoNews => !HasNews;

    public bool MultipleNews => HasNews && newsSlides.Count > 1;

    /// <summary>
    /// Example: the first of five slides shows "01 / 05"; without news it shows the fixed brand
    /// text.
    /// </summary>
    public string NewsCounter => HasNews ? $"{newsIndex + 1:00} / {newsSlides.Count:00}" : "VELNEVEX DAYZ";

    public string NewsPauseGlyph => newsPaused ? "▶" : "Ⅱ";

    public bool NewsPaused => newsPaused;

    public string NewsPauseHint => Strings[newsPaused ? "NewsResume" : "NewsPause"];

    internal bool PreviewNewsTimerRunning => newsSlideTimer.IsEnabled;

    /// <summary>
    /// Preview read-out that finds the file name of the slide on screen by matching the same
    /// "Location|Version" key.
    /// </summary>
    internal string? PreviewNewsFile =>
        newsSlides.FirstOrDefault(slide => slide.Location + "|" + slide.Version == displayedNewsKey)?.FileName;

    internal (double, double, double, double, double) PreviewElephantPose => NewsElephant.Pose;

    internal double PreviewElephantWater => NewsElephant.WaterOpacity;

    /// <summary>
    /// True when the compact launch view shows the same image object as the home news panel.
    /// </summary>
    internal bool PreviewCompactNewsMatches => HasNews && CompactNewsImage.Source == NewsImage.Source;

    internal bool PreviewNewsPaused => newsPaused;

    internal bool PreviewBoxersPlaying => HomeNewsNavigation.IsBoxing || WaitingNewsNavigation.IsBoxing;

    public bool NameDialogOpen => nameDialogOpen;

    public string NameDialogTitle => Strings["NameRequiredTitle"];

    public string NameDialogDetail => nameDialogError.Length != 0 ? Strings.Translate(nameDialogError) : Strings["NameRequiredDetail"];

    internal int PreviewBackdropIndex => backdropIndex;

    internal bool PreviewSlideshowPlaying => slideshowPlaying;

    internal Rect PreviewBackdropPosition => BackdropBase.Viewbox;

    /// <summary>
    /// Preview hook that switches server without saving settings or querying; the index is clamped
    /// to 0 or 1.
    /// </summary>
    internal void SetPreviewServer(int index)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        selectedServerIndex = Math.Clamp(index, 0, serverProfiles.Length - 1);
        RefreshRestartClock();
        Notify("ActiveServerLabel", "ServerOneBackground", "ServerTwoBackground", "ServerOneBorder", "ServerTwoBorder",
            "ServerOneActionText", "ServerTwoActionText", "ServerHeroImageSource", "ServerTitle", "ServerAddress",
            "ModSummary", "ModSizeSummary", "EmptyModsText");
        UpdateServerHeroVideoPlayback();
    }

    /// <summary>
    /// Preview hook that shows or hides the start-screen server choice and refreshes the bindings
    /// that depend on it.
    /// </summary>
    internal void SetPreviewServerChoicePending(bool value)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        serverChoicePending = value;
        Notify("ServerChoicePending", "CanUseLauncherSurface", "CanEdit", "CanLaunch", "CanUpdateMods");
    }

    /// <summary>
    /// Assumes the hero image's RenderTransform is a TransformGroup with a ScaleTransform first and
    /// a TranslateTransform second; the casts throw if that layout changes.
    /// </summary>
    internal (double, double, double) PreviewServerHeroPose
    {
        get
        {
            TransformGroup group = (TransformGroup)ServerHeroImage.RenderTransform;
            ScaleTransform scale = (ScaleTransform)group.Children[0];
            TranslateTransform move = (TranslateTransform)group.Children[1];
            return (scale.ScaleX, move.X, move.Y);
        }
    }

    internal bool PreviewServerHeroVideoActive => ServerHeroVideo.Visibility == Visibility.Visible && serverHeroVideoAvailable;

    internal TimeSpan PreviewServerHeroVideoPosition => ServerHeroVideo.Position;

    /// <summary>
    /// The launcher counts as installed when an uninstaller sits next to the executable; preview
    /// mode always counts as installed so update flows can be exercised.
    /// </summary>
    private bool IsInstalledLauncher => preview || File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    /// <summary>
    /// Automatic updates run only for installed launchers whose startup downloads were not
    /// deferred; otherwise a new release is only offered through the dialog.
    /// </summary>
    private bool AutomaticUpdatesEnabled => !deferStartupDownloads && IsInstalledLauncher;

    /// <summary>
    /// The backing text is set in Thai and translated on read, like StatusTitle and StatusDetail.
    /// </summary>
    public string LauncherUpdateText
    {
        get => Strings.Translate(launcherUpdateText);
        private set
        {
            launcherUpdateText = value;
            Changed();
        }
    }

    /// <summary>
    /// Manual update checks are refused while anything else runs or any dialog or the news viewer
    /// is open.
    /// </summary>
    public bool CanCheckLauncherUpdate => !checkingLauncher && !busy && !launcherUpdating && !updateDialogOpen && !IsLaunchCompact &&
        !guardChecking && !guardDialogOpen && !nameDialogOpen && !newsViewerOpen;

    public string UpdateBadgeBackground => pendingRelease != null ? "#177DF0" : "#215687";

    public bool LauncherUpdateAvailable => pendingRelease != null;

    public bool UpdateDialogOpen => updateDialogOpen;

    /// <summary>
    /// False while any modal surface (server choice, update, guard, name dialog or news viewer) is
    /// up, so the main surface ignores input beneath it.
    /// </summary>
    public bool CanUseLauncherSurface => !serverChoicePending && !updateDialogOpen && !guardDialogOpen && !nameDialogOpen && !newsViewerOpen;

    /// <summary>
    /// Confirming an update needs a pending release and an idle launcher, no running or starting
    /// game, no handoff already started and no other dialog.
    /// </summary>
    public bool CanConfirmLauncherUpdate => pendingRelease != null && !busy && !launcherUpdating && !gameSession.IsBlocked &&
        !updateHandoff && !IsLaunchCompact && !guardChecking && !guardDialogOpen && !nameDialogOpen;

    public bool CanDismissLauncherUpdate => !launcherUpdating;

    public bool UpdateProgressVisible => launcherUpdating;

    public bool UpdateButtonsVisible => !launcherUpdating;

    public string UpdateCurrentVersion => "v" + CurrentVersion.ToString(3);

    public string UpdateNewVersion => pendingRelease != null ? "v" + DisplayVersion(pendingRelease.Version) : "—";

    /// <summary>
    /// With automatic updates the banner says the update waits for the game to close; otherwise it
    /// just announces the new version.
    /// </summary>
    public string UpdateBannerTitle =>
        Strings[AutomaticUpdatesEnabled && gameSession.IsBlocked ? "UpdateWaitingGame" : "UpdateAvailable"] + " · " + UpdateNewVersion;

    /// <summary>
    /// Ready means an installer has been downloaded (or preview marked it ready), so the next step
    /// is installing rather than downloading.
    /// </summary>
    private bool UpdateIsReady => pendingInstaller != null || previewUpdateReady;

    /// <summary>
    /// Picks the dialog title by priority: an error wins, then verification, then download, then
    /// waiting for the game, then ready or available.
    /// </summary>
    public string UpdateDialogTitle
    {
        get
        {
            string key;
            if (updateDialogError.Length > 0) key = "UpdateFailed";
            else if (verifyingInstaller) key = "UpdateVerifying";
            else if (launcherUpdating) key = "UpdateDownloading";
            else if (AutomaticUpdatesEnabled && gameSession.IsBlocked) key = "UpdateWaitingGame";
            else key = UpdateIsReady ? "UpdateReady" : "UpdateAvailable";
            return Strings[key];
        }
    }

    /// <summary>
    /// Same priority as the title, except that during a download automatic and manual updates get
    /// different explanations.
    /// </summary>
    public string UpdateDialogDetail
    {
        get
        {
            if (updateDialogError.Length > 0) return Strings.Translate(updateDialogError);
            string key = verifyingInstaller ? "UpdateVerifyInfo"
                : launcherUpdating ? (AutomaticUpdatesEnabled ? "UpdateAutoDownloadInfo" : "UpdateDownloadInfo")
                : AutomaticUpdatesEnabled && gameSession.IsBlocked ? "UpdateWaitForGameInfo"
                : UpdateIsReady ? "UpdateReadyInfo" : "UpdateIntro";
            return Strings[key];
        }
    }

    public string UpdateDialogNote => Strings[gameSession.IsBlocked ? "UpdateWaitForGameInfo" : "UpdateRestartNote"];

    public string UpdateDialogNoteColor => gameSession.IsBlocked ? "#F6C76A" : "#A6C6E4";

    /// <summary>
    /// Downloading wins, then installing when ready; otherwise the button offers a retry after an
    /// error or a plain update.
    /// </summary>
    public string UpdateActionText
    {
        get
        {
            string key;
            if (launcherUpdating) key = "UpdateDownloading";
            else if (UpdateIsReady) key = "UpdateInstalling";
            else key = updateDialogError.Length > 0 ? "UpdateRetry" : "UpdateNow";
            return Strings[key];
        }
    }

    public string UpdatePercentText => $"{TotalProgress:F0}%";

    /// <summary>
    /// Size is in bytes and shown in binary megabytes; 90,000,000 bytes divided by 1,048,576 prints
    /// 85.8 MB.
    /// </summary>
    public string UpdateDownloadSize => pendingRelease != null ? $"{pendingRelease.Size / 1048576d:N1} MB · Windows 64-bit" : "";

    public string MaximizeGlyph => WindowState == WindowState.Maximized ? "❐" : "□";

    public string MaximizeHint => Strings.Translate(WindowState == WindowState.Maximized ? "คืนขนาดหน้าต่าง" : "ขยายเต็มจอ");

    internal int PreviewUpdateDownloads { get; private set; }

    internal int PreviewUpdateInstalls { get; private set; }

    public string ThaiLanguageColor => Strings.IsEnglish ? "#001C2F48" : "#367DCE";

    public string EnglishLanguageColor => Strings.IsEnglish ? "#367DCE" : "#001C2F48";

    /// <summary>
    /// Shared base of the edit, launch and mod-update buttons: no server choice pending, nothing
    /// running and no dialog or viewer open.
    /// </summary>
    public bool CanEdit => !serverChoicePending && !busy && !launcherUpdating && !updateDialogOpen && !IsLaunchCompact &&
        !guardChecking && !guardDialogOpen && !nameDialogOpen && !newsViewerOpen;

    /// <summary>
    /// Launching also needs the guard to allow it, no game already running or starting, and the
    /// selected server reported online.
    /// </summary>
    public bool CanLaunch => CanEdit && GuardAllowsLaunch && !gameSession.IsBlocked && health.Availability == ServerAvailability.Online;

    public bool CanUpdateMods => CanEdit && !gameSession.IsBlocked;

    /// <summary>
    /// The button text follows the game session: running, starting, or the normal join label.
    /// </summary>
    public string PlayButtonText => Strings.Translate(gameSession.IsRunning
        ? "เกมกำลังเปิดอยู่"
        : gameSession.IsStarting ? "กำลังเปิด DayZ…" : "▶   เข้าเซิร์ฟเวอร์");

    public string PlayHint => Strings.Translate(gameSession.IsBlocked
        ? "กรุณาปิด DayZ ก่อนเข้าเซิร์ฟเวอร์อีกครั้ง"
        : "ตรวจ Mods อัตโนมัติก่อนเปิดเกม");

    /// <summary>
    /// One flag for every kind of work that blocks closing: mod operations, update downloads or
    /// verification, and guard checks.
    /// </summary>
    public bool IsBusy => busy || launcherUpdating || guardChecking;

    /// <summary>
    /// The notice panel stays visible for the whole time work runs, and otherwise only while a
    /// timed notice is showing.
    /// </summary>
    public bool NoticeVisible => IsBusy || notice;

    public string ServerTitle => server.ServerName;

    public string ServerAddress => $"{server.Host}:{server.Port}";

    public string ActiveServerLabel => selectedServerIndex == 0 ? "SERVER 1" : "SERVER 2";

    public string ServerSelectorTitle => Strings.IsEnglish ? "SELECT SERVER" : "เลือกเซิร์ฟเวอร์";

    public string ServerOneBackground => selectedServerIndex == 0 ? "#19485F" : "#10263B";

    public string ServerTwoBackground => selectedServerIndex == 1 ? "#19485F" : "#10263B";

    public string ServerOneBorder => selectedServerIndex == 0 ? "#6DDCFF" : "#34536E";

    public string ServerTwoBorder => selectedServerIndex == 1 ? "#6DDCFF" : "#34536E";

    public string ServerOneActionText => ServerActionText(selectedServerIndex == 0);

    public string ServerTwoActionText => ServerActionText(selectedServerIndex == 1);

    private string ServerActionText(bool selected)
    {
        if (selected) return Strings.IsEnglish ? "✓ Selected" : "✓ เลือกแล้ว";
        return Strings.IsEnglish ? "Select" : "เลือก";
    }

    public string ServerHeroImageSource => "pack://application:,,,/assets/backgrounds/chernarus-cinematic-city.png";

    public string AvailabilityText => health.Label;

    public string AvailabilityColor => health.Availability switch
    {
        ServerAvailability.Online => "#5EE5A2",
        ServerAvailability.Offline => "#FF7788",
        _ => "#8BA9DD"
    };

    public string PingText => health.Ping;

    public int PingSignalLevel => health.SignalLevel;

    public string PingSignalColor => health.SignalColor;

    public string PlayersText => health.Players;

    public string ServerMap => health.Map;

    public string ConnectionHint
    {
        get
        {
            // Text is chosen in Thai and translated afterwards. The online case shows the last
            // check time shifted to UTC+7.
            string text = health.Availability switch
            {
                ServerAvailability.Checking => "กำลังเชื่อมต่อเซิร์ฟเวอร์…",
                ServerAvailability.Offline => "รอเซิร์ฟเวอร์ตอบ • ตรวจใหม่อัตโนมัติทุก 30 วินาที",
                _ => $"{health.Map} • อัปเดต {health.Presence.CheckedAt.ToOffset(TimeSpan.FromHours(7)):HH:mm:ss} • AUTO"
            };
            return Strings.Translate(text);
        }
    }

    public string ModSummary => $"{server.Mods.Count} WORKSHOP MODS";

    /// <summary>
    /// Without any known mod size only the count is shown; once at least one size is known, sizes
    /// are summed and mods without a size count as zero.
    /// </summary>
    public string ModSizeSummary
    {
        get
        {
            if (!server.Mods.Any(mod => mod.SizeBytes.HasValue))
                return Strings.Translate($"{server.Mods.Count} Mods • อ่านรายการจากเซิร์ฟเวอร์อัตโนมัติ");
            // Sums as ulong from zero, so an empty list or a list of unknown sizes gives 0 and
            // FormatSize prints 0.0 MB.
            ulong total = server.Mods.Aggregate(0ul, (sum, mod) => sum + mod.SizeBytes.GetValueOrDefault());
            return $"{server.Mods.Count} Mods • {FormatSize(total)}";
        }
    }

    public string EmptyModsText => Strings.Translate(health.Availability == ServerAvailability.Offline
        ? "รอเซิร์ฟเวอร์ออนไลน์เพื่ออ่านรายการ Mods"
        : "กำลังอ่านรายการ Mods อัตโนมัติ…");

    /// <summary>
    /// Status texts follow the same store-Thai, translate-on-read pattern as LauncherUpdateText.
    /// </summary>
    public string StatusTitle
    {
        get => Strings.Translate(statusTitle);
        private set
        {
            statusTitle = value;
            Changed();
        }
    }

    public string StatusDetail
    {
        get => Strings.Translate(statusDetail);
        private set
        {
            statusDetail = value;
            Changed();
        }
    }

    /// <summary>
    /// Percentage from 0 to 100 shared by mod syncing and update downloads; UpdatePercentText
    /// formats it without decimals.
    /// </summary>
    public double TotalProgress
    {
        get => totalProgress;
        private set
        {
            totalProgress = value;
            Changed();
        }
    }

    internal (int, int) PreviewSignalLevels => (HomePingBars.Level, ModsPingBars.Level);

    internal (double, double, double) PreviewAnimationValues => (IdleScale.ScaleY, IdleRotate.Angle, IdleTranslate.X);

    /// <summary>
    /// Each link button hands a fixed address to OpenLink, which opens it through the shell and
    /// turns a failure into a notice.
    /// </summary>
    private void SponsorClick(object sender, RoutedEventArgs e) => OpenLink("https://www.facebook.com/example.sponsor");

    private void LeaderboardsClick(object sender, RoutedEventArgs e) => OpenLink("https://community.example/leaderboards");

    private void StoreClick(object sender, RoutedEventArgs e) => OpenLink("https://community.example/store");

    private void SupportClick(object sender, RoutedEventArgs e) => OpenLink("https://community.example/support");

    private void StarterKitClick(object sender, RoutedEventArgs e) => OpenLink("https://community.example/api/auth/steam?next=%2F%3Fstarterkit%3D1");

    /// <summary>
    /// Runs the blocked-program check and returns true only when it passed. A failed or blocked
    /// check leaves compact launch and opens the guard dialog, so RunAsync stops. Cancellation is
    /// rethrown to the caller. The finally block clears guardChecking and, if the user tried to
    /// close during the check, retries the close once nothing else is running.
    /// </summary>
    private async Task<bool> CheckLaunchGuardAsync(CancellationToken token)
    {
        guardChecking = true;
        guardError = "";
        Changed(null);
        WriteDayZGuardStatus("CHECKING");
        try
        {
            // Preview mode checks the default policy against the fake process names; otherwise the
            // policy file is read and running programs are checked on the thread pool.
            LaunchGuardResult result = preview
                ? LaunchGuard.Check(LaunchGuardPolicy.Default(), name => previewGuardNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                : await Task.Run(() => BlockedPrograms.Check(Path.Combine(AppContext.BaseDirectory, "launch-guard.json")), token);
            // A cancellation that arrives after the check finished still cancels, so a result is
            // not applied to an operation that was stopped.
            token.ThrowIfCancellationRequested();
            guardResult = result;
            WriteDayZGuardStatus(result.Passed ? "PASSED" : "BLOCKED");
            if (result.Passed)
            {
                CloseGuardDialog();
                return true;
            }

            // Blocked: the compact launch view is closed first so the dialog appears over the full
            // launcher.
            EndCompactLaunch(false);
            OpenGuardDialog();
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as an error state in the receipt, then passed up unchanged.
            WriteDayZGuardStatus("ERROR");
            throw;
        }
        catch (Exception ex)
        {
            guardResult = null;
            WriteDayZGuardStatus("ERROR");
            // Only InvalidDataException messages, such as a bad policy file, are shown; other
            // failures get a generic retry message. GuardDialogDetail translates the stored text
            // when read.
            guardError = ex is InvalidDataException ? ex.Message : "ตรวจรายการโปรแกรมไม่สำเร็จ กรุณาลองอีกครั้ง";
            EndCompactLaunch(false);
            OpenGuardDialog();
            return false;
        }
        finally
        {
            guardChecking = false;
            Changed(null);
            // Close is retried only when neither a mod operation nor an update is still running,
            // because those would cancel the close again.
            if (closeRequested && !busy && !launcherUpdating && !closed)
                Close();
        }
    }

    /// <summary>
    /// Writes a guard state receipt (CHECKING, PASSED, BLOCKED, ERROR or LAUNCHED) with the
    /// launcher version into a folder under local application data. Preview mode skips it, and
    /// write failures are only logged so they never block a launch.
    /// </summary>
    private void WriteDayZGuardStatus(string state)
    {
        if (preview) return;
        try
        {
            LauncherGuardReceipt.Write(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ", "VELNEVEX_UI"),
                CurrentVersion, state, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            Log("DayZ guard status hint: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows the guard dialog and hides the timed notice. Focus is moved at Input priority so the
    /// recheck button has been laid out and enabled by the binding updates first; the callback
    /// checks again that the dialog is still open and the window not minimized.
    /// </summary>
    private void OpenGuardDialog()
    {
        guardDialogOpen = true;
        notice = false;
        Changed(null);
        UpdateAnimationPlayback();
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (guardDialogOpen && !closed && WindowState != WindowState.Minimized)
                GuardRecheckButton.Focus();
        }));
    }

    /// <summary>
    /// Closing any blocking dialog also gives a pending automatic update another chance, since open
    /// dialogs make TryStartAutomaticUpdateAsync return early.
    /// </summary>
    private void CloseGuardDialog()
    {
        guardDialogOpen = false;
        Changed(null);
        UpdateAnimationPlayback();
        ScheduleAutomaticUpdate();
    }

    private void GuardBackClick(object sender, RoutedEventArgs e) => CloseGuardDialog();

    /// <summary>
    /// Refreshes the game session first so CanRecheckGuard sees the current process state.
    /// Cancellation from window shutdown is swallowed, because an async void handler must not
    /// throw.
    /// </summary>
    private async void GuardRecheckClick(object sender, RoutedEventArgs e)
    {
        RefreshGameSession();
        if (!CanRecheckGuard || closed) return;
        try
        {
            await CheckLaunchGuardAsync(lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Escape is ignored while a check runs, so the dialog cannot be dismissed halfway through a
    /// check.
    /// </summary>
    private void GuardDialogKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !guardChecking)
        {
            CloseGuardDialog();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Preview hook that runs a guard check against the given process names.
    /// </summary>
    internal Task<bool> PreviewGuardCheckAsync(params string[] names)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        previewGuardNames = names;
        return CheckLaunchGuardAsync(CancellationToken.None);
    }

    internal void PreviewCloseGuard() => CloseGuardDialog();

    /// <summary>
    /// Wires two launch behaviours. StateChanged puts back the pre-launch window state once the
    /// user un-minimizes a launcher that was minimized for the game. The 500 ms timer feeds process
    /// and window observations into ObserveLaunchWindow only while the presentation waits for the
    /// game window.
    /// </summary>
    private void InitializeLaunchPresentation()
    {
        StateChanged += (_, _) =>
        {
            if (restoreStateAfterLaunch is WindowState restore && WindowState != WindowState.Minimized)
            {
                restoreStateAfterLaunch = null;
                WindowState = restore;
            }
        };
        launchWindowTimer.Tick += (_, _) =>
        {
            if (!closed && launchPresentation.WaitingForWindow)
            {
                (bool client, bool battlEye) = DayZProcesses.Capture();
                ObserveLaunchWindow(client, battlEye, DayZProcesses.HasVisibleClientWindow(), DateTimeOffset.UtcNow);
            }
        };
    }

    /// <summary>
    /// Enters the compact launch view by saving where the window was and then maximizing it. In
    /// Normal state the live position and size are saved; otherwise RestoreBounds is used, because
    /// a maximized or minimized window's own values are not its restorable size. A second call
    /// while already compact is ignored.
    /// </summary>
    private void BeginCompactLaunch()
    {
        if (IsLaunchCompact) return;
        launchRestoreState = WindowState;
        launchRestoreBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        launchPresentation.Prepare();
        ResizeMode = ResizeMode.CanResize;
        WindowState = WindowState.Maximized;
        Changed(null);
        UpdateAnimationPlayback();
    }

    /// <summary>
    /// Marks the launch as sent and starts window polling; preview mode feeds observations through
    /// PreviewObserveLaunch instead of the timer.
    /// </summary>
    private void LaunchWasSent(DateTimeOffset now)
    {
        launchPresentation.Sent(now);
        Changed(null);
        if (!preview) launchWindowTimer.Start();
    }

    /// <summary>
    /// Passes one observation to the presentation and acts on its outcome. Wait changes nothing.
    /// GameVisible ends the compact view and minimizes the launcher. Any other outcome restores the
    /// launcher and shows a notice whose detail depends on whether the wait timed out.
    /// </summary>
    private void ObserveLaunchWindow(bool client, bool battlEye, bool visibleWindow, DateTimeOffset now)
    {
        if (!launchPresentation.WaitingForWindow) return;
        gameSession.Refresh(client, battlEye, now);
        NotifyGameSession();
        LaunchWindowOutcome outcome = launchPresentation.Observe(client, battlEye, visibleWindow, now);
        if (outcome == LaunchWindowOutcome.Wait) return;
        EndCompactLaunch(outcome == LaunchWindowOutcome.GameVisible);
        if (outcome != LaunchWindowOutcome.GameVisible)
        {
            RefreshGameSession();
            LauncherLanguage language = new();
            ShowNotice(language["LaunchNotReady"], language[outcome == LaunchWindowOutcome.TimedOut ? "LaunchSlow" : "LaunchNotStarted"]);
        }
    }

    /// <summary>
    /// Leaves the compact view and puts the window back. The state is set to Normal (or Minimized)
    /// first, so the saved size and position apply to a restorable window, and only then is the
    /// saved state re-applied. When minimizing, that state is kept in restoreStateAfterLaunch for
    /// the StateChanged handler instead.
    /// </summary>
    private void EndCompactLaunch(bool minimize = false)
    {
        if (!IsLaunchCompact) return;
        launchWindowTimer.Stop();
        launchPresentation.Reset();
        WindowState = minimize ? WindowState.Minimized : WindowState.Normal;
        // Minimum size of the full launcher.
        MinWidth = 1060;
        MinHeight = 760;
        Width = launchRestoreBounds.Width;
        Height = launchRestoreBounds.Height;
        Left = launchRestoreBounds.Left;
        Top = launchRestoreBounds.Top;
        ResizeMode = ResizeMode.CanResize;
        restoreStateAfterLaunch = minimize ? launchRestoreState : null;
        if (!minimize) WindowState = launchRestoreState;
        Changed(null);
        UpdateAnimationPlayback();
        // Focus goes to the header update button so keyboard focus is not left on a control of the
        // hidden compact view.
        if (!minimize && !closed) HeaderUpdateButton.Focus();
    }

    private void RestoreLauncherClick(object sender, RoutedEventArgs e) => EndCompactLaunch(false);

    /// <summary>
    /// Preview hook that fills in status texts and progress and enters the compact launch view as a
    /// real launch would.
    /// </summary>
    internal void PreviewBeginLaunch()
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        StatusTitle = "กำลังเตรียม Mods";
        StatusDetail = "ตรวจรายการล่าสุดจากเซิร์ฟเวอร์…";
        TotalProgress = 42;
        BeginCompactLaunch();
    }

    /// <summary>
    /// Preview hook that records a launch request and marks it sent with a supplied timestamp.
    /// </summary>
    internal void PreviewLaunchSent(DateTimeOffset now)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        gameSession.LaunchRequested(now);
        NotifyGameSession();
        LaunchWasSent(now);
        StatusTitle = "กำลังเปิด DayZ";
        StatusDetail = "ผ่าน BattlEye";
    }

    /// <summary>
    /// Preview hook that feeds one process and window observation, as the 500 ms timer would.
    /// </summary>
    internal void PreviewObserveLaunch(bool client, bool battlEye, bool visibleWindow, DateTimeOffset now)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        gameSession.Refresh(client, battlEye, now);
        NotifyGameSession();
        ObserveLaunchWindow(client, battlEye, visibleWindow, now);
    }

    internal void PreviewRestoreLauncher() => RestoreLauncherClick(this, new RoutedEventArgs());

    internal void PreviewSeekTukTuk(double seconds) => LaunchTukTuk.Seek(seconds);

    /// <summary>
    /// Loads saved news history (outside preview) and the news settings, then wires the slide and
    /// refresh timers. The history file is refused above 131,072 bytes before parsing. Any failure
    /// is only logged and leaves the defaults, so the news panel works without these files.
    /// </summary>
    private void InitializeNews()
    {
        if (!preview)
        {
            try
            {
                if (File.Exists(NewsHistoryPath) && new FileInfo(NewsHistoryPath).Length > 131072)
                    throw new InvalidDataException("News history is too large");
                newsSequence = new NewsSequence(ConfigStore.Read<NewsHistory>(NewsHistoryPath), null);
            }
            catch (Exception ex)
            {
                Log("News history: " + ex.Message);
            }
        }

        try
        {
            newsSettings = ConfigStore.Read<LauncherNewsSettings>(Path.Combine(AppContext.BaseDirectory, "news.json"));
        }
        catch (Exception ex)
        {
            Log("News configuration: " + ex.Message);
        }

        // Slide time is kept between 4 and 60 seconds and refresh time between 15 and 600; for
        // example a configured SlideSeconds of 2 becomes 4.
        newsSlideTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(newsSettings.SlideSeconds, 4, 60));
        newsRefreshTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(newsSettings.RefreshSeconds, 15, 600));
        newsSlideTimer.Tick += async (_, _) => await ChangeNewsAsync(1);
        newsRefreshTimer.Tick += async (_, _) => await RefreshNewsAsync();
    }

    /// <summary>
    /// Records the language used for the first load, starts the periodic refresh and loads the
    /// first catalog at once. Preview mode drives news through its own hooks.
    /// </summary>
    private async Task StartNewsAsync()
    {
        if (preview) return;
        newsLanguage = Strings.Code;
        newsRefreshTimer.Start();
        await RefreshNewsAsync();
    }

    /// <summary>
    /// Reloads news when the UI language changes. Bumping newsRevision makes any in-flight refresh
    /// or image load discard its result; the catalog and images are cleared so the old language
    /// never stays on screen while the new one loads.
    /// </summary>
    private void ChangeNewsLanguage()
    {
        if (!loaded || (preview && previewLocalizedNewsRoot == null) || newsLanguage == Strings.Code) return;
        newsLanguage = Strings.Code;
        newsRevision++;
        newsSlideTimer.Stop();
        newsSequence.SetCatalog(Array.Empty<NewsSlide>());
        ClearNewsImages();
        Changed(null);
        UpdateAnimationPlayback();
        _ = RefreshNewsAsync();
    }

    /// <summary>
    /// Same reset as a language change, used when the selected server changes, since each server
    /// has its own news folder and feed.
    /// </summary>
    private void ChangeNewsServer()
    {
        if (!loaded || preview) return;
        newsRevision++;
        newsSlideTimer.Stop();
        newsSequence.SetCatalog(Array.Empty<NewsSlide>());
        ClearNewsImages();
        Changed(null);
        UpdateAnimationPlayback();
        _ = RefreshNewsAsync();
    }

    /// <summary>
    /// Removes both news images and the running fade, and empties the cache, so HasNews becomes
    /// false until a new image is shown.
    /// </summary>
    private void ClearNewsImages()
    {
        NewsImage.Source = null;
        NewsIncoming.BeginAnimation(UIElement.OpacityProperty, null);
        NewsIncoming.Opacity = 0;
        NewsIncoming.Source = null;
        displayedNewsKey = null;
        newsImages.Clear();
    }

    /// <summary>
    /// Runs one deferred refresh once neither a refresh nor a slide change is in progress; both
    /// finish paths call it.
    /// </summary>
    private void DrainNewsRefresh()
    {
        if (newsRefreshPending && !newsChanging && !newsRefreshing && !closed)
        {
            newsRefreshPending = false;
            _ = RefreshNewsAsync();
        }
    }

    /// <summary>
    /// Loads the news catalog for the current language and server. Slides in the local news folder
    /// win; the remote manifest is fetched only when the folder has none, and in preview only the
    /// local folder is used. While another refresh or slide change runs, the request is only marked
    /// pending. Revision, language and server are captured first, so a switch during the awaits is
    /// detected and the result dropped.
    /// </summary>
    private async Task RefreshNewsAsync()
    {
        if (closed || (preview && previewLocalizedNewsRoot == null)) return;
        if (newsRefreshing || newsChanging)
        {
            newsRefreshPending = true;
            return;
        }

        newsRefreshing = true;
        int revision = newsRevision;
        string language = newsLanguage;
        string newsServer = selectedServerIndex == 1 ? "2" : "1";
        try
        {
            IReadOnlyList<NewsSlide> local = await Task.Run(() => LauncherNewsCatalog.Local(previewLocalizedNewsRoot ?? NewsFolder, language), lifetime.Token);
            // Stale results are dropped after each await: a language or server switch in between
            // has already bumped newsRevision.
            if (revision != newsRevision || closed) return;
            if (previewLocalizedNewsRoot != null || local.Count > 0)
            {
                await SetNewsAsync(local);
                return;
            }

            // The configured feed address is checked before use; if it is rejected, the exception
            // is logged by the catch below.
            Uri feed = LauncherNewsCatalog.ValidateFeed(newsSettings.ManifestUrl);
            using HttpRequestMessage request = new(HttpMethod.Get, LauncherNewsCatalog.ManifestRequest(feed, language, newsServer));
            // Asks caches not to serve or keep the manifest, so edits on the server show up on the
            // next refresh.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using HttpResponseMessage response = await NewsHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, lifetime.Token);
            response.EnsureSuccessStatusCode();
            // The manifest is capped at 128 KiB whatever the server claims.
            byte[] manifest = await ReadNewsBytesAsync(response, 131072, lifetime.Token);
            if (revision != newsRevision || closed) return;
            await SetNewsAsync(LauncherNewsCatalog.Remote(manifest, feed, language, newsServer));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log("News refresh: " + ex.Message);
        }
        finally
        {
            // The flag is cleared before draining, otherwise DrainNewsRefresh would see a refresh
            // still running and keep the request pending.
            newsRefreshing = false;
            DrainNewsRefresh();
        }
    }

    /// <summary>
    /// Reads a response body into memory with a hard cap. The declared Content-Length is checked
    /// first, then the actual bytes are counted as they arrive, so a missing or understated header
    /// cannot exceed the cap. Example: with a cap of 131,072 and full 16 KiB chunks, the ninth
    /// chunk would reach 147,456 bytes and throws.
    /// </summary>
    private static async Task<byte[]> ReadNewsBytesAsync(HttpResponseMessage response, long maximum, CancellationToken token)
    {
        if (response.Content.Headers.ContentLength > maximum)
            throw new InvalidDataException("News content is too large");
        using Stream input = await response.Content.ReadAsStreamAsync(token);
        using MemoryStream output = new();
        byte[] buffer = new byte[16384];
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            if (output.Length + read > maximum)
                throw new InvalidDataException("News content is too large");
            await output.WriteAsync(buffer.AsMemory(0, read), token);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Returns a decoded, frozen image for a slide, from the cache when the same location and
    /// version were loaded before. Local files and remote images are both capped at 8 MiB; decoding
    /// happens on the thread pool.
    /// </summary>
    private async Task<BitmapSource> LoadNewsImageAsync(NewsSlide slide)
    {
        string key = slide.Location + "|" + slide.Version;
        if (newsImages.TryGetValue(key, out BitmapSource? cached)) return cached;

        byte[] bytes;
        if (slide.IsLocal)
        {
            using FileStream input = File.OpenRead(slide.Location);
            // Checks the file length first, then counts bytes while reading in case the file grows
            // during the read.
            if (input.Length > 8388608)
                throw new InvalidDataException("News image is too large");
            using MemoryStream output = new();
            byte[] buffer = new byte[16384];
            int read;
            while ((read = await input.ReadAsync(buffer, lifetime.Token)) > 0)
            {
                if (output.Length + read > 8388608)
                    throw new InvalidDataException("News image is too large");
                await output.WriteAsync(buffer.AsMemory(0, read), lifetime.Token);
            }
            bytes = output.ToArray();
        }
        else
        {
            using HttpResponseMessage response = await NewsHttp.GetAsync(slide.Location, HttpCompletionOption.ResponseHeadersRead, lifetime.Token);
            response.EnsureSuccessStatusCode();
            bytes = await ReadNewsBytesAsync(response, 8388608, lifetime.Token);
        }

        BitmapImage image = await Task.Run(() =>
        {
            using MemoryStream stream = new(bytes);
            // DelayCreation reads only what is needed to learn the pixel size, so oversized images
            // are refused before the full decode.
            BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            // Each side may be at most 12,000 pixels and the total at most 36 million; the product
            // is computed as long so large sides cannot overflow int.
            if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 || frame.PixelWidth > 12000 || frame.PixelHeight > 12000 ||
                (long)frame.PixelWidth * frame.PixelHeight > 36000000)
                throw new InvalidDataException("News image dimensions are too large");
            // Decoding is capped at 3840 pixels wide, and the scaled height must stay within 6000.
            // Example: 4000 by 8000 decodes at width 3840, giving height 8000 × 3840 / 4000 =
            // 7680, so it is refused as too tall.
            int width = Math.Min(3840, frame.PixelWidth);
            if ((long)frame.PixelHeight * width / frame.PixelWidth > 6000)
                throw new InvalidDataException("News image is too tall");
            // The header read moved the stream, so it is rewound before the full decode.
            stream.Position = 0;
            BitmapImage decoded = new();
            decoded.BeginInit();
            // OnLoad decodes during EndInit so the stream can be disposed at the end of the
            // lambda, and Freeze lets the UI thread use an image built on a pool thread.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.DecodePixelWidth = width;
            decoded.StreamSource = stream;
            decoded.EndInit();
            decoded.Freeze();
            return decoded;
        }, lifetime.Token);

        // The cache is emptied whole rather than trimmed, so it never holds more than three
        // images.
        if (newsImages.Count >= 3) newsImages.Clear();
        newsImages[key] = image;
        return image;
    }

    /// <summary>
    /// Installs a new catalog and shows the slide the sequence selects. An empty catalog clears the
    /// panel, which lets the slideshow and idle animation resume. Nothing happens while a slide
    /// change is in progress.
    /// </summary>
    private async Task SetNewsAsync(IReadOnlyList<NewsSlide> slides)
    {
        if (closed || newsChanging) return;
        newsSequence.SetCatalog(slides);
        if (slides.Count == 0)
        {
            ClearNewsImages();
            Changed(null);
            UpdateAnimationPlayback();
            return;
        }
        await ShowNewsAsync(newsIndex, false);
    }

    /// <summary>
    /// Shows the slide at index, or the next one that loads. Each slide is tried once in order,
    /// wrapping around; a failed image is logged and the next is tried, so one bad slide does not
    /// blank the panel. If none can be shown and the catalog is still current, the panel is
    /// cleared. The newsChanging flag keeps a second change from starting meanwhile.
    /// </summary>
    private async Task ShowNewsAsync(int index, bool fade)
    {
        if (newsChanging || newsSlides.Count == 0 || closed) return;
        newsChanging = true;
        int revision = newsRevision;
        bool displayed = false;
        try
        {
            for (int attempt = 0; attempt < newsSlides.Count; attempt++)
            {
                // Adding Count keeps the modulo non-negative for index -1. Example: index 2 of 3
                // slides tries 2, 0, 1.
                int candidate = (index + attempt + newsSlides.Count) % newsSlides.Count;
                NewsSlide slide = newsSlides[candidate];
                string key = slide.Location + "|" + slide.Version;
                // The slide already on screen is not reloaded; only history is updated.
                if (key == displayedNewsKey)
                {
                    RememberNews(candidate);
                    displayed = true;
                    return;
                }

                try
                {
                    BitmapSource image = await LoadNewsImageAsync(slide);
                    if (!closed && revision == newsRevision)
                    {
                        // A fade is used only when replacing an existing image in a visible
                        // window; the overlay fades in over 500 ms, and the extra 10 ms wait makes
                        // the swap happen after the animation ends.
                        if (fade && NewsImage.Source != null && WindowState != WindowState.Minimized)
                        {
                            NewsIncoming.Source = image;
                            NewsIncoming.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500)));
                            await Task.Delay(510, lifetime.Token);
                        }

                        // Revision and closed are checked again because the fade await may have
                        // let a language or server change happen.
                        if (!closed && revision == newsRevision)
                        {
                            NewsImage.Source = image;
                            NewsIncoming.BeginAnimation(UIElement.OpacityProperty, null);
                            NewsIncoming.Opacity = 0;
                            NewsIncoming.Source = null;
                            RememberNews(candidate);
                            displayedNewsKey = key;
                            displayed = true;
                        }
                    }
                    // Stops after the first successful load even if the result was stale;
                    // displayed stays false, and the finally block does not clear because the
                    // revision no longer matches.
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log("News image skipped: " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The finally block also restarts slide playback through UpdateAnimationPlayback and
            // runs any refresh that was deferred while the change ran.
            if (!displayed && !closed && revision == newsRevision)
                ClearNewsImages();
            newsChanging = false;
            Changed(null);
            UpdateAnimationPlayback();
            DrainNewsRefresh();
        }
    }

    /// <summary>
    /// Saves the shown-slide history, but only when the sequence reports that the display changed
    /// it; preview mode never writes. A save failure is logged and the slide still counts as shown.
    /// </summary>
    private void RememberNews(int index)
    {
        if (!newsSequence.Displayed(index) || preview) return;
        try
        {
            ConfigStore.Write(NewsHistoryPath, newsSequence.History);
        }
        catch (Exception ex)
        {
            Log("News history could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops the slide timer before moving, so a timer tick cannot change the slide a second time.
    /// The timer restarts from UpdateAnimationPlayback when ShowNewsAsync finishes, which begins a
    /// fresh interval after each change.
    /// </summary>
    private async Task ChangeNewsAsync(int direction)
    {
        if (newsSlides.Count <= 1 || newsChanging) return;
        newsSlideTimer.Stop();
        await ShowNewsAsync(newsSequence.Move(direction), true);
    }

    /// <summary>
    /// Runs the slide timer only while at least two slides exist, the image is visible, nothing is
    /// paused, no dialog covers it and either the home page or the compact launch view shows the
    /// news. Preview mode also needs PreviewEnableNewsPlayback.
    /// </summary>
    private void UpdateNewsPlayback()
    {
        if (newsSlideTimer == null) return;
        bool play = !closed && (!preview || previewNewsPlaying) && HasNews && newsSlides.Count > 1 && !newsPaused &&
            !updateDialogOpen && !guardDialogOpen && !nameDialogOpen && !newsViewerOpen && IsLoaded &&
            WindowState != WindowState.Minimized && (IsLaunchCompact || Pages.SelectedIndex == 0);
        if (play)
            newsSlideTimer.Start();
        else
            newsSlideTimer.Stop();
    }

    private async void NewsPreviousClick(object sender, RoutedEventArgs e) => await ChangeNewsAsync(-1);

    private async void NewsNextClick(object sender, RoutedEventArgs e) => await ChangeNewsAsync(1);

    /// <summary>
    /// Pausing only gates the slide timer; manual previous and next still work while paused.
    /// </summary>
    private void NewsPauseClick(object sender, RoutedEventArgs e)
    {
        newsPaused = !newsPaused;
        Changed(null);
        UpdateNewsPlayback();
    }

    /// <summary>
    /// Stops both news timers at window close and drops cached images; in-flight loads are stopped
    /// by the cancelled lifetime token.
    /// </summary>
    private void StopNews()
    {
        newsSlideTimer.Stop();
        newsRefreshTimer.Stop();
        newsImages.Clear();
    }

    /// <summary>
    /// Preview hook that loads a folder as a language-neutral local catalog.
    /// </summary>
    internal Task PreviewNewsAsync(string folder)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        return SetNewsAsync(LauncherNewsCatalog.Local(folder, null));
    }

    /// <summary>
    /// Preview hook that makes the refresh path read localized slides from a folder, resetting the
    /// catalog as a language switch would.
    /// </summary>
    internal async Task PreviewLocalizedNewsAsync(string folder)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        previewLocalizedNewsRoot = folder;
        newsLanguage = Strings.Code;
        newsRevision++;
        newsSequence.SetCatalog(Array.Empty<NewsSlide>());
        ClearNewsImages();
        await RefreshNewsAsync();
    }

    /// <summary>
    /// True once the news for code is fully shown: nothing pending and every slide from the
    /// matching folder, which is the "en" subfolder for English and the root otherwise.
    /// </summary>
    internal bool PreviewNewsLanguageReady(string code)
    {
        return newsLanguage == code && !newsRefreshing && !newsChanging && !newsRefreshPending && HasNews &&
            newsSlides.All(slide => Path.GetDirectoryName(slide.Location) ==
                (code == "en" ? Path.Combine(previewLocalizedNewsRoot!, "en") : previewLocalizedNewsRoot));
    }

    internal Task PreviewNextNewsAsync() => ChangeNewsAsync(1);

    internal void PreviewPauseNews() => NewsPauseClick(this, new RoutedEventArgs());

    /// <summary>
    /// Preview check that the home page is selected after startup and its news area has been laid
    /// out at least 100 by 100.
    /// </summary>
    internal void PreviewAssertStartupPage()
    {
        UpdateLayout();
        if (Pages.SelectedIndex != 0 || Pages.SelectedContent == null || !HomeNewsLayout.IsVisible ||
            HomeNewsLayout.ActualWidth < 100 || HomeNewsLayout.ActualHeight < 100)
        {
            throw new InvalidOperationException(
                $"Startup page is blank: selected={Pages.SelectedIndex}, content={Pages.SelectedContent != null}, visible={HomeNewsLayout.IsVisible}, size={HomeNewsLayout.ActualWidth}x{HomeNewsLayout.ActualHeight}");
        }
    }

    /// <summary>
    /// Preview layout check for the home news area. It must fill its grid column and the grid
    /// height, leave a 22 pixel margin and the header, stretch both images, and keep the navigation
    /// inside a header no taller than 48. It then also checks the rounded clip.
    /// </summary>
    internal void PreviewAssertNewsLayout()
    {
        UpdateLayout();
        Grid parent = (Grid)HomeNewsLayout.Parent;
        // Expected surface height: layout height minus the header's desired height minus the same
        // 22 pixel margin used for the width.
        double surfaceHeight = HomeNewsLayout.ActualHeight - HomeNewsLayout.Children[0].DesiredSize.Height - 22;
        Point inHeader = HomeNewsNavigation.TranslatePoint(new Point(), HomeNewsHeader);
        Point inFrame = HomeNewsNavigation.TranslatePoint(new Point(), HomeNewsFrame);
        bool wrong = !HasNews ||
            Math.Abs(HomeNewsLayout.ActualWidth - parent.ColumnDefinitions[0].ActualWidth) > 1.1 ||
            Math.Abs(HomeNewsLayout.ActualHeight - parent.ActualHeight) > 1.1 ||
            Math.Abs(HomeNewsSurface.ActualWidth - (HomeNewsLayout.ActualWidth - 22)) > 1.1 ||
            Math.Abs(HomeNewsSurface.ActualHeight - surfaceHeight) > 1.1 ||
            NewsImage.Stretch != Stretch.Fill || NewsIncoming.Stretch != Stretch.Fill ||
            HomeNewsLayout.Children.Count != 2 || HomeNewsHeader.ActualHeight > 48 ||
            !HomeNewsNavigation.InlineLayout || inHeader.Y < -1 ||
            inHeader.X + HomeNewsNavigation.ActualWidth > HomeNewsHeader.ActualWidth + 1 ||
            inFrame.Y + HomeNewsNavigation.ActualHeight > 0 ||
            Pages.Template.FindName("HeaderPanel", Pages) != null;
        if (wrong)
        {
            throw new InvalidOperationException(
                $"News does not fill its layout area: {NewsImage.ActualWidth}x{NewsImage.ActualHeight}, panel={HomeNewsLayout.ActualWidth}x{HomeNewsLayout.ActualHeight}");
        }
        PreviewAssertNewsClip(false);
    }

    /// <summary>
    /// Preview check that the news image is clipped to a rounded frame. The surface is rendered
    /// into a bitmap through a VisualBrush whose absolute Viewbox starts at the surface's offset.
    /// Pixels one in from each corner must be fully transparent and the centre must not be.
    /// </summary>
    internal void PreviewAssertNewsClip(bool waiting = false)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        UpdateLayout();
        RoundedClipGrid surface = waiting ? WaitingNewsSurface : HomeNewsSurface;
        int width = (int)Math.Floor(surface.ActualWidth);
        int height = (int)Math.Floor(surface.ActualHeight);
        if (width < 10 || height < 10) throw new InvalidOperationException("News clip has no visible surface");

        RenderTargetBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32);

        // Copies one Pbgra32 pixel and returns its alpha byte, which is the fourth of the four
        // bytes.
        byte AlphaAt(int x, int y)
        {
            byte[] pixel = new byte[4];
            bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            return pixel[3];
        }

        DrawingVisual visual = new();
        Vector offset = VisualTreeHelper.GetOffset(surface);
        using (DrawingContext context = visual.RenderOpen())
        {
            VisualBrush brush = new(surface)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(offset.X, offset.Y, surface.ActualWidth, surface.ActualHeight)
            };
            context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        }
        bitmap.Render(visual);

        if (AlphaAt(1, 1) != 0 || AlphaAt(width - 2, 1) != 0 || AlphaAt(1, height - 2) != 0 ||
            AlphaAt(width - 2, height - 2) != 0 || AlphaAt(width / 2, height / 2) == 0)
        {
            throw new InvalidOperationException(
                $"News image escaped the rounded frame ({(waiting ? "waiting" : "Home")}, {width}x{height}; alpha {AlphaAt(1, 1)}/{AlphaAt(width - 2, 1)}/{AlphaAt(1, height - 2)}/{AlphaAt(width - 2, height - 2)}; center {AlphaAt(width / 2, height / 2)})");
        }
    }

    internal void PreviewEnableNewsPlayback()
    {
        previewNewsPlaying = true;
        UpdateNewsPlayback();
    }

    internal void PreviewSeekElephant(double seconds) => NewsElephant.Seek(seconds);

    /// <summary>
    /// Preview check of the news navigation: it must be symmetric, animating, in step with the
    /// pause and multi-slide states, and show the expected flags. Seeking to 0.28 and 1.08 seconds
    /// must give poses where one side reaches at least 21 while the other stays near zero, and then
    /// the reverse.
    /// </summary>
    internal void PreviewCheckNewsNavigation(bool waiting = false)
    {
        NewsNavigation navigation = waiting ? WaitingNewsNavigation : HomeNewsNavigation;
        navigation.AssertSymmetry();
        if (!navigation.IsBoxing || navigation.IsPaused != newsPaused || navigation.CanNavigate != MultipleNews ||
            ThaiFlag.Country != "TH" || EnglishFlag.Country != "GB")
            throw new InvalidOperationException("News navigation or language flag state is incorrect");

        navigation.Seek(0.28);
        (double, double) first = navigation.Pose;
        navigation.Seek(1.08);
        (double, double) second = navigation.Pose;
        if (first.Item1 < 21 || first.Item2 > 0.1 || second.Item2 < 21 || second.Item1 > 0.1)
            throw new InvalidOperationException("Boxers did not alternate their punches");
    }

    /// <summary>
    /// Preview hook that shortens the slide interval so rotation can be seen quickly.
    /// </summary>
    internal void PreviewNewsInterval(double milliseconds)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        newsSlideTimer.Interval = TimeSpan.FromMilliseconds(milliseconds);
    }

    /// <summary>
    /// A left click or Enter or Space on the news image opens the viewer; marking the event handled
    /// stops it reaching other handlers.
    /// </summary>
    private void OpenNewsImage(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            e.Handled = true;
            ShowNewsViewer(null);
        }
    }

    private void NewsImageKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
        {
            e.Handled = true;
            ShowNewsViewer(null);
        }
    }

    /// <summary>
    /// Opens the current news image in a modal viewer owned by this window, unless a dialog is
    /// already up or no image is shown. While it is open, newsViewerOpen pauses animations and
    /// blocks other actions. Afterwards focus returns to the element that had it, and a pending
    /// automatic update gets another chance.
    /// </summary>
    private void ShowNewsViewer(Action<NewsImageViewer>? inspect = null)
    {
        if (newsViewerOpen || NewsImage.Source is not BitmapSource image || updateDialogOpen || guardDialogOpen || nameDialogOpen)
            return;

        IInputElement focused = Keyboard.FocusedElement;
        NewsImageViewer viewer = new(image, Strings) { Owner = this };
        Exception? inspectionError = null;
        // With an inspect callback the viewer closes itself after its first render; a callback
        // error is kept and rethrown only after the open state has been reset.
        if (inspect != null)
        {
            viewer.ContentRendered += (_, _) =>
            {
                try
                {
                    inspect(viewer);
                }
                catch (Exception ex)
                {
                    inspectionError = ex;
                }
                finally
                {
                    viewer.Close();
                }
            };
        }

        newsViewerOpen = true;
        Changed(null);
        UpdateAnimationPlayback();
        try
        {
            viewer.ShowDialog();
        }
        finally
        {
            newsViewerOpen = false;
            Changed(null);
            UpdateAnimationPlayback();
            if (!closed)
            {
                focused?.Focus();
                ScheduleAutomaticUpdate();
            }
        }

        if (inspectionError != null)
            throw new InvalidOperationException("News viewer verification failed", inspectionError);
    }

    internal void PreviewNewsViewer(Action<NewsImageViewer> inspect) => ShowNewsViewer(inspect);

    /// <summary>
    /// Checks the trimmed player name before a launch and opens the name dialog when it is refused.
    /// An empty name shows the default explanation (the stored error stays empty); other invalid
    /// names show the validator's message.
    /// </summary>
    private bool ValidateNameBeforeLaunch()
    {
        string name = PlayerNameBox.Text.Trim();
        try
        {
            LaunchPlan.ValidatePlayerName(name);
            return true;
        }
        catch (InvalidDataException ex)
        {
            nameDialogError = name.Length == 0 ? "" : ex.Message;
            nameDialogOpen = true;
            Changed(null);
            UpdateAnimationPlayback();
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (nameDialogOpen && !closed) NameDialogButton.Focus();
            }));
            return false;
        }
    }

    /// <summary>
    /// Closing the name dialog returns to the home page and selects the whole name, so the user can
    /// type a replacement at once.
    /// </summary>
    private void CloseNameDialog()
    {
        nameDialogOpen = false;
        Changed(null);
        UpdateAnimationPlayback();
        Pages.SelectedIndex = 0;
        PlayerNameBox.Focus();
        PlayerNameBox.SelectAll();
        ScheduleAutomaticUpdate();
    }

    private void NameDialogClick(object sender, RoutedEventArgs e) => CloseNameDialog();

    private void NameDialogKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseNameDialog();
            e.Handled = true;
        }
    }

    internal bool PreviewNameCheck(string name)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        PlayerNameBox.Text = name;
        return ValidateNameBeforeLaunch();
    }

    internal void PreviewCloseName() => CloseNameDialog();

    /// <summary>
    /// Preview hook that runs a full launch with a blank name, which must stop at the name dialog.
    /// </summary>
    internal Task PreviewSubmitMissingNameAsync(string name)
    {
        if (!preview || !string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Blank-name preview required");
        PlayerNameBox.Text = name;
        return RunAsync(true);
    }

    /// <summary>
    /// Decodes the three packaged backdrops once at 1600 pixels wide and freezes them. The
    /// three-image list matches the three indicator dots in UpdateBackdropDots.
    /// </summary>
    private void InitializeSlideshow()
    {
        foreach (string name in new[] { "chernarus-chernogorsk", "chernarus-village", "chernarus-airfield" })
        {
            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 1600;
            image.UriSource = new Uri("pack://application:,,,/Assets/Backgrounds/" + name + ".jpg");
            image.EndInit();
            image.Freeze();
            backdrops.Add(image);
        }

        BackdropBase.ImageSource = backdrops[0];
        BackdropBase.Viewbox = PanStart;
        UpdateBackdropDots();
        // Each tick starts a crossfade; the returned task is discarded because nothing awaits
        // timer-driven transitions.
        slideshowTimer.Tick += (_, _) => _ = TransitionBackdropAsync();
    }

    /// <summary>
    /// Runs the slideshow only while no news is shown, nothing covers the home page and the window
    /// is visible; preview mode needs SetPreviewSlideshow. It acts only on a change of state, so
    /// repeated calls do not restart the pan.
    /// </summary>
    private void UpdateSlideshowPlayback()
    {
        if (backdrops.Count == 0) return;
        bool play = !closed && !HasNews && !updateDialogOpen && !guardDialogOpen && !nameDialogOpen && !newsViewerOpen &&
            !IsLaunchCompact && (!preview || previewSlideshowEnabled) && IsLoaded && WindowState != WindowState.Minimized &&
            Pages.SelectedIndex == 0;
        if (play == slideshowPlaying) return;
        slideshowPlaying = play;
        if (play)
        {
            // Resumes panning from wherever the paused Viewbox stopped, not from the start.
            StartPan(BackdropBase, BackdropBase.Viewbox, TimeSpan.FromSeconds(9));
            slideshowTimer.Start();
            return;
        }
        slideshowTimer.Stop();
        // A crossfade in progress is completed at once so the next start begins from a single
        // settled image.
        FinishBackdropTransition();
        PausePan(BackdropBase);
    }

    /// <summary>
    /// Crossfades to the next backdrop, wrapping from the last to the first (index 2 goes to 0).
    /// The incoming image starts its own pan from PanStart while fading in over 1.4 seconds. The
    /// returned task completes when FinishBackdropTransition runs, either after the fade or when
    /// playback stops. A call during a transition, or with fewer than two images, does nothing.
    /// </summary>
    private Task TransitionBackdropAsync()
    {
        if (closed || backdropTransition || backdrops.Count < 2) return Task.CompletedTask;
        backdropTransition = true;
        // Continuations run asynchronously so code awaiting the task does not run inside
        // FinishBackdropTransition while it is still resetting state.
        backdropCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        incomingBackdropIndex = (backdropIndex + 1) % backdrops.Count;
        BackdropNext.ImageSource = backdrops[incomingBackdropIndex];
        BackdropNext.Viewbox = PanStart;
        StartPan(BackdropNext, PanStart, TimeSpan.FromSeconds(9));
        DoubleAnimation fade = new(0, 1, TimeSpan.FromSeconds(1.4))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        fade.Completed += (_, _) => FinishBackdropTransition();
        BackdropIncoming.BeginAnimation(UIElement.OpacityProperty, fade);
        return backdropCompletion.Task;
    }

    /// <summary>
    /// Moves the incoming image onto the base layer at the exact pan position it reached, so
    /// removing the overlay causes no visible jump. If playing, the base then pans on for 7.6
    /// seconds, which is the 9 second pan minus the 1.4 second fade.
    /// </summary>
    private void FinishBackdropTransition()
    {
        if (!backdropTransition) return;
        backdropTransition = false;
        Rect position = BackdropNext.Viewbox;
        PausePan(BackdropBase);
        PausePan(BackdropNext);
        BackdropBase.ImageSource = backdrops[incomingBackdropIndex];
        BackdropBase.Viewbox = position;
        BackdropIncoming.BeginAnimation(UIElement.OpacityProperty, null);
        BackdropIncoming.Opacity = 0;
        BackdropNext.ImageSource = null;
        backdropIndex = incomingBackdropIndex;
        UpdateBackdropDots();
        if (slideshowPlaying) StartPan(BackdropBase, position, TimeSpan.FromSeconds(7.6));
        backdropCompletion?.TrySetResult();
        backdropCompletion = null;
    }

    /// <summary>
    /// Animates a brush's Viewbox from any position to PanEnd with ease in and out.
    /// </summary>
    private static void StartPan(ImageBrush brush, Rect from, TimeSpan duration)
    {
        RectAnimation pan = new(from, PanEnd, duration)
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        brush.BeginAnimation(TileBrush.ViewboxProperty, pan);
    }

    /// <summary>
    /// Freezes a pan at its current point: the animated value is read, the animation removed, and
    /// that value written back as the base value, which would otherwise snap back.
    /// </summary>
    private static void PausePan(ImageBrush brush)
    {
        Rect position = brush.Viewbox;
        brush.BeginAnimation(TileBrush.ViewboxProperty, null);
        brush.Viewbox = position;
    }

    /// <summary>
    /// The active backdrop's dot is 17 wide and opaque; the others are 5 wide and translucent.
    /// </summary>
    private void UpdateBackdropDots()
    {
        System.Windows.Shapes.Rectangle[] dots = { SceneDotOne, SceneDotTwo, SceneDotThree };
        for (int i = 0; i < dots.Length; i++)
        {
            dots[i].Width = i == backdropIndex ? 17 : 5;
            dots[i].Fill = new SolidColorBrush(i == backdropIndex ? Color.FromRgb(220, 241, 255) : Color.FromArgb(140, 150, 185, 214));
        }
    }

    /// <summary>
    /// Stops everything at window close, including the pan on the overlay brush.
    /// </summary>
    private void StopSlideshow()
    {
        slideshowPlaying = false;
        slideshowTimer.Stop();
        FinishBackdropTransition();
        PausePan(BackdropBase);
        PausePan(BackdropNext);
    }

    /// <summary>
    /// Preview hook that allows or forbids the slideshow, which is disabled in preview by default.
    /// </summary>
    internal void SetPreviewSlideshow(bool enabled)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        previewSlideshowEnabled = enabled;
        UpdateSlideshowPlayback();
    }

    /// <summary>
    /// Preview hook that runs one crossfade directly; the task completes when it finishes.
    /// </summary>
    internal Task AdvancePreviewBackdropAsync()
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        return TransitionBackdropAsync();
    }

    private static string DisplayVersion(string text)
    {
        Version version = ReleaseVerification.ParseVersion(text);
        return version.ToString(version.Revision == 0 ? 3 : 4);
    }

    /// <summary>
    /// True when either of the two game processes tracked by DayZProcesses is present.
    /// </summary>
    private static bool GameRunning()
    {
        (bool client, bool battlEye) = DayZProcesses.Capture();
        return client || battlEye;
    }

    /// <summary>
    /// Attaches window bounds handling and the one-minute update timer. Each tick first tries an
    /// automatic install of a known release, then rechecks the manifest only when nothing is
    /// running and no update dialog is open.
    /// </summary>
    private void InitializeLauncherUpdates()
    {
        WindowBounds.Attach(this);
        launcherUpdateTimer.Tick += async (_, _) =>
        {
            await TryStartAutomaticUpdateAsync();
            if (!busy && !launcherUpdating && !updateDialogOpen)
                await CheckLauncherUpdatesAsync(false);
        };
    }

    private void NotifyUpdateSurface() => Changed(null);

    /// <summary>
    /// Sets the download or install flag and refreshes every binding, since many Can* properties
    /// read it.
    /// </summary>
    private void LauncherBusy(bool value)
    {
        launcherUpdating = value;
        NotifyUpdateSurface();
    }

    /// <summary>
    /// With a known release the button reopens the dialog and tries the automatic path; otherwise
    /// it starts a user-initiated check, which reports "already current" as a notice.
    /// </summary>
    private async void LauncherUpdateClick(object sender, RoutedEventArgs e)
    {
        if (pendingRelease != null)
        {
            OpenUpdateDialog();
            await TryStartAutomaticUpdateAsync();
        }
        else
        {
            await CheckLauncherUpdatesAsync(true);
        }
    }

    /// <summary>
    /// Builds an update client from updates.json and the embedded public key; returns null when
    /// updates are disabled, so callers can tell "disabled" from a failed check.
    /// </summary>
    private async Task<LauncherUpdateClient?> CreateUpdateClientAsync()
    {
        LauncherUpdateSettings settings = ConfigStore.Read<LauncherUpdateSettings>(Path.Combine(AppContext.BaseDirectory, "updates.json"));
        if (!settings.Enabled) return null;
        using Stream key = Assembly.GetExecutingAssembly().GetManifestResourceStream("DravoTor.UpdatePublicKey")
            ?? throw new IOException("ไม่พบ public key อัปเดต");
        using StreamReader reader = new(key);
        string publicKey = await reader.ReadToEndAsync(lifetime.Token);
        return new LauncherUpdateClient(UpdateHttp, publicKey, new Uri(settings.ManifestUrl));
    }

    /// <summary>
    /// Checks the manifest for a newer release, giving up after eight seconds or at window close. A
    /// different version (or none) drops any downloaded installer and old error, so an installer is
    /// only used for the release it was fetched for. Failures are logged and reported to the user
    /// only for manual checks. The finally block always tries the automatic update path.
    /// </summary>
    private async Task CheckLauncherUpdatesAsync(bool userInitiated)
    {
        if (preview || checkingLauncher || launcherUpdating || busy || closed || updateDialogOpen || IsLaunchCompact ||
            guardChecking || guardDialogOpen || nameDialogOpen || newsViewerOpen)
            return;

        checkingLauncher = true;
        Changed(nameof(CanCheckLauncherUpdate));
        try
        {
            LauncherUpdateClient? client = await CreateUpdateClientAsync();
            if (client == null)
            {
                LauncherUpdateText = UpdateCurrentVersion;
                return;
            }

            using CancellationTokenSource check = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            check.CancelAfter(TimeSpan.FromSeconds(8));
            LauncherUpdateText = "กำลังตรวจเวอร์ชัน…";
            LauncherRelease? release = await client.CheckAsync(CurrentVersion, check.Token);
            // Compares versions with null-safe access, so moving from no release to one also
            // counts as a change.
            if (pendingRelease?.Version != release?.Version)
            {
                pendingInstaller = null;
                updateDialogError = "";
            }
            pendingRelease = release;
            updateDecision.Offer(release?.Version);
            if (release == null)
            {
                LauncherUpdateText = UpdateCurrentVersion + " · ตรวจอัปเดต";
                if (userInitiated) ShowNotice("ใช้ Launcher รุ่นล่าสุดแล้ว", UpdateCurrentVersion);
            }
            else
            {
                LauncherUpdateText = "มีรุ่นใหม่ v" + DisplayVersion(release.Version);
                TryShowUpdatePrompt();
            }
        }
        catch (OperationCanceledException)
        {
            // This also covers the eight-second timeout, which cancels through the linked token.
            if (!closed) LauncherUpdateText = UpdateCurrentVersion + " · ตรวจใหม่";
        }
        catch (Exception ex)
        {
            LauncherUpdateText = UpdateCurrentVersion + " · ตรวจใหม่";
            Log("Launcher update: " + ex.Message);
            if (userInitiated && !closed)
                ShowNotice("ตรวจอัปเดต Launcher ไม่สำเร็จ", "ลองใหม่ภายหลังได้ โดยยังใช้ Launcher รุ่นปัจจุบันได้");
        }
        finally
        {
            checkingLauncher = false;
            NotifyUpdateSurface();
            await TryStartAutomaticUpdateAsync();
        }
    }

    /// <summary>
    /// With automatic updates on, a release is queued for automatic install; otherwise the dialog
    /// opens only when the launcher is idle and the decision object says a prompt is still due.
    /// </summary>
    private void TryShowUpdatePrompt()
    {
        if (AutomaticUpdatesEnabled)
        {
            ScheduleAutomaticUpdate();
            return;
        }
        if (!closed && !busy && !launcherUpdating && !updateDialogOpen && !IsLaunchCompact && !newsViewerOpen &&
            pendingRelease != null && updateDecision.ShouldPrompt)
            OpenUpdateDialog();
    }

    /// <summary>
    /// Queues one automatic update attempt at Background priority, so it runs after the current
    /// handler and pending input finish. The scheduled flag stops repeated callers, such as each
    /// game-session refresh, from queueing more attempts.
    /// </summary>
    private void ScheduleAutomaticUpdate()
    {
        if (!IsLoaded || closed || closeRequested || updateHandoff || !AutomaticUpdatesEnabled || pendingRelease == null ||
            automaticUpdateScheduled || automaticUpdateAttempt)
            return;
        automaticUpdateScheduled = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
        {
            automaticUpdateScheduled = false;
            await TryStartAutomaticUpdateAsync();
        }));
    }

    /// <summary>
    /// Performs one automatic update step when the launcher is idle and a release is pending. It
    /// refreshes the game session, respects the retry time and asks the decision object for
    /// approval, then opens the dialog and either installs a ready installer or downloads it. A
    /// failure postpones retries and is shown as the dialog error.
    /// </summary>
    private async Task TryStartAutomaticUpdateAsync()
    {
        if (closed || closeRequested || updateHandoff || checkingLauncher || busy || launcherUpdating || IsLaunchCompact ||
            guardChecking || guardDialogOpen || nameDialogOpen || newsViewerOpen || automaticUpdateAttempt ||
            !AutomaticUpdatesEnabled || pendingRelease == null)
            return;

        automaticUpdateAttempt = true;
        try
        {
            RefreshGameSession();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Stops quietly before the retry time, or when the decision object refuses (for
            // example while the game is running or when not installed).
            if (now < automaticRetryNotBefore || !updateDecision.AuthorizeAutomatic(now, gameSession.IsBlocked, IsInstalledLauncher))
                return;

            updateDialogError = "";
            OpenUpdateDialog();
            if (UpdateIsReady)
            {
                await ApplyLauncherUpdateAsync();
                return;
            }
            if (preview)
            {
                PreviewUpdateDownloads++;
                TotalProgress = 0;
                LauncherBusy(true);
                return;
            }
            await DownloadChosenUpdateAsync();
        }
        catch (Exception ex)
        {
            updateDecision.RetryLater(DateTimeOffset.UtcNow);
            updateDialogError = ex.Message;
            Log("Automatic Launcher update: " + ex.Message);
        }
        finally
        {
            automaticUpdateAttempt = false;
            NotifyUpdateSurface();
        }
    }

    /// <summary>
    /// Opens the update dialog unless it is already open or another dialog or the compact view is
    /// active. A fresh completion source lets StartSelectedServerAsync wait until the dialog closes
    /// before any mod work.
    /// </summary>
    private void OpenUpdateDialog()
    {
        if (pendingRelease == null || closed || updateDialogOpen || IsLaunchCompact || guardChecking || guardDialogOpen || nameDialogOpen)
            return;
        updateDecision.MarkPrompted();
        updateDialogOpen = true;
        updateDialogDismissed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        UpdateAnimationPlayback();
        NotifyUpdateSurface();
        // Focuses the confirm button when confirming is possible, otherwise the later button,
        // after bindings have updated at Input priority.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (!updateDialogOpen || closed || WindowState == WindowState.Minimized) return;
            if (CanConfirmLauncherUpdate)
                UpdateNowButton.Focus();
            else
                UpdateLaterButton.Focus();
        }));
    }

    /// <summary>
    /// Completes at once when no dialog is open.
    /// </summary>
    private Task WaitForUpdateDialogClosedAsync() => updateDialogDismissed?.Task ?? Task.CompletedTask;

    /// <summary>
    /// Clears the completion source before completing it, so code resumed by the dialog closing
    /// already sees no open dialog.
    /// </summary>
    private void CloseUpdateDialog()
    {
        updateDialogOpen = false;
        UpdateAnimationPlayback();
        TaskCompletionSource? dismissed = updateDialogDismissed;
        updateDialogDismissed = null;
        NotifyUpdateSurface();
        dismissed?.TrySetResult();
        if (!closed && IsLoaded && WindowState != WindowState.Minimized)
            HeaderUpdateButton.Focus();
    }

    /// <summary>
    /// Deferring is refused during a download, which must be cancelled instead.
    /// </summary>
    private void UpdateLaterClick(object sender, RoutedEventArgs e)
    {
        if (launcherUpdating) return;
        updateDecision.Defer();
        CloseUpdateDialog();
    }

    private void UpdateDialogKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !launcherUpdating)
        {
            UpdateLaterClick(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Refreshes the game session first so a game started meanwhile disables confirmation. Approval
    /// is recorded before installing or downloading because both check it.
    /// </summary>
    private async void UpdateNowClick(object sender, RoutedEventArgs e)
    {
        RefreshGameSession();
        if (!CanConfirmLauncherUpdate || pendingRelease == null) return;
        updateDecision.Approve();
        updateDialogError = "";
        if (UpdateIsReady)
        {
            await ApplyLauncherUpdateAsync();
        }
        else if (preview)
        {
            PreviewUpdateDownloads++;
            TotalProgress = 0;
            LauncherBusy(true);
        }
        else
        {
            await DownloadChosenUpdateAsync();
        }
    }

    /// <summary>
    /// Downloads the approved release's installer, reporting progress in the status bar and the
    /// header text. The release is captured first so a manifest change during the download cannot
    /// switch target. A user cancellation defers the update; other errors postpone a retry.
    /// Installing starts only after the finally block cleared the busy flag, because
    /// ApplyLauncherUpdateAsync refuses to run while launcherUpdating is set.
    /// </summary>
    private async Task DownloadChosenUpdateAsync()
    {
        if (pendingRelease == null || !updateDecision.IsApproved(pendingRelease.Version)) return;
        LauncherRelease release = pendingRelease;
        bool installAfterDownload = false;
        LauncherBusy(true);
        noticeTimer.Stop();
        launcherDownload = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            LauncherUpdateClient client = await CreateUpdateClientAsync() ?? throw new IOException("Launcher updates are disabled");
            StatusTitle = "กำลังอัปเดต Launcher เป็น v" + DisplayVersion(release.Version);
            StatusDetail = "ดาวน์โหลดตัวติดตั้งที่ตรวจลายเซ็นแล้ว…";
            TotalProgress = 0;
            string installer = await client.DownloadAsync(release, Path.Combine(DataDirectory, "Updates", release.Version), percent =>
            {
                TotalProgress = percent;
                LauncherUpdateText = $"ดาวน์โหลด Launcher {percent:F0}%";
                Changed(nameof(UpdatePercentText));
            }, launcherDownload.Token);
            pendingInstaller = installer;
            if (closed) return;
            LauncherUpdateText = "อัปเดต v" + DisplayVersion(release.Version) + " · เปิดใหม่";
            installAfterDownload = true;
        }
        catch (OperationCanceledException) when (launcherDownload.IsCancellationRequested)
        {
            updateDecision.Defer();
            updateDialogError = "หยุดดาวน์โหลดแล้ว กดอัปเดตเพื่อลองใหม่ได้";
            if (!closed) LauncherUpdateText = "มีรุ่นใหม่ v" + DisplayVersion(release.Version);
        }
        catch (Exception ex)
        {
            updateDecision.RetryLater(DateTimeOffset.UtcNow);
            updateDialogError = ex.Message;
            LauncherUpdateText = "มีรุ่นใหม่ v" + DisplayVersion(release.Version);
            Log("Launcher update download: " + ex.Message);
        }
        finally
        {
            launcherDownload.Dispose();
            launcherDownload = null;
            LauncherBusy(false);
            RefreshGameSession();
            // A close requested during the download is completed now that the download has
            // stopped.
            if (closeRequested && !closed) Close();
        }

        if (installAfterDownload && !closed)
            await ApplyLauncherUpdateAsync();
    }

    /// <summary>
    /// Cancels a running download; in preview mode it applies the same defer-and-error state
    /// directly, since no real download exists.
    /// </summary>
    private void CancelLauncherDownloadClick(object sender, RoutedEventArgs e)
    {
        if (preview)
        {
            updateDecision.Defer();
            updateDialogError = "หยุดดาวน์โหลดแล้ว กดอัปเดตเพื่อลองใหม่ได้";
            LauncherBusy(false);
            return;
        }
        launcherDownload?.Cancel();
    }

    /// <summary>
    /// Preview hook that offers a release for the given version and runs the normal prompt logic.
    /// </summary>
    internal void PreviewOfferUpdate(string version)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        pendingRelease = new LauncherRelease(version, "https://community.example/launcher/Setup-" + version + ".exe", 90_000_000, new string('A', 64), DateTimeOffset.UtcNow);
        updateDecision.Offer(version);
        pendingInstaller = null;
        previewUpdateReady = false;
        updateDialogError = "";
        LauncherUpdateText = "มีรุ่นใหม่ v" + DisplayVersion(version);
        TryShowUpdatePrompt();
        NotifyUpdateSurface();
    }

    internal void PreviewOpenUpdate() => HeaderUpdateButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    internal void PreviewChooseUpdate() => UpdateNowButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    internal void PreviewDeferUpdate() => UpdateLaterButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Preview hook that sets the progress value shown by the update dialog.
    /// </summary>
    internal void PreviewUpdateProgress(double percent)
    {
        TotalProgress = percent;
        Changed(nameof(UpdatePercentText));
    }

    /// <summary>
    /// Preview hook that marks the download complete and runs the install step.
    /// </summary>
    internal async Task PreviewFinishUpdateAsync()
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        previewUpdateReady = true;
        TotalProgress = 100;
        LauncherBusy(false);
        await ApplyLauncherUpdateAsync();
    }

    internal Task PreviewRunAutomaticUpdateAsync()
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        return TryStartAutomaticUpdateAsync();
    }

    internal void PreviewSetModsBusy(bool value)
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        SetBusy(value);
    }

    internal void PreviewCancelUpdate() => CancelLauncherDownloadClick(this, new RoutedEventArgs());

    /// <summary>
    /// Preview hook that clears every update state and closes the dialog.
    /// </summary>
    internal void PreviewClearUpdate()
    {
        if (!preview) throw new InvalidOperationException("Preview mode required");
        pendingRelease = null;
        pendingInstaller = null;
        previewUpdateReady = false;
        updateDialogError = "";
        updateHandoff = false;
        automaticRetryNotBefore = DateTimeOffset.MinValue;
        updateDecision.Offer(null);
        LauncherBusy(false);
        CloseUpdateDialog();
        LauncherUpdateText = UpdateCurrentVersion + " · ตรวจอัปเดต";
    }

    /// <summary>
    /// Installs the downloaded release when everything is idle and the game is not running. It
    /// first re-checks the installer file's SHA-256 against the release and drops it on mismatch. A
    /// launcher without an uninstaller just opens the installer. Otherwise the update is handed to
    /// a hidden helper script and the window closes. If the game runs at any check point, nothing
    /// is installed and the update waits.
    /// </summary>
    private async Task ApplyLauncherUpdateAsync()
    {
        if (pendingRelease == null || !updateDecision.IsApproved(pendingRelease.Version) || busy || launcherUpdating || closed ||
            gameSession.IsBlocked || IsLaunchCompact || updateHandoff)
            return;

        if (preview)
        {
            if (!gameSession.IsBlocked && previewUpdateReady)
            {
                PreviewUpdateInstalls++;
                updateHandoff = true;
            }
            return;
        }

        if (pendingInstaller == null || pendingRelease == null || busy || launcherUpdating || closed) return;

        if (!GameRunning())
        {
            verifyingInstaller = true;
            LauncherBusy(true);
            try
            {
                bool invalid = !File.Exists(pendingInstaller) ||
                    !await LauncherUpdateClient.MatchesAsync(pendingInstaller, pendingRelease, lifetime.Token);
                if (invalid)
                {
                    pendingInstaller = null;
                    throw new InvalidDataException("SHA-256 ของตัวติดตั้งไม่ถูกต้อง จะไม่ติดตั้งไฟล์นี้");
                }
                // The verification await may have let a close begin; the install is then abandoned
                // without error.
                if (closed || closeRequested) return;
                // Checked again after verification, because the game may have been started while
                // the file was hashed.
                if (GameRunning())
                {
                    RefreshGameSession();
                    return;
                }

                if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe")))
                {
                    Process.Start(new ProcessStartInfo(pendingInstaller) { UseShellExecute = true });
                    CloseUpdateDialog();
                    ShowNotice("เปิดตัวติดตั้งรุ่นใหม่แล้ว", "ติดตั้งครั้งแรกเพื่อเปิดใช้การอัปเดตอัตโนมัติ");
                    return;
                }

                // Each install gets a new job folder with a GUID name, so leftovers of earlier
                // attempts cannot collide.
                string jobDirectory = Path.Combine(DataDirectory, "Updates", "jobs", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(jobDirectory);
                string script = Path.Combine(jobDirectory, "Install-LauncherUpdate.ps1");
                // The helper script is copied into the job folder so it runs from there rather
                // than from the install directory the installer writes into.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Install-LauncherUpdate.ps1"), script);
                using Process current = Process.GetCurrentProcess();
                string jobFile = Path.Combine(jobDirectory, "job.json");
                // The job file gives the helper this process's ID and start time (as UTC ticks, to
                // tell it apart from a later process that reuses the ID), the installer with its
                // expected hash and size, the target folder and where to write the result that
                // ReadUpdateResult reads on the next start.
                ConfigStore.Write(jobFile, new
                {
                    ProcessId = current.Id,
                    ProcessStartTicks = current.StartTime.ToUniversalTime().Ticks,
                    Installer = pendingInstaller,
                    InstallDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
                    Sha256 = pendingRelease.Sha256,
                    Size = pendingRelease.Size,
                    Version = pendingRelease.Version,
                    ResultFile = Path.Combine(DataDirectory, "update-result.json")
                });
                // Starts Windows PowerShell from the system folder by full path with no window.
                // ArgumentList quotes each argument separately, so paths with spaces stay whole.
                ProcessStartInfo start = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, "-JobFile", jobFile })
                    start.ArgumentList.Add(argument);
                // Disposing the Process object only frees the handle; the helper keeps running
                // after this window closes.
                using (Process.Start(start) ?? throw new IOException("เปิดตัวช่วยอัปเดตไม่สำเร็จ"))
                {
                    updateHandoff = true;
                }
            }
            catch (Exception ex)
            {
                updateDecision.RetryLater(DateTimeOffset.UtcNow);
                updateDialogError = ex.Message;
                NotifyUpdateSurface();
                ShowError(ex);
            }
            finally
            {
                verifyingInstaller = false;
                LauncherBusy(false);
                // After a successful handoff the window closes itself; a close requested during
                // verification is also completed here.
                if ((updateHandoff || closeRequested) && !closed) Close();
            }
            return;
        }

        // Reached when the game is running: nothing is installed, and the refresh updates the
        // waiting texts.
        RefreshGameSession();
        NotifyUpdateSurface();
    }

    /// <summary>
    /// Shows the outcome of the last helper-driven install once and deletes the result file. A
    /// failure also holds back automatic retries for five minutes and skips the startup mod update;
    /// an unreadable file is only logged.
    /// </summary>
    private void ReadUpdateResult()
    {
        string path = Path.Combine(DataDirectory, "update-result.json");
        if (!File.Exists(path)) return;
        try
        {
            UpdateResult result = ConfigStore.Read<UpdateResult>(path);
            File.Delete(path);
            if (!result.Success)
            {
                automaticRetryNotBefore = DateTimeOffset.UtcNow.AddMinutes(5);
                skipStartupModsAfterUpdateFailure = true;
            }
            ShowNotice(result.Success ? "อัปเดต Launcher เป็น v" + result.Version + " แล้ว" : "อัปเดต Launcher ไม่สำเร็จ",
                result.Success ? "พร้อมใช้งาน" : result.Message);
        }
        catch (Exception ex)
        {
            Log("Update result: " + ex.Message);
        }
    }

    private void MaximizeClick(object sender, RoutedEventArgs e) => ToggleMaximize();

    /// <summary>
    /// Toggles between maximized and normal; used by the button, F11 and a title-bar double click.
    /// </summary>
    internal void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Raises PropertyChanged for the calling member by default; passing null tells WPF that every
    /// property may have changed, which is how most state changes here refresh all bindings.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private void Notify(params string[] names)
    {
        foreach (string name in names) Changed(name);
    }

    /// <summary>
    /// Parameterless constructor used for a normal launcher window.
    /// </summary>
    public MainWindow() : this(false, false)
    {
    }

    /// <summary>
    /// Builds the window. The language handler is attached before InitializeComponent so language
    /// changes during setup refresh the bindings. Both server profiles and the player settings are
    /// loaded and checked; if anything fails, an error notice is shown and the window continues
    /// with defaults. loaded becomes true only after the saved name is put in the text box, so that
    /// assignment does not trigger a save.
    /// </summary>
    public MainWindow(bool preview, bool deferStartupDownloads = false)
    {
        this.preview = preview;
        this.deferStartupDownloads = deferStartupDownloads;
        Strings.PropertyChanged += (_, _) => ApplyLanguage();
        InitializeComponent();
        DataContext = this;

        string heroVideo = Path.Combine(AppContext.BaseDirectory, "assets", "backgrounds", "chernarus-cinematic-loop.mp4");
        // The hero video is optional; without the file the control stays hidden and never plays.
        serverHeroVideoAvailable = File.Exists(heroVideo);
        if (serverHeroVideoAvailable) ServerHeroVideo.Source = new Uri(heroVideo, UriKind.Absolute);

        InitializeLauncherUpdates();
        InitializeLaunchPresentation();
        InitializeSlideshow();
        InitializeNews();

        try
        {
            // A mod entry is invalid when it is null, has ID 0 or has no name; one invalid entry
            // rejects the whole profile set.
            static bool Invalid(WorkshopMod mod) => mod == null || mod.Id == 0 || mod.Name == null;

            ServerProfile first = ReadServerProfile(0);
            ServerProfile second = ReadServerProfile(1);
            if (first.Mods == null || first.Mods.Any(Invalid) || second.Mods == null || second.Mods.Any(Invalid))
                throw new InvalidDataException("โปรไฟล์เซิร์ฟเวอร์ไม่ถูกต้อง");
            // Both profiles are set to take their mod lists from the server.
            first.DiscoverModsFromServer = true;
            second.DiscoverModsFromServer = true;
            first.ValidateEndpoint();
            second.ValidateEndpoint();
            serverProfiles[0] = first;
            serverProfiles[1] = second;
            player = ConfigStore.Read<PlayerSettings>(PlayerFile);
            // Outside preview the saved index is clamped to a valid server, so a saved 5 becomes
            // 1; preview always starts on the first server.
            selectedServerIndex = preview ? 0 : Math.Clamp(player.SelectedServerIndex, 0, serverProfiles.Length - 1);
            // The start screen always asks for a server outside preview, even when a choice is
            // saved.
            serverChoicePending = !preview;
            player.SelectedServerIndex = selectedServerIndex;
            Strings.SetLanguage(preview ? "th" : player.Language);
            // A missing game folder is filled from the Steam installation lookup;
            // EnsureGameDirectory checks it again before each launch.
            if (string.IsNullOrWhiteSpace(player.GameDirectory))
                player.GameDirectory = SteamInstallation.FindDayZ();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }

        ApplyLanguage();
        PlayerNameBox.Text = player.PlayerName;
        RefreshRows();
        loaded = true;

        // Debounced save: each name edit restarts this 600 ms timer, and only the tick after
        // typing stops writes the settings.
        nameSaveTimer.Tick += (_, _) =>
        {
            nameSaveTimer.Stop();
            SavePlayerQuietly();
        };
        // A timed notice hides when this timer fires; ShowNotice and the operation finally blocks
        // decide when it starts.
        noticeTimer.Tick += (_, _) =>
        {
            noticeTimer.Stop();
            notice = false;
            Changed(nameof(NoticeVisible));
        };
        serverTimer.Tick += async (_, _) => await PollServerAsync();
        gameTimer.Tick += (_, _) => RefreshGameSession();
        Loaded += OnLoaded;
        InitializeStartupFeatures();
        StateChanged += (_, _) =>
        {
            UpdateAnimationPlayback();
            LaunchTukTuk.RefreshPlayback();
            Notify("MaximizeGlyph", "MaximizeHint");
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F11)
            {
                ToggleMaximize();
                e.Handled = true;
            }
        };
        // While work runs, the close is cancelled and recorded, and that work is cancelled;
        // whichever operation finishes then calls Close again. On a real close every timer,
        // animation, presence connection and video is stopped, pending operations are cancelled
        // through lifetime, and settings are saved.
        Closing += (_, e) =>
        {
            if (IsBusy)
            {
                e.Cancel = true;
                closeRequested = true;
                operation?.Cancel();
                launcherDownload?.Cancel();
                return;
            }

            closed = true;
            serverTimer.Stop();
            gameTimer.Stop();
            nameSaveTimer.Stop();
            noticeTimer.Stop();
            lifetime.Cancel();
            launchWindowTimer.Stop();
            CloseUpdateDialog();
            idleAnimation?.Remove(this);
            discordPresence?.Dispose();
            SavePlayerQuietly();
            StopSlideshow();
            StopNews();
            launcherUpdateTimer.Stop();
            ServerHeroVideo.Stop();
        };

        // The home page is selected in code so the window never opens on an empty tab; the normal
        // launcher then starts maximized.
        Pages.SelectedIndex = 0;
        if (!preview) WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Returns the profile for a server index. The file shipped with the launcher is the default; a
    /// saved user copy takes precedence, but gets the shipped endpoint applied and is rewritten
    /// when that changed it, so endpoint changes reach existing users while their mod list is kept.
    /// </summary>
    private ServerProfile ReadServerProfile(int index)
    {
        string userFile = index == 0 ? ServerFile : ServerTwoFile;
        ServerProfile configured = ConfigStore.Read<ServerProfile>(Path.Combine(AppContext.BaseDirectory, index == 0 ? "server.json" : "server2.json"));
        if (preview || !File.Exists(userFile)) return configured;
        ServerProfile saved = ConfigStore.Read<ServerProfile>(userFile);
        if (saved.ApplyConfiguredEndpoint(configured))
        {
            ConfigStore.Write(userFile, saved);
            Log($"Server {index + 1} endpoint updated: {saved.Host}:{saved.Port} (query {saved.QueryPort})");
        }
        return saved;
    }

    /// <summary>
    /// Runs after layout. It logs the startup page state, starts the idle animation and, outside
    /// preview, plays the startup sound, writes the install receipt for installed launchers and
    /// shows the last update result. Server-dependent work waits for the start-screen choice.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (Pages.SelectedIndex < 0) Pages.SelectedIndex = 0;
        Log($"Startup page: selected={Pages.SelectedIndex}; content={Pages.SelectedContent != null}; newsVisible={HomeNewsLayout.IsVisible}; size={HomeNewsLayout.ActualWidth:0}x{HomeNewsLayout.ActualHeight:0}");
        idleAnimation = (Storyboard)FindResource("SurvivorIdle");
        idleAnimation.Begin(this, true);
        UpdateAnimationPlayback();
        if (preview) return;

        PlayStartupSound();
        if (IsInstalledLauncher)
        {
            try
            {
                LauncherInstallReceipt.Write(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ", "VELNEVEX_Rules"), CurrentVersion);
            }
            catch (Exception ex)
            {
                Log("DayZ installation receipt: " + ex.Message);
            }
        }
        ReadUpdateResult();
        // Bindings that depend on the pending server choice are refreshed after loading.
        Notify("ServerChoicePending", "CanUseLauncherSurface", "CanEdit", "CanLaunch", "CanUpdateMods");
    }

    /// <summary>
    /// Starts the per-server runtime once. The order is news, game-process polling, the presence
    /// connection, server polling and then the first query. That query runs while the launcher
    /// checks for updates and waits for any update dialog to close. A startup mod update follows
    /// only when the server is online, the game is not running, nothing started an install and the
    /// player enabled it.
    /// </summary>
    private async Task StartSelectedServerAsync()
    {
        if (serverRuntimeStarted || closed) return;
        serverRuntimeStarted = true;
        await StartNewsAsync();
        RefreshGameSession();
        gameTimer.Start();
        try
        {
            discordPresence = new DiscordPresence(ConfigStore.Read<DiscordPresenceSettings>(Path.Combine(AppContext.BaseDirectory, "discord.json")),
                Log, "discord-ipc-", null);
            discordPresence.Update(server.ServerName, health);
            discordPresence.Start();
        }
        catch (Exception ex)
        {
            Log("Discord configuration: " + ex.Message);
        }

        serverTimer.Start();
        // Started without awaiting so the server query overlaps the update check; it is awaited
        // before the startup mod decision.
        Task initialQuery = PollServerAsync();
        if (!deferStartupDownloads)
        {
            launcherUpdateTimer.Start();
            await CheckLauncherUpdatesAsync(false);
            await WaitForUpdateDialogClosedAsync();
        }
        await initialQuery;
        RefreshGameSession();
        if (!closed && !updateHandoff && !busy && !gameSession.IsBlocked && health.Availability == ServerAvailability.Online &&
            player.UpdateOnStartup && !deferStartupDownloads && !skipStartupModsAfterUpdateFailure)
            await RunAsync(false);
    }

    /// <summary>
    /// Handles the start-screen server buttons, whose Tag holds the index as text. The choice is
    /// saved and all server-dependent bindings refreshed, then the runtime starts. Clicks after the
    /// choice was made are ignored.
    /// </summary>
    private async void StartupServerChoiceClick(object sender, RoutedEventArgs e)
    {
        if (!serverChoicePending || sender is not Button button || button.Tag is not string tag || !int.TryParse(tag, out int index))
            return;

        index = Math.Clamp(index, 0, serverProfiles.Length - 1);
        selectedServerIndex = index;
        player.SelectedServerIndex = index;
        serverChoicePending = false;
        metadataCheckedAt = DateTimeOffset.MinValue;
        SavePlayerQuietly();
        RefreshRows();
        HealthChanged();
        Notify("ServerChoicePending", "CanUseLauncherSurface", "CanEdit", "CanLaunch", "CanUpdateMods",
            "ActiveServerLabel", "ServerOneBackground", "ServerTwoBackground", "ServerOneBorder", "ServerTwoBorder",
            "ServerOneActionText", "ServerTwoActionText", "ServerHeroImageSource", "ServerTitle", "ServerAddress",
            "ModSummary", "ModSizeSummary", "EmptyModsText");
        UpdateServerHeroVideoPlayback();
        await StartSelectedServerAsync();
    }

    /// <summary>
    /// Refreshes every health-dependent binding and the presence status, using the name the server
    /// reported when known.
    /// </summary>
    private void HealthChanged()
    {
        RefreshRestartClock();
        Notify("AvailabilityText", "AvailabilityColor", "PingText", "PingSignalLevel", "PingSignalColor",
            "PlayersText", "ServerMap", "ConnectionHint", "CanLaunch", "EmptyModsText");
        discordPresence?.Update(health.Presence?.Name ?? server.ServerName, health);
    }

    /// <summary>
    /// Samples the game processes and updates the session; skipped in preview, where hooks set the
    /// session directly.
    /// </summary>
    private void RefreshGameSession()
    {
        if (preview || closed) return;
        (bool client, bool battlEye) = DayZProcesses.Capture();
        gameSession.Refresh(client, battlEye, DateTimeOffset.UtcNow);
        NotifyGameSession();
    }

    /// <summary>
    /// Every session change can unblock an automatic update, so one is scheduled after the bindings
    /// refresh.
    /// </summary>
    private void NotifyGameSession()
    {
        Notify("CanLaunch", "CanUpdateMods", "PlayButtonText", "PlayHint", "CanConfirmLauncherUpdate", "UpdateDialogNote",
            "UpdateDialogNoteColor", "UpdateBannerTitle", "UpdateDialogTitle", "UpdateDialogDetail", "CanRecheckGuard");
        ScheduleAutomaticUpdate();
    }

    /// <summary>
    /// Timer-driven query. The polling flag drops a tick while the previous poll still runs, and
    /// failures are only logged.
    /// </summary>
    private async Task PollServerAsync()
    {
        if (polling || closed) return;
        polling = true;
        try
        {
            await QueryServerAsync(lifetime.Token, false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Log("Auto query: " + ex.Message);
        }
        finally
        {
            polling = false;
        }
    }

    /// <summary>
    /// Queries the selected server and returns its snapshot. The index is captured at the start, so
    /// if the user switches server during the query its results are not applied to the new
    /// selection. Early presence information updates health at once. A failure marks the server
    /// offline only when no presence arrived, so a failed mod-list read does not hide a server that
    /// answered.
    /// </summary>
    private async Task<ServerSnapshot> QueryServerAsync(CancellationToken token, bool applyDuringOperation)
    {
        // Waiting happens before the try block, so a cancelled wait never reaches the finally
        // block and never releases a slot it did not take.
        await queryGate.WaitAsync(token);
        bool infoReceived = false;
        int queryServerIndex = selectedServerIndex;
        ServerProfile profile = serverProfiles[queryServerIndex];
        ServerHealth queryHealth = serverHealth[queryServerIndex];
        try
        {
            profile.ValidateEndpoint();
            ServerSnapshot snapshot = await new DayZQueryClient().QueryAsync(profile.Host, profile.QueryPort, token, null, presence =>
            {
                if (!closed && selectedServerIndex == queryServerIndex)
                {
                    infoReceived = true;
                    queryHealth.Received(presence);
                    HealthChanged();
                }
            });
            token.ThrowIfCancellationRequested();
            // Mod changes are not applied while a mod operation runs, unless that operation asked
            // for the query itself, so a timer poll cannot change the list mid-sync.
            if (!closed && selectedServerIndex == queryServerIndex && (!busy || applyDuringOperation))
                ApplyReportedMods(snapshot, queryServerIndex);
            return snapshot;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            if (!closed && selectedServerIndex == queryServerIndex && !infoReceived)
            {
                queryHealth.Failed();
                HealthChanged();
            }
            throw;
        }
        finally
        {
            queryGate.Release();
        }
    }

    /// <summary>
    /// Rebuilds the stored profile from a server snapshot. Mods are compared by ID in order, so a
    /// reordering also counts as a change. Mods already known keep their stored objects with their
    /// metadata, and only new IDs take the snapshot's entries. The user file is written only when
    /// the list or name changed or no file exists yet.
    /// </summary>
    private void ApplyReportedMods(ServerSnapshot current, int serverIndex)
    {
        ServerProfile oldServer = serverProfiles[serverIndex];
        bool modsChanged = !oldServer.Mods.Select(mod => mod.Id).SequenceEqual(current.Mods.Select(mod => mod.Id));
        bool nameChanged = oldServer.ServerName != current.Name;
        ServerProfile updated = new()
        {
            ServerName = current.Name,
            Host = oldServer.Host,
            Port = oldServer.Port,
            QueryPort = oldServer.QueryPort,
            DiscoverModsFromServer = true,
            ModsConfigured = true,
            Mods = current.Mods.Select(mod => oldServer.Mods.FirstOrDefault(old => old.Id == mod.Id) ?? mod).ToList()
        };
        updated.Validate();
        serverProfiles[serverIndex] = updated;

        string file = serverIndex == 0 ? ServerFile : ServerTwoFile;
        if (modsChanged || nameChanged || !File.Exists(file))
            ConfigStore.Write(file, updated);
        if (selectedServerIndex == serverIndex && modsChanged)
            RefreshRows();
        if (selectedServerIndex == serverIndex)
            Notify("ServerTitle", "ServerAddress", "ModSummary", "ModSizeSummary");
    }

    /// <summary>
    /// Rebuilds the visible mod rows from the selected profile; existing rows are dropped rather
    /// than merged.
    /// </summary>
    private void RefreshRows()
    {
        ModRows.Clear();
        foreach (WorkshopMod mod in server.Mods)
            ModRows.Add(new ModRow(mod, Strings));
        Notify("ServerTitle", "ServerAddress", "ModSummary", "ModSizeSummary");
    }

    /// <summary>
    /// Refreshes every binding that reads busy, and when work ends, offers any update that arrived
    /// during it.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        Notify("CanEdit", "CanLaunch", "CanUpdateMods", "IsBusy", "NoticeVisible", "CanCheckLauncherUpdate", "CanRecheckGuard");
        if (!value) TryShowUpdatePrompt();
    }

    /// <summary>
    /// A notice shown during work stays up, because the timer starts only when idle; the operations
    /// restart it in their finally blocks.
    /// </summary>
    private void ShowNotice(string title, string detail)
    {
        StatusTitle = title;
        StatusDetail = detail;
        notice = true;
        Changed(nameof(NoticeVisible));
        noticeTimer.Stop();
        if (!busy) noticeTimer.Start();
    }

    private async void PlayClick(object sender, RoutedEventArgs e) => await RunAsync(true);

    /// <summary>
    /// Prepares mods and, when launch is true, starts the game. With launch it checks the name,
    /// runs the guard, finds the game folder and enters the compact view. Then it queries the
    /// server, syncs every mod through the workshop and saves the profile. Launching then queries
    /// again, refuses if the mod list changed during the sync, runs the guard once more and starts
    /// the game. Cancellation and errors leave the compact view and show a notice.
    /// </summary>
    private async Task RunAsync(bool launch)
    {
        if (serverChoicePending || IsBusy || closed || updateDialogOpen || IsLaunchCompact || guardDialogOpen || nameDialogOpen) return;
        RefreshGameSession();
        if (gameSession.IsBlocked || (launch && !ValidateNameBeforeLaunch())) return;

        SetBusy(true);
        noticeTimer.Stop();
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        CancellationToken token = operation.Token;
        try
        {
            player.PlayerName = PlayerNameBox.Text.Trim();
            if (launch)
            {
                LaunchPlan.ValidatePlayerName(player.PlayerName);
                if (!await CheckLaunchGuardAsync(token)) return;
                EnsureGameDirectory();
            }
            // A mod update alone is refused while the game runs, since files in use would be
            // replaced.
            if (!launch && GameRunning())
                throw new InvalidOperationException("กรุณาปิด DayZ ก่อนอัปเดต Mods");
            if (launch) BeginCompactLaunch();

            TotalProgress = 0;
            StatusTitle = "กำลังเตรียม Mods";
            StatusDetail = "ตรวจรายการล่าสุดจากเซิร์ฟเวอร์…";
            await QueryServerAsync(token, true);
            server.ValidateMods();
            // The expected IDs are captured before syncing so the second query can detect a list
            // change during the download.
            ulong[] expectedIds = server.Mods.Select(mod => mod.Id).ToArray();
            WorkshopMod[] mods = server.Mods.ToArray();
            HashSet<ulong> complete = new();
            IReadOnlyList<string> paths;
            using (SteamWorkshop workshop = new(Log))
            {
                paths = await workshop.SynchronizeAsync(mods, progress =>
                {
                    ModRows.First(row => row.Id == progress.Id).Update(progress);
                    if (progress.Metadata != null)
                    {
                        // Metadata found during the sync replaces the stored entry, so sizes and
                        // names reach the saved profile.
                        server.Mods[server.Mods.FindIndex(mod => mod.Id == progress.Id)] = progress.Metadata;
                        Changed(nameof(ModSizeSummary));
                    }
                    if (progress.Percent >= 100 && progress.Status == "พร้อมใช้งาน")
                        complete.Add(progress.Id);
                    // Counts finished mods fully and the current one partly. Example: with 4 mods,
                    // 1 complete and the current at 50%, progress is 100 × (1 + 0.5) / 4 = 37.5.
                    TotalProgress = server.Mods.Count == 0
                        ? 100
                        : 100d * (complete.Count + (complete.Contains(progress.Id) ? 0 : progress.Percent / 100)) / server.Mods.Count;
                    StatusTitle = $"{progress.Status} • {complete.Count}/{server.Mods.Count}";
                    StatusDetail = progress.Name + " • " + progress.Detail;
                }, token);
            }

            token.ThrowIfCancellationRequested();
            ConfigStore.Write(CurrentServerFile, server);
            metadataCheckedAt = DateTimeOffset.UtcNow;
            TotalProgress = 100;
            if (!launch)
            {
                ShowNotice("Mods พร้อมใช้งานแล้ว", $"ตรวจครบ {paths.Count} รายการ");
                return;
            }

            StatusTitle = "กำลังเข้าเซิร์ฟเวอร์";
            StatusDetail = "ตรวจรายการ Mods อีกครั้งก่อนเปิด DayZ…";
            ServerSnapshot latest = await QueryServerAsync(token, true);
            // Compared in order, matching the order the launch arguments are built from.
            if (!expectedIds.SequenceEqual(latest.Mods.Select(mod => mod.Id)))
                throw new InvalidOperationException("เซิร์ฟเวอร์เปลี่ยนรายการ Mods ระหว่างอัปเดต กรุณากดเข้าเซิร์ฟเวอร์อีกครั้ง");

            ConfigStore.Write(PlayerFile, player);
            ProcessStartInfo plan = LaunchPlan.Create(server, player, paths, CurrentVersion);
            // The guard runs again right before starting, because programs may have been opened
            // during the sync.
            if (!await CheckLaunchGuardAsync(token)) return;
            token.ThrowIfCancellationRequested();
            RefreshGameSession();
            if (gameSession.IsBlocked)
                throw new InvalidOperationException("DayZ เปิดอยู่แล้ว กรุณาปิดเกมก่อนเข้าเซิร์ฟเวอร์อีกครั้ง");

            // The request is recorded before the process starts so the session counts as starting;
            // a failed start is rolled back below.
            gameSession.LaunchRequested(DateTimeOffset.UtcNow);
            NotifyGameSession();
            Process game;
            try
            {
                game = Process.Start(plan) ?? throw new IOException("Windows เปิด DayZ ไม่สำเร็จ");
            }
            catch
            {
                gameSession.LaunchFailed();
                NotifyGameSession();
                throw;
            }

            // Disposing only releases the handle of the started process; it keeps running.
            using (game)
            {
                WriteDayZGuardStatus("LAUNCHED");
                LaunchWasSent(DateTimeOffset.UtcNow);
                RefreshGameSession();
                ShowNotice("กำลังเปิด DayZ", player.PlayerName + " • ผ่าน BattlEye");
                Log($"BattlEye started, PID {game.Id}");
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation, including the folder picker being dismissed, leaves the compact view
            // and tells the user downloads may continue.
            if (launch) EndCompactLaunch(false);
            ShowNotice("ยกเลิกการรอแล้ว", "Steam อาจยังดาวน์โหลดต่อในหน้า Downloads");
        }
        catch (Exception ex)
        {
            if (launch) EndCompactLaunch(false);
            ShowError(ex);
        }
        finally
        {
            operation?.Dispose();
            operation = null;
            SetBusy(false);
            // The notice timer starts after busy is cleared, so the final notice hides after eight
            // seconds.
            noticeTimer.Start();
            if (closeRequested) Close();
        }
    }

    /// <summary>
    /// Refreshes workshop metadata for the selected server's mods, at most once every ten minutes
    /// and only when idle with a non-empty list. Results replace the stored list, are saved and
    /// rebuild the rows.
    /// </summary>
    private async Task ReadMetadataAsync()
    {
        if (IsBusy || closed || server.Mods.Count == 0 || DateTimeOffset.UtcNow - metadataCheckedAt < TimeSpan.FromMinutes(10)) return;
        SetBusy(true);
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            StatusTitle = "กำลังอ่านข้อมูล Mods";
            StatusDetail = "Steam Workshop";
            TotalProgress = 0;
            using SteamWorkshop workshop = new SteamWorkshop(null);
            List<WorkshopMod> mods = await workshop.ResolveModsAsync(server.Mods, (done, mod) =>
            {
                StatusDetail = mod.Name;
                // Progress over the mod count; with 20 mods, 5 done shows 25.
                TotalProgress = 100d * done / server.Mods.Count;
            }, operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            server.Mods = mods;
            ConfigStore.Write(CurrentServerFile, server);
            RefreshRows();
            metadataCheckedAt = DateTimeOffset.UtcNow;
            notice = false;
        }
        catch (OperationCanceledException)
        {
            ShowNotice("ยกเลิกแล้ว", "");
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            operation?.Dispose();
            operation = null;
            SetBusy(false);
            if (notice) noticeTimer.Start();
            if (closeRequested) Close();
        }
    }

    /// <summary>
    /// Makes sure the game folder holds both required executables. It tries the saved folder, then
    /// the Steam lookup, then asks the user. A dismissed picker throws OperationCanceledException
    /// so RunAsync treats it as a cancellation, and a wrong folder throws with instructions.
    /// </summary>
    private void EnsureGameDirectory()
    {
        static bool Valid(string path) =>
            File.Exists(Path.Combine(path, "DayZ_BE.exe")) && File.Exists(Path.Combine(path, "DayZ_x64.exe"));

        if (Valid(player.GameDirectory)) return;
        string found = SteamInstallation.FindDayZ();
        if (Valid(found))
        {
            player.GameDirectory = found;
            return;
        }

        OpenFolderDialog dialog = new() { Title = Strings.Translate("เลือกโฟลเดอร์ DayZ ที่ติดตั้งผ่าน Steam") };
        if (dialog.ShowDialog(this) != true) throw new OperationCanceledException();
        if (!Valid(dialog.FolderName))
            throw new InvalidDataException("กรุณาเลือกโฟลเดอร์ที่มี DayZ_BE.exe และ DayZ_x64.exe");
        player.GameDirectory = dialog.FolderName;
    }

    /// <summary>
    /// Filters on the event source because SelectionChanged bubbles up from nested selectors such
    /// as lists. Opening the mods page (index 1) refreshes metadata when due.
    /// </summary>
    private async void PagesChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAnimationPlayback();
        if (loaded && !preview && e.Source == Pages && Pages.SelectedIndex == 1)
            await ReadMetadataAsync();
    }

    /// <summary>
    /// Central playback switch, called after almost every state change. News navigation, the
    /// elephant, news rotation, the slideshow, the hero video and the idle animation each run only
    /// when their surface is visible and uncovered. The idle animation also pauses whenever news is
    /// shown.
    /// </summary>
    private void UpdateAnimationPlayback()
    {
        bool active = !closed && !nameDialogOpen && !updateDialogOpen && !guardDialogOpen && !newsViewerOpen &&
            WindowState != WindowState.Minimized;
        HomeNewsNavigation?.RefreshPlayback(active && !IsLaunchCompact && Pages.SelectedIndex == 0);
        WaitingNewsNavigation?.RefreshPlayback(active && IsLaunchCompact);
        NewsElephant.RefreshPlayback(!closed && !nameDialogOpen && !updateDialogOpen && !guardDialogOpen && !newsViewerOpen &&
            !IsLaunchCompact && Pages.SelectedIndex == 0 && WindowState != WindowState.Minimized);
        UpdateNewsPlayback();
        UpdateSlideshowPlayback();
        UpdateServerHeroVideoPlayback();
        if (idleAnimation == null) return;
        if (WindowState == WindowState.Minimized || Pages.SelectedIndex != 0 || updateDialogOpen || guardDialogOpen ||
            nameDialogOpen || newsViewerOpen || IsLaunchCompact || HasNews)
        {
            idleAnimation.Pause(this);
            return;
        }
        idleAnimation.Resume(this);
    }

    /// <summary>
    /// The hero video plays only on the home page after the server choice, with no dialog, compact
    /// view or minimized window. It acts only when the state changes, so playback is not restarted
    /// on every call.
    /// </summary>
    private void UpdateServerHeroVideoPlayback()
    {
        ServerHeroVideo.Visibility = serverHeroVideoAvailable ? Visibility.Visible : Visibility.Collapsed;
        bool play = serverHeroVideoAvailable && !serverChoicePending && !closed && IsLoaded && WindowState != WindowState.Minimized &&
            Pages.SelectedIndex == 0 && !IsLaunchCompact && !updateDialogOpen && !guardDialogOpen && !nameDialogOpen && !newsViewerOpen;
        if (play == serverHeroVideoPlaying) return;
        serverHeroVideoPlaying = play;
        if (play)
            ServerHeroVideo.Play();
        else
            ServerHeroVideo.Pause();
    }

    /// <summary>
    /// Loops the video by rewinding, and plays again only if playback is still wanted.
    /// </summary>
    private void ServerHeroVideoEnded(object sender, RoutedEventArgs e)
    {
        ServerHeroVideo.Position = TimeSpan.Zero;
        if (serverHeroVideoPlaying) ServerHeroVideo.Play();
    }

    /// <summary>
    /// A playback failure disables the video for the rest of the session and logs the error.
    /// </summary>
    private void ServerHeroVideoFailed(object sender, ExceptionRoutedEventArgs e)
    {
        serverHeroVideoAvailable = false;
        serverHeroVideoPlaying = false;
        ServerHeroVideo.Visibility = Visibility.Collapsed;
        Log("Server hero video: " + e.ErrorException.Message);
    }

    /// <summary>
    /// Restarting the timer on each keystroke delays the save until 600 ms after the last edit.
    /// </summary>
    private void PlayerNameChanged(object sender, TextChangedEventArgs e)
    {
        if (!loaded || preview) return;
        nameSaveTimer.Stop();
        nameSaveTimer.Start();
    }

    /// <summary>
    /// Changing the language triggers ApplyLanguage through the Strings handler; the resulting
    /// code, not the button tag, is saved.
    /// </summary>
    private void LanguageClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string code) return;
        Strings.SetLanguage(code);
        player.Language = Strings.Code;
        SavePlayerQuietly();
    }

    /// <summary>
    /// Switches the selected server from the main surface when editing is allowed. Selecting the
    /// current server does nothing. The choice is saved, metadata is marked due, news, rows and
    /// health bindings are reset, and the new server is queried at once; query failures are only
    /// logged.
    /// </summary>
    private async void ServerSelectClick(object sender, RoutedEventArgs e)
    {
        if (!CanEdit || sender is not Button button || button.Tag is not string tag || !int.TryParse(tag, out int index)) return;
        index = Math.Clamp(index, 0, serverProfiles.Length - 1);
        if (index == selectedServerIndex) return;

        selectedServerIndex = index;
        player.SelectedServerIndex = index;
        metadataCheckedAt = DateTimeOffset.MinValue;
        SavePlayerQuietly();
        ChangeNewsServer();
        RefreshRows();
        HealthChanged();
        Notify("ActiveServerLabel", "ServerOneBackground", "ServerTwoBackground", "ServerOneBorder", "ServerTwoBorder",
            "ServerOneActionText", "ServerTwoActionText", "ServerHeroImageSource", "ServerTitle", "ServerAddress",
            "ModSummary", "ModSizeSummary", "EmptyModsText");
        UpdateServerHeroVideoPlayback();
        discordPresence?.Update(health.Presence?.Name ?? server.ServerName, health);
        try
        {
            await QueryServerAsync(lifetime.Token, false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Log("Server switch query: " + ex.Message);
        }
    }

    /// <summary>
    /// Applies the culture to the window, refreshes row texts and every binding, then reloads news
    /// if the language code changed.
    /// </summary>
    private void ApplyLanguage()
    {
        Language = XmlLanguage.GetLanguage(Strings.Culture.Name);
        foreach (ModRow row in ModRows) row.RefreshLanguage();
        Changed(null);
        ChangeNewsLanguage();
    }

    /// <summary>
    /// Preview hook that clicks the real language button so the normal handler runs.
    /// </summary>
    internal void SetPreviewLanguage(string code)
    {
        (code == "en" ? EnglishLanguageButton : ThaiLanguageButton).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>
    /// Preview hook that shows download progress on the first mod row; it throws when there are no
    /// rows.
    /// </summary>
    internal void SetPreviewProgress()
    {
        ModRow row = ModRows.First();
        row.Update(new ModProgress(row.Id, row.Name, "กำลังดาวน์โหลด", 42, "รอ Steam เริ่มดาวน์โหลด…", null));
        ShowNotice("กำลังเตรียม Mods", row.Name + " • รอ Steam เริ่มดาวน์โหลด…");
    }

    /// <summary>
    /// Saves the player settings with the current trimmed name. Skipped before loading finishes and
    /// in preview; failures are only logged, since this runs on timers and close.
    /// </summary>
    private void SavePlayerQuietly()
    {
        if (!loaded || preview) return;
        try
        {
            player.PlayerName = PlayerNameBox.Text.Trim();
            ConfigStore.Write(PlayerFile, player);
        }
        catch (Exception ex)
        {
            Log("Player settings: " + ex.Message);
        }
    }

    private void WebsiteClick(object sender, RoutedEventArgs e) => OpenLink("https://community.example/");

    private void DiscordClick(object sender, RoutedEventArgs e) => OpenLink("https://discord.gg/example");

    /// <summary>
    /// Workshop buttons carry the mod ID in Tag as a ulong; any other tag is ignored.
    /// </summary>
    private void WorkshopClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ulong id })
            OpenLink($"https://steamcommunity.com/sharedfiles/filedetails/?id={id}");
    }

    /// <summary>
    /// Opens an address through the shell; a failure becomes an error notice instead of an
    /// exception.
    /// </summary>
    private void OpenLink(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Cancels both a running mod operation and a running update download.
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e)
    {
        operation?.Cancel();
        launcherDownload?.Cancel();
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Dragging starts only from background-like elements, so buttons and text boxes keep their
    /// clicks. A double click toggles maximize instead.
    /// </summary>
    private void TitleDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not (Grid or TextBlock or Image or StackPanel)) return;
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Shows the exception message as a notice and writes it to the log.
    /// </summary>
    private void ShowError(Exception ex)
    {
        ShowNotice("ยังดำเนินการไม่สำเร็จ", ex.Message);
        Log(ex.Message);
    }

    /// <summary>
    /// Appends a timestamped line (UTC+7) to the launcher log. Above 2,000,000 bytes the log moves
    /// to a single .old file, replacing the previous one. Preview mode writes nothing, and file
    /// errors are swallowed so logging never breaks the caller.
    /// </summary>
    private void Log(string message)
    {
        if (preview) return;
        try
        {
            Directory.CreateDirectory(DataDirectory);
            string path = Path.Combine(DataDirectory, "launcher.log");
            if (File.Exists(path) && new FileInfo(path).Length > 2_000_000)
                File.Move(path, path + ".old", true);
            File.AppendAllText(path, $"[{DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(7)):HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Binary units: 1,610,612,736 bytes prints 1.50 GB, and 524,288,000 bytes prints 500.0 MB.
    /// </summary>
    private static string FormatSize(ulong bytes)
    {
        if (bytes >= 1073741824ul) return $"{bytes / 1073741824d:N2} GB";
        return $"{bytes / 1048576d:N1} MB";
    }

    internal void SetPreviewTab(int index) => Pages.SelectedIndex = index;

    /// <summary>
    /// Preview hook that applies a snapshot's presence fields as if a query had answered.
    /// </summary>
    internal void SetPreviewSnapshot(ServerSnapshot current)
    {
        health.Received(new ServerPresence(current.Name, current.Map, current.Players, current.MaxPlayers, current.PingMilliseconds,
            current.PasswordProtected, current.CheckedAt));
        HealthChanged();
    }

    internal void SetPreviewOffline()
    {
        health.Failed();
        HealthChanged();
    }

    /// <summary>
    /// Preview hook that changes only the ping, creating a presence first if none exists.
    /// </summary>
    internal void SetPreviewPing(long milliseconds)
    {
        ServerPresence presence = health.Presence ?? new ServerPresence(server.ServerName, "chernarusplus", 0, 50, milliseconds, false, DateTimeOffset.UtcNow);
        health.Received(presence with { PingMilliseconds = milliseconds });
        HealthChanged();
    }

    /// <summary>
    /// Preview hook that marks the game as running or not.
    /// </summary>
    internal void SetPreviewGameRunning(bool running)
    {
        gameSession.Refresh(running, false, DateTimeOffset.UtcNow);
        NotifyGameSession();
    }

    /// <summary>
    /// Preview hook that seeks the idle animation to a time from its start.
    /// </summary>
    internal void SeekPreviewAnimation(double seconds)
    {
        idleAnimation?.SeekAlignedToLastTick(this, TimeSpan.FromSeconds(seconds), TimeSeekOrigin.BeginTime);
    }

    /// <summary>
    /// Shape of the result file written for ReadUpdateResult; its default strings keep missing
    /// fields from becoming null.
    /// </summary>
    private sealed class UpdateResult
    {
        public bool Success { get; set; }

        public string Version { get; set; } = "";

        public string Message { get; set; } = "";
    }
}
