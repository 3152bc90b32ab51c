// Stand-in for the two Cloudflare APIs CommunityJob calls (D1's query and R2's object PUT), and for
// the public bucket the community file is read from: not Cloudflare. The D1 SQL runs on the
// stand-in's own SQLite tables, so it sees what /v1/summaries stored.
using System.Text.Json;

namespace BelleTia.Stubs;

static class CloudflareRoutes
{
    public static void Map(WebApplication app, StubStore db)
    {
        app.MapPost("/client/v4/accounts/{account}/d1/database/{database}/query", (HttpRequest req, JsonElement body) =>
        {
            if (!Authorized(req)) return Denied();
            var args = body.TryGetProperty("params", out var p) ? p.EnumerateArray().Select(Arg).ToArray() : [];
            var rows = db.Rows(body.GetProperty("sql").GetString()!, args);
            return Results.Json(new { success = true, result = new[] { new { results = rows, meta = new { rows_read = rows.Count } } } });
        });

        app.MapPut("/client/v4/accounts/{account}/r2/buckets/{bucket}/objects/{**key}", async (HttpRequest req, string bucket, string key) =>
        {
            if (!Authorized(req)) return Denied();
            using var buffer = new MemoryStream();
            await req.Body.CopyToAsync(buffer);
            db.Run("INSERT OR REPLACE INTO objects VALUES (?1, ?2, ?3)", bucket, Uri.UnescapeDataString(key), buffer.ToArray());
            return Results.Json(new { success = true, result = new { key = Uri.UnescapeDataString(key) } });
        });

        app.MapGet("/files/{bucket}/{**key}", (string bucket, string key) =>
            db.Value("SELECT body FROM objects WHERE bucket = ?1 AND key = ?2", bucket, key) is byte[] body
                ? Results.Bytes(body, "application/json") : Results.NotFound());
    }

    static bool Authorized(HttpRequest req) => req.Headers.Authorization.ToString() is { Length: > 7 } a && a.StartsWith("Bearer ");

    static IResult Denied() =>
        Results.Json(new { success = false, errors = new[] { new { code = 10000, message = "Authentication error" } } }, statusCode: 403);

    static object? Arg(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.TryGetInt64(out var n) ? n : v.GetDouble(),
        JsonValueKind.String => v.GetString(),
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => null,
    };
}
