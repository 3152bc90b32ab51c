using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using BelleTia.Engine.Usage;

namespace BelleTia.App;

/// <summary>
/// Counts how the app is used, and sends those counts once they are due if the player opted in. The player can
/// see in the settings what would be sent (see PreviewText).
///
/// All of the counting lives in the Engine (UsageMetrics, UsageRecorder, UsageClient); this class is only the
/// wiring and the timers. Once a minute the running time is counted, every five minutes the current state is
/// recorded and the file saved, and once an hour every day not yet acknowledged by the server is sent.
/// </summary>
internal sealed class UsageService : IDisposable
{
    private readonly App _app;
    private readonly AppSettings _settings;
    private UsageRecorder? _recorder;

    /// <summary>What became of the last request to delete this id's counts on the server, for the settings page.
    /// Null until there has been one.</summary>
    internal string? LastForget { get; private set; }

    private bool _begun;
    private Timer? _minute;
    private Timer? _send;
    /// <summary>
    /// Minutes since the last Begin. Every fifth one records the state and saves.
    /// </summary>
    private int _ticks;

    /// <summary>Two minutes of uptime before the first send, then once an hour.</summary>
    private static readonly TimeSpan FirstSend = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Every = TimeSpan.FromHours(1);

    private static string FilePath => Path.Combine(AppSettings.DataDir, "usage.json");

    /// <summary>
    /// Each request is given up after twenty seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Stays "development" until Begin. Until then, Sends is false unless the variable is set.
    /// </summary>
    private string _version = "development";

    public UsageService(App app, AppSettings settings)
    {
        _app = app;
        _settings = settings;
    }

    /// <summary>
    /// Every count this program makes. Called from nearly anywhere in the app, so it has to exist before a
    /// recorder does and go on working when there is no recorder at all.
    /// </summary>
    public static UsageMetrics Metrics => UsageMetrics.Default;

    /// <summary>
    /// Whether anything is sent at all: never from an isolated data folder or a development build.
    /// Tests turn it on with BELLETIA_USAGE=1.
    /// </summary>
    private bool Sends => Environment.GetEnvironmentVariable("BELLETIA_USAGE") == "1"
        || (AppSettings.IsolatedDataDir == null && _version != "development");

    private Uri Api
    {
        get
        {
            // The variable wins over the setting, and the setting wins over the default address.
            string? env = Environment.GetEnvironmentVariable("BELLETIA_API");
            if (!string.IsNullOrEmpty(env)) return new Uri(env);
            string? configured = _settings.ShareApi;
            return new Uri(configured is { Length: > 0 } ? configured : "https://api.usage-service.example");
        }
    }

    /// <summary>
    /// Makes sure there is an id to count against, and reads the counting file. Runs before the window exists.
    /// Does nothing when counting has been turned off: the player's own file, if any, is left exactly as it is.
    /// </summary>
    public void Listen()
    {
        // A second call keeps the recorder already open.
        if (!_settings.UsageEnabled || _recorder != null) return;

        var id = _settings.UsageId;
        // Anything but 32 characters counts as no id. Sixteen random bytes make 32 lowercase hex
        // characters.
        if (id == null || id.Length != 32)
        {
            // A new id, and the day counting began, saved at once so they stay the same from this launch on.
            _settings.UsageId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // Local date, in invariant culture, so the text does not depend on the machine's
            // locale.
            _settings.UsageSince = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            _settings.Save();
        }

        _recorder = new UsageRecorder(FilePath, Metrics);
    }

    /// <summary>
    /// The app has started as <paramref name="version"/>: counts the start, and whether this is a first run, the
    /// first time this version was seen, or an update, then starts the timers.
    /// </summary>
    public void Begin(string version, bool firstRun)
        => Begin(version, firstRun, starting: true);

    private void Begin(string version, bool firstRun, bool starting)
    {
        _version = version;
        // Set even with no recorder, so turning counting on later can still begin.
        _begun = true;

        UsageRecorder? r = _recorder;
        if (r == null) return;

        // Null when the recorder has no earlier version.
        string? previous = r.StartVersion(version);

        // A start is counted only when the app starts, not when counting is turned back on.
        if (starting) Metrics.Life("start");
        // One counter, sliced by how this run came about.
        if (firstRun) Metrics.Life("firstrun");
        else if (previous == null) Metrics.Life("seen");
        else if (previous != version) Metrics.Life("updated");

        _ticks = 0;
        // ??= keeps a re-enable from adding second timers. Stop clears them, so they are made
        // again after a stop.
        _minute ??= new Timer(_ => Tick(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        _send ??= new Timer(_ => _ = SendAsync(), null, FirstSend, Every);
    }

    /// <summary>Counts a quit during setup, and saves it at once.</summary>
    public void SetupQuit()
    {
        Metrics.Life("setupquit");
        _recorder?.Save();
    }

    /// <summary>
    /// The setting turned on or off. Turning it off removes anything already recorded, because keeping it
    /// would contradict what the player just chose.
    /// </summary>
    public void SetEnabled(bool on)
    {
        // Setting the same value again does nothing, and in particular sends no delete request.
        if (_settings.UsageEnabled == on) return;

        _settings.UsageEnabled = on;
        _settings.Save();

        if (on)
        {
            Listen();
            // firstRun is false because this run's own start was already counted.
            if (_begun) Begin(_version, false, starting: false);
            return;
        }

        // Timers stop before the recorder is cleared, so no later tick saves into it.
        Stop();
        _recorder?.Clear();
        _recorder?.Dispose();
        _recorder = null;

        // The server is asked to drop what it holds under this id rather than simply being stopped from hearing
        // about it. One request: the id is the whole question.
        var oldId = _settings.UsageId;
        // The id is kept, so turning counting back on counts under the same id. The result shows
        // up in LastForget.
        if (oldId is { Length: 32 } && Sends) _ = ForgetAsync(oldId);
    }

    /// <summary>What the settings page shows before anything is sent.</summary>
    public string PreviewText()
    {
        UsageRecorder? r = _recorder;
        if (r == null) return "Usage counts are off: nothing is kept or sent.";

        // The recorder only holds the state as of its last refresh, which the timer does every five minutes.
        // Refresh it first, so what is shown is what would be sent now.
        r.SetState(State());
        var unsent = r.Preview(Who());

        string json = UsageRecorder.ToJson(unsent, true);
        return Sends ? json : "This copy is a development build: it counts but never sends.\n\n" + json;
    }

    /// <summary>
    /// Saves the file now, so the settings page can read back exactly what would be sent without waiting for
    /// the next timed save.
    /// </summary>
    public void Save() => _recorder?.Save();

    /// <summary>Once a minute: uptime, and every five minutes a save so a crash costs at most five minutes.</summary>
    private void Tick()
    {
        try
        {
            Metrics.Minute(_app.GameRunning);

            // Every five minutes the current state is recorded and the file saved.
            if (++_ticks % 5 == 0)
            {
                // The timer runs off the UI thread, and State is read on the dispatcher. During
                // shutdown that throws, which the catch below takes.
                var state = _app.Dispatcher.Invoke(State);
                _recorder?.SetState(state);
                _recorder?.Save();
            }
        }
        catch (Exception ex) when (ex is TaskCanceledException or InvalidOperationException)
        {
            // Shutting down.
        }
    }

    /// <summary>The state a day is recorded with.</summary>
    private Dictionary<string, string> State() => new()
    {
        ["sharing"] = !_settings.ShareEnabled ? "off" : _settings.SharePaused ? "paused" : "on",
        ["beta"] = _settings.Beta ? "yes" : "no",
        // Just which overlays are visible, as words, sorted so the same set always reads the same.
        ["overlays"] = string.Join(",", _settings.Overlays
            .Where(kv => kv.Value.Visible)
            .Select(kv => UsageKeys.Word(kv.Key))
            .Order()) is { Length: > 0 } on ? on : "none",
        ["start"] = UsageKeys.Word(_settings.StartWindow),
        ["goal"] = UsageKeys.Word(_settings.Goal),
        ["updates"] = _app.UpdatesEnabled ? "yes" : "no",
    };

    private UsageContext Who() => new(
        _settings.UsageId ?? "",
        _settings.Beta ? "beta" : "stable",
        Environment.OSVersion.Version.ToString(),
        // When this copy began counting.
        _settings.UsageSince);

    private async Task SendAsync()
    {
        if (!Sends || _recorder == null) return;

        Dictionary<string, string> state;
        try { state = await _app.Dispatcher.InvokeAsync(State); }
        catch (TaskCanceledException) { return; }

        await SendCoreAsync(state, CancellationToken.None);
    }

    /// <summary>
    /// Records the given state, sends every day the recorder holds that the server has not acknowledged yet, and
    /// marks each one as sent. One send at a time: overlapping sends would count the same days twice.
    /// </summary>
    private async Task<string> SendCoreAsync(Dictionary<string, string>? state, CancellationToken ct)
    {
        if (!Sends) return "not sending (development copy)";

        UsageRecorder? r = _recorder;
        if (r == null) return "off";
        // Does not wait. A send already running covers the same days, so this one reports "busy".
        if (!await _gate.WaitAsync(0, CancellationToken.None)) return "busy";
        try
        {
            if (state != null) r.SetState(state);
            var client = new UsageClient(_http, Api, _version);

            int sent = 0;
            foreach (var (payload, hash) in r.Pending(Who()))
            {
                await client.SendAsync(payload, ct);
                // Each day is marked right after its own send, so a failure partway leaves only
                // the unsent days pending.
                r.MarkSent(payload.Day, hash);
                sent++;
            }

            // Saved only when every send succeeds. After a failure, marks already made are written
            // by the next save.
            r.Save();
            return $"sent {sent}";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        { return $"not sent: {ex.Message}"; }
        catch (Exception ex) { AppSettings.LogError("usage send", ex); return $"failed: {ex.Message}"; }
        finally { _gate.Release(); }
    }

    /// <summary>Asks the server to delete what it holds under this id.</summary>
    private async Task ForgetAsync(string id)
    {
        try
        {
            await new UsageClient(_http, Api, _version).ForgetAsync(id);
            LastForget = "deleted on the server";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { LastForget = $"not reached: {ex.Message}"; }
    }

    /// <summary>Sends now rather than on the timer's schedule.</summary>
    internal Task<string> SendNowAsync() => SendCoreAsync(State(), CancellationToken.None);

    /// <summary>What a send would put on the wire next: every day on disk not yet acknowledged.</summary>
    internal int PendingCount() => _recorder?.Pending(Who()).Count ?? 0;

    private void Stop()
    {
        _minute?.Dispose();
        _send?.Dispose();
        // Nulled so that Begin creates them again.
        _minute = _send = null;
    }

    public void Dispose()
    {
        // Timers stop first, so no timed send starts during the last one.
        Stop();

        // One last send on the way out, so closing the app sends its own count rather than waiting for the next
        // start. The answer is not needed any more, so this gets a short budget of its own.
        if (_begun && _recorder != null && Sends)
        {
            try
            {
                var state = State();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // The send runs on the thread pool, so the synchronous wait does not block its
                // continuations. The wait gives the three-second token half a second to take
                // effect.
                Task.Run(() => SendCoreAsync(state, cts.Token)).Wait(TimeSpan.FromSeconds(3.5));
            }
            catch (Exception) { /* the next start's send gets there, if this one did not */ }
        }

        _recorder?.Dispose();
        _http.Dispose();
    }
}
