using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;

namespace BelleTia.App;

/// <summary>
/// Finds, fetches, and applies updates through Velopack. It stays inert unless a feed is available and this copy was
/// installed by Velopack. The feed comes from the settings, then from <c>update-feed.txt</c> in the data folder, then
/// from the one built into this copy.
///
/// <para>Every copy checks the <c>win</c> channel. With <see cref="Beta"/> on, the <c>beta</c> channel is checked
/// as well, and a newer release there wins. A feed that is a folder is also watched, so a release published there is
/// picked up shortly after it lands.</para>
/// </summary>
internal sealed class Updater : IDisposable
{
    /// <summary>
    /// The first check comes twenty seconds after Start, and then one every three hours.
    /// </summary>
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan Every = TimeSpan.FromHours(3);

    /// <summary>The channel every copy checks.</summary>
    public const string StableChannel = "win";

    /// <summary>Also checked when <see cref="Beta"/> is on; a newer release there wins.</summary>
    public const string BetaChannel = "beta";

    /// <summary>
    /// Ready means a release is downloaded and waiting for a restart, whether it came from this
    /// check or an earlier one. Disabled means there is no manager at all.
    /// </summary>
    public enum Outcome
    {
        Disabled,
        UpToDate,
        Ready,
        Failed,
    }

    private readonly UpdateManager? _mgr;
    private readonly IVelopackLocator? _locator;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _timer;
    private Timer? _debounce;
    private FileSystemWatcher? _watch;
    private UpdateManager? _pendingFrom;
    private bool _betaMissingLogged;

    /// <summary>False when there is no installed copy, or no feed.</summary>
    public bool Enabled => _mgr != null;

    /// <summary>Also consider the beta channel.</summary>
    public bool Beta { get; set; }

    /// <summary>Whether this copy is itself a prerelease.</summary>
    public bool OnBetaBuild => CurrentVersion?.Contains('-') ?? false;

    /// <summary>What this copy is running, or null when the updater is inert.</summary>
    public string? CurrentVersion => _mgr?.CurrentVersion?.ToString();

    /// <summary>A release that has been downloaded and is waiting for the next restart. Null until then.</summary>
    public VelopackAsset? Pending { get; private set; }

    /// <summary>Where updates come from: the configured feed, else the local feed file, else the built-in one.</summary>
    public string Feed { get; }

    /// <summary>The last error a check (or its quiet periodic run) produced, and nothing older. The error is also
    /// written to the error log; this is what can be shown to the person on screen instead of only there. Cleared
    /// by a check that downloads a release.</summary>
    public string? LastError { get; private set; }

    /// <summary>The feed compiled into this copy's <c>UpdateFeed</c> metadata, or empty.</summary>
    public static string BuiltInFeed =>
        typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateFeed")?.Value ?? "";

    private static string NotesPath => Path.Combine(AppSettings.DataDir, "update-notes.md");

    public event Action<VelopackAsset>? Downloaded;

    public Updater(string? configuredFeed)
    {
        // A configured feed that is blank or only spaces counts as none, so the feed file and then
        // the built-in feed are tried.
        Feed = string.IsNullOrWhiteSpace(configuredFeed) ? LocalFeed() ?? BuiltInFeed : configuredFeed.Trim();
        // With no feed, _mgr stays null and every public member does nothing.
        if (Feed.Length == 0) return;

        try
        {
            var mgr = Manager(StableChannel);
            // A copy not installed by Velopack stays inert, even with a feed.
            if (!mgr.IsInstalled) return;
            _mgr = mgr;
            // Picks up a release downloaded before this launch that was not applied yet.
            Pending = mgr.UpdatePendingRestart;
        }
        catch (Exception ex)
        {
            AppSettings.LogError("update feed " + Feed, ex);
        }
    }

    /// <summary>
    /// Skips the feed fallbacks and the installed check. The locator is passed to every manager
    /// made afterwards, including beta ones.
    /// </summary>
    internal Updater(string feed, IVelopackLocator locator)
    {
        Feed = feed;
        _locator = locator;
        _mgr = Manager(StableChannel);
    }

    /// <summary>The first non-empty line of <c>update-feed.txt</c> in the data folder, or null.</summary>
    private static string? LocalFeed()
    {
        try
        {
            string path = Path.Combine(AppSettings.DataDir, "update-feed.txt");
            return File.Exists(path)
                ? File.ReadLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0)
                : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>Starts the periodic checks, and watches a folder feed for newly published releases.</summary>
    public void Start()
    {
        if (_mgr == null) return;
        // CheckAsync catches its own failures, so the task can be discarded.
        _timer = new Timer(_ => _ = CheckAsync(), null, FirstCheck, Every);
        // Only a folder feed is watched. Any other feed relies on the timer alone.
        if (!Directory.Exists(Feed)) return;

        // Publishing writes several files; the check waits until they have been quiet for a few seconds.
        var debounce = _debounce = new Timer(_ => _ = CheckAsync());
        _watch = new FileSystemWatcher(Feed, "releases.*.json")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        // Each event pushes the single firing eight seconds further out, so a burst of writes
        // gives one check eight seconds after the last of them.
        FileSystemEventHandler later = (_, _) => debounce.Change(TimeSpan.FromSeconds(8), Timeout.InfiniteTimeSpan);
        _watch.Changed += later;
        _watch.Created += later;
        // Renamed has its own handler type, so it is wrapped.
        _watch.Renamed += (s, e) => later(s, e);
        _watch.EnableRaisingEvents = true;
    }

    private UpdateManager Manager(string channel) =>
        new(Feed, new UpdateOptions { ExplicitChannel = channel }, _locator);

    /// <summary>
    /// Says which update (if any) this copy should take: the newest on the stable channel, or, with
    /// <see cref="Beta"/> on, the newest on the beta channel when that one is newer. A beta feed that cannot be
    /// read counts as nothing there, and a downgrade is never offered.
    /// </summary>
    internal async Task<(UpdateInfo Info, UpdateManager From)?> FindAsync()
    {
        if (_mgr == null) return null;

        var stable = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
        UpdateManager from = _mgr;
        UpdateInfo? info = stable;

        if (Beta)
        {
            try
            {
                var beta = Manager(BetaChannel);
                var chosen = await beta.CheckForUpdatesAsync().ConfigureAwait(false);
                // Beta wins only when strictly newer than what stable offers, or when stable
                // offers nothing.
                if (chosen != null && !chosen.IsDowngrade && (info == null || chosen.TargetFullRelease.Version > info.TargetFullRelease.Version))
                { info = chosen; from = beta; }
            }
            catch (Exception ex)
            {
                // A feed with no beta channel published fails here; that is logged only once.
                if (!_betaMissingLogged) AppSettings.LogError("beta feed (none published yet?)", ex);
                _betaMissingLogged = true;
            }
        }
        // Also drops a stable release that would be a downgrade.
        if (info == null || info.IsDowngrade) return null;
        return (info, from);
    }

    /// <summary>
    /// Looks for one and, when there is one, downloads it. Quiet by default: a failure here, a computer with
    /// no network, must never become an error anyone sees. A check is also never run twice at once. With
    /// <paramref name="interactive"/> set, <see cref="Downloaded"/> is not raised, since the caller reports the
    /// outcome itself.
    /// </summary>
    public async Task<Outcome> CheckAsync(bool interactive = false)
    {
        if (_mgr == null) return Outcome.Disabled;
        // Waits rather than skips, so a check asked for during a timed one still runs, right after
        // it.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            UpdateInfo info;
            UpdateManager from;
            if (await FindAsync().ConfigureAwait(false) is { } found) { info = found.Info; from = found.From; }
            else return Pending != null ? Outcome.Ready : Outcome.UpToDate;

            VelopackAsset target = info.TargetFullRelease;
            // The same version already downloaded is not fetched again.
            if (Pending != null && Pending.Version!.ToString() == target.Version!.ToString()) return Outcome.Ready;

            await from.DownloadUpdatesAsync(info).ConfigureAwait(false); // the manager that found it, so the right package is kept
            Pending = target;
            _pendingFrom = from;
            LastError = null;

            // First line is the version and the rest is the notes. NotesFor relies on this layout.
            try { File.WriteAllText(NotesPath, $"{target.Version}\n{target.NotesMarkdown}"); } catch (IOException) { }
            if (!interactive) Downloaded?.Invoke(target);
            return Outcome.Ready;
        }
        catch (Exception ex)
        {
            // A failed check is written down and kept for the screen. Nothing is raised at the player.
            LastError = ex.Message;
            AppSettings.LogError("update check", ex);
            return Outcome.Failed;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Closes, installs, and opens the new version, passing on the given arguments.</summary>
    public void RestartToUpdate(string[]? args = null)
    {
        // _pendingFrom is null when the pending release was found at startup, and the stable
        // manager applies it then.
        if (_mgr == null || Pending == null) return;
        (_pendingFrom ?? _mgr).ApplyUpdatesAndRestart(Pending, args);
    }

    public static string Headline(string markdown)
    {
        static string Text(string l) => l.Trim().TrimStart('#', '-', '*', ' ');
        string h = (markdown ?? "").Split('\n').Select(Text).FirstOrDefault(l => l.Length > 0) ?? "";
        // Headlines are capped at 160 characters. A 200-character line becomes its first 157
        // characters plus "…".
        return h.Length <= 160 ? h : h[..157] + "…";
    }

    /// <summary>The notes downloaded along with this release, if they match it.</summary>
    public static string? NotesFor(string version)
    {
        try
        {
            if (!File.Exists(NotesPath)) return null;
            var all = File.ReadAllText(NotesPath);
            int nl = all.IndexOf('\n');
            // The notes are returned only when the first line matches the version. For
            // "1.2.0\nFixed x" and "1.2.0", that gives "Fixed x". An empty first line gives null.
            return nl > 0 && all[..nl].Trim() == version ? all[(nl + 1)..] : null;
        }
        catch (IOException) { return null; }
    }

    public void Dispose()
    {
        // The watcher goes first, so no further event calls Change on a disposed debounce timer.
        _watch?.Dispose();
        _timer?.Dispose();
        _debounce?.Dispose();
    }
}
