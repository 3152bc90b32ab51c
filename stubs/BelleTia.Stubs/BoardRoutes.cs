// Stand-in for the feedback board and the usage counter, as FeedbackClient and UsageClient call
// them: not the real service.
using System.Security.Cryptography;
using System.Text.Json;

namespace BelleTia.Stubs;

static class BoardRoutes
{
    /// <summary>The few roadmap items the stand-in holds.</summary>
    static readonly (string Id, string Title, string Text)[] Roadmap =
    [
        ("hunter", "Open-world hunts", "Pace and loot for hunts outside crawls, like crawls have."),
        ("meter-history", "Fight history", "Look back at any fight of the last week on the meter."),
        ("alerts", "Drop alerts", "A sound and a note for the drops you choose."),
    ];

    public static void Map(WebApplication app, StubStore db)
    {
        app.MapGet("/v1/roadmap", (string? voter) => Results.Json(new { items = Items(db, voter) }));

        app.MapPost("/v1/vote", (JsonElement body) =>
        {
            var item = body.GetProperty("item").GetString();
            var voter = body.GetProperty("voter").GetString();
            if (Roadmap.All(r => r.Id != item)) return Stub.Error(404, "no_item", "There is no such item.");
            if (body.GetProperty("on").GetBoolean()) db.Run("INSERT OR IGNORE INTO votes VALUES (?1, ?2)", item, voter);
            else db.Run("DELETE FROM votes WHERE item = ?1 AND voter = ?2", item, voter);
            return Results.Json(new { items = Items(db, voter) });
        });

        app.MapPost("/v1/feedback", (JsonElement body) =>
        {
            string? Str(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (string.IsNullOrWhiteSpace(Str("text"))) return Stub.Error(400, "empty", "Say something first.");
            var upload = body.TryGetProperty("shot", out var s) && s.ValueKind == JsonValueKind.True
                ? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() : null;
            db.Run("INSERT INTO feedback (voter, kind, text, contact, page, version, details, debug, created, upload) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10)",
                Str("voter"), Str("kind"), Str("text"), Str("contact"), Str("page"), Str("version"), Str("details"), Str("debugDetails"), Stub.Now, upload);
            return Results.Json(new { id = Convert.ToInt64(db.Value("SELECT last_insert_rowid()")), upload });
        });

        app.MapGet("/v1/feedback", (string? voter) => Results.Json(new
        {
            items = db.Rows("SELECT id, kind, text, created, shot IS NOT NULL AS shot FROM feedback WHERE voter = ?1 ORDER BY id DESC", voter)
                .Select(r => new { id = r["id"], kind = r["kind"], text = r["text"], state = "received",
                    created = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(r["created"])).ToString("yyyy-MM-dd"), shot = Convert.ToInt32(r["shot"]) == 1 }),
        }));

        app.MapPut("/v1/feedback/{id:long}/shot", async (long id, HttpContext ctx) =>
        {
            var token = ctx.Request.Headers["x-eqlp-upload"].ToString();
            if (token.Length == 0 || db.Value("SELECT upload FROM feedback WHERE id = ?1", id) as string != token)
                return Stub.Error(403, "bad_token", "This upload was not asked for.");
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            db.Run("UPDATE feedback SET shot = ?1, upload = NULL WHERE id = ?2", buffer.ToArray(), id);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/v1/usage", (JsonElement body) =>
        {
            db.Run("INSERT OR REPLACE INTO usage VALUES (?1, ?2, ?3)", body.GetProperty("id").GetString(),
                body.GetProperty("day").GetString(), body.GetRawText());
            return Results.Json(new { ok = true });
        });

        app.MapDelete("/v1/usage", async (HttpRequest req) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            return Results.Json(new { deleted = db.Run("DELETE FROM usage WHERE id = ?1", body.GetProperty("id").GetString()) });
        });
    }

    static object[] Items(StubStore db, string? voter) => Roadmap.Select(r => (object)new
    {
        id = r.Id, title = r.Title, text = r.Text,
        votes = Convert.ToInt32(db.Value("SELECT COUNT(*) FROM votes WHERE item = ?1", r.Id)),
        mine = voter is not null && db.Value("SELECT 1 FROM votes WHERE item = ?1 AND voter = ?2", r.Id, voter) is not null,
    }).ToArray();
}
