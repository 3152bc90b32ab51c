/*
 * Acts as the WPF application object and ties the tracker, its windows and its background services
 * together. At startup it loads settings, opens the store, resumes the saved character or runs
 * setup, and then starts tracking, the updater, sharing, the community feed, usage reporting and a
 * listener for second launches. Snapshots from the tracker are kept in LastSnapshot and passed,
 * through the Dispatcher, to the overlay, the fight meter and the main window. The game watcher's
 * running state drives overlay visibility, the log-off check and the timing of automatic updates.
 * Page settings arrive through ApplySetting and are saved and pushed into the shared options, the
 * service and the windows. CloseDown saves window positions and disposes the services before
 * Shutdown, and a BELLETIA_SELFTEST value runs one scripted check that writes its results into the
 * data folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using BelleTia.Engine;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.IO;
using BelleTia.Engine.Live;
using BelleTia.Engine.Combat;
using BelleTia.Engine.Pages;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Community;
using BelleTia.Engine.Upgrades;

namespace BelleTia.App;

public partial class App : Application
{
    /// <summary>
    /// The version just updated to, when set. StartUpdater announces it in a tray notice unless a
    /// rebuild is running, and RebuildThenStartAsync names it in its message.
    /// </summary>
    internal static string? UpdatedTo { get; set; }
    /// <summary>
    /// Passed to the updater's restart by MaybeInstallUpdate, followed by the start window the
    /// relaunched app should use.
    /// </summary>
    internal const string StartAfterUpdateArg = "--start-after-update";
    /// <summary>
    /// When set, it replaces _settings.StartWindow in the startup switch: "Tray" opens nothing,
    /// "Minimized" opens the main window without focus, and any other value opens it normally.
    /// </summary>
    internal static string? StartOverride { get; set; }

    /// <summary>
    /// One options object is shared by every TrackerService and WelcomeWindow made here, so the
    /// setters below change what the running service computes without creating a new one.
    /// </summary>
    readonly TrackerOptions _options = new();
    /// <summary>
    /// Assigned in OnStartup before anything reads it, which is why the null-forgiving initialiser
    /// is enough.
    /// </summary>
    AppSettings _settings = null!;
    PathfinderStore _store = null!;
    TrackerService? _service;
    OverlayWindow? _overlay;
    MainWindow? _main;
    TrayIcon? _tray;
    Updater? _updater;
    SharingService? _sharing;
    CommunityFeed? _community;
    UsageService _usage = null!;
    /// <summary>
    /// True while RebuildThenStartAsync imports history. It holds back automatic installs and the
    /// "Updated to" notice.
    /// </summary>
    bool _rebuilding;
    /// <summary>
    /// The time the last high-tier chime played, used to allow at most one chime every two seconds.
    /// </summary>
    DateTime _lastChime;
    WelcomeWindow? _tour;
    /// <summary>
    /// _logOff holds the current result of CheckLog. _logOffWarned limits the tray warning to one
    /// per game session and is reset when the game closes.
    /// </summary>
    bool _logOff, _logOffWarned;
    ClientDebugLog? _clientLog;
    EventWaitHandle? _showSignal;
    RegisteredWaitHandle? _showWait;
    GameWatcher? _game;
    /// <summary>
    /// Starts at launch time, so the ten-minute quiet period before an automatic install also
    /// counts from startup.
    /// </summary>
    DateTime _gameClosedAt = DateTime.Now;
    FightMeterService? _meter;
    MeterWindow? _meterWindow;
    // What the meter has already been told, so each timeline is sent to it once.
    volatile TrioTimeline? _sentTimeline;
    bool _arranging;
    /// <summary>
    /// After the game closes, an automatic install waits this long. For example, a game closed nine
    /// minutes ago still blocks it.
    /// </summary>
    static readonly TimeSpan QuietBeforeUpdate = TimeSpan.FromMinutes(10);
    System.Windows.Threading.DispatcherTimer? _autoUpdate;

    internal TrackerService? Service => _service;
    internal SharingService? Sharing => _sharing;
    /// <summary>
    /// Set by the SnapshotReady handler on whichever thread raises that event; readers elsewhere
    /// only take the reference.
    /// </summary>
    internal LiveSnapshot? LastSnapshot { get; private set; }
    internal AppSettings Settings => _settings;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // UI-thread exceptions are logged and marked handled so the app keeps running. Unhandled
        // exceptions on other threads are logged as fatal, and usage data is saved before the
        // process ends.
        DispatcherUnhandledException += (_, ex) => { AppSettings.LogError("ui", ex.Exception); ex.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            AppSettings.LogError("fatal", (Exception)ex.ExceptionObject);
            _usage?.Save();
        };

        // Settings must exist before the usage service and the shared options are built from them.
        _settings = AppSettings.Load();
        _usage = new UsageService(this, _settings);
        _usage.Listen();
        _options.FragmentValue = _settings.FragmentValueNow;
        // An older route metric setting becomes the goal.
        if (_settings.Goal == "balanced" && _settings.RouteMetric is "speed" or "motes") _settings.Goal = _settings.RouteMetric;
        _options.Goal = _settings.Goal;
        _options.FarmRateMode = _settings.FarmRateMode;
        _options.FarmRateManual = _settings.FarmRate;
        _options.FarmRate = _settings.FarmRate;
        // A missing plan becomes an empty one, and it is normalised before the tracker ever sees
        // it.
        _options.Plan = (_settings.Plan ?? new()).Normalized();

        // Without the database nothing can run, so a failure to open it shows the message and ends
        // the app.
        try { _store = new PathfinderStore(AppSettings.DatabasePath); }
        catch (Exception ex)
        {
            AppSettings.LogError("opening database", ex);
            MessageBox.Show($"BelleTia couldn't open its database:\n{ex.Message}", "BelleTia");
            Shutdown(); return;
        }

        // TryResume returns null when no usable saved character is found. That is treated as a
        // first run, and cancelling the setup dialog records the quit and shuts down.
        var svc = TryResume();
        var firstRun = svc is null;
        if (firstRun && !RunSetup(WelcomeMode.FirstRun, out svc))
        {
            _usage.SetupQuit();
            _usage.Dispose();
            Shutdown(); return;
        }

        // RunSetup only returns true with a service, so svc is non-null here on both paths.
        StartTracking(svc!);
        StartUpdater();

        // Sharing is created after tracking has started. Its Changed event may come from another
        // thread, so the status is sent to the page through the Dispatcher.
        _sharing = new SharingService(this, _settings);
        _sharing.Changed += () => Dispatcher.BeginInvoke(
            () => _main?.SendShareStatus());
        // They accepted before the updated build arrived; this one can share.
        if (_settings.SharePending) ChooseSharing(_settings.SharePendingCode);
        // When the feed changes, its current data is published into the running service, so the
        // next snapshot it builds uses that data.
        _community = new CommunityFeed(this, _settings, AppVersion ?? "development");
        _community.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            if (_service is not null) _service.Community = _community.Current;
            _main?.RefreshAsk();
        });
        // Reads the saved copy so community data is available before any fetch.
        _community.LoadCached();

        // Usage is told whether this launch went through first-run setup.
        _usage.Begin(AppVersion ?? "development", firstRun);
        // Lets a later launch of the program bring this instance's main window forward.
        ListenForSecondLaunch();

        // A "Tray" start shows no window; the tray icon made in StartTracking is the only way in.
        switch (StartOverride ?? _settings.StartWindow)
        {
            case "Tray": break;
            case "Minimized": OpenMain(minimized: true); break;
            default: OpenMain(); break;
        }

        // The tour waits for idle priority so it opens after the start window. A first run has
        // just been through setup, so it is skipped.
        if (!firstRun && _settings.WelcomeSeen < 1)
            Dispatcher.BeginInvoke(ShowTour, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // Set by the smoke test: a report of what the app has loaded, written to a file.
        if (Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") == "1" && AppSettings.IsolatedDataDir is not null)
            _ = SelfTestReportAsync();

        // Turns sharing on the way a user would; every state is written to a file.
        if (Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") == "share" && AppSettings.IsolatedDataDir is not null)
            _ = SelfTestShareAsync();

        // The feed, fetched, published into a running service, saved next to the
        // database; beta switched off again.
        if (Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") == "community" && AppSettings.IsolatedDataDir is not null)
            _ = SelfTestCommunityAsync();

        // Both overlays: what they look like, that arranging shows both and brings them
        // back, and what the lock controls all of them mean.
        if (Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") == "overlays" && AppSettings.IsolatedDataDir is not null)
            _ = SelfTestOverlaysAsync();

        // The feedback channel: the board as it arrives, a vote recorded both ways,
        // and a note passed along.
        if (Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") == "help" && AppSettings.IsolatedDataDir is not null)
            _ = SelfTestHelpAsync();

        // The usage channel: what would be sent, optionally a send, and what turning it off does.
        if (Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") == "usage" && AppSettings.IsolatedDataDir is not null)
            _ = SelfTestUsageAsync();

        // A script played against the main window, and a picture of what's on screen.
        if (Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") == "mock" && AppSettings.IsolatedDataDir is not null)
            _ = SelfTestMockAsync();
    }

    // Plays a script against the main window and captures what's on screen.
    async Task SelfTestMockAsync()
    {
        // Waits up to 180 s (720 × 250 ms) for a first snapshot, then up to 60 s for the main
        // window to report Ready, plus 2.5 s to settle. The script path, the wait in milliseconds
        // (default 800) and the output path come from environment variables. Any failure is
        // logged, and the app quits either way.
        try
        {
            for (var i = 0; i < 720 && LastSnapshot is null; i++) await Task.Delay(250);
            OpenMain();
            for (var i = 0; i < 240 && _main?.Ready != true; i++) await Task.Delay(250);
            await Task.Delay(2500);
            var main = _main!;
            var script = await File.ReadAllTextAsync(Environment.GetEnvironmentVariable("BELLETIA_MOCK")!);
            await main.RunScriptAsync(script);
            await Task.Delay(int.TryParse(Environment.GetEnvironmentVariable("BELLETIA_MOCK_WAIT"), out var w) ? w : 800);
            await _main!.CaptureAsync(Environment.GetEnvironmentVariable("BELLETIA_MOCK_OUT")!);
        }
        catch (Exception ex) { AppSettings.LogError("mock", ex); }
        Quit();
    }

    async Task SelfTestUsageAsync()
    {
        // Every step appends a line to this list. On failure, the exception goes in as a FAILED
        // line, and the file is written before quitting.
        var log = new List<string>();
        try
        {
            await Until(() => LastSnapshot is not null, 180);
            OpenMain();
            await Until(() => _main?.Ready ?? false, 60);
            await Task.Delay(1500);

            // Each screen the way a click shows it.
            foreach (var page in new[] { "ask", "upgrade", "settings" })
            {
                // The ask page gets 4 s to fill in; the others get 0.8 s.
                await _main!.RunScriptAsync($"show('{page}')");
                await Task.Delay(page == "ask" ? 4000 : 800);
            }

            // An error with a user's path in it, for the preview to show.
            AppSettings.LogError("selftest probe C:\\Users\\Bob",
                new IOException(@"C:\Users\Bob\AppData\Local\BelleTia\x for Orlith"));

            // Asks the page for the usage preview, scrolls the usage setting into view and saves a
            // screenshot of it.
            await _main!.RunScriptAsync("post('usagePreview')");
            await Task.Delay(1500);
            await _main!.RunScriptAsync("document.querySelector('[data-setting=usage]')?.scrollIntoView({ block: 'center' })");
            await Task.Delay(500);
            await _main!.CaptureAsync(Path.Combine(AppSettings.DataDir, "selftest-usage-settings.png"));
            var preview = _usage.PreviewText();
            log.Add("preview:\n" + preview);
            log.Add("usage.json exists before send: " + File.Exists(Path.Combine(AppSettings.DataDir, "usage.json")));

            // An actual send only happens when BELLETIA_USAGE is "1".
            if (Environment.GetEnvironmentVariable("BELLETIA_USAGE") == "1")
            {
                log.Add("send: " + await _usage.SendNowAsync());
                log.Add("pending after send: " + _usage.PendingCount());
            }
            if (Environment.GetEnvironmentVariable("BELLETIA_USAGE_KEEP") == "1")
            {
                log.Add("kept on the server: id " + _settings.UsageId);
                throw new OperationCanceledException("kept");   // skip the rest; the file is the result
            }

            // Turns usage off through ApplySetting, the same path the page uses. After 3 s it
            // records the enabled flag, whether usage.json still exists, the server's answer and
            // the preview.
            using var off = JsonDocument.Parse("false");
            ApplySetting("usage", off.RootElement);
            await Task.Delay(3000);
            log.Add($"off: enabled={_settings.UsageEnabled} usage.json exists={File.Exists(Path.Combine(AppSettings.DataDir, "usage.json"))} " +
                    $"server: {_usage.LastForget ?? "(no answer yet)"} preview=\"{_usage.PreviewText()}\"");

            // Turning usage back on records the enabled flag and the id that is now in place.
            using var on = JsonDocument.Parse("true");
            ApplySetting("usage", on.RootElement);
            log.Add($"on again: enabled={_settings.UsageEnabled} id={_settings.UsageId}");
        }
        catch (Exception ex) { log.Add("FAILED: " + ex); }
        File.WriteAllLines(Path.Combine(AppSettings.DataDir, "selftest-usage.txt"), log);
        Quit();
    }

    async Task SelfTestHelpAsync()
    {
        var log = new List<string>();
        try
        {
            // Talks to the feedback service directly, without any window.
            var client = new FeedbackClient(_settings, "selftest");
            var road = ToJson(await client.RoadmapAsync());
            // Counts roadmap items by splitting on "\"id\":": three ids give four pieces, so the
            // count is 3.
            log.Add($"roadmap: {road.Length} chars, items {road.Split("\"id\":").Length - 1}, voter {_settings.VoterId}");

            var voted = ToJson(await client.VoteAsync("hunter", true));
            // [^}]* cannot cross a closing brace, so "mine":true only matches inside the same
            // object as the "hunter" id.
            log.Add("vote on: " + (voted.Contains("\"id\":\"hunter\"") &&
                System.Text.RegularExpressions.Regex.IsMatch(voted, "\"id\":\"hunter\"[^}]*\"mine\":true")));
            var gone = ToJson(await client.VoteAsync("hunter", false));
            log.Add("vote off: " + System.Text.RegularExpressions.Regex.IsMatch(gone, "\"id\":\"hunter\"[^}]*\"mine\":false"));

            log.Add("feedback: " + ToJson(await client.SendAsync("other", "selftest: please ignore",
                null, false, "selftest", "help", null, null)));
        }
        catch (Exception ex) { log.Add("FAILED: " + ex); }
        File.WriteAllLines(Path.Combine(AppSettings.DataDir, "selftest-help.txt"), log);
        Shutdown();
    }

    async Task SelfTestOverlaysAsync()
    {
        var log = new List<string>();
        try
        {
            // Records whether the older overlay fields OverlayLeft and MeterVisible still hold
            // values after settings were loaded.
            log.Add($"revision {_settings.Revision}, only with the game {_settings.OverlaysOnlyWithGame}, old fields left: " +
                    (_settings.OverlayLeft is not null || _settings.MeterVisible is not null));
            log.Add(Describe(OverlayKinds.Crawl));
            log.Add(Describe(OverlayKinds.Meter));

            // Arranging shows both overlays, also without the game running.
            SetArranging(true);
            await Task.Delay(2000);  // the appear animation
            // Screenshots are only taken of overlays that actually came up.
            log.Add($"arranging: crawl shown {_overlay?.IsVisible}, meter shown {_meterWindow?.IsVisible}");
            if (_overlay?.IsVisible == true) Shot(_overlay, "crawl");
            if (_meterWindow?.IsVisible == true) Shot(_meterWindow, "meter");
            SetArranging(false);
            await Task.Delay(500);
            log.Add($"done arranging: crawl shown {_overlay?.IsVisible}, meter shown {_meterWindow?.IsVisible} (game running {GameRunning}, only with the game {_settings.OverlaysOnlyWithGame})");

            // The lock, for both, through the same path the tray uses.
            var before = AllOverlaysLocked;
            SetAllOverlaysLocked(true);
            log.Add($"lock all: {AllOverlaysLocked} ({string.Join(", ", OverlayKinds.All.Select(k => k.Id + " " + _settings.Overlay(k.Id).Locked))})");
            // Puts the locks back as they were, so the test leaves the user's overlays unchanged.
            SetAllOverlaysLocked(before);
            _settings.Save();

            // Reads the saved file to check that the old fields are no longer written and that the
            // Overlays section is.
            var saved = File.ReadAllText(Path.Combine(AppSettings.DataDir, "settings.json"));
            log.Add($"saved settings: old fields {(saved.Contains("\"OverlayLeft\"") || saved.Contains("\"MeterVisible\""))}, " +
                    $"Overlays {saved.Contains("\"Overlays\"")}");
        }
        catch (Exception ex) { log.Add("FAILED: " + ex); }
        File.WriteAllLines(Path.Combine(AppSettings.DataDir, "selftest-overlays.txt"), log);
        Shutdown();
    }

    async Task SelfTestCommunityAsync()
    {
        var log = new List<string>();
        // The saved feed is deleted first, so its existence afterwards shows a save made during
        // this run.
        var saved = Path.Combine(AppSettings.DataDir, "community-v1.json");
        try
        {
            File.Delete(saved);
            log.Add($"start: beta={_settings.Beta} sharing={_settings.ShareEnabled} current={_community?.Current is not null}");

            SetBeta(true);   // fetch, publish, save; the service has it next time a snapshot is asked for
            // Waits up to 40 s (160 × 250 ms) for the feed and the service to both hold data.
            for (int i = 0; i < 160 && (_community?.Current is null || _service?.Community is null); i++)
                await Task.Delay(250);
            var data = _community?.Current;
            log.Add($"beta on: players={data?.File.Players} crawls={data?.File.Crawls} " +
                    $"generated={data?.File.Generated:O} saved={File.Exists(saved)} service={_service?.Community is not null}");

            // Through the very path a search field takes, and read again straight away
            // as the next launch would read it.
            var service = _service;
            if (service is not null)
            {
                // Runs AskPage through service.Query, the same path the page's search field uses,
                // and parses the JSON it would send.
                using var doc = JsonDocument.Parse(await service.Query(s => JsonSerializer.Serialize(
                    s.AskPage(new AskQuery("level", 11, 34, "fast", null, "patch", null)), PageJson.Options)));
                var route = doc.RootElement.GetProperty("route");
                log.Add("ask 11-34: community=" + (doc.RootElement.GetProperty("community").ValueKind != JsonValueKind.Null) + " " +
                    "route=" + route.GetProperty("community").ToString()[..Math.Min(160, route.GetProperty("community").ToString().Length)]);
            }
            // A second feed reads the saved copy back. A match on Generated shows that the saved
            // file is the fetched one.
            using (var again = new CommunityFeed(this, _settings, "selftest"))
            {
                again.LoadCached();
                log.Add("saved copy reads back: " +
                    (again.Current?.File.Generated == data?.File.Generated && again.Current is not null));
            }

            SetBeta(false);  // off again, and the service drops it
            // Allows up to 10 s for the service to drop the community data after beta is switched
            // off.
            for (int i = 0; i < 40 && _service?.Community is not null; i++) await Task.Delay(250);
            log.Add($"beta off: current={_community?.Current is not null} service={_service?.Community is not null}");
        }
        catch (Exception ex) { log.Add("FAILED: " + ex); }
        File.WriteAllLines(Path.Combine(AppSettings.DataDir, "selftest-community.txt"), log);
        Shutdown();
    }

    // Walks the sharing journey the way a user does, through the sharing handler, with
    // a check after every step so an unshare that doesn't happen says so.
    async Task SelfTestShareAsync()
    {
        var log = new List<string>();
        // Appends a timestamped line with the sharing state and returns it, so each step leaves a
        // record.
        string mark(string what)
        {
            log.Add($"{DateTime.Now:HH:mm:ss.fff} {what}: enabled={_settings.ShareEnabled} busy={_sharing?.Busy} pending={_sharing?.Pending} " +
                    $"error={_sharing?.Error} notice={_sharing?.Notice} server={JsonSerializer.Serialize(_sharing?.Server?.Counts)}");
            return log[^1];
        }
        try
        {
            await Until(() => LastSnapshot is not null, 120);
            mark("ready");

            using (var first = JsonDocument.Parse("{\"action\":\"on\",\"history\":\"all\"}"))
                _sharing!.Handle(first.RootElement);
            // Because && binds tighter than ||, an error on its own ends the wait. Otherwise it
            // waits up to 300 s for sharing to be on, with a server reply and no work in progress.
            await Until(() => _settings.ShareEnabled && _sharing!.Server is not null && !_sharing!.Busy || _sharing!.Error is not null, 300);
            mark("after first sync");
            // The total units the server reports after the first sync; 0 when there is no server
            // reply.
            var putFirst = _sharing!.Server?.Counts.Values.Sum() ?? 0;

            await _sharing.SyncAsync();
            mark("after second sync");

            using (var link = JsonDocument.Parse("{\"action\":\"link\"}"))
                _sharing.Handle(link.RootElement);
            await Until(() => _sharing!.LinkCode is not null || _sharing!.Error is not null, 30);
            mark($"link code {_sharing!.LinkCode?.Code}");

            using (var delete = JsonDocument.Parse("{\"action\":\"delete\"}"))
                _sharing.Handle(delete.RootElement);
            // Waits up to 60 s for the delete to turn sharing off and finish.
            await Until(() => !_settings.ShareEnabled && !_sharing!.Busy, 60);
            mark("after delete");
            log.Add($"first sync put {putFirst} units on the server; key kept after delete: {_settings.ShareKey is not null}");
        }
        catch (Exception ex) { log.Add(ex.ToString()); }
        File.WriteAllLines(Path.Combine(AppSettings.DataDir, "selftest-share.txt"), log);
        Quit();
    }

    // What the app has loaded after a short while, written as JSON for the smoke test.
    async Task SelfTestReportAsync()
    {
        // Gives loading a fixed 15 s. A failed roster query goes into the report as Error instead
        // of ending the test.
        await Task.Delay(TimeSpan.FromSeconds(15));
        object? roster = null;
        string? error = null;
        try { roster = await _service!.Query<object>(s => s.RosterCounts()); }
        catch (Exception ex) { error = ex.ToString(); }
        // The anonymous object's property names come from the members used, and they become the
        // JSON keys.
        var report = new
        {
            _settings.Character,
            _settings.LogsDir,
            _settings.WelcomeSeen,
            OverlaySize = _settings.Overlay(OverlayKinds.Crawl).Option("size", "Compact"),
            _settings.EnteredCounts,
            MainVisible = _main?.IsVisible ?? false,
            LogOff,
            GameRunning,
            Error = error,
            Roster = roster
        };
        File.WriteAllText(Path.Combine(AppSettings.DataDir, "selftest.json"), JsonSerializer.Serialize(report, PageJson.Options));
        Quit();
    }

    /// <summary>
    /// Polls every 250 ms, up to seconds × 4 checks, so 180 means 720 checks. It returns quietly on
    /// timeout, and callers read the state afterwards.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds)
    {
        for (var i = 0; i < seconds * 4 && !done(); i++) await Task.Delay(250);
    }

    static string ToJson(object o) => JsonSerializer.Serialize(o, PageJson.Options);

    /// <summary>
    /// One line per overlay: visibility, lock, rounded position, background opacity and each option
    /// as key=value.
    /// </summary>
    string Describe(string id)
    {
        var o = _settings.Overlay(id);
        return $"{id}: visible={o.Visible} locked={o.Locked} at {o.Left:0},{o.Top:0} background={o.Opacity:0.##} " +
               string.Join(" ", o.Options.Select(kv => kv.Key + "=" + kv.Value));
    }

    /// <summary>
    /// Renders the window at 96 DPI, with the size rounded up (300.4 px becomes 301), and saves it
    /// as overlay-arranging-&lt;name&gt;.png in the data folder.
    /// </summary>
    static void Shot(System.Windows.Window w, string name)
    {
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(w.ActualWidth), (int)Math.Ceiling(w.ActualHeight), 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(w);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var f = File.Create(Path.Combine(AppSettings.DataDir, "overlay-arranging-" + name + ".png"));
        png.Save(f);
    }

    /// <summary>
    /// Does nothing until a service exists. A tour that is already open is activated rather than
    /// opened twice, and _tour is cleared when it closes.
    /// </summary>
    internal void ShowTour()
    {
        if (_service is null) return;
        if (_tour is not null) { _tour.Activate(); return; }
        UsageService.Metrics.Feature("tour");
        _tour = new WelcomeWindow(this, _store, _settings, _options, WelcomeMode.Tour);
        // Over the window the tour was asked from, never behind it.
        if (_main is { IsVisible: true })
        {
            _tour.Owner = _main;
            _tour.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        _tour.Closed += (_, _) => _tour = null;
        _tour.Show();
    }

    // Saves a character's entered counts, replacing any stored under another spelling of its name.
    internal void SaveCounts(string character, Dictionary<string, EnteredCount> counts,
        TrackerService? reading = null)
    {
        // Names are matched without regard to case, so saving "Abc" removes an entry stored as
        // "abc". Empty counts leave no entry at all.
        var stale = _settings.EnteredCounts.Keys.FirstOrDefault(k =>
            k.Equals(character, StringComparison.OrdinalIgnoreCase));
        if (stale is not null) _settings.EnteredCounts.Remove(stale);
        if (counts.Count > 0)
            _settings.EnteredCounts[character] =
                new Dictionary<string, EnteredCount>(counts, StringComparer.OrdinalIgnoreCase);
        _settings.Save();
        // Applied to the running service when it reads this character.
        var svc = reading ?? _service;
        // A caller can pass the service being read when it is not _service. Counts only reach the
        // shared options when that service is reading this character.
        if (svc is null || !svc.Logs.Key.Equals(character, StringComparison.OrdinalIgnoreCase)) return;
        _options.EnteredCounts =
            new Dictionary<string, EnteredCount>(counts, StringComparer.OrdinalIgnoreCase);
        // When the service has applied the counts, the main window is refreshed on the UI thread,
        // whatever the task's outcome.
        svc.ApplyEnteredCounts().ContinueWith(_ => Dispatcher.BeginInvoke(() => _main?.Refresh()), TaskScheduler.Default);
    }

    internal bool LogOff => _logOff;

    /// <summary>
    /// The log counts as off only when all of these hold: the game is running with a known start
    /// time, a service exists, the last snapshot is not an import, and LogOffCheck agrees. A change
    /// updates the chrome, the tray and the overlay, and the first change to off in a game session
    /// raises a tray warning.
    /// </summary>
    void CheckLog()
    {
        var off = _game is { Running: true, StartedAt: { } since } &&
                  _service is { } svc &&
                  LastSnapshot is { Importing: false } last &&
                  LogOffCheck.IsOff(DateTime.Now, since, ReadClientLog(), svc.Logs.Name, svc.Logs.Server, last.LogTime);
        if (off == _logOff) return;
        _logOff = off;
        _main?.UpdateChrome();
        _tray?.Refresh();
        if (_overlay is not null)
        {
            _overlay.LogOff = off;
            if (LastSnapshot is not null && _overlay.IsVisible) _overlay.Update(LastSnapshot);
        }
        if (off && !_logOffWarned)
        {
            _logOffWarned = true;
            _tray?.Notify("Your EverQuest log is off",
                $"Pathfinder can't see {_service?.Logs.Name ?? "your character"} play until it's on. In EverQuest, type /log on (it stays on).");
        }
    }

    /// <summary>
    /// The client debug log is looked for in the folder of the live log. Its reader is only
    /// recreated when that path changes; without a folder there is nothing to read.
    /// </summary>
    ClientSession? ReadClientLog()
    {
        var folder = Path.GetDirectoryName(_service?.Logs.LivePath);
        if (folder is null || folder.Length == 0) return null;
        var path = Path.Combine(folder, ClientDebugLog.FileName);
        if (_clientLog?.Path != path) _clientLog = new ClientDebugLog(path);
        return _clientLog.Read();
    }

    /// <summary>
    /// Opens a named auto-reset event that a later launch signals. A timeout of -1 waits forever,
    /// and executeOnlyOnce=false keeps the wait registered, so every signal opens the main window.
    /// A failure here is only logged.
    /// </summary>
    void ListenForSecondLaunch()
    {
        try
        {
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowSignalName);
            _showWait = ThreadPool.RegisterWaitForSingleObject(_showSignal,
                (_, _) => Dispatcher.BeginInvoke(() => OpenMain()), null, -1, false);
        }
        catch (Exception ex) { AppSettings.LogError("second-launch signal", ex); }
    }

    /// <summary>
    /// Downloaded is raised off the UI thread, so the tray and window updates are marshalled. The
    /// notice adds the release notes' headline when there is one.
    /// </summary>
    void StartUpdater()
    {
        _updater = new Updater(_settings.UpdateFeedUrl) { Beta = _settings.Beta };
        _updater.Downloaded += asset => Dispatcher.BeginInvoke(() =>
        {
            _tray?.Refresh();
            _main?.Refresh();
            var headline = Updater.Headline(asset.NotesMarkdown);
            _tray?.Notify($"Update {asset.Version} is ready",
                (headline.Length > 0 ? headline + "\n" : "") + "It installs by itself once the game is closed and Pathfinder is in the background, or right-click the compass → Restart to update.");
        });
        _updater.Start();

        // Every minute, MaybeInstallUpdate checks whether a downloaded update can install now.
        _autoUpdate = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _autoUpdate.Tick += (_, _) => MaybeInstallUpdate();
        _autoUpdate.Start();

        // While a rebuild runs, RebuildThenStartAsync mentions the update in its own notice
        // instead.
        if (UpdatedTo is { } v && !_rebuilding)
        {
            var headline = Updater.Headline(Updater.NotesFor(v));
            _tray?.Notify("Updated to " + v, headline.Length > 0 ? headline : "BelleTia is up to date.");
        }
    }

    /// <summary>
    /// Returns null when the logs folder or character is unset, when the folder is missing, or when
    /// no character matches (case-insensitive). A service with no history is only kept after the
    /// welcome has been seen; otherwise it is disposed, so setup runs.
    /// </summary>
    TrackerService? TryResume()
    {
        var logsDir = _settings.LogsDir;
        var want = _settings.Character;
        if (logsDir is null || want is null || !Directory.Exists(logsDir)) return null;
        var chosen = LogDiscovery.FindCharacters(logsDir)
            .FirstOrDefault(c => c.Key.Equals(want, StringComparison.OrdinalIgnoreCase));
        if (chosen is null) return null;
        _options.EnteredCounts = _settings.CountsFor(chosen.Key);
        var svc = new TrackerService(_store, chosen, _options);
        if (svc.HasHistory || _settings.WelcomeSeen > 0) return svc;
        svc.Dispose();
        return null;
    }

    // True when the dialog was accepted with a service; svc is whatever service the dialog left.
    bool RunSetup(WelcomeMode mode, out TrackerService? svc)
    {
        var win = new WelcomeWindow(this, _store, _settings, _options, mode);
        // Accepted means the dialog returned true and left a service. svc can still hold a service
        // when not accepted, and settings are saved only on acceptance.
        var accepted = (win.ShowDialog() ?? false) && win.Service is not null;
        svc = win.Service;
        if (accepted) _settings.Save();
        return accepted;
    }

    /// <summary>
    /// Used for the first service and again after ChangeCharacter. The overlay, the game watcher
    /// and the tray are only created once, and Changed is removed before being added so repeat
    /// calls don't subscribe twice.
    /// </summary>
    void StartTracking(TrackerService svc)
    {
        _service = svc;
        svc.ModeSetting = _settings.Overlay(OverlayKinds.Crawl).Option("mode", "Auto");
        svc.Community = _community?.Current;
        svc.SharedFrom = () => _sharing?.SharedFrom;
        _overlay ??= new OverlayWindow(_settings);
        _game ??= new GameWatcher();
        _game.Changed -= OnGameChanged;
        _game.Changed += OnGameChanged;
        svc.GameRunning = _game.Running;

        svc.SnapshotReady += snap =>
        {
            var previous = LastSnapshot;
            LastSnapshot = snap;
            // Checked on the UI thread, because the snapshot can arrive on another thread.
            Dispatcher.BeginInvoke(CheckLog);
            // Outside an import, the meter gets the trio timeline whenever it changed.
            if (!svc.Importing)
            {
                var m = _meter;
                if (m is not null)
                {
                    var timeline = svc.TrioTimeline();
                    // Compares references: the same timeline instance is never resent. StartMeter
                    // resets _sentTimeline to null, so a new meter gets the current timeline with
                    // the next snapshot.
                    if (!ReferenceEquals(timeline, _sentTimeline))
                    {
                        _sentTimeline = timeline;
                        m.SetTrioTimeline(timeline);
                    }
                }
            }
            // A hidden overlay is not updated here; ShowOrHide refills it when it comes back.
            if (_overlay?.IsVisible == true)
                Dispatcher.BeginInvoke(() => _overlay?.Update(snap));
            // The main window only reacts when level, trio or race differ from the previous
            // snapshot. A visible window gets a full Refresh; a hidden one only updates its
            // chrome.
            if (_main is not null &&
                (previous?.Level != snap.Level || previous?.Trio != snap.Trio || previous?.Race != snap.Race))
                Dispatcher.BeginInvoke(() =>
                {
                    if (_main?.IsVisible == true) _main.Refresh();
                    else _main?.UpdateChrome();
                });
        };
        svc.HighTierDropped += drop => Dispatcher.BeginInvoke(() =>
        {
            _overlay?.ShowDrop(drop, _options.FragmentValue);
            // Drops 1 s apart play one chime; one 3 s after the last chime plays again.
            if (_settings.SoundOnHighTier && (DateTime.Now - _lastChime).TotalSeconds > 2)
            {
                _lastChime = DateTime.Now;
                System.Media.SystemSounds.Asterisk.Play();
            }
        });
        svc.Error += ex => AppSettings.LogError("tracker", ex);

        _tray ??= new TrayIcon(this);
        _tray.Refresh();

        // A rebuild finishes before tracking starts; otherwise tracking starts right away.
        if (svc.NeedsRebuild || !svc.HasHistory)
            _ = RebuildThenStartAsync(svc);
        else
            svc.Start();

        // The meter and overlay visibility follow once the service is wired. With the game closed,
        // memory is trimmed at idle priority.
        StartMeter();
        ApplyOverlayVisibility();
        if (!_game.Running) Dispatcher.BeginInvoke(GameWatcher.TrimMemory, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The notice depends on whether history is missing or out of date. A failed import is logged,
    /// and tracking starts regardless, with _rebuilding cleared first.
    /// </summary>
    async Task RebuildThenStartAsync(TrackerService svc)
    {
        _rebuilding = true;
        if (!svc.HasHistory)
            _tray?.Notify("Reading your logs", "The last read was closed before it finished, so it's starting again. A few minutes.");
        else if (_tray != null)
            _tray.Notify(UpdatedTo is { } u ? $"Updated to {u}: updating your history" : "Updating your history",
                "This version tracks more from your logs, so it's re-reading them once. A few minutes.");
        try { await svc.ImportHistoryAsync(); }
        catch (Exception ex) { AppSettings.LogError("rebuilding history", ex); }
        _rebuilding = false;
        svc.Start();
        _tray?.Notify("History updated", "BelleTia is tracking again.");
        _main?.Refresh();
    }

    /// <summary>
    /// Any running meter is stopped first. A new one only starts when the meter overlay is visible
    /// and a service exists, and it writes fights.db in the data folder. If construction or Start
    /// throws, the error is logged and no meter is assigned.
    /// </summary>
    void StartMeter()
    {
        StopMeter();
        if (!_settings.Overlay(OverlayKinds.Meter).Visible || _service is null) return;
        FightMeterService meter;
        try
        {
            meter = new FightMeterService(_service.Logs, Path.Combine(AppSettings.DataDir, "fights.db"))
            {
                GameRunning = _game?.Running ?? false,
                LingerSeconds = MeterFightEnd()
            };
            meter.Error += ex => AppSettings.LogError("fight meter", ex);
            meter.FrameChanged += frame => Dispatcher.BeginInvoke(() =>
            {
                // Frames from a meter that has since been replaced are ignored, as are frames
                // while the window is hidden.
                if (ReferenceEquals(_meter, meter) && _meterWindow is { IsVisible: true }) _meterWindow.Update(frame);
            });
            _meter = meter;
            _sentTimeline = null;   // a new meter has been sent nothing yet
            _meterWindow ??= new MeterWindow(_settings);
            meter.Start();
        }
        catch (Exception ex)
        {
            AppSettings.LogError("starting the fight meter", ex);
        }
    }

    /// <summary>
    /// The field is cleared first, so visibility and frame handlers see no meter. Disposal runs on
    /// the thread pool, off the UI thread.
    /// </summary>
    void StopMeter()
    {
        var m = _meter;
        _meter = null;
        if (m is not null) _ = Task.Run(m.Dispose);
    }

    /// <summary>
    /// Passes the running state to the service and the meter, then recomputes the log check,
    /// overlay visibility, the tray and the window chrome.
    /// </summary>
    void OnGameChanged(bool running)
    {
        if (_service is not null) _service.GameRunning = running;
        if (_meter is not null) _meter.GameRunning = running;
        if (!running) _logOffWarned = false;  // the next character in this client deserves its own warning
        // Remembered for the quiet period before an update installs.
        if (!running) _gameClosedAt = DateTime.Now;
        CheckLog();
        ApplyOverlayVisibility();
        _tray?.Refresh();
        _main?.UpdateChrome();
        if (!running) GameWatcher.TrimMemory();
    }

    /// <summary>
    /// Yields only the overlay windows created so far.
    /// </summary>
    IEnumerable<OverlayChrome> OverlayChromes()
    {
        if (_overlay is not null) yield return _overlay.Chrome;
        if (_meterWindow is not null) yield return _meterWindow.Chrome;
    }

    internal bool Arranging => _arranging;
    internal bool GameRunning => _game?.Running ?? false;
    internal bool OverlaysOnlyWithGame => _settings.OverlaysOnlyWithGame;
    internal OverlayPrefs OverlayPrefs(string id) => _settings.Overlay(id);
    /// <summary>
    /// Only visible overlays count. With none visible, DefaultIfEmpty yields one null, which counts
    /// as locked, so the result is true. For example, a visible unlocked crawl with a hidden locked
    /// meter gives false.
    /// </summary>
    internal bool AllOverlaysLocked =>
        OverlayKinds.All.Select(k => _settings.Overlay(k.Id)).Where(p => p.Visible).DefaultIfEmpty().All(p => p is null || p.Locked);

    // Whether each overlay should be on screen right now, from game, user, and arranging.
    void ApplyOverlayVisibility()
    {
        // gameUp is true when overlays aren't tied to the game, when the game runs, or while
        // arranging. The meter also needs a running meter service.
        var gameUp = !_settings.OverlaysOnlyWithGame || (_game?.Running ?? false) || _arranging;
        if (_meterWindow is not null)
            ShowOrHide(_meterWindow, _settings.Overlay(OverlayKinds.Meter).Visible && _meter is not null && gameUp,
                () => { if (_meter?.Frame is { } f) _meterWindow.Update(f); });
        if (_overlay is not null)
            ShowOrHide(_overlay, _settings.Overlay(OverlayKinds.Crawl).Visible && gameUp,
                () => { if (LastSnapshot is not null) _overlay.Update(LastSnapshot); });
    }

    // A window being put up again shows what it last showed for a moment. Refill it first.
    static void ShowOrHide(System.Windows.Window w, bool show, Action refresh)
    {
        if (show && !w.IsVisible) { refresh(); w.Show(); }
        else if (!show && w.IsVisible) w.Hide();
    }

    /// <summary>
    /// Every overlay change is saved and reflected in the tray and the main window.
    /// </summary>
    void OverlaysChanged() { _settings.Save(); _tray?.Refresh(); _main?.Refresh(); }

    /// <summary>
    /// No-op when unchanged. The meter's service is started and stopped along with its visibility.
    /// </summary>
    internal void SetOverlayVisible(string id, bool on)
    {
        var p = _settings.Overlay(id);
        if (p.Visible == on) return;
        p.Visible = on;
        if (id == OverlayKinds.Meter)
        {
            if (on) StartMeter(); else StopMeter();
        }
        ApplyOverlayVisibility();
        OverlaysChanged();
    }

    internal void SetOverlayLocked(string id, bool on)
    {
        _settings.Overlay(id).Locked = on;
        // The lock is applied only to the chrome whose Id matches.
        foreach (var c in OverlayChromes()) if (c.Id == id) c.ApplyLock();
        OverlaysChanged();
    }

    internal void SetAllOverlaysLocked(bool on)
    {
        foreach (var k in OverlayKinds.All) _settings.Overlay(k.Id).Locked = on;
        foreach (var c in OverlayChromes()) c.ApplyLock();
        OverlaysChanged();
    }

    internal void ToggleOverlaysLocked()
    {
        // While arranging, the lock toggle ends arranging and leaves the locks as they are.
        if (_arranging) { SetArranging(false); return; }
        SetAllOverlaysLocked(!AllOverlaysLocked);
    }

    internal void SetOverlayOpacity(string id, double opacity)
    {
        // Clamped to 0.3–1.0: 0.1 becomes 0.3, and 1.5 becomes 1.0.
        _settings.Overlay(id).Opacity = Math.Clamp(opacity, 0.3, 1.0);
        foreach (var c in OverlayChromes()) if (c.Id == id) c.ApplyBackground();
        OverlaysChanged();
    }

    internal void SetOverlayOption(string id, string key, string value)
    {
        _settings.Overlay(id).Options[key] = value;
        // Some options take effect at once: crawl mode goes to the service, crawl size resizes the
        // overlay, and the meter's fight end changes the linger time.
        if (id == OverlayKinds.Crawl && key == "mode" && _service is not null) _service.ModeSetting = value;
        if (id == OverlayKinds.Crawl && key == "size") _overlay?.ApplySize();
        if (id == OverlayKinds.Meter && key == "fightEnd" && _meter is { } m) m.LingerSeconds = MeterFightEnd();
        OverlaysChanged();
    }

    /// <summary>
    /// Parsed with the invariant culture, so "8" is 8 s and "7.5" is 7.5 s. A missing or unparsable
    /// value falls back to the tracker default.
    /// </summary>
    double MeterFightEnd() =>
        double.TryParse(_settings.Overlay(OverlayKinds.Meter).Options.GetValueOrDefault("fightEnd"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : FightTracker.DefaultLingerSeconds;

    internal void ToggleOnlyWithGame()
    {
        _settings.OverlaysOnlyWithGame = !_settings.OverlaysOnlyWithGame;
        ApplyOverlayVisibility();
        OverlaysChanged();
    }

    /// <summary>
    /// The static OverlayChrome.Arranging is set before each chrome applies it. A meter that is set
    /// visible but has no service is started, so it can be placed.
    /// </summary>
    internal void SetArranging(bool on)
    {
        if (_arranging == on) return;
        _arranging = on;
        if (on) UsageService.Metrics.Feature("arrange");
        OverlayChrome.Arranging = on;
        // Arranging brings the meter up off the game ('Only with the game' included).
        if (on && _settings.Overlay(OverlayKinds.Meter).Visible && _meter is null) StartMeter();
        ApplyOverlayVisibility();
        foreach (var c in OverlayChromes()) c.ApplyArranging();
        OverlaysChanged();
        if (on) _tray?.Notify("Arranging the overlays", "Drag them where you want them. Choose Done arranging in the tray menu, or double-click the compass.");
    }

    /// <summary>
    /// null means use the recommended value; a number is stored and the recommendation turned off.
    /// The options always take FragmentValueNow.
    /// </summary>
    internal void SetFragmentValue(double? v)
    {
        _settings.FragmentValueRecommended = v is null;
        if (v is { } x) _settings.FragmentValue = x;
        _options.FragmentValue = _settings.FragmentValueNow;
        _settings.Save();
        _main?.Refresh();
    }

    // Switches the farm-test rate to manual so a typed number is what the estimates use.
    internal void SetFarmRate(double rate)
    {
        // Values of 0 or below, or above 1000, are ignored. For example, 1500 changes nothing,
        // while 1000 is kept.
        if (rate is <= 0 or > 1000) return;
        _settings.FarmRate = rate;
        _settings.FarmRateMode = "manual";
        _options.FarmRateManual = rate;
        _options.FarmRateMode = "manual";
        _settings.Save();
        _main?.Refresh();
    }

    internal void ToggleSound()
    {
        _settings.SoundOnHighTier = !_settings.SoundOnHighTier;
        _settings.Save();
    }

    /// <summary>
    /// Runs as async void, so errors are logged here, and the main window refreshes either way. A
    /// rebuild asks the service for a new plan; an edit with loadouts gets Since set to now if it
    /// had none. Any entry stored under another casing of the key is replaced.
    /// </summary>
    internal async void SetCampaign(CampaignPlan plan, bool rebuild)
    {
        var svc = _service; if (svc is null) return;
        try
        {
            plan = plan.Normalized();
            if (rebuild)
                plan = await svc.Query(s => s.RebuildCampaign(plan));
            else if (plan.Loadouts.Count > 0)
                plan.Since ??= DateTime.Now;

            var key = svc.Logs.Key;
            foreach (var k in _settings.Campaigns.Keys.Where(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList())
                _settings.Campaigns.Remove(k);
            _settings.Campaigns[key] = plan;
            _settings.Save();
            UsageService.Metrics.Feature(rebuild ? "campaign-build" : "campaign-edit");
        }
        catch (Exception ex) { AppSettings.LogError("campaign", ex); }
        _main?.Refresh();
    }

    internal void SetGoal(string goal)
    {
        if (goal == "value") goal = "balanced";   // a setting saved by the build that had both
        // Any other goal leaves settings unchanged.
        if (goal is not ("balanced" or "speed" or "motes" or "rare")) return;
        _settings.Goal = goal;
        _options.Goal = goal;
        _settings.Save();
        if (_overlay is not null && LastSnapshot is not null) _overlay.Update(LastSnapshot);
    }

    // Applies one setting the page sends.
    internal void ApplySetting(string key, JsonElement v)
    {
        // Each case saves through its setter. A guarded case whose value isn't listed, such as
        // "overlaySize" with "Huge", falls to default; "overlaySize" doesn't start with
        // "overlay.", so it does nothing there.
        switch (key)
        {
            case "fragmentValue":
                SetFragmentValue(v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null);
                break;
            case "beta":
                SetBeta(v.GetBoolean());
                break;
            case "sound":
                if (v.GetBoolean() != _settings.SoundOnHighTier) ToggleSound();
                break;
            case "overlaysOnlyWithGame":
                if (v.GetBoolean() != _settings.OverlaysOnlyWithGame) ToggleOnlyWithGame();
                break;
            case "overlaysLocked":
                SetAllOverlaysLocked(v.GetBoolean());
                break;
            case "arrangeOverlays":
                SetArranging(v.GetBoolean());
                break;
            case "overlayVisible":
                SetOverlayVisible(OverlayKinds.Crawl, v.GetBoolean());
                break;
            case "overlaySize" when v.GetString() is "Compact" or "Standard" or "Detailed":
                SetOverlayOption(OverlayKinds.Crawl, "size", v.GetString()!);
                break;
            case "overlayMode" when v.GetString() is "Auto" or "Leveling" or "Farming":
                SetOverlayOption(OverlayKinds.Crawl, "mode", v.GetString()!);
                break;
            case "goal":
                SetGoal(v.GetString() ?? "");
                break;
            case "farmRateMode" when v.GetString() is "best" or "usual" or "manual":
                _settings.FarmRateMode = v.GetString()!;
                _options.FarmRateMode = _settings.FarmRateMode;
                _settings.Save();
                _main?.Refresh();   // the heading shows which test is in use
                break;
            case "startWindow" when v.GetString() is "Open" or "Minimized" or "Tray":
                // Only stored; OnStartup reads it on the next launch.
                _settings.StartWindow = v.GetString()!;   // applies next launch
                _settings.Save();
                break;
            case "shareIntroSeen":
                // The dot over the Settings tab goes once they've seen the page the
                // change is on; the setting itself is unchanged.
                _settings.ShareIntroSeen = true;
                _settings.Save();
                break;
            case "usage":
                // Non-boolean values are allowed to do nothing rather than be guessed at.
                if (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    _usage?.SetEnabled(v.GetBoolean());
                break;
            default:
                // The per-overlay keys ride one string so adding one never changes this switch:
                // "overlay.meter.opacity", "overlay.meter.fightEnd", and so on.
                if (key.StartsWith("overlay.", StringComparison.Ordinal)) ApplyOverlaySetting(key, v);
                break;
        }
        // The tray menu is refreshed after every key, handled or not.
        _tray?.Refresh();
    }

    // Turns sharing on once the user chose it. Without a sharing service yet, the choice and
    // its link code are kept, and startup turns it on.
    internal void ChooseSharing(string? code = null)
    {
        _settings.ShareIntroSeen = true;
        if (_settings.ShareEnabled)
        {
            _settings.SharePending = false;
            _settings.SharePendingCode = null;
            _settings.Save();
            return;
        }
        UsageService.Metrics.Feature("share-on");
        _settings.SharePending = _sharing is null;
        _settings.SharePendingCode = _sharing is null ? code : null;
        _settings.Save();
        _sharing?.TurnOn(true, code);
    }

    // Keys of the form overlay.<id>.<setting>, for any overlay kind.
    void ApplyOverlaySetting(string key, JsonElement v)
    {
        var parts = key.Split('.');
        if (parts.Length != 3) return;
        var kind = OverlayKinds.All.FirstOrDefault(k => k.Id == parts[1]);
        if (kind is null) return;
        switch (parts[2])
        {
            case "visible" when v.ValueKind is JsonValueKind.True or JsonValueKind.False:
                SetOverlayVisible(kind.Id, v.GetBoolean());
                return;
            case "locked" when v.ValueKind is JsonValueKind.True or JsonValueKind.False:
                SetOverlayLocked(kind.Id, v.GetBoolean());
                return;
            // Opacity is taken as a number or as an invariant-culture string such as "0.75".
            case "opacity" when v.ValueKind == JsonValueKind.Number:
                SetOverlayOpacity(kind.Id, v.GetDouble());
                return;
            case "opacity" when v.ValueKind == JsonValueKind.String &&
                                double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture, out var o):
                SetOverlayOpacity(kind.Id, o);
                return;
        }
        // Only keys the kind already has, with a value the page was also offering.
        if (kind.Options.ContainsKey(parts[2]) && v.ValueKind == JsonValueKind.String &&
            v.GetString() is { Length: > 0 } s &&
            kind.Id switch
            {
                OverlayKinds.Crawl when parts[2] == "size" => s is "Compact" or "Standard" or "Detailed",
                OverlayKinds.Crawl when parts[2] == "mode" => s is "Auto" or "Leveling" or "Farming",
                OverlayKinds.Meter when parts[2] == "fightEnd" => s is "3" or "5" or "8" or "10" or "15" or "30",
                OverlayKinds.Meter => true,
                _ => false
            })
            SetOverlayOption(kind.Id, parts[2], s);
    }

    /// <summary>
    /// Only three actions are counted in usage metrics. An unknown action does nothing.
    /// </summary>
    internal void RunAction(string action)
    {
        if (action is "checkUpdates" or "changeCharacter" or "openData")
            UsageService.Metrics.Feature(action);
        switch (action)
        {
            case "checkUpdates": CheckForUpdates(); break;
            case "restartUpdate": RestartToUpdate(); break;
            case "changeCharacter": ChangeCharacter(); break;
            case "openData": OpenDataFolder(); break;
            case "tour": ShowTour(); break;
        }
    }

    /// <summary>
    /// No-op when unchanged. Switching beta on makes the updater check straight away, and the
    /// community feed refreshes either way.
    /// </summary>
    void SetBeta(bool on)
    {
        if (_settings.Beta == on) return;
        _settings.Beta = on;
        _settings.Save();
        if (_updater is not null)
        {
            _updater.Beta = on;
            if (on) _ = _updater.CheckAsync(false);  // start getting it now
        }
        _community?.RefreshAsync(false);
        _main?.Refresh();
    }

    /// <summary>
    /// Needs a current character. Any entry under another casing of the key is replaced. Missing or
    /// non-integer vtps give 0, and negatives give 0.
    /// </summary>
    internal void SetBank(JsonElement v)
    {
        var key = _service?.Logs.Key; if (key is null) return;
        foreach (var k in _settings.Banks.Keys.Where(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList())
            _settings.Banks.Remove(k);
        _settings.Banks[key] = new MoteBank
        {
            Motes = TierCounts(v, "motes"), Fragments = TierCounts(v, "fragments"),
            Vtps = v.TryGetProperty("vtps", out var t) && t.TryGetInt32(out var tn) ? Math.Max(0, tn) : 0,
            EnteredAt = DateTime.Now
        };
        _settings.Save();
    }

    // Applies the page's count changes for the current character; no changes clears them all.
    internal void SetCountsFromPage(JsonElement? changes)
    {
        // With no changes, every count is cleared. A null value removes that entry, and others are
        // clamped to 0–99, so 150 is stored as 99 and -3 as 0.
        var key = _service?.Logs.Key;
        if (key is null) return;
        var counts = _settings.CountsFor(key);
        if (changes is { } ch)
            foreach (var p in ch.EnumerateObject())
            {
                // null removes the entry.
                if (p.Value.ValueKind == JsonValueKind.Null) counts.Remove(p.Name);
                else counts[p.Name] = new EnteredCount(Math.Clamp(p.Value.GetInt32(), 0, 99), DateTime.Now);
            }
        else
            counts.Clear();
        SaveCounts(key, counts);
    }

    /// <summary>
    /// The settings as the page shows them.
    /// </summary>
    internal static PageSettings SettingsForPage(AppSettings s, bool overlaysLocked, bool arranging,
        string version, string? pendingUpdate, bool updatesEnabled, bool gameRunning, bool onBetaBuild) => new()
    {
        FragmentValue = s.FragmentValueNow,
        FragmentRecommended = s.FragmentValueRecommended,
        Sound = s.SoundOnHighTier,
        Overlays = OverlayKinds.All.Select(k =>
        {
            var p = s.Overlay(k.Id);
            return new PageOverlay { Id = k.Id, Name = k.Name, About = k.About, Visible = p.Visible, Locked = p.Locked, Opacity = p.Opacity, Options = p.Options };
        }).ToList(),
        OverlaysOnlyWithGame = s.OverlaysOnlyWithGame,
        OverlaysLocked = overlaysLocked,
        Arranging = arranging,
        ShareIntroSeen = s.ShareIntroSeen,
        FarmRate = s.FarmRate, FarmRateMode = s.FarmRateMode, Goal = s.Goal, StartWindow = s.StartWindow,
        Version = version, PendingUpdate = pendingUpdate, UpdatesEnabled = updatesEnabled,
        LogsDir = s.LogsDir, Character = s.Character, GameRunning = gameRunning,
        Beta = s.Beta, OnBetaBuild = onBetaBuild, ShareEnabled = s.ShareEnabled, Usage = s.UsageEnabled,
        NoticesSeen = s.NoticesSeen,
    };

    /// <summary>
    /// The metric is recorded on each call, but the id is added and saved only once.
    /// </summary>
    internal void NoticeSeen(string id, string action)
    {
        UsageService.Metrics.Feature("notice-" + id + "-" + action);
        if (_settings.NoticesSeen.Contains(id)) return;
        _settings.NoticesSeen.Add(id);
        _settings.Save();
    }

    internal UsageService Usage => _usage;
    internal bool UpdatesEnabled => _updater?.Enabled ?? false;
    internal bool OnBetaBuild => _updater?.OnBetaBuild ?? false;

    /// <summary>
    /// Opens the main window at the help page's feedback text.
    /// </summary>
    internal void OpenFeedback()
    {
        OpenMain();
        _main?.Go("help", "fbText");
    }

    /// <summary>
    /// Does nothing without a service. The window is created once and forgotten when closed;
    /// minimized opens only show it, while other opens restore a minimized window and activate it.
    /// </summary>
    internal void OpenMain(bool minimized = false)
    {
        if (_service is null) return;
        if (_main is null)
        {
            _main = new MainWindow(this);
            _main.Closed += (_, _) => _main = null;
            if (minimized)
            {
                // Must happen BEFORE Show(), so the window never takes focus.
                _main.ShowActivated = false;
                _main.WindowState = WindowState.Minimized;
            }
        }
        _main.Show();
        if (minimized) return;  // Show() already gave it no focus (the whole point of ShowActivated=false)
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>
    /// The window, the meter and the service are torn down before setup. If setup is cancelled, the
    /// saved character is resumed; when that also fails, no service remains, and OpenMain does
    /// nothing.
    /// </summary>
    internal void ChangeCharacter()
    {
        _main?.Close();
        StopMeter();
        _service?.Dispose();
        _service = null;
        if (RunSetup(WelcomeMode.Change, out var svc))
        {
            StartTracking(svc!);
            return;
        }
        var resumed = TryResume();
        if (resumed is not null) StartTracking(resumed);
    }

    internal void OpenDataFolder()
    {
        // The folder is created first, so Explorer always has something to open.
        Directory.CreateDirectory(AppSettings.DataDir);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppSettings.DataDir}\"") { UseShellExecute = true });
    }

    internal string? AppVersion => _updater?.CurrentVersion;
    internal string? PendingUpdate => _updater?.Pending?.Version.ToString();

    // Made once and kept, so sharing the same characters later produces the same units.
    internal byte[] ShareSalt()
    {
        if (_settings.ShareSalt is { Length: > 0 } saved)
            try { return Convert.FromBase64String(saved); }
            catch (FormatException) { }
        var fresh = Engine.Sharing.ShareBuilder.NewSalt();
        _settings.ShareSalt = Convert.ToBase64String(fresh);
        _settings.Save();
        return fresh;
    }

    /// <summary>
    /// Without an enabled updater, the message depends on whether a feed is set. Otherwise it
    /// checks now and reports the outcome, offering an immediate restart when an update is ready.
    /// </summary>
    internal async void CheckForUpdates()
    {
        if (_updater is not { Enabled: true })
        {
            MessageBox.Show(_updater?.Feed is { Length: > 0 }
                ? "This copy wasn't installed with Setup, so it can't update itself."
                : "This copy has no update source.", "BelleTia");
            return;
        }
        switch (await _updater.CheckAsync(true))
        {
            case Updater.Outcome.UpToDate:
                _tray?.Notify("You're up to date", $"BelleTia {_updater.CurrentVersion} is the latest version.");
                break;
            case Updater.Outcome.Ready:
                _tray?.Refresh();
                var v = _updater.Pending!;
                var h = Updater.Headline(v.NotesMarkdown);
                if (MessageBox.Show($"Version {v.Version} is ready.{(h.Length > 0 ? "\n\n" + h : "")}\n\n" +
                    "Restart BelleTia now to install it? Otherwise it installs by itself once " +
                    "the game is closed and Pathfinder is in the background.", "BelleTia",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes) RestartToUpdate();
                break;
            case Updater.Outcome.Failed:
                MessageBox.Show("Couldn't check for updates:\n" + _updater.LastError, "BelleTia");
                break;
        }
    }

    /// <summary>
    /// Does nothing without a pending update. CloseDown saves state before the updater restarts the
    /// app.
    /// </summary>
    internal void RestartToUpdate()
    {
        if (_updater?.Pending is null) return;
        CloseDown();
        _updater.RestartToUpdate(null);
        Shutdown();
    }

    /// <summary>
    /// Installs only when an update is pending and enabled, the game has been closed for ten
    /// minutes, no main window is open in front, and nothing is importing, rebuilding, sharing,
    /// arranging or in setup.
    /// </summary>
    void MaybeInstallUpdate()
    {
        if (_updater is not { Enabled: true, Pending: not null }) return;
        if (GameRunning || (DateTime.Now - _gameClosedAt) < QuietBeforeUpdate) return;
        // Don't take the app down under someone who's using it or in the middle of work.
        if (_main is { IsVisible: true } m && m.WindowState != WindowState.Minimized) return;
        if (_rebuilding || _service?.Importing == true || _meter?.Frame is { ImportPercent: not null }) return;
        if (_sharing?.Busy == true || _arranging) return;
        if (Application.Current.Windows.OfType<WelcomeWindow>().Any(w => w.IsVisible)) return;

        // Come back up the way they are.
        var startWindow = _main is { IsVisible: true } ? "Minimized" : "Tray";
        UsageService.Metrics.Feature("autoupdate");
        // The timer is stopped so no second tick starts another install while this one shuts down.
        _autoUpdate?.Stop();
        CloseDown();
        _updater.RestartToUpdate(new[] { StartAfterUpdateArg, startWindow });
        Shutdown();
    }

    internal void Quit()
    {
        CloseDown();
        Shutdown();
    }

    void CloseDown()
    {
        // Window positions and placement are gathered before the settings save that writes them.
        // The store is disposed last, after the service.
        foreach (var c in OverlayChromes()) c.SavePosition();
        _meter?.Dispose();
        _main?.SavePlacement();
        _settings.Save();
        _showWait?.Unregister(null);
        _showSignal?.Dispose();
        _updater?.Dispose();
        _sharing?.Dispose();
        _community?.Dispose();
        _usage?.Dispose();
        _game?.Dispose();
        _tray?.Dispose();
        _service?.Dispose();
        _store?.Dispose();
    }

    /// <summary>
    /// Removes the tray icon on every exit, including the Shutdown calls that don't go through
    /// CloseDown.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Returns eleven counts, with index 0 never set. Array elements 1–10 fill the same index, and
    /// the first element and anything past the tenth are ignored. Negatives become 0, and
    /// non-integers are skipped. For example, [5,3,-2,"x"] gives a[1]=3 and a[2]=0, with a[3] left
    /// at 0.
    /// </summary>
    internal static int[] TierCounts(JsonElement v, string name)
    {
        var a = new int[11];
        if (v.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var x in arr.EnumerateArray())
            {
                if (i is >= 1 and <= 10 && x.TryGetInt32(out var n)) a[i] = Math.Max(0, n);
                i++;
            }
        }
        return a;
    }
}
