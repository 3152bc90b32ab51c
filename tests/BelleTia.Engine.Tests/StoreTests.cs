using BelleTia.Engine.IO;
using BelleTia.Engine.Live;
using BelleTia.Engine.Model;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Tests;

public class StoreTests
{
    static readonly DateTime Start = new(2026, 12, 1, 10, 0, 0);

    /// <summary>Imports the crawl log of a character on a server, as the app does, into the store in
    /// <paramref name="dir"/>.</summary>
    static async Task<string> Track(string dir, string server)
    {
        var log = Path.Combine(dir, $"eqlog_Kestrel_{server}.txt");
        File.WriteAllLines(log, Logs.Crawl(Start));
        using var store = new PathfinderStore(Path.Combine(dir, "belletia.db"));
        using var svc = new TrackerService(store, new CharacterLogs("Kestrel", server, log, [log]), new TrackerOptions());
        await svc.ImportHistoryAsync();
        return log;
    }

    [Fact]
    public async Task A_tracked_log_reads_back_from_the_store_after_reopening()
    {
        var dir = Logs.Folder();
        var log = await Track(dir, "test");

        using var store = new PathfinderStore(Path.Combine(dir, "belletia.db"));
        var visit = Assert.Single(store.RecentVisits("Kestrel_test", 10));
        Assert.Equal("Harvest 7 (Challenging)", visit.Zone);
        Assert.Equal(("Harvest", 7, 34, 35), (visit.BaseZone, visit.Difficulty, visit.LevelStart, visit.LevelEnd));
        Assert.True(visit.Completed && visit.Closed);
        Assert.Equal(1, visit.Kills);
        Assert.Equal(540, visit.Damage.Total);
        Assert.Equal(1, visit.Loot.Motes[(int)MoteTier.Greater]);
        Assert.Equal(3, visit.Loot.ChestFragments[(int)MoteTier.Major]);

        var kills = store.KillsSince("Kestrel_test", Start);
        Assert.Equal(2, kills.Count);
        Assert.Equal((visit.Id, "a lost soul", 1.234, 34), (kills[0].VisitId, kills[0].Mob, kills[0].Percent, kills[0].Level));
        var open = Assert.Single(store.OpenWorldKills("Kestrel_test"));
        Assert.True(open.Party);
        Assert.Equal("East Commonlands", open.Zone);
        Assert.Equal((1, 0), store.PartyKillsByVisit("Kestrel_test")[visit.Id]);

        var loot = store.AllLoot("Kestrel_test");
        Assert.Equal(2, loot.Count);   // the offering is not loot
        Assert.Equal((LootKind.Fragment, MoteTier.Major, 3, true, true), (loot[1].Kind, loot[1].Tier, loot[1].Count, loot[1].Chest, loot[1].InInstance));
        var (totals, since) = store.LootTotals("Kestrel_test");
        Assert.Equal(Start.AddSeconds(125), since);
        Assert.Contains(new PathfinderStore.LootTotal(LootKind.Fragment, MoteTier.Major, 3, 3), totals);
        var high = Assert.Single(store.HighTierDrops("Kestrel_test", 5));
        Assert.Equal((MoteTier.Greater, visit.Id), (high.Tier, high.VisitId));
        var bank = store.BankEventsAfter("Kestrel_test", Start.AddSeconds(125));
        Assert.Equal([false, true], bank.Select(b => b.Offered));
        Assert.Equal(10, bank[1].Count);

        var ding = Assert.Single(store.LevelEventsSince("Kestrel_test", Start));
        Assert.Equal(("ding", 35), (ding.Kind, ding.Level));

        var checkpoint = store.LoadCheckpoint("Kestrel_test")!;
        Assert.Equal(35, checkpoint.State.Level);
        Assert.Equal("NEC/MAG/ENC", checkpoint.State.Trio);
        Assert.Equal(new FileInfo(log).Length, checkpoint.Offsets[log]);
    }

    [Fact]
    public async Task Characters_are_kept_apart_and_a_reset_forgets_only_one()
    {
        var dir = Logs.Folder();
        await Track(dir, "test");
        await Track(dir, "other");

        using var store = new PathfinderStore(Path.Combine(dir, "belletia.db"));
        store.Reset("Kestrel_test");
        Assert.Null(store.LoadCheckpoint("Kestrel_test"));
        Assert.Empty(store.RecentVisits("Kestrel_test", 10));
        Assert.Empty(store.AllLoot("Kestrel_test"));
        Assert.Single(store.RecentVisits("Kestrel_other", 10));
        Assert.Equal(2, store.KillsSince("Kestrel_other", DateTime.MinValue).Count);
        Assert.Throws<StoreInUseException>(() => new PathfinderStore(Path.Combine(dir, "belletia.db")));
    }
}
