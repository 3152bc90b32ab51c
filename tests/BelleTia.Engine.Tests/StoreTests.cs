using BelleTia.Engine.Model;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Tests;

public class StoreTests
{
    static readonly DateTime Start = new(2026, 12, 1, 10, 0, 0);

    static string Track(string dir, string key)
    {
        var log = Path.Combine(dir, "eqlog_Kestrel_test.txt");
        File.WriteAllLines(log, Logs.Crawl(Start));
        using var store = new PathfinderStore(Path.Combine(dir, "belletia.db"));
        var batch = new PathfinderStore.Batch();
        var engine = new PathfinderEngine("Kestrel", new TrackerOptions(), new BatchSink(batch));
        var offset = engine.ReadFile(log);
        engine.Flush();
        var checkpoint = new Checkpoint { State = engine.State, LastTime = engine.State.LastTime };
        checkpoint.Offsets[log] = offset;
        store.Commit(key, batch, checkpoint);
        Assert.Equal(0, batch.Count);
        return log;
    }

    [Fact]
    public void A_tracked_log_reads_back_from_the_store_after_reopening()
    {
        var dir = Logs.Folder();
        var log = Track(dir, "kestrel@test");

        using var store = new PathfinderStore(Path.Combine(dir, "belletia.db"));
        var visit = Assert.Single(store.RecentVisits("kestrel@test", 10));
        Assert.Equal("Harvest 7 (Challenging)", visit.Zone);
        Assert.Equal(("Harvest", 7, 34, 35), (visit.BaseZone, visit.Difficulty, visit.LevelStart, visit.LevelEnd));
        Assert.True(visit.Completed && visit.Closed);
        Assert.Equal(1, visit.Kills);
        Assert.Equal(540, visit.Damage.Total);
        Assert.Equal(1, visit.Loot.Motes[(int)MoteTier.Greater]);
        Assert.Equal(3, visit.Loot.ChestFragments[(int)MoteTier.Major]);

        var kills = store.KillsSince("kestrel@test", Start);
        Assert.Equal(2, kills.Count);
        Assert.Equal((visit.Id, "a lost soul", 1.234, 34), (kills[0].VisitId, kills[0].Mob, kills[0].Percent, kills[0].Level));
        var open = Assert.Single(store.OpenWorldKills("kestrel@test"));
        Assert.True(open.Party);
        Assert.Equal("East Commonlands", open.Zone);
        Assert.Equal((1, 0), store.PartyKillsByVisit("kestrel@test")[visit.Id]);

        var loot = store.AllLoot("kestrel@test");
        Assert.Equal(2, loot.Count);   // the offering is not loot
        Assert.Equal((LootKind.Fragment, MoteTier.Major, 3, true, true), (loot[1].Kind, loot[1].Tier, loot[1].Count, loot[1].Chest, loot[1].InInstance));
        var (totals, since) = store.LootTotals("kestrel@test");
        Assert.Equal(Start.AddSeconds(125), since);
        Assert.Contains(new PathfinderStore.LootTotal(LootKind.Fragment, MoteTier.Major, 3, 3), totals);
        var high = Assert.Single(store.HighTierDrops("kestrel@test", 5));
        Assert.Equal((MoteTier.Greater, visit.Id), (high.Tier, high.VisitId));
        var bank = store.BankEventsAfter("kestrel@test", Start.AddSeconds(125));
        Assert.Equal([false, true], bank.Select(b => b.Offered));
        Assert.Equal(10, bank[1].Count);

        var ding = Assert.Single(store.LevelEventsSince("kestrel@test", Start));
        Assert.Equal(("ding", 35), (ding.Kind, ding.Level));

        var checkpoint = store.LoadCheckpoint("kestrel@test")!;
        Assert.Equal(35, checkpoint.State.Level);
        Assert.Equal("NEC/MAG/ENC", checkpoint.State.Trio);
        Assert.Equal(new FileInfo(log).Length, checkpoint.Offsets[log]);
    }

    [Fact]
    public void Characters_are_kept_apart_and_a_reset_forgets_only_one()
    {
        var dir = Logs.Folder();
        Track(dir, "kestrel@test");
        Track(dir, "kestrel@other");

        using var store = new PathfinderStore(Path.Combine(dir, "belletia.db"));
        store.Reset("kestrel@test");
        Assert.Null(store.LoadCheckpoint("kestrel@test"));
        Assert.Empty(store.RecentVisits("kestrel@test", 10));
        Assert.Empty(store.AllLoot("kestrel@test"));
        Assert.Single(store.RecentVisits("kestrel@other", 10));
        Assert.Equal(2, store.KillsSince("kestrel@other", DateTime.MinValue).Count);
        Assert.Throws<StoreInUseException>(() => new PathfinderStore(Path.Combine(dir, "belletia.db")));
    }
}
