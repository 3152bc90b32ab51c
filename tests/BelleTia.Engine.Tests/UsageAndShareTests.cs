/*
 * Checks the local half of usage reporting and sharing without a server. UsageRecorder runs across
 * two sessions on one file with a clock the test controls, to show counts being saved, sent once
 * per change and previewed. A share payload built from an imported relevel log is split into
 * units, decoded back, and compared across salts and cut-off times.
 */
using System.Diagnostics.Metrics;
using System.Text.Json;
using BelleTia.Engine.Sharing;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Usage;

namespace BelleTia.Engine.Tests;

public class UsageAndShareTests
{
    [Fact]
    public void Usage_counts_are_saved_read_back_sent_once_a_change_and_previewed_without_names()
    {
        var path = Path.Combine(Logs.Folder(), "usage.json");
        var now = new DateTime(2026, 12, 9, 10, 0, 0);
        var metrics = new UsageMetrics(new Meter("usage-" + Guid.NewGuid()));
        // The clock is a closure over now, so moving now a day forward makes the second recorder
        // count on a new day.
        using (var first = new UsageRecorder(path, metrics, () => now))
        {
            // The first StartVersion returns null because no earlier version is on file. The
            // second returns 0.4.0, the version it replaces.
            Assert.Null(first.StartVersion("0.4.0"));
            metrics.Page("home");
            metrics.Page("home");
            metrics.Feature("tour");
            first.Save();
        }
        now = now.AddDays(1);
        using var again = new UsageRecorder(path, metrics, () => now);
        Assert.Equal("0.4.0", again.StartVersion("0.5.0"));
        metrics.Page("ask");
        // Both the error text and the exception hold a user path, and the preview below must carry
        // the error without the name.
        metrics.Error("reading C:\\Users\\Bob\\settings", new IOException(@"C:\Users\Bob\AppData\x"));

        var who = new UsageContext("0123456789abcdef0123456789abcdef", "beta", "10.0", "2026-12-01");
        var pending = again.Pending(who);
        // Each day is its own document: the first day holds the home and tour counts, and the
        // second carries the new version.
        Assert.Equal(["2026-12-09", "2026-12-10"], pending.Select(p => p.doc.Day));
        Assert.Equal((2, 1), (pending[0].doc.Counts["page.home"], pending[0].doc.Counts["feature.tour"]));
        Assert.Equal("0.5.0", pending[1].doc.App);
        foreach (var (doc, hash) in pending) again.MarkSent(doc.Day, hash);
        Assert.Empty(again.Pending(who));

        metrics.Page("ask");
        // After both days are marked sent, another ask page changes the second day, so that day is
        // pending again with a count of 2.
        Assert.Equal(2, Assert.Single(again.Pending(who)).doc.Counts["page.ask"]);
        var preview = UsageRecorder.ToJson(again.Preview(who), true);
        Assert.Contains("\"page.ask\": 2", preview);
        Assert.Contains("\"errors\"", preview);
        Assert.DoesNotContain("Bob", preview);
    }

    [Fact]
    public async Task A_share_payload_becomes_units_whose_relevel_decodes_back_and_whose_ids_follow_the_salt()
    {
        var t = new DateTime(2026, 12, 2, 9, 0, 0);
        var (store, svc) = await TrackerServiceTests.Imported(TrackerServiceTests.Install(Logs.Relevels(t)), new TrackerOptions { LevelCap = 10 });
        using var _ = store;
        using var __ = svc;
        var salt = new byte[16];
        var payload = svc.SharePayload("0.4.0", salt);
        // The imported log holds 3 crawls, 8 reincarnations and 2 relevels.
        Assert.Equal((3, 8, 2), (payload.Crawls.Count, payload.Reincarnations.Count, payload.Relevels.Count));

        var units = ShareUnits.From(payload);
        // There is one unit per crawl, stretch, reincarnation and relevel, and the units that
        // carry a Seq come in ascending order.
        Assert.Equal(payload.Crawls.Count + payload.Stretches.Count + payload.Reincarnations.Count + payload.Relevels.Count, units.Count);
        Assert.Equal(units.Where(u => u.Seq is not null).Select(u => u.Seq), units.Where(u => u.Seq is not null).Select(u => u.Seq).Order());
        var relevel = units.First(u => u.Kind == "relevel");
        // Facts are zipped JSON. Unzipping and deserialising them with the client's options gives
        // back a record equal to the payload's.
        var back = JsonSerializer.Deserialize<SharedRelevel>(ShareUnits.Unzip(relevel.Facts!), ShareClient.Json);
        Assert.Equal(payload.Relevels[0], back);
        Assert.Equal(("ENC/MAG/NEC", "Froglok", true), (back!.Trio, back.Race, back.Finished));   // the trio as its key

        // The same salt gives the same ids and hashes, while another salt gives no id in common.
        Assert.Equal(units.Select(u => (u.Id, u.Hash)), ShareUnits.From(svc.SharePayload("0.4.0", salt)).Select(u => (u.Id, u.Hash)));
        Assert.Empty(ShareUnits.From(svc.SharePayload("0.4.0", [1, 2, 3])).Select(u => u.Id).Intersect(units.Select(u => u.Id)));
        // With a time two hours after t, the payload holds fewer items: 2 crawls, 1 relevel and 4
        // reincarnations.
        var later = svc.SharePayload("0.4.0", salt, t.AddHours(2));
        Assert.Equal((2, 1, 4), (later.Crawls.Count, later.Relevels.Count, later.Reincarnations.Count));
    }
}
