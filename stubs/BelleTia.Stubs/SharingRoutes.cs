// Stand-in for the sharing server's /v1 routes, as ShareClient and SharingService call them: not
// the real service. Every call but /v1/config is checked against the signature ShareProtocol
// describes, with the key the install registered.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelleTia.Engine.Community;
using BelleTia.Engine.Sharing;

namespace BelleTia.Stubs;

static class SharingRoutes
{
    const int RowsPerUpload = 500, CodeSeconds = 600, ClockSkew = 300;

    public static void Map(WebApplication app, StubStore db, bool requireEnrollment)
    {
        app.MapGet("/v1/config", (HttpRequest req) => Results.Json(new
        {
            requireEnrollment, minApp = (string?)null,
            community = $"{req.Scheme}://{req.Host}/files/{CommunityTarget.DefaultBucket}/{CommunityTarget.DefaultKey}",
            limits = new { rowsPerUpload = RowsPerUpload, rowsPerDay = 20000 },
        }));

        app.MapPost("/v1/register", (HttpRequest req) => Signed(req, db, (who, body) =>
        {
            if (who.Player is { } known) return Results.Json(new { install = who.Install, player = known, salt = "", existing = true });
            string? Str(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            string player, salt = "";
            if (Str("link") is { } link)
            {
                if (Claim(db, link, "link") is not { } code) return Stub.Error(403, "bad_code", "That code has expired, or it was already used.");
                (player, salt) = ((string)code["player"]!, (string?)code["salt"] ?? "");
            }
            else if (Str("enroll") is { } enroll)
            {
                if (Claim(db, enroll, "enroll") is null) return Stub.Error(403, "bad_code", "That code has expired, or it was already used.");
                player = NewPlayer(db);
            }
            else if (requireEnrollment)
                return Stub.Error(403, "enrollment_required", "Sharing is invite-only for now: it needs an invite code.");
            else player = NewPlayer(db);
            db.Run("INSERT INTO installs (id, player, pubkey, created) VALUES (?1, ?2, ?3, ?4)", who.Install, player, Str("pubKey"), Stub.Now);
            return Results.Json(new { install = who.Install, player, salt, existing = false });
        }, register: true));

        app.MapPost("/v1/summaries", (HttpRequest req) => Signed(req, db, (who, body) =>
        {
            var rows = body.GetProperty("rows").EnumerateArray().ToList();
            if (rows.Count > RowsPerUpload) return Stub.Error(413, "too_many_rows", $"At most {RowsPerUpload} rows an upload.");
            int accepted = 0, ignored = 0;
            foreach (var u in rows)
            {
                var id = u.GetProperty("id").GetString();
                if (db.Value("SELECT player FROM units WHERE id = ?1", id) is string owner && owner != who.Player) { ignored++; continue; }
                var facts = u.TryGetProperty("facts", out var f) && f.ValueKind == JsonValueKind.String ? Convert.FromBase64String(f.GetString()!) : null;
                db.Run("INSERT OR REPLACE INTO units VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9)", id, who.Player, who.Install,
                    u.GetProperty("kind").GetString(), body.GetProperty("schema").GetInt32(), body.GetProperty("character").GetString(),
                    u.TryGetProperty("day", out var d) ? d.GetString() : null, facts, Stub.Now);
                accepted++;
            }
            return Results.Json(new { accepted, ignored });
        }));

        app.MapGet("/v1/me", (HttpRequest req) => Signed(req, db, (who, _) => Results.Json(new
        {
            player = who.Player, install = who.Install,
            counts = db.Rows("SELECT kind, COUNT(*) AS n FROM units WHERE player = ?1 GROUP BY kind", who.Player)
                .ToDictionary(r => (string)r["kind"]!, r => Convert.ToInt32(r["n"])),
            lastUpload = db.Value("SELECT MAX(uploaded) FROM units WHERE player = ?1", who.Player),
            pcs = Convert.ToInt32(db.Value("SELECT COUNT(*) FROM installs WHERE player = ?1", who.Player)),
        })));

        app.MapDelete("/v1/me", (HttpRequest req) => Signed(req, db, (who, _) =>
        {
            var pcs = Convert.ToInt32(db.Value("SELECT COUNT(*) FROM installs WHERE player = ?1", who.Player));
            var deleted = db.Run("DELETE FROM units WHERE player = ?1", who.Player);
            db.Run("DELETE FROM installs WHERE player = ?1", who.Player);
            db.Run("DELETE FROM players WHERE id = ?1", who.Player);
            db.Run("DELETE FROM codes WHERE player = ?1", who.Player);
            return Results.Json(new { deleted, pcs });
        }));

        app.MapPost("/v1/link", (HttpRequest req) => Signed(req, db, (who, body) =>
            Code(db, "link", who.Player!, body.TryGetProperty("salt", out var s) ? s.GetString() : null)));

        app.MapPost("/v1/enroll", (HttpRequest req) => Signed(req, db, (who, _) => Code(db, "enroll", who.Player!, null)));

        app.MapPost("/v1/link/claim", (HttpRequest req) => Signed(req, db, (who, body) =>
        {
            if (Claim(db, body.GetProperty("code").GetString() ?? "", "link") is not { } code)
                return Stub.Error(403, "bad_code", "That code has expired, or it was already used.");
            var player = (string)code["player"]!;
            var dropped = db.Run("DELETE FROM units WHERE install = ?1 AND player <> ?2", who.Install, player);
            db.Run("UPDATE installs SET player = ?1 WHERE id = ?2", player, who.Install);
            db.Run("DELETE FROM players WHERE id = ?1 AND NOT EXISTS (SELECT 1 FROM installs WHERE player = ?1)", who.Player);
            return Results.Json(new { player, salt = (string?)code["salt"] ?? "", dropped });
        }));
    }

    sealed record Who(string Install, string? Player);

    /// <summary>Checks the signed headers against the exact body bytes and the install's key (for
    /// <c>/v1/register</c>, the key in the body), then hands on who called and the body.</summary>
    static async Task<IResult> Signed(HttpRequest req, StubStore db, Func<Who, JsonElement, IResult> then, bool register = false)
    {
        using var buffer = new MemoryStream();
        await req.Body.CopyToAsync(buffer);
        var bytes = buffer.ToArray();
        var h = req.Headers;
        string install = h["X-EQLP-Install"].ToString(), signature = h["X-EQLP-Signature"].ToString();
        if (install.Length == 0 || signature.Length == 0 || !long.TryParse(h["X-EQLP-Time"], out var time))
            return Stub.Error(401, "unsigned", "This call must be signed.");
        if (Math.Abs(Stub.Now - time) > ClockSkew) return Stub.Error(401, "clock_skew", "This PC's clock is off; set it right and try again.");
        using var doc = JsonDocument.Parse(bytes.Length > 0 ? bytes : "{}"u8.ToArray());
        var body = doc.RootElement;
        var known = db.Rows("SELECT player, pubkey FROM installs WHERE id = ?1", install).FirstOrDefault();
        var pubKey = register && body.TryGetProperty("pubKey", out var pk) ? pk.GetString() : (string?)known?["pubkey"];
        if (pubKey is null) return Stub.Error(401, "unknown_install", "The server does not know this PC.");
        byte[] spki;
        try { spki = Convert.FromBase64String(pubKey); }
        catch (FormatException) { return Stub.Error(400, "bad_key", "The public key is not base64."); }
        if (ShareProtocol.InstallId(spki) != install) return Stub.Error(401, "bad_signature", "The install id does not match its key.");
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(spki, out _);
        var canonical = ShareProtocol.Canonical(req.Method, req.Path, time, install, bytes);
        byte[] sig;
        try { sig = Convert.FromBase64String(signature); }
        catch (FormatException) { return Stub.Error(401, "bad_signature", "The signature is not base64."); }
        if (!key.VerifyData(Encoding.UTF8.GetBytes(canonical), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return Stub.Error(401, "bad_signature", "The signature does not match.");
        return then(new Who(install, (string?)known?["player"]), body);
    }

    static string NewPlayer(StubStore db)
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        db.Run("INSERT INTO players (id, created) VALUES (?1, ?2)", id, Stub.Now);
        return id;
    }

    static IResult Code(StubStore db, string kind, string player, string? salt)
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var code = new string(RandomNumberGenerator.GetItems<char>(letters, 8)).Insert(4, "-");
        var expires = Stub.Now + CodeSeconds;
        db.Run("INSERT INTO codes (code, kind, player, salt, expires) VALUES (?1, ?2, ?3, ?4, ?5)", code, kind, player, salt, expires);
        return Results.Json(new { code, expires });
    }

    /// <summary>Uses up a code of the kind that has not expired; null when there is none.</summary>
    static Dictionary<string, object?>? Claim(StubStore db, string code, string kind)
    {
        code = code.Trim().ToUpperInvariant();
        var row = db.Rows("SELECT player, salt FROM codes WHERE code = ?1 AND kind = ?2 AND used = 0 AND expires >= ?3",
            code, kind, Stub.Now).FirstOrDefault();
        if (row is not null) db.Run("UPDATE codes SET used = 1 WHERE code = ?1", code);
        return row;
    }
}
