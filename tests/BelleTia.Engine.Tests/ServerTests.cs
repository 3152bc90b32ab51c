/*
 * Runs the engine's sharing, usage and community clients over real HTTP against the server from
 * BelleTia.Stubs. xUnit starts that server before each test and disposes it afterwards through
 * IAsyncLifetime. The server keeps its data in a SQLite file in Logs.Folder(), and Stored reads
 * that file directly to check what the server kept. Shared imports a relevel log through
 * TrackerService and uploads its share units, so each sharing test begins with a registered player
 * whose data is already on the server.
 */
using System.Diagnostics.Metrics;
using BelleTia.Engine.Community;
using BelleTia.Engine.Sharing;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Usage;
using BelleTia.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;

namespace BelleTia.Engine.Tests;

/// <summary>The engine's own clients against the stand-in server (stubs/), started here on a free
/// loopback port.</summary>
public sealed class ServerTests : IAsyncLifetime
{
    /// <summary>
    /// The same database file is handed to the server and opened by Stored.
    /// </summary>
    readonly string _db = Path.Combine(Logs.Folder(), "stub.db");
    WebApplication _app = null!;
    Uri _url = null!;
    readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port. The bound address is only known after StartAsync,
        // which is why _url is read from _app.Urls afterwards.
        _app = Stub.Build(["--urls", "http://127.0.0.1:0", "--db", _db]);
        await _app.StartAsync();
        _url = new Uri(_app.Urls.First());
    }

    public async Task DisposeAsync() { _http.Dispose(); await _app.DisposeAsync(); }

    /// <summary>A tracked log's share payload, registered and uploaded as SharingService does.</summary>
    async Task<(ShareClient Client, ShareRegistration Reg, List<ShareUnit> Units)> Shared(System.Security.Cryptography.ECDsa key)
    {
        // The log is tracked with a level cap of 10. Store and service are disposed on return, but
        // the payload is built before that and needs neither afterwards.
        var (store, svc) = await TrackerServiceTests.Imported(TrackerServiceTests.Install(Logs.Relevels(new DateTime(2026, 12, 2, 9, 0, 0))),
            new TrackerOptions { LevelCap = 10 });
        using var _ = store;
        using var __ = svc;
        var payload = svc.SharePayload("0.4.0", ShareBuilder.NewSalt());
        var client = new ShareClient(_http, _url, key);
        var reg = await client.RegisterAsync("0.4.0");
        var units = ShareUnits.From(payload);
        // Every batch from ShareUnits.Batches is uploaded before the method returns, so callers
        // see the full upload in MeAsync.
        foreach (var batch in ShareUnits.Batches(payload, units)) await client.UploadAsync(batch);
        return (client, reg, units);
    }

    [Fact]
    public async Task Sharing_registers_uploads_counts_links_another_pc_and_deletes_everything()
    {
        using var key = ShareProtocol.NewKey();
        var (client, reg, units) = await Shared(key);
        Assert.False((await client.ConfigAsync()).RequireEnrollment);
        var me = await client.MeAsync();
        Assert.Equal((reg.Player, 1), (me.Player, me.Pcs));
        // The server's per-kind counts must match the uploaded units grouped by Kind, one count
        // per unit.
        Assert.Equal(units.GroupBy(u => u.Kind).ToDictionary(g => g.Key, g => g.Count()), me.Counts);
        Assert.Contains("crawl", me.Counts.Keys);

        // The link code carries the salt. A second key that registers on its own gets a new player
        // until it claims the code.
        var code = await client.LinkAsync("my-salt");
        using var otherKey = ShareProtocol.NewKey();
        var other = new ShareClient(_http, _url, otherKey);
        Assert.NotEqual(reg.Player, (await other.RegisterAsync("0.4.0")).Player);
        var claim = await other.ClaimAsync(code.Code);
        Assert.Equal((reg.Player, "my-salt"), (claim.Player, claim.Salt));
        // Claiming joins the second install to the first player and raises its PC count to 2. A
        // second claim of the same code fails with bad_code.
        Assert.Equal(2, (await client.MeAsync()).Pcs);
        var reused = await Assert.ThrowsAsync<ShareApiException>(() => other.ClaimAsync(code.Code));
        Assert.Equal("bad_code", reused.Code);

        var gone = await client.DeleteEverythingAsync();
        // Deleting everything reports every uploaded unit and both linked PCs. After that the
        // other install is unknown, and the error is marked as not transient.
        Assert.Equal((units.Count, 2), (gone.Deleted, gone.Pcs));
        var after = await Assert.ThrowsAsync<ShareApiException>(() => other.MeAsync());
        Assert.Equal(("unknown_install", false), (after.Code, after.Transient));
    }

    [Fact]
    public async Task Usage_days_are_kept_per_id_and_forgotten_on_request()
    {
        var metrics = new UsageMetrics(new Meter("usage-test-" + Guid.NewGuid()));
        using var recorder = new UsageRecorder(Path.Combine(Logs.Folder(), "usage.json"), metrics);
        recorder.StartVersion("0.4.0");
        metrics.Page("home");
        metrics.Feature("tour");
        var id = Guid.NewGuid().ToString("N");
        var client = new UsageClient(_http, _url, "0.4.0");
        // Each pending day comes with a hash, and marking that day sent with it empties the
        // pending list, as the next assert checks.
        foreach (var (payload, hash) in recorder.Pending(new UsageContext(id, "stable", "10.0", "2026-12-01")))
        {
            await client.SendAsync(payload);
            recorder.MarkSent(payload.Day, hash);
        }
        Assert.Empty(recorder.Pending(new UsageContext(id, "stable", "10.0", "2026-12-01")));
        var kept = Stored("SELECT json FROM usage WHERE id = $id", id);
        // The server keeps one JSON row for this id, holding the home page count of 1.
        Assert.Contains("\"page.home\":1", Assert.Single(kept));

        await client.ForgetAsync(id);
        Assert.Empty(Stored("SELECT json FROM usage WHERE id = $id", id));
    }

    [Fact]
    public async Task The_community_build_reads_the_shared_units_and_its_upload_is_the_file_config_names()
    {
        using var key = ShareProtocol.NewKey();
        var (client, _, units) = await Shared(key);
        // Writes config rows straight into the server's database so that the build, with only one
        // player's uploads, meets its minimums.
        Stored("INSERT INTO config VALUES ('min_players', '1'), ('min_crawls', '1')", null);

        // The job's HttpClient goes through ToStub, so every request it makes reaches the local
        // server under the same path and query.
        using var cloudflare = new HttpClient(new ToStub(_url));
        var job = new CommunityJob(cloudflare, new CommunityTarget("account", "token"));
        var file = await job.BuildAsync(DateTime.Now);
        // The built file counts the one player and exactly the crawl units that were uploaded.
        Assert.Equal((1, units.Count(u => u.Kind == "crawl")), (file.Players, file.Crawls));
        Assert.NotEmpty(file.Places);
        await job.UploadAsync(file);

        // The community address comes from the server's config. Reading it back checks that the
        // upload landed where the config points and holds the same places.
        var address = (await client.ConfigAsync()).Community!;
        var served = CommunityData.Parse(await _http.GetStringAsync(address));
        Assert.NotNull(served);
        Assert.Equal(file.Places.Select(p => p.Place), served.File.Places.Select(p => p.Place));
    }

    /// <summary>
    /// Runs SQL against the server's database and returns column 0 of each row as a string. A
    /// statement that returns no rows yields an empty list.
    /// </summary>
    List<string> Stored(string sql, string? id)
    {
        // Pooling=False closes the file with the connection instead of keeping it open in the
        // pool.
        using var db = new SqliteConnection($"Data Source={_db};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // $id is always bound, as DBNull when id is null, so one helper serves both the queries
        // and the insert.
        cmd.Parameters.AddWithValue("$id", (object?)id ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var rows = new List<string>();
        while (r.Read()) rows.Add(r.GetString(0));
        return rows;
    }

    /// <summary>Sends what CommunityJob addresses to Cloudflare to the stand-in instead.</summary>
    sealed class ToStub(Uri stub) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only scheme, host and port change; the path and query are kept. The rewrite has to
            // happen before the base handler sends the request.
            request.RequestUri = new Uri(stub, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }
}
