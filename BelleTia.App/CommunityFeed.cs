using System.IO;
using System.Net.Http;
using BelleTia.Engine.Community;
using BelleTia.Engine.Sharing;
using Timer = System.Threading.Timer;

namespace BelleTia.App;

/// <summary>
/// The community file, for players on the beta: read from the copy saved beside the database at
/// start, fetched from the address the sharing server's <c>/v1/config</c> names (or the default one)
/// and saved verbatim, every few hours. With the beta off there is none.
/// </summary>
internal sealed class CommunityFeed : IDisposable
{
    /// <summary>
    /// This one period sets both the timer interval and how old the saved file may be before a
    /// fetch.
    /// </summary>
    static readonly TimeSpan Every = TimeSpan.FromHours(6);

    readonly AppSettings _settings;
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly Timer _timer;
    CommunityData? _current;

    public CommunityFeed(App app, AppSettings settings, string version)
    {
        _settings = settings;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"BelleTia/{version}");
        // The first tick comes one period after start. LoadCached covers start itself, and the
        // task is discarded because RefreshAsync logs its own failures.
        _timer = new Timer(_ => _ = RefreshAsync(false), null, Every, Every);
    }

    static string FilePath => Path.Combine(AppSettings.DataDir, "community-v1.json");

    /// <summary>Raised whenever <see cref="Current"/> changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Written from timer threads and read from the UI, hence the volatile access.
    /// </summary>
    public CommunityData? Current => Volatile.Read(ref _current);

    /// <summary>The saved copy, then a fetch when it is old.</summary>
    public void LoadCached()
    {
        if (!_settings.Beta) return;
        try
        {
            if (File.Exists(FilePath) && CommunityData.Parse(File.ReadAllText(FilePath)) is { } saved) Set(saved);
        }
        catch (IOException ex) { AppSettings.LogError("community file", ex); }
        _ = RefreshAsync(false);
    }

    /// <summary>Fetches the file when the beta is on and the saved one is older than a few hours
    /// (or always, when <paramref name="force"/>); with the beta off, drops it.</summary>
    public async Task RefreshAsync(bool force)
    {
        if (!_settings.Beta)
        {
            if (Current is not null) Set(null);
            return;
        }
        // Freshness is judged by the saved file's write time. An empty Current, such as one whose
        // saved copy failed to parse, always fetches.
        if (!force && Current is not null && File.Exists(FilePath) && DateTime.Now - File.GetLastWriteTime(FilePath) < Every) return;
        // If a refresh is already running, this one returns at once instead of queuing behind it.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            using var probe = ShareProtocol.NewKey();
            string address;
            try { address = (await new ShareClient(_http, SharingService.ApiFor(_settings), probe).ConfigAsync()).Community ?? ShareProtocol.DefaultCommunity; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ShareApiException) { address = ShareProtocol.DefaultCommunity; }
            var text = await _http.GetStringAsync(address);
            // The text is parsed before it is written, so a bad download never replaces the saved
            // copy.
            if (CommunityData.Parse(text) is not { } data) { AppSettings.LogError("community file", new InvalidDataException("not a community file: " + address)); return; }
            if (!_settings.Beta) return;   // switched off while it was on its way
            Directory.CreateDirectory(AppSettings.DataDir);
            await File.WriteAllTextAsync(FilePath, text);
            Set(data);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) { AppSettings.LogError("community fetch", ex); }
        finally { _gate.Release(); }
    }

    void Set(CommunityData? data)
    {
        Volatile.Write(ref _current, data);
        // Handlers run on the calling thread, which may be a timer thread, not the UI.
        Changed?.Invoke();
    }

    public void Dispose() { _timer.Dispose(); _http.Dispose(); }
}
