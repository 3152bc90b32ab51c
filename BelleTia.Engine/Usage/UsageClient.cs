/*
 * Posts a usage payload, serialized by UsageRecorder.ToJson, to a single usage endpoint, or sends
 * a DELETE carrying an id to that same endpoint; both go through Request and throw when the
 * response status is not a success.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelleTia.Engine.Usage;

/// <summary>
/// Sends aggregate (but not raw) use counts
/// </summary>
public sealed class UsageClient
{
    private readonly HttpClient _http;
    private readonly Uri        _api;
    private readonly string     _version;

    public UsageClient(HttpClient http, Uri api, string version) { _http = http; _api = api; _version = version; }

    public async Task SendAsync(UsagePayload payload, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, UsageRecorder.ToJson(payload, false));
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
    }

    public async Task ForgetAsync(string id, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Delete, "{\"id\":\"" + id + "\"}");
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
    }

    private HttpRequestMessage Request(HttpMethod method, string json)
    {
        // The leading slash makes this path replace any path already in _api, so only its scheme,
        // host and port are kept.
        var req = new HttpRequestMessage(method, new Uri(_api, "/v1/usage"))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        // Each request names the product and the version passed to the constructor as its
        // User-Agent.
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("BelleTia", _version));
        return req;
    }
}
