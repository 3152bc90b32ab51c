using Microsoft.Web.WebView2.Core;
using BelleTia.Engine.IO;
using BelleTia.Engine.Live;
using BelleTia.Engine.Pages;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace BelleTia.App;

public enum WelcomeMode { FirstRun, Change, Tour }

/// Everything setup, hosted as a page: first run, change character, and the
/// what's-new tour.
public partial class WelcomeWindow : Window
{
    /// The version of the current welcome content. Players who saw an older tour
    /// get it again once; higher values are for later releases to bump when
    /// there is something new to show.
    public const int TourVersion = 1;

    private readonly App _app;
    private readonly PathfinderStore _store;
    private readonly AppSettings _settings;
    private readonly TrackerOptions _options;
    private readonly WelcomeMode _mode;
    private readonly DispatcherTimer _poll;

    /// <summary>
    /// An empty string means no folder is known. SendCharacters treats it as invalid.
    /// </summary>
    private string _dir;
    private string? _selected;
    private TrackerService? _svc;
    private Task? _import;
    private CancellationTokenSource? _importCts;
    private IReadOnlyList<CharacterLogs> _chars = Array.Empty<CharacterLogs>();
    /// <summary>
    /// _ready stays false until the page sends "ready". Until then Post drops messages.
    /// </summary>
    private bool _ready, _finished;
    /// <summary>
    /// Starts at -1 so the first progress report always gets posted.
    /// </summary>
    private int _lastPercent = -1;

    // A scripted walk through the welcome pages for the self test: waits for the
    // character list, reads the log, answers the reincarnation question, enters a
    // count, picks an overlay size and starts tracking.
    private const string SelfTestScript = @"(async () => {
  const wait = ms => new Promise(r => setTimeout(r, ms));
  const until = async (f, t = 180000) => { const s = Date.now(); while (!f()) { if (Date.now() - s > t) throw new Error('timeout'); await wait(200); } };
  const next = () => document.querySelector('#next').click();
  await until(() => chars && chars.characters.length && chars.selected);
  next(); await wait(300);                       // Welcome -> Your log
  next(); await wait(300);                       // Use <character>: starts reading -> Reincarnations
  await until(() => read.done);
  document.querySelector('[data-answer=yes]').click(); await wait(200);
  document.querySelector('[data-count=""class:BER""].add').click(); await wait(1500);
  next(); await wait(200);                       // Overlay
  document.querySelector('[data-size=Compact]').click(); await wait(200);
  next(); await wait(200);                       // Goal
  next(); await wait(200);                       // Ready
  await until(() => !document.querySelector('#next').disabled);
  next();                                        // Start tracking
})();";

    public TrackerService? Service { get; private set; }

    private string UsagePrefix => _mode switch
    {
        WelcomeMode.FirstRun => "setup",
        WelcomeMode.Change => "change",
        _ => "tour",
    };

    public WelcomeWindow(App app, PathfinderStore store, AppSettings settings,
        TrackerOptions options, WelcomeMode mode)
    {
        InitializeComponent();
        Chrome.Apply(this);
        Chrome.FillWordmark(TitleWordmark, 13.5);
        TitleClose.Click += (_, _) => Close();
        TitleMin.Click += (_, _) => WindowState = WindowState.Minimized;
        TitleNote.Text = mode == WelcomeMode.Change ? "change character" : "welcome";

        _app = app; _store = store; _settings = settings; _options = options; _mode = mode;
        // A saved folder is used only if it still exists. Otherwise discovery runs, and if that
        // fails too the folder is "".
        _dir = settings.LogsDir is { } d && Directory.Exists(d)
            ? d : LogDiscovery.FindLogsDir(null) ?? "";
        _selected = mode == WelcomeMode.Tour ? app.Service?.Logs.Key : settings.Character;
        // The tour shares the app's service. CancelImport and OnClosing never dispose it in tour
        // mode.
        if (mode == WelcomeMode.Tour) _svc = app.Service;   // reuse: no second synchronization

        // Re-lists the characters every 2 seconds so new logs and the game's state show up. It
        // starts only after the page is ready.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _poll.Tick += (_, _) => SendCharacters();

        Loaded += async (_, _) => await InitAsync();
        Closing += (_, _) => OnClosing();
    }

    private async Task InitAsync()
    {
        // HostAsync gives null when WebView2 cannot start. In that case nothing is navigated, and
        // the window shows the fallback text instead.
        if (await Chrome.HostAsync(Web, Fallback, "Pathfinder needs the Microsoft Edge WebView2 Runtime, which comes " +
                "with Windows 11. Install it from https://developer.microsoft.com/microsoft-edge/webview2/ " +
                "and start Pathfinder again.") is not { } core)
            return;

        core.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);

        // The scripted walk runs after every completed navigation, and only when BELLETIA_SELFTEST
        // is "1".
        if (Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") == "1")
            core.NavigationCompleted += async (_, _) => await core.ExecuteScriptAsync(SelfTestScript);

        core.Navigate("https://pathfinder.local/welcome.html");
    }

    private void Post(object o)
    {
        // Messages are dropped, not queued. SendInit sends the full state once the page is ready.
        if (!_ready || Web.CoreWebView2 is null) return;
        // A failed post is logged so it never takes the window down.
        try { Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(o, PageJson.Options)); }
        catch (Exception ex) { AppSettings.LogError("welcome post", ex); }
    }

    /// When sharing is off and needs a code, the welcome asks for it up front.
    private async Task SendShareConfigAsync()
    {
        if (_settings.ShareEnabled) return;
        // Only an explicit true asks for a code. False or null sends nothing.
        if (await SharingService.RequiresCodeAsync(_settings) == true)
            Post(new { type = "shareConfig", code = true });
    }

    private void SendInit()
    {
        // Must be set before the first Post, or the init message itself would be dropped.
        _ready = true;
        Post(new
        {
            type = "init",
            mode = _mode.ToString().ToLowerInvariant(),
            version = _app.AppVersion,
            settings = new
            {
                size = _settings.Overlay(OverlayKinds.Crawl).Option("size", "Compact"),
                goal = _settings.Goal,
                crawlDefault = _settings.Overlay(OverlayKinds.Crawl).Visible,
                beta = _settings.Beta,
                shareEnabled = _settings.ShareEnabled,
            },
        });
        SendCharacters();
        _poll.Start();
        _ = SendShareConfigAsync();

        // The tour never imports, so the roster comes straight from the existing service.
        if (_mode == WelcomeMode.Tour && _svc is not null) _ = SendRosterAsync(_svc);
    }

    private void SendCharacters()
    {
        var dir = _dir.Trim();
        var ok = dir.Length > 0 && Directory.Exists(dir);
        _chars = ok ? SafeFind(dir) : Array.Empty<CharacterLogs>();
        // Tour mode is already on its one character: it is not offered in the list.
        if (_mode == WelcomeMode.Tour)
            _chars = _chars.Where(c => c.Key.Equals(_selected, StringComparison.OrdinalIgnoreCase)).ToList();
        // The pick is kept while its character is still listed. Otherwise the most recently
        // written log is chosen, or null if the list is empty.
        if (_selected is null || !_chars.Any(c => c.Key.Equals(_selected, StringComparison.OrdinalIgnoreCase)))
            _selected = _chars.OrderByDescending(LastWrite).FirstOrDefault()?.Key;

        var now = DateTime.Now;
        Post(new
        {
            type = "chars",
            dir,
            valid = ok,
            gameRunning = GameWatcher.IsRunning(),
            selected = _selected,
            lockSelection = _mode == WelcomeMode.Tour,
            characters = _chars.OrderByDescending(LastWrite).Select(c =>
            {
                var last = LastWrite(c);
                return new
                {
                    key = c.Key,
                    name = c.Name,
                    server = c.Server.Length > 0 ? char.ToUpperInvariant(c.Server[0]) + c.Server[1..] : "",
                    ageSeconds = last == DateTime.MinValue ? (double?)null : Math.Max(0, (now - last).TotalSeconds),
                    megabytes = Math.Round(c.Files.Sum(SafeLength) / 1_000_000d, 1),
                    files = c.Files.Count,
                };
            }).ToList(),
        });
    }

    /// The write time of a character's live log; the file can vanish
    /// between the listing and the check.
    private static DateTime LastWrite(CharacterLogs c)
    {
        try { return File.Exists(c.LivePath) ? File.GetLastWriteTime(c.LivePath) : DateTime.MinValue; }
        catch (IOException) { return DateTime.MinValue; }     // file moved mid-check: "unknown age"
    }

    private static long SafeLength(string f)
    {
        // A file that vanished makes FileInfo.Length throw an IOException, and it then counts as 0
        // bytes.
        try { return new FileInfo(f).Length; }
        catch (IOException) { return 0; }
    }

    /// The character listing reads the file system; a drive that disappeared
    /// between checks means "no characters", not a crash.
    private static IReadOnlyList<CharacterLogs> SafeFind(string dir)
    {
        try { return LogDiscovery.FindCharacters(dir); }
        catch (IOException) { return Array.Empty<CharacterLogs>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<CharacterLogs>(); }
    }

    private async Task SendRosterAsync(TrackerService svc)
    {
        try
        {
            var x = await svc.Query(s => new { roster = (object)s.RosterCounts(), visits = s.History(100000).Count });
            Post(new { type = "imported", ok = true, character = svc.Logs.Name, roster = x.roster, visits = x.visits });
        }
        catch (Exception ex)
        {
            // The failure is only logged; the page receives no "imported" message for it.
            AppSettings.LogError("welcome roster", ex);
        }
    }

    private void OnMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A bare JSON string is the page's "ready" handshake. Any other string is ignored.
            if (root.ValueKind == JsonValueKind.String)
            {
                if (root.GetString() == "ready") SendInit();
                return;
            }
            // A message without "type" throws and is logged. Unknown types are ignored.
            switch (root.GetProperty("type").GetString())
            {
                case "browse": Browse(); break;
                case "select":
                    if (_mode == WelcomeMode.Tour) break;   // the listing is not in play
                    _selected = root.GetProperty("key").GetString();
                    SendCharacters();
                    break;
                case "import": StartImport(); break;
                case "counts": SaveCounts(root.GetProperty("value")); break;
                case "countsReset":
                    SaveCounts(null);
                    break;
                case "setting": _app.ApplySetting(root.GetProperty("key").GetString() ?? "", root.GetProperty("value")); break;
                case "copy":
                    // Clipboard failures are ignored; the copy just does not happen.
                    try { Clipboard.SetText(root.GetProperty("value").GetString() ?? ""); } catch { }
                    break;
                case "share":
                    _app.ChooseSharing(root.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                        ? code.GetString() : null);
                    break;
                case "step":
                    // Only known step names are counted, so the page cannot create arbitrary
                    // metric names.
                    if (root.TryGetProperty("key", out var step) &&
                        step.GetString() is "welcome" or "overlay" or "log" or "reinc" or "share" or "ready" or "goal")
                        UsageService.Metrics.Feature(UsagePrefix + "-" + step.GetString());
                    break;
                case "finish":
                    UsageService.Metrics.Feature(UsagePrefix + "-done");
                    // Finish runs after this handler returns, through the dispatcher.
                    Dispatcher.BeginInvoke(new Action(Finish));
                    break;
                case "changeCharacter":
                    Dispatcher.BeginInvoke(new Action(() => { Close(); _app.ChangeCharacter(); }));
                    break;
            }
        }
        catch (Exception ex) { AppSettings.LogError("welcome message", ex); }
    }

    private void Browse()
    {
        var d = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pick the EverQuest Legends folder (or its Logs folder)",
            InitialDirectory = Directory.Exists(_dir) ? _dir : null,
        };
        if (d.ShowDialog(this) != true) return;
        // Accepts either the game folder or its Logs folder; a Logs subfolder is used when one
        // exists.
        var logs = Path.Combine(d.FolderName, "Logs");
        _dir = Directory.Exists(logs) ? logs : d.FolderName;
        // Clearing the pick lets SendCharacters choose the newest log in the new folder.
        _selected = null;
        SendCharacters();
    }

    /// Opens the history and rebuilds it in the background. The page stays
    /// usable throughout.
    private void StartImport()
    {
        if (_mode == WelcomeMode.Tour || _selected is not { } key) return;
        var chosen = _chars.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (chosen is null) return;

        // The same character with an import running or finished is not restarted. A finished
        // import only resends its roster; a failed or cancelled one falls through and starts over.
        if (_svc is not null && _svc.Logs.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && _import is { IsFaulted: false, IsCanceled: false })
        {
            if (_import.IsCompleted) _ = SendRosterAsync(_svc);
            return;
        }
        // The previous service is cancelled and disposed before a new one is made.
        CancelImport();

        // Must come before the service is built, since the service receives the shared options.
        _options.EnteredCounts = _settings.CountsFor(key);
        var svc = _svc = new TrackerService(_store, chosen, _options);
        _importCts = new CancellationTokenSource();
        _lastPercent = -1;

        var progress = new Progress<double>(p =>
        {
            // Posts only when the whole percent changes, so 12.3 followed by 12.9 posts once.
            if ((int)p == _lastPercent) return;
            _lastPercent = (int)p;
            Post(new { type = "progress", percent = p, name = chosen.Name });
        });
        Post(new { type = "progress", percent = 0d, name = chosen.Name });
        _import = svc.ImportHistoryAsync(progress, _importCts.Token);
        // The continuation runs on the pool and hops back to the dispatcher. Results from a
        // service replaced in the meantime are dropped.
        _ = _import.ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(svc, _svc)) return;     // replaced by a later pick
            if (t.IsFaulted)
            {
                AppSettings.LogError("import", t.Exception!.GetBaseException());
                Post(new { type = "imported", ok = false, error = t.Exception!.GetBaseException().Message });
            }
            else if (!t.IsCanceled)
                _ = SendRosterAsync(svc);
        })), TaskScheduler.Default);
    }

    private void CancelImport()
    {
        if (_svc is null || _mode == WelcomeMode.Tour) return;   // tour's service is the shared one
        // Waits at most 5 seconds. A cancelled or failed import surfaces as an AggregateException,
        // which is ignored here.
        try { _importCts?.Cancel(); _import?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        _svc.Dispose();
        _svc = null;
        _import = null;
    }

    /// Persists the entered counts and updates the roster live.
    private void SaveCounts(JsonElement? changes)
    {
        // Counts are per character, so a pick made on the picker has to land on
        // the character it was picked for, even before the file is imported.
        var target = _svc?.Logs.Key ?? _selected;
        if (target is null) return;
        var counts = _settings.CountsFor(target);
        if (changes is { } c)
            // Only the counts the player touched get a new date.
            foreach (var el in c.EnumerateObject())
                counts[el.Name] = new EnteredCount(Math.Clamp(el.Value.GetInt32(), 0, 99), DateTime.Now);
        else counts.Clear();
        _app.SaveCounts(target, counts, _svc);

        // Mid-import, pushing a roster back would arrive before the page marks
        // itself ready and could be read as a finished import; the finish sends
        // the final one.
        if (_svc is not null && (_import?.IsCompleted ?? true)) _ = SendRosterAsync(_svc);
    }

    /// Notices the tour already covers, marked as seen when it finishes.
    private static readonly string[] ToldByTour = ["usage-counts"];

    /// The tour's closing marking, factored out so the marking rule is testable
    /// without a WebView.
    internal static void MarkTourFinished(AppSettings settings)
    {
        // Runs in every mode, not only the tour.
        settings.WelcomeSeen = TourVersion;
        foreach (var id in ToldByTour)
            if (!settings.NoticesSeen.Contains(id)) settings.NoticesSeen.Add(id);
        settings.ShareIntroSeen = true;
    }

    private async void Finish()
    {
        MarkTourFinished(_settings);

        if (_mode == WelcomeMode.Tour)
        {
            _settings.Save();
            _finished = true;
            Close();
            return;
        }

        // Setup finishes only once an import has been started.
        if (_svc is null || _import is null) return;
        try { await _import; }
        catch (Exception) { return; }              // finish only on success
        if (_import.IsFaulted || _import.IsCanceled) return;

        _settings.LogsDir = _dir.Trim();
        _settings.Character = _svc.Logs.Key;
        Service = _svc;
        // Setting DialogResult closes the dialog. The caller then takes over the service through
        // Service.
        _finished = true;
        DialogResult = true;
    }

    private void OnClosing()
    {
        _poll.Stop();
        // An unfinished setup cancels and disposes its import. A finished one keeps the service,
        // because it has been handed over.
        if (!_finished && _mode != WelcomeMode.Tour) CancelImport();
        if (_mode == WelcomeMode.Tour && !_finished)
        {
            // Leaving the tour early does not mean showing it again.
            _settings.WelcomeSeen = TourVersion;
            _settings.ShareIntroSeen = true;
            _settings.Save();
        }
    }
}
