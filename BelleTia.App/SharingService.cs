using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelleTia.Engine.Live;
using BelleTia.Engine.Sharing;
using Timer = System.Threading.Timer;

namespace BelleTia.App;

// Uploads the crawls this PC remembers to the sharing server. Rows are keyed by id and hash, and the
// ledger here only decides what's SENT.
internal sealed class SharingService : IDisposable
{
    /// <summary>
    /// Period of the background sync timer.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

    private readonly App _app;
    private readonly AppSettings _settings;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private readonly Timer _timer;
    /// <summary>
    /// One permit, so a timer tick and dialog commands queue behind each other rather than
    /// overlapping.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ECDsa? _key;
    private DateTime _waitUntil;
    // Whether this player has sent anything; read from the ledger until the server says one way or the other.
    private bool? _sentAny;

    public SharingService(App app, AppSettings settings)
    {
        _app = app;
        _settings = settings;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"BelleTia/{Version}");
        // The first sync runs 60 seconds after construction, then every 10 minutes. The task is
        // discarded because Run turns failures into Error and Notice.
        _timer = new Timer(_ => _ = SyncAsync(), null, TimeSpan.FromSeconds(60), Every);
    }

    // Raised after every state change.
    public event Action? Changed;

    public bool Busy { get; private set; }
    public string? Error { get; private set; }
    // Cleared at the start of every operation.
    public string? Notice { get; private set; }
    // Rows not yet confirmed by the server, for the dialog's figure.
    public int Pending { get; private set; }
    // When this PC last finished an upload batch.
    public DateTime? LastUpload { get; private set; }

    public ShareMe? Server { get; private set; }
    // Null when the server has no crawls of this player's (so the picker means it); when it has crawls,
    // the stored pick is what the dialog shows.
    public DateTime? SharedFrom =>
        _settings.ShareEnabled && (Server is { } me
            ? me.Counts.Where(k => k.Key is "crawl" or "instance" or "stretch").Sum(k => k.Value) > 0
            : _sentAny ??= ShareLedger.Load(_settings.SharePlayer).Characters.Values.Any(c => c.Count > 0))
            ? _settings.ShareFrom ?? DateTime.MinValue
            : null;
    // The server's policy, such as whether an invite is required.
    public ShareConfig? Config { get; private set; }
    public ShareCode? LinkCode { get; private set; }
    public ShareCode? EnrollCode { get; private set; }

    /// <summary>
    /// Falls back to the assembly's three-part version, then to "0.0.0".
    /// </summary>
    private string Version => _app.AppVersion ?? typeof(SharingService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    private Uri Api => ApiFor(_settings);
    // The sharing server: BELLETIA_API, else the settings' ShareApi, else the default.
    internal static Uri ApiFor(AppSettings settings) => new(Environment.GetEnvironmentVariable("BELLETIA_API") is { Length: > 0 } o
        ? o
        : settings.ShareApi is { Length: > 0 } s ? s : "https://api.sharing-server.example");
    private ShareClient Client(ECDsa key) => new(_http, Api, key);
    // The tracker lives on the UI thread.
    private Task Ui(Action a) => _app.Dispatcher.InvokeAsync(a).Task;
    private Task<T> Ui<T>(Func<T> f) => _app.Dispatcher.InvokeAsync(f).Task;

    /// <summary>
    /// Link and enroll codes appear only until their Unix-seconds expiry passes. This PC's own
    /// upload time wins over the server's.
    /// </summary>
    public object Status() => new
    {
        action = "shareStatus", enabled = _settings.ShareEnabled, paused = _settings.SharePaused, from = _settings.ShareFrom?.ToString("yyyy-MM-dd"), busy = Busy,
        pending = Pending, error = Error, notice = Notice, counts = Server?.Counts, pcs = Server?.Pcs,
        lastUpload = LastUpload ?? (Server?.LastUpload is { } u ? DateTimeOffset.FromUnixTimeSeconds(u).LocalDateTime : null),
        requireEnrollment = Config?.RequireEnrollment,
        code = LinkCode is { } c && DateTimeOffset.FromUnixTimeSeconds(c.Expires) > DateTimeOffset.UtcNow
            ? new { c.Code, expires = DateTimeOffset.FromUnixTimeSeconds(c.Expires).LocalDateTime } : null,
        enrollCode = EnrollCode is { } e && DateTimeOffset.FromUnixTimeSeconds(e.Expires) > DateTimeOffset.UtcNow
            ? new { e.Code, expires = DateTimeOffset.FromUnixTimeSeconds(e.Expires).LocalDateTime } : null,
    };

    // Commands from the dialog. Most are a network round trip, so they queue behind any other in flight.
    public void Handle(JsonElement m)
    {
        // Absent, non-string or empty values give null. Anything else is trimmed, so "  " yields
        // an empty string, not null.
        string? Str(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() is { Length: > 0 } s ? s.Trim() : null) : null;
        switch (m.TryGetProperty("action", out var a) ? a.GetString() : "")
        {
            // These tasks are not awaited; Run reports their outcome through Changed.
            case "status":  RefreshAsync(); break;
            // Any "history" other than "new", including none at all, shares everything remembered.
            case "on":      TurnOnAsync(Str("history") != "new", Str("enroll"), Str("link")); break;
            case "pause":   _settings.SharePaused = true; _settings.Save(); Raise(); break;
            // Clearing the wait lets the sync go now instead of after a rate-limit pause.
            case "resume":  _settings.SharePaused = false; _settings.Save(); _waitUntil = default; SyncAsync(); break;
            case "sync":    _waitUntil = default; SyncAsync(); break;
            case "delete":  DeleteEverythingAsync(); break;
            case "link":    MakeLinkCodeAsync(); break;
            case "claim":   if (Str("code") is { } code) ClaimAsync(code); break;
            case "enroll":  MakeEnrollCodeAsync(); break;
        }
    }

    private void Raise() => Changed?.Invoke();

    // Run one network operation at a time, turning any failure into something the dialog can show while
    // recording what actually happened. Rate-limited or offline just waits: nothing is lost, it uploads later.
    private async Task Run(Func<Task> work, string what)
    {
        await _gate.WaitAsync();
        try
        {
            // These are cleared only once this operation holds the gate, so a queued command does
            // not wipe the message of the one in flight.
            Busy = true; Error = null; Notice = null; Raise();
            // Failures from the work land below. A limit code waits the server's RetryAfter
            // seconds, or 3600 when it gives none. A transient error waits five minutes, and
            // unknown_install resets sharing locally.
            await work();
        }
        // Limits are a wait, shown as a notice.
        catch (ShareApiException e) when (e.Code is "daily_limit" or "slow_down" or "one_character_per_server") { _waitUntil = DateTime.Now.AddSeconds(e.RetryAfter ?? 3600); Notice = e.Message; }
        catch (ShareApiException e)
        {
            Error = e.Message;
            if (e.Transient) _waitUntil = DateTime.Now.AddMinutes(5);
            else if (e.Code == "unknown_install") await Ui(TurnedOffElsewhere);
            // Transient errors only show in the dialog; every other failure is also logged.
            if (!e.Transient) AppSettings.LogError("sharing: " + what, e);
        }
        catch (Exception e) { Error = "Sharing hit a problem; details are in error.log."; AppSettings.LogError("sharing: " + what, e); }
        finally { Busy = false; _gate.Release(); Raise(); }
    }

    // The config comes first, asked with a throwaway key, so whether an invite is needed is known before
    // this PC has a keypair.
    private Task RefreshAsync() => Run(async () =>
    {
        using var probe = ShareProtocol.NewKey();
        // Asked once per service lifetime. The throwaway key is disposed when this operation ends.
        Config ??= await Client(probe).ConfigAsync();
        if (!_settings.ShareEnabled) return;
        if ((_key ?? (_key = ShareIdentity.Load(_settings))) is { } key)
            Server = await Client(key).MeAsync();
    }, "status");

    internal Task TurnOn(bool everything, string? code = null) => TurnOnAsync(everything, string.IsNullOrWhiteSpace(code) ? null : code.Trim(), null);

    // Whether the server wants an invite, answered with no PC on the server: null when the server is
    // unreachable.
    internal static async Task<bool?> RequiresCodeAsync(AppSettings settings)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var probe = ShareProtocol.NewKey();
            // Any failure yields null rather than false, so callers can tell an unreachable server
            // from one that needs no invite.
            return (await new ShareClient(http, ApiFor(settings), probe).ConfigAsync()).RequireEnrollment;
        }
        catch (Exception e) { AppSettings.LogError("sharing config (tour)", e); return null; }
    }

    /// <summary>
    /// The chained SyncAsync runs whether or not turning on succeeded. Its own ShareEnabled check
    /// stops it after a failure.
    /// </summary>
    private Task TurnOnAsync(bool everything, string? enroll, string? link) =>
        Run(async () =>
        {
            // This PC's key, created when there isn't one.
            var key = _key ??= ShareIdentity.Load(_settings) ?? await Ui(() => { var k = ShareIdentity.Create(_settings); _settings.Save(); return k; });
            var client = Client(key);
            // The key is created and saved before the server is asked, so a failed registration
            // reuses it next time.
            Config = await client.ConfigAsync();
            // The invite rule is checked here so that no registration is attempted without a code.
            if (Config.RequireEnrollment && enroll is null && link is null)
            { Error = "Sharing is invite-only for now: it needs an invite code from someone who already shares, or a link code from your other PC."; return; }
            // A link code also brings the player's own salt, so linked PCs share with the same codes.
            var reg = await client.RegisterAsync(Version, enroll, link);
            await Ui(() =>
            {
                // An empty salt keeps the one already stored.
                if (!string.IsNullOrEmpty(reg.Salt)) _settings.ShareSalt = reg.Salt;
                _settings.ShareInstall = reg.Install;
                _settings.SharePlayer = reg.Player;
                _settings.ShareEnabled = true; _settings.SharePaused = false;
                // Null means everything remembered; otherwise only crawls from this moment on are
                // shared.
                _settings.ShareFrom = everything ? null : DateTime.Now;
                _settings.Save();
            });
            Notice = link is not null ? "Linked: this PC shares as the same player as your other one." : "Sharing is on.";
            _waitUntil = default;
        }, "turning on").ContinueWith(_ => SyncAsync()).Unwrap();

    // The crawls this PC would share: everything remembered since the chosen start date. Rows already sent
    // unchanged are dropped against the ledger; the rest are uploaded in batches. A failed upload leaves the
    // ledger alone, so the same rows go next time.
    public Task SyncAsync()
    {
        // These cheap checks run before the gate, so a paused or waiting service never queues
        // behind another operation.
        if (!_settings.ShareEnabled || _settings.SharePaused || DateTime.Now < _waitUntil || _app.Service is null) return Task.CompletedTask;
        // An isolated test profile must not put data onto a live server unless the selftest asks for it.
        if (AppSettings.IsolatedDataDir is not null && Environment.GetEnvironmentVariable("BELLETIA_SELFTEST") is not "share") return Task.CompletedTask;
        return Run(async () =>
        {
            // The service is checked again because it can disappear while waiting for the gate.
            // Error is set only when no key could be loaded.
            if (_app.Service is not { } svc || (_key ?? (_key = ShareIdentity.Load(_settings))) is not { } key)
            { if (_key is null) Error = "This PC's sharing key can't be read (settings copied from another PC or Windows user?). Turn sharing off and on again."; return; }
            var client = Client(key);
            var salt = await Ui(_app.ShareSalt);
            var version = Version;
            var since = _settings.ShareFrom;
            // Send from the same parse the tracker is showing (it finishes loading shortly after launch); a
            // sync that fires before then would upload nothing at all.
            await Task.Run(() => svc.WaitForGameData(TimeSpan.FromSeconds(60)));
            var payload = await svc.Query(s => s.SharePayload(version, salt, since));
            var units = await Task.Run(() => ShareUnits.From(payload));
            var ledger = ShareLedger.Load(_settings.SharePlayer);
            var sent = ledger.For(payload.Character);
            // A row is pending when its id is new or its hash differs. With a ledger of {a: h1},
            // units a:h1 and b:h2 leave only b, while a:h3 would resend a.
            var pending = units.Where(u => !sent.TryGetValue(u.Id, out var h) || h != u.Hash).ToList();
            Pending = pending.Count; Raise();
            foreach (var batch in ShareUnits.Batches(payload, pending))
            {
                await client.UploadAsync(batch);
                // The ledger is saved after each batch, so a failure part-way resends only the
                // batches not yet uploaded.
                foreach (var u in batch.Rows) sent[u.Id] = u.Hash;
                _sentAny = true;
                ledger.Save(); Pending = Math.Max(0, Pending - batch.Rows.Count); LastUpload = DateTime.Now; Raise();
            }
            // Refreshed only after every batch has succeeded.
            Server = await client.MeAsync();
        }, "upload");
    }

    // Delete everything this player shared from the server, then forget sharing here too. Clearing the
    // ledger is what makes turning back on upload again.
    private Task DeleteEverythingAsync() => Run(async () =>
    {
        var key = _key ?? (_key = ShareIdentity.Load(_settings));
        // No key: nothing to delete on the server, but the reset here still applies.
        if (key is null) { await Ui(ForgetLocally); return; }
        // The server delete comes first. If it throws, nothing is forgotten here and the delete
        // can be retried.
        var gone = await Client(key).DeleteEverythingAsync();
        await Ui(ForgetLocally);
        // N0 groups digits in the current culture, e.g. 12345 becomes "12,345". The linked-PCs
        // clause appears only for more than one PC.
        Notice = $"Deleted {gone.Deleted:N0} shared rows from the server{(gone.Pcs > 1 ? $", for all {gone.Pcs} linked PCs" : "")}. Sharing is off.";
    }, "deleting");

    private Task MakeLinkCodeAsync() => Run(async () =>
    {
        // The code carries the player's salt, so the PC that claims it shares with the same codes.
        if ((_key ?? (_key = ShareIdentity.Load(_settings))) is not { } key) return;
        // Base64 of the salt bytes, read on the UI thread.
        var salt = await Ui(() => Convert.ToBase64String(_app.ShareSalt()));
        LinkCode = await Client(key).LinkAsync(salt);
    }, "link code");

    private Task ClaimAsync(string code) => Run(async () =>
    {
        if ((_key ?? (_key = ShareIdentity.Load(_settings))) is not { } key) return;
        var claim = await Client(key).ClaimAsync(code);
        await Ui(() =>
        {
            if (!string.IsNullOrEmpty(claim.Salt)) _settings.ShareSalt = claim.Salt;
            _settings.SharePlayer = claim.Player; _settings.Save();
        });
        // The rows are sent again under the new player, so the old ledger (which would skip them) has to go.
        ShareLedger.Forget();
        Notice = "Linked: this PC now shares as the same player as your other one. Its crawls are being sent again with the shared codes.";
        // Clearing the wait lets the chained sync resend at once.
        _waitUntil = default;
    }, "linking").ContinueWith(_ => SyncAsync()).Unwrap();

    // A code another machine uses to join.
    private Task MakeEnrollCodeAsync() => Run(async () =>
    {
        if ((_key ?? (_key = ShareIdentity.Load(_settings))) is not { } key) return;
        EnrollCode = await Client(key).EnrollAsync();
    }, "enrollment code");

    // Back to not enabled, and everything this machine remembers about it forgotten.
    private void ForgetLocally()
    {
        _settings.ShareEnabled = false; _settings.SharePaused = false; _settings.ShareFrom = null;
        _settings.ShareKey = null; _settings.ShareInstall = null; _settings.SharePlayer = null; _settings.ShareSalt = null;
        _settings.Save();
        // The key object is disposed so a later operation loads or creates a fresh one.
        _key?.Dispose(); _key = null;
        Server = null; LinkCode = null; EnrollCode = null;
        Pending = 0; LastUpload = null;
        ShareLedger.Forget();
        // False rather than null, so SharedFrom does not reread the ledger file.
        _sentAny = false;
    }

    private void TurnedOffElsewhere()
    {
        ForgetLocally();
        Error = "Sharing was switched off: the server no longer has this PC (its shared data was deleted, perhaps from your other PC). Turn it on again to start over.";
    }

    /// <summary>
    /// The timer goes first, so no new tick starts against the disposed client.
    /// </summary>
    public void Dispose() { _timer.Dispose(); _http.Dispose(); _key?.Dispose(); }
}
