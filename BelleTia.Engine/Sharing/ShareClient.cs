using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleTia.Engine.Sharing;

/// <summary>The player's half of the Fellowship Board protocol (Share.md §Protocol).
/// A key, a base URL, an HttpClient with a timeout: nothing else. No authentication
/// header exists in this class, which is the point.</summary>
public sealed class ShareClient(HttpClient http, Uri api, ECDsa key)
{
    /// <summary>SPKI bytes, fixed at construction: the id and every signature come
    /// from these.</summary>
    private readonly byte[] _publicKey = key.ExportSubjectPublicKeyInfo();

    /// <summary>The id this key occupies. Display it (SettingsView shows it) and
    /// compare later: when it changes, so did the key, and every link, enrolment
    /// and stretch under the old one is dead (particular-behavior.md).</summary>
    public string InstallId => ShareProtocol.InstallId(_publicKey);

    /// <summary>Standard base64 of those bytes: what /v1/register announces.</summary>
    public string PublicKey => Convert.ToBase64String(_publicKey);

    /// <summary>
    /// Shared by requests and responses: names go out in camelCase and are read back
    /// case-insensitively. Null members are dropped, so an unset enroll or link is left out of the
    /// register body.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Public, unauthenticated: reading the terms and the 100-field
    /// allow-list is not gated behind registration (Schema.md §/v1/config).</summary>
    public Task<ShareConfig> ConfigAsync(CancellationToken ct = default) =>
        Send<ShareConfig>(HttpMethod.Get, "/v1/config", body: null, ct, sign: false);

    public Task<ShareRegistration> RegisterAsync(
        string app, string? enroll = null, string? link = null, CancellationToken ct = default) =>
        Send<ShareRegistration>(
            HttpMethod.Post, "/v1/register",
            new { pubKey = PublicKey, app, enroll, link }, ct);

    public Task<ShareUploadResult> UploadAsync(ShareUpload batch, CancellationToken ct = default) =>
        Send<ShareUploadResult>(HttpMethod.Post, "/v1/summaries", batch, ct);

    public Task<ShareMe> MeAsync(CancellationToken ct = default) =>
        Send<ShareMe>(HttpMethod.Get, "/v1/me", body: null, ct);

    public Task<ShareDeleted> DeleteEverythingAsync(CancellationToken ct = default) =>
        Send<ShareDeleted>(HttpMethod.Delete, "/v1/me", body: null, ct);

    public Task<ShareCode> LinkAsync(string salt, CancellationToken ct = default) =>
        Send<ShareCode>(HttpMethod.Post, "/v1/link", new { salt }, ct);

    public Task<ShareClaim> ClaimAsync(string code, CancellationToken ct = default) =>
        Send<ShareClaim>(HttpMethod.Post, "/v1/link/claim", new { code }, ct);

    /// <summary>
    /// An empty object rather than no body, so the request carries JSON content and the content
    /// hash covers those two bytes.
    /// </summary>
    public Task<ShareCode> EnrollAsync(CancellationToken ct = default) =>
        Send<ShareCode>(HttpMethod.Post, "/v1/enroll", new { }, ct);

    private async Task<T> Send<T>(
        HttpMethod method, string path, object? body, CancellationToken ct, bool sign = true)
    {
        // Serialise before signing: the signature commits to the exact bytes on the
        // wire (X-EQLP-Content-Hash is their SHA-256)
        var bytes = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
        using var req = new HttpRequestMessage(method, new Uri(api, path));
        if (body is not null)
        {
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }
        if (sign)
        {
            var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Signs the path alone, not the full URI, and an empty byte array when there is no
            // body.
            var canonical = ShareProtocol.Canonical(method.Method, path, time, InstallId, bytes);
            req.Headers.Add("X-EQLP-Install", InstallId);
            // Invariant culture keeps the timestamp as plain ASCII digits whatever the machine's
            // locale.
            req.Headers.Add("X-EQLP-Time", time.ToString(CultureInfo.InvariantCulture));
            req.Headers.Add("X-EQLP-Signature", Convert.ToBase64String(ShareProtocol.Sign(key, canonical)));
        }

        HttpResponseMessage res;
        try
        {
            res = await http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Status 0 marks a request that got no answer at all, and Transient counts it as worth
            // retrying.
            throw new ShareApiException(0, "network", "Couldn't reach the sharing server: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a timeout reaches this point. When the caller's own token is cancelled, the
            // filter fails and the cancellation propagates unchanged.
            throw new ShareApiException(408, "timeout", "The sharing server didn't answer in time.");
        }

        using (res)
        {
            // Read the body whatever the status, because error answers carry their code and
            // message in it.
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
                return JsonSerializer.Deserialize<T>(text, Json)
                    ?? throw new ShareApiException((int)res.StatusCode, "empty", "The server sent an empty answer.");

            // Worker error bodies: { "error": "some_code", "message": "...", "retryAfter"?: seconds }
            var code = "http_" + (int)res.StatusCode;
            var message = $"The sharing server answered {(int)res.StatusCode} {res.ReasonPhrase}.";
            // Only the delta form of Retry-After is used. A date-form header leaves this null
            // unless the body supplies retryAfter.
            int? retry = res.Headers.RetryAfter?.Delta is { } d ? (int)d.TotalSeconds : null;
            try
            {
                using var doc = JsonDocument.Parse(text);
                // Each body field overrides the default built from the HTTP status only when it is
                // present with the expected type.
                if (doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { } ec) code = ec;
                if (doc.RootElement.TryGetProperty("message", out var m) && m.GetString() is { } mm) message = mm;
                if (doc.RootElement.TryGetProperty("retryAfter", out var r) && r.TryGetInt32(out var ri)) retry = ri;
            }
            catch (JsonException) { }
            throw new ShareApiException((int)res.StatusCode, code, message, retry);
        }
    }
}

/// <summary>Any answer that isn't success. UI decides: retryAfter → countdown,
/// 404 → invite-only page, network → local queue, enrollment_required → prompt for
/// the code.</summary>
public sealed class ShareApiException(int status, string code, string message, int? retryAfter = null)
    : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public int? RetryAfter { get; } = retryAfter;
    /// <summary>Transient failures are worth queueing locally and retrying on the
    /// next poll; anything else needs something from the player first.</summary>
    public bool Transient => Status is >= 500 or 0 or 408;
}

public sealed record ShareClaim(string Player, string Salt, int Dropped);
/// <summary>Which file a key was made in. The app keeps a key there and only there,
/// so a copy of the data files carries the stretches' column sets and none of the
/// key behind them (particular-behavior.md) — which is why a key made in somebody
/// else's folder is one to throw away, not one to keep.</summary>
public static class ShareKeyHome
{
    /// <summary>
    /// Both paths must be non-blank. Full paths are compared case-insensitively without trailing
    /// separators, so "C:\Data\" matches "c:\data".
    /// </summary>
    public static bool MadeIn(string home, string dataDir) =>
        !string.IsNullOrWhiteSpace(home) && !string.IsNullOrWhiteSpace(dataDir)
        && string.Equals(Normalize(home), Normalize(dataDir), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd('\\', '/');
}
