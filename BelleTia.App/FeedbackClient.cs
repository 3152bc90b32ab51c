using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelleTia.App;

/// <summary>
/// The bridge side for the new-tab <c>roadmap</c> page: talks to the share backend the favourites use.
/// It makes one GET for the roadmap and one POST for a vote, and it sends feedback reports.
/// </summary>
sealed class FeedbackClient
{
    /// <summary>
    /// One shared client for the small JSON calls; 20 s keeps an unreachable backend from stalling
    /// the page for long.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Screenshot uploads (up to MaxShot bytes) get their own client so they can run well past the
    /// 20 s JSON limit.
    /// </summary>
    static readonly HttpClient Upload = new() { Timeout = TimeSpan.FromSeconds(90) };
    readonly AppSettings _settings;
    readonly string _version;

    public FeedbackClient(AppSettings settings, string version)
    {
        _settings = settings;
        _version = version;
    }

    Uri Api
    {
        get
        {
            // BELLETIA_API wins over the ShareApi setting, and the built-in host is used only when
            // both are empty.
            var env = Environment.GetEnvironmentVariable("BELLETIA_API");
            var baseUrl = !string.IsNullOrEmpty(env) ? env
                : (string.IsNullOrEmpty(_settings.ShareApi) ? "https://api.share-backend.example" : _settings.ShareApi);
            return new Uri(baseUrl);
        }
    }

    // A random per-install id, minted on first use and kept in our own settings file.
    // Not the PC's name, not a machine id, not anything else.
    string Voter
    {
        get
        {
            var v = _settings.VoterId;
            // A stored id of any length other than 32 (16 random bytes in hex) is replaced and
            // saved, so every request carries a well-formed id.
            if (string.IsNullOrEmpty(v) || v.Length != 32)
            {
                v = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                _settings.VoterId = v;
                _settings.Save();
            }
            return v;
        }
    }

    /// <summary>
    /// Upper bound in bytes for an attached screenshot; IsImage rejects anything larger.
    /// </summary>
    public const int MaxShot = 1500000;

    /// <summary>
    /// The roadmap; never anything personal about the asker. An offline
    /// (or unreachable) backend gives a message, never an error dialog.
    /// </summary>
    public async Task<object> RoadmapAsync()
    {
        try
        {
            return Message(await Get("/v1/roadmap?voter=" + Voter));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new { type = "roadmap", message = "What's coming can't be loaded right now (no connection?)." };
        }
    }

    public async Task<object> VoteAsync(string item, bool on)
    {
        try { return Message(await Post("/v1/vote", new { item, voter = Voter, on })); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new { type = "roadmap", message = "The vote didn't go through (no connection?). Try again in a minute." };
        }
    }

    /// <summary>
    /// A bug report or an idea, sent with the app's version (so a bug can be matched
    /// to a release) and, on request, the newest part of the error log as "details". Offline is
    /// said in words, not an error dialog, so the player can press Send again.
    /// A screenshot, if the player attached one, is uploaded in a body of its own right after
    /// the report (<c>PUT /v1/feedback/{id}/shot</c> with the token the backend returned),
    /// and is never a reason the report failed.
    /// </summary>
    public async Task<object> SendAsync(string kind, string text, string contact, bool withErrors, string page, string from = "help", string? details = null, byte[]? shot = null)
    {
        string? log = null;
        if (withErrors && File.Exists(AppSettings.ErrorLogPath))
        {
            var all = await File.ReadAllTextAsync(AppSettings.ErrorLogPath);
            // Keeps the last 20,000 characters of the log, so the newest entries survive when it
            // is long.
            log = all.Length > 20000 ? all[^20000..] : all; // the newest 20 KB is enough to see what went wrong
        }
        try
        {
            // A non-2xx reply or an unparsable body ends up in the catch below, and no screenshot
            // is uploaded.
            var sent = await Post("/v1/feedback", new
            {
                kind,
                text,
                contact = string.IsNullOrWhiteSpace(contact) ? null : contact,
                details = log,
                page,
                debugDetails = details,
                shot = shot != null ? true : (bool?)null, // true asks the backend for a screenshot upload token
                version = _version,
                voter = Voter,
            });
            string? shotState = null;
            if (shot != null)
            {
                // The upload needs both a 32-character token and a numeric report id; without them
                // the backend's "limit" answer is passed on and anything else counts as "failed".
                if (sent.TryGetProperty("upload", out var up) && up.GetString() is { Length: 32 } token
                    && sent.TryGetProperty("id", out var id) && id.TryGetInt64(out var report))
                {
                    // An upload failure is logged and reported as "failed", but the report itself
                    // stays sent (ok = true).
                    try { await Put($"/v1/feedback/{report}/shot", shot, token); shotState = "sent"; }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                    {
                        AppSettings.LogError("report screenshot upload", ex);
                        shotState = "failed";
                    }
                }
                else
                    shotState = sent.TryGetProperty("shot", out var slot) && slot.ValueKind == JsonValueKind.String && slot.GetString() == "limit" ? "limit" : "failed";
            }
            // shot stays null when no screenshot was attached.
            return new { type = "feedbackSent", from, ok = true, shot = shotState };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A 429 gets its own wording so the player waits before pressing Send again.
            return new { type = "feedbackSent", from, ok = false, message = ex is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } ? "That's a lot at once: wait a minute and send again." : "It didn't send (no connection?). Your text is still here; try again." };
        }
    }

    /// <summary>
    /// What this install's player has sent, with its progress.
    /// </summary>
    public async Task<object> MineAsync()
    {
        try
        {
            var body = await Get("/v1/feedback?voter=" + Voter);
            return new { type = "myReports", items = body.GetProperty("items") };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            return new { type = "myReports", message = "Your reports can't be loaded right now (no connection?)." };
        }
    }

    // PNG/JPEG/WebP by magic bytes alone (no image parsing).
    public static bool IsImage(byte[] b)
    {
        var n = b.Length;
        // The WebP check reads bytes 8 to 11, so 12 bytes or fewer are rejected before any index
        // is touched.
        if (n <= 12 || n > MaxShot) return false;
        var png = b.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        bool jpeg = b[0] == 255 && b[1] == 216 && b[2] == 255;
        // RIFF's bytes 4 to 7 hold the chunk size and are skipped.
        bool webp = b.AsSpan(0, 4).SequenceEqual("RIFF"u8) && b.AsSpan(8, 4).SequenceEqual("WEBP"u8);
        return png || jpeg || webp;
    }

    async Task Put(string path, byte[] body, string token)
    {
        // The path starts with "/", so it replaces any path on the base address rather than being
        // appended to it.
        using var req = new HttpRequestMessage(HttpMethod.Put, new Uri(Api, path)) { Content = new ByteArrayContent(body) };
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        req.Headers.UserAgent.ParseAdd("BelleTia/" + _version);
        // The token the report POST returned authorises this one upload.
        req.Headers.Add("x-eqlp-upload", token);
        using var res = await Upload.SendAsync(req);
        res.EnsureSuccessStatusCode();
    }

    static object Message(JsonElement roadmap) => new { type = "roadmap", items = roadmap.GetProperty("items") };

    async Task<JsonElement> Get(string path)
    {
        using var res = await Http.GetAsync(new Uri(Api, path));
        res.EnsureSuccessStatusCode();
        // An invalid JSON body throws JsonException here, which every caller catches.
        return (await res.Content.ReadFromJsonAsync<JsonElement>())!;
    }

    async Task<JsonElement> Post(string path, object body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(Api, path)) { Content = JsonContent.Create(body) };
        req.Headers.UserAgent.ParseAdd("BelleTia/" + _version);
        using var res = await Http.SendAsync(req);
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<JsonElement>())!;
    }
}
