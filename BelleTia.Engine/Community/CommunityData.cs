using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BelleTia.Engine.Analysis;

namespace BelleTia.Engine.Community;

/// <summary>
/// The community file as read back, with the views cut from it by where, with whom and fragment value.
/// A view can leave out the reader's own shared segments, so that nobody is compared with themselves.
/// </summary>
public sealed class CommunityData
{
  /// <summary>
  /// When this is null, no segments are left out of any view.
  /// </summary>
  private readonly IReadOnlyList<LevelingSegment>? _yours;
  public CommunityFile File { get; }
  /// <summary>
  /// The key is (where, with, fragmentValue) after normalising. The value is null where that
  /// narrowing cannot be built.
  /// </summary>
  private readonly Dictionary<(string, string, double), CommunityView?> _views = new();

  private CommunityData(CommunityFile f, IReadOnlyList<LevelingSegment>? yours = null)
  {
    File = f; _yours = yours;
  }

  /// <summary>The same file, less your own segments shared between sharedFrom and the build.</summary>
  public CommunityData LeavingOut(IEnumerable<LevelingSegment> yours, DateTime sharedFrom) =>
    new(File, yours.Where(s => s.Start >= sharedFrom && s.Start <= File.Generated).ToList());

  public bool LeavesYouOut => _yours is not null;

  /// <summary>Null when the text is not a schema 1 or 2 file, or any place row is malformed.</summary>
  public static CommunityData? Parse(string json)
  {
    try
    {
      CommunityFile? f = JsonSerializer.Deserialize<CommunityFile>(json, CommunityBuilder.Json);
      if (f is not { Schema: 1 or 2 } || f.Places is null || f.Bands is null || f.Difficulties is null)
        return null;
      // One malformed row in any of the three place tables rejects the whole file. Every per-place
      // array must hold exactly 49 entries, since the views index them by position.
      if (new[] { f.Places, f.Solo?.Places, f.Group?.Places }
        .Where(p => p is not null)
        .SelectMany(p => p!)
        .Any(p => p.Place is null || p.Minutes?.Length != 49 || p.T5PerHour?.Length != 49
          || p.Crawls?.Length != 49 || p.Players?.Length != 49 || p.Last?.Length != 49))
        return null;
      return new CommunityData(f);
    }
    catch (JsonException)
    {
      return null;
    }
  }

  public bool HasOpenWorld => File.Schema >= 2;
  public bool HasSoloGroup => File.Solo is not null && File.Group is not null;

  /// <summary>The view for a narrowing, built once and kept.</summary>
  public CommunityView? For(string where = "all", string with = "either", double fragmentValue = 2)
  {
    // The cache is a plain Dictionary, so building and reading are serialised. The lock also means
    // each narrowing is built only once, even when callers race.
    lock (_views) return Build(where, with, fragmentValue);
  }

  private CommunityView? Build(string where, string with, double fragmentValue)
  {
    where = where is "instances" or "open" ? where : "all";
    with = with is "solo" or "group" ? with : "either";
    if (_views.TryGetValue((where, with, fragmentValue), out CommunityView? cached)) return cached;
    CommunityView? view = null;
    CommunityTables? tables = with switch
    {
      "solo" => File.Solo,
      "group" => File.Group,
      _ => new CommunityTables(File.Places, File.Bands, File.Difficulties),
    };
    // The view stays null when the solo or group table is absent, or when "open" is asked of a
    // schema 1 file.
    if (tables is not null && (where != "open" || HasOpenWorld))
    {
      bool In(string place) => where switch
      {
        "open" => place.EndsWith(LevelingSegment.OpenWorldSuffix),
        "instances" => !place.EndsWith(LevelingSegment.OpenWorldSuffix),
        _ => true,
      };
      List<CommunityPlace> places = tables.Places.Where(p => In(p.Place)).ToList();
      List<CommunityBand> bands = tables.Bands.Where(b => In(b.Place)).ToList();
      // Difficulty comparisons are left out of open-world views.
      IReadOnlyList<CommunityCompare> difficulties = where == "open" ? [] : tables.Difficulties;
      view = new CommunityView(new CommunityTables(places, bands, difficulties),
        File.Crawls + File.Stretches, fragmentValue);
      // The reader's own segments are narrowed the same way as the view, so only the matching ones
      // are subtracted.
      if (_yours is not null)
        view = view.Without(
          AskData.From(LevelingSegment.Filter(_yours, where, with), RouteAnalysis.FarmPatch,
            File.Generated, AskData.HalfLifeDays, 1),
          File.Rules);
    }
    // A null view is cached too, so an unavailable narrowing is not rebuilt on every call.
    return _views[(where, with, fragmentValue)] = view;
  }

  /// <summary>
  /// The default narrowing always yields a view, because Parse has already checked the top-level
  /// tables. That makes the null-forgiving operator hold here.
  /// </summary>
  public AskData Ask => For()!.Ask;

  public int PlayersAt(string place, int from, int to) => For()!.PlayersAt(place, from, to);

  public int PlayersFor(BandStat b) => For()!.PlayersFor(b);

  public int PlayersFor(DifficultyCompare c, int difficulty) => For()!.PlayersFor(c, difficulty);

  public double? MinutesAt(string place, int from, int to, double xpMultiplier = 1) =>
    For()!.MinutesAt(place, from, to, xpMultiplier);
}

/// <summary>The community build's connection, read from the environment.</summary>
/// <remarks>
/// CF_ACCOUNT_ID and CF_API_TOKEN are required. EQLP_D1, EQLP_BUCKET and EQLP_COMMUNITY_KEY are
/// optional overrides of the database, the bucket and the object key.
/// </remarks>
public sealed record CommunityTarget(
  string AccountId,
  string Token,
  string Database = CommunityTarget.DefaultDatabase,
  string Bucket = CommunityTarget.DefaultBucket,
  string Key = CommunityTarget.DefaultKey)
{
  public const string DefaultDatabase = "00000000-0000-0000-0000-000000000000";
  public const string DefaultBucket = "belletia-updates";
  public const string DefaultKey = "community/v1.json";

  /// <summary>Null when the account or the token is not set — the caller reports and stops.</summary>
  public static CommunityTarget? FromEnvironment()
  {
    string? account = Env("CF_ACCOUNT_ID"), token = Env("CF_API_TOKEN");
    if (account is null || token is null) return null;
    return new CommunityTarget(account, token,
      Env("EQLP_D1") ?? DefaultDatabase,
      Env("EQLP_BUCKET") ?? DefaultBucket,
      Env("EQLP_COMMUNITY_KEY") ?? DefaultKey);
  }

  internal static string? Env(string k)
  {
    string? v = Environment.GetEnvironmentVariable(k);
    return v is { Length: > 0 } ? v.Trim() : null;
  }
}

/// <summary>
/// Builds the community file: the shared crawls, fetched, opened, aggregated; and puts it onto the
/// public R2 bucket where the site reads it.
/// </summary>
public sealed class CommunityJob
{
  public CommunityJob(HttpClient http, CommunityTarget target)
  {
    _http = http; _target = target; Stats = new CommunityStats();
  }
  private HttpClient _http;
  private CommunityTarget _target;

  private string Account => $"https://api.cloudflare.com/client/v4/accounts/{_target.AccountId}/";

  /// <summary>
  /// The rows read from D1. Cloudflare-reported; zero until the build has run.
  /// </summary>
  public long RowsRead { get; private set; }


  /// <summary>How the last run's files were read, added to rather than replaced.</summary>
  public CommunityStats Stats { get; }

  /// <summary>Builds the file. Returns what was built, so the caller can report it.</summary>
  public async Task<CommunityFile> BuildAsync(DateTime now, CancellationToken ct = default)
  {
    CommunityRules rules = await RulesAsync(ct);
    List<PlayerCrawl> crawls = []; List<PlayerStretch> stretches = [];
    // For example, MinPlayerDays 7 puts the cutoff 604800 seconds before now. Players created
    // after the cutoff are skipped.
    long cutoff = rules.MinPlayerDays > 0
      ? new DateTimeOffset(now.ToUniversalTime()).ToUnixTimeSeconds() - (long)rules.MinPlayerDays * 86400L
      : 4102444800L; // 1 January 2100
    if (rules.MinPlayerDays > 0)
    {
      // This count only feeds Stats. The main query does its own exclusion through ?2.
      List<JsonElement> dated = await QueryAsync(
        "SELECT COUNT(*) AS n FROM players WHERE flagged = 0 AND created > ?1", ct, cutoff);
      Stats.Count($"players registered under {rules.MinPlayerDays} days",
        dated.Count > 0 ? dated[0].GetProperty("n").GetInt32() : 0);
    }
    string cursor = "";
    List<JsonElement> rows;
    // This is keyset paging on u.id. A page shorter than Page ends the loop, so a full final page
    // costs one more, empty, query.
    do
    {
      rows = await QueryAsync(
        $"SELECT u.id, u.player, u.kind, hex(u.facts) AS facts FROM units u\n" +
        $"JOIN players p ON p.id = u.player JOIN installs i ON i.id = u.install\n" +
        $"WHERE u.kind IN ('crawl', 'instance', 'stretch') AND p.flagged = 0 AND i.flagged = 0 AND u.facts IS NOT NULL AND u.schema >= 2\n  AND p.created <= ?2 AND u.id > ?1\nORDER BY u.id LIMIT {Page}", ct, cursor, cutoff);
      if (rows.Count > 0)
        cursor = rows[^1].GetProperty("id").GetString() ?? cursor;
      foreach (JsonElement row in rows)
      {
        string name = row.GetProperty("player").GetString() ?? "";
        // Facts are gzip blobs, sent through JSON as hex() text.
        string payload = Unhex(row.GetProperty("facts").GetString() ?? "");
        if (row.GetProperty("kind").GetString() == "stretch")
        {
          var stretch = CommunityBuilder.ReadStretch(payload);
          // Payloads the reader rejects are dropped without a count.
          if (stretch is not null) stretches.Add(new PlayerStretch(name, stretch));
        }
        else
        {
          var crawl = CommunityBuilder.ReadCrawl(payload);
          if (crawl is not null) crawls.Add(new PlayerCrawl(name, crawl));
        }
      }
    } while (rows.Count >= Page);
    return CommunityBuilder.Build(crawls, stretches, rules, now, Stats);
  }

  /// <summary>
  /// The rules the build acts under. They live in D1's config table because they are the one thing in
  /// this system that should take effect on the next upload without a code change.
  /// </summary>
  public async Task<CommunityRules> RulesAsync(CancellationToken ct = default)
  {
    CommunityRules d = new();
    List<JsonElement> rows = await QueryAsync(
      "SELECT key, value FROM config WHERE key IN ('min_players', 'min_crawls', 'max_share', 'min_player_days')", ct);
    // ToDictionary throws if a key comes back twice.
    Dictionary<string, string> c = rows.ToDictionary(
      r => r.GetProperty("key").GetString() ?? "", r => r.GetProperty("value").GetString() ?? "");
    // A missing, unparsable or non-positive value falls back to the default.
    return new CommunityRules(
      Int(c, "min_players", d.MinPlayers),
      Int(c, "min_crawls", d.MinCrawls),
      Double(c, "max_share", d.MaxShare),
      Int(c, "min_player_days", d.MinPlayerDays));
  }

  /// <summary>Uploads the file, where the site reads it from.</summary>
  public async Task UploadAsync(CommunityFile file, CancellationToken ct = default)
  {
    byte[] body = JsonSerializer.SerializeToUtf8Bytes(file, CommunityBuilder.Json);
    using var req = new HttpRequestMessage(HttpMethod.Put,
      $"{Account}r2/buckets/{_target.Bucket}/objects/{Uri.EscapeDataString(_target.Key)}")
    { Content = new ByteArrayContent(body) };
    req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
    await SendAsync(req, ct);
  }

  private const int Page = 500;

  private async Task<List<JsonElement>> QueryAsync(string sql, CancellationToken ct,
    params object[] args)
  {
    using var req = new HttpRequestMessage(HttpMethod.Post, Account + "d1/database/" + _target.Database + "/query")
    { Content = JsonContent.Create(new { sql, @params = args }) };
    using JsonDocument doc = await SendAsync(req, ct);
    // Only the first result set is read, so each call runs one statement.
    JsonElement r = doc.RootElement.GetProperty("result")[0];
    if (r.TryGetProperty("meta", out JsonElement meta)
      && meta.TryGetProperty("rows_read", out JsonElement rr) && rr.TryGetInt64(out long n))
      RowsRead += n;
    // Elements are cloned because the document is disposed on return.
    return r.GetProperty("results").EnumerateArray().Select(e => e.Clone()).ToList();
  }

  private async Task<JsonDocument> SendAsync(HttpRequestMessage req, CancellationToken ct)
  {
    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _target.Token);
    using HttpResponseMessage res = await _http.SendAsync(req, ct);
    string text = await res.Content.ReadAsStringAsync(ct);
    JsonDocument? body = null;
    // A body that is not JSON is tolerated so that the error below can still report the status and
    // the text.
    try { body = JsonDocument.Parse(text); } catch (JsonException) { }
    if (!res.IsSuccessStatusCode || body is null
      || !body.RootElement.TryGetProperty("success", out JsonElement ok) || !ok.GetBoolean())
    {
      // On failure the parsed body is disposed here. On success the caller owns it and disposes
      // it.
      body?.Dispose();
      throw new HttpRequestException(
        $"Cloudflare {req.Method} {req.RequestUri?.AbsolutePath}: {(int)res.StatusCode} {Trim(text)}");
    }
    return body;
  }

  /// <summary>
  /// This caps the error text at 400 characters.
  /// </summary>
  private static string Trim(string s) => s.Length <= 400 ? s : s[..400] + "…";

  /// <summary>Inflates a hex-encoded gzip payload into text.</summary>
  public static string Unhex(string hex)
  {
    using var gz = new System.IO.Compression.GZipStream(new MemoryStream(Convert.FromHexString(hex)),
      System.IO.Compression.CompressionMode.Decompress);
    using var r = new StreamReader(gz, Encoding.UTF8);
    return r.ReadToEnd();
  }

  private static int Int(Dictionary<string, string> c, string k, int def) =>
    c.TryGetValue(k, out string? v) && int.TryParse(v, out int n) && n > 0 ? n : def;

  /// <summary>
  /// max_share is accepted only in the range (0, 1]. Parsing uses the invariant culture, so a value
  /// like "0.5" reads the same on any machine.
  /// </summary>
  private static double Double(Dictionary<string, string> c, string k, double def) =>
    c.TryGetValue(k, out string? v) && double.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out double n) && n is > 0 and <= 1
      ? n : def;
}
