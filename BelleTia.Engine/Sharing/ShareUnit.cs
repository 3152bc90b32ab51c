/*
 * Flattens a share payload's crawls, stretches, reincarnations and relevels into uniform ShareUnit
 * rows and splits them into upload batches. Make serializes each record as camelCase JSON without
 * nulls, then stores it gzipped and base64-encoded in Facts and gives the row a content hash.
 * Batches repeats the payload's header fields in every upload, and Unzip turns Facts back into
 * JSON text.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleTia.Engine.Sharing;
public sealed record ShareUnit(
    string Kind,
    string Id, string Day,
    int? Seq,
    string? Zone,
    int? Difficulty, int? LevelStart, int? LevelEnd,
    string? Trio, string? Race, int Rank,
    object? Derived,
    string? Facts)          // gzip+base64 of the serialized unit
{
    /// <summary>
    /// Not serialized; only Make sets it.
    /// </summary>
    [JsonIgnore] public string Hash { get; init; } = "";
}

public sealed record ShareUpload(int Schema, string App, int Engine, string Server,
                                 string Character, IReadOnlyList<ShareUnit> Rows);

public static class ShareUnits
{
    public static List<ShareUnit> From(SharePayload p)
    {
        var list = new List<ShareUnit>(
            p.Crawls.Count + p.Stretches.Count + p.Reincarnations.Count + p.Relevels.Count);
        foreach (var c in p.Crawls)
            list.Add(Make(p, c, c.Kind, c.Id, c.Day, c.Seq, c.Zone, c.Difficulty,
                          c.LevelStart, c.LevelEnd, c.Trio, c.Race, c.Rank, c.Derived,
                          facts: c with { Derived = null }));
        foreach (var r in p.Stretches)
            list.Add(Make(p, r, "stretch", r.Id, r.Day, r.Seq, r.Zone, null, null, null,
                          r.Trio, null, r.Rank ?? 0, r.Derived, facts: r with { Derived = null }));

        foreach (var r in p.Reincarnations)
            list.Add(Make(p, r, "reincarnation", r.Id, r.Day, r.Seq, null, null, null, null,
                          r.Kind == "class" ? r.Name : null, r.Kind == "race" ? r.Name : null,
                          0, null, facts: null));
        
        foreach (var x in p.Relevels)
            list.Add(Make(p, x, "relevel", x.Id, x.Started, null, null, null,
                          x.LevelFrom, x.LevelTo, x.Trio, x.Race, x.Rank,
                          new { finished = x.Finished, hours = x.Hours, openWorldHours = x.OpenWorldHours, deaths = x.Deaths }));

        // Units without Seq sort after all sequenced ones, and equal Seq values fall back to an
        // ordinal Day comparison.
        return list.OrderBy(u => u.Seq ?? int.MaxValue).ThenBy(u => u.Day, StringComparer.Ordinal).ToList();
    }

    public const int BatchSize = 100;
    public static IEnumerable<ShareUpload> Batches(SharePayload p, IReadOnlyList<ShareUnit> units)
    {
        // For example, 250 units give batches of 100, 100 and 50, and an empty list gives no
        // uploads.
        for (var i = 0; i < units.Count; i += BatchSize)
            yield return new ShareUpload(p.Schema, p.AppVersion, p.Engine,
                p.GameServer, p.Character, units.Skip(i).Take(BatchSize).ToList());
    }

    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static ShareUnit Make<T>(SharePayload p, T unit, string kind, string id, string day,
                             int? seq, string? zone, int? difficulty, int? levelStart, int? levelEnd,
                             string? trio, string? race, int rank, object? derived,
                             object? facts = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(unit, Json);
        // Crawls and stretches pass themselves with Derived cleared, so recomputed derived values
        // leave the hash unchanged even though Facts still holds them.
        var hashed = facts != null ? JsonSerializer.SerializeToUtf8Bytes(facts, facts.GetType(), Json) : bytes; // For hashing purposes, see below

        // Hash covers facts + schema so a mismatched-schema reupload replaces.
        var buf = new byte[hashed.Length + 4];
        // The schema is appended as four bytes in the machine's byte order.
        hashed.CopyTo(buf, 0); BitConverter.GetBytes(p.Schema).CopyTo(buf, hashed.Length);
        // Keeps the first 24 hex characters (96 bits) of the digest, lowercased.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buf))[..24].ToLowerInvariant();
        return new ShareUnit(kind, id, day, seq, zone, difficulty, levelStart, levelEnd,
            trio, race, rank, derived, Gzip(bytes)) { Hash = hash };
    }

    static string Gzip(byte[] data)
    {
        using var o = new MemoryStream();
        // leaveOpen keeps the memory stream usable, and disposing the gzip stream first writes its
        // trailer before the bytes are read.
        using (var g = new System.IO.Compression.GZipStream(o,
            System.IO.Compression.CompressionLevel.Optimal, true)) g.Write(data);
        // GetBuffer can be longer than the data written, so only Length bytes are encoded.
        return Convert.ToBase64String(o.GetBuffer(), 0, (int)o.Length);
    }

    public static string Unzip(string facts)
    {
        using var g = new System.IO.Compression.GZipStream(
            new MemoryStream(Convert.FromBase64String(facts)),
            System.IO.Compression.CompressionMode.Decompress);
        // Decodes as UTF-8 by default, matching SerializeToUtf8Bytes.
        using var r = new StreamReader(g);
        return r.ReadToEnd();
    }
}
