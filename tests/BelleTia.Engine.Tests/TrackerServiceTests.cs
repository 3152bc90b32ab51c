/*
 * Drives TrackerService end to end on logs written to an install folder. Install writes the live
 * log under a Logs subfolder, Db places the database one level above it, and Imported opens a
 * PathfinderStore there and imports the history. Every test therefore starts from an imported
 * store and service that it must dispose. The tests then read results back from the store after a
 * restart, follow lines appended to the live log, query during a reimport, and check journeys,
 * relevel pacing, detours and campaign plans.
 */
using BelleTia.Engine.Analysis;
using BelleTia.Engine.IO;
using BelleTia.Engine.Live;
using BelleTia.Engine.Model;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Tests;

public class TrackerServiceTests
{
    /// <summary>An install folder with the character's live log, as the app finds it.</summary>
    internal static CharacterLogs Install(IEnumerable<string> lines)
    {
        // The live log goes in a Logs subfolder and is also passed in as the single history file.
        var logs = Path.Combine(Logs.Folder(), "Logs");
        Directory.CreateDirectory(logs);
        var live = Path.Combine(logs, "eqlog_Kestrel_test.txt");
        File.WriteAllLines(live, lines);
        return new CharacterLogs("Kestrel", "test", live, [live]);
    }

    /// <summary>
    /// Two GetDirectoryName calls climb from the log file to Logs and then to the install folder,
    /// where the database sits.
    /// </summary>
    internal static string Db(CharacterLogs logs) => Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(logs.LivePath))!, "belletia.db");

    /// <summary>
    /// Callers own both results and must dispose them. The service is returned only after its
    /// history import finishes.
    /// </summary>
    internal static async Task<(PathfinderStore, TrackerService)> Imported(CharacterLogs logs, TrackerOptions? o = null)
    {
        var store = new PathfinderStore(Db(logs));
        var svc = new TrackerService(store, logs, o ?? new TrackerOptions());
        await svc.ImportHistoryAsync();
        return (store, svc);
    }

    [Fact]
    public async Task Importing_past_logs_then_restarting_reads_them_back_from_the_store_and_resumes_from_the_checkpoint()
    {
        var start = new DateTime(2026, 12, 1, 10, 0, 0);
        var logs = Install(Logs.Crawl(start));
        var (store, svc) = await Imported(logs);
        var snap = svc.BuildSnapshot();
        Assert.Equal((35, "NEC/MAG/ENC", "East Commonlands"), (snap.Level, snap.Trio, snap.Zone));
        Assert.Equal("Harvest", Assert.Single(svc.History(10)).BaseZone);
        // Both must be disposed before reopening, since a second store on the same open file
        // throws StoreInUseException.
        svc.Dispose(); store.Dispose();

        using var again = new PathfinderStore(Db(logs));
        var visit = Assert.Single(again.RecentVisits(logs.Key, 10));
        Assert.Equal("Harvest 7 (Challenging)", visit.Zone);
        Assert.Equal(("Harvest", 7, 34, 35), (visit.BaseZone, visit.Difficulty, visit.LevelStart, visit.LevelEnd));
        Assert.True(visit.Completed && visit.Closed);
        Assert.Equal(1, visit.Kills);
        Assert.Equal(540, visit.Damage.Total);
        Assert.Equal(1, visit.Loot.Motes[(int)MoteTier.Greater]);
        Assert.Equal(3, visit.Loot.ChestFragments[(int)MoteTier.Major]);

        var kills = again.KillsSince(logs.Key, start);
        Assert.Equal(2, kills.Count);
        // Both kills fall after start. The first belongs to the crawl visit and carries its mob,
        // experience percent and level.
        Assert.Equal((visit.Id, "a lost soul", 1.234, 34), (kills[0].VisitId, kills[0].Mob, kills[0].Percent, kills[0].Level));
        var open = Assert.Single(again.OpenWorldKills(logs.Key));
        Assert.True(open.Party);
        Assert.Equal("East Commonlands", open.Zone);
        Assert.Equal((1, 0), again.PartyKillsByVisit(logs.Key)[visit.Id]);

        var loot = again.AllLoot(logs.Key);
        Assert.Equal(2, loot.Count);   // the offering is not loot
        Assert.Equal((LootKind.Fragment, MoteTier.Major, 3, true, true), (loot[1].Kind, loot[1].Tier, loot[1].Count, loot[1].Chest, loot[1].InInstance));
        var (totals, since) = again.LootTotals(logs.Key);
        // Loot totals count from start plus 125 seconds, the same point that BankEventsAfter is
        // given below.
        Assert.Equal(start.AddSeconds(125), since);
        Assert.Contains(new PathfinderStore.LootTotal(LootKind.Fragment, MoteTier.Major, 3, 3), totals);
        var high = Assert.Single(again.HighTierDrops(logs.Key, 5));
        Assert.Equal((MoteTier.Greater, visit.Id), (high.Tier, high.VisitId));
        var bank = again.BankEventsAfter(logs.Key, start.AddSeconds(125));
        // Two bank events follow that point, and the second is an offering of 10.
        Assert.Equal([false, true], bank.Select(b => b.Offered));
        Assert.Equal(10, bank[1].Count);
        var ding = Assert.Single(again.LevelEventsSince(logs.Key, start));
        Assert.Equal(("ding", 35), (ding.Kind, ding.Level));
        var checkpoint = again.LoadCheckpoint(logs.Key)!;
        Assert.Equal((35, "NEC/MAG/ENC"), (checkpoint.State.Level, checkpoint.State.Trio));
        // The checkpoint offset equals the live log's full length, so a restart resumes at the end
        // instead of reading lines twice.
        Assert.Equal(new FileInfo(logs.LivePath).Length, checkpoint.Offsets[logs.LivePath]);

        // A new service on the reopened store restores level, history and drops from the store and
        // checkpoint alone, without importing again.
        using var resumed = new TrackerService(again, logs, new TrackerOptions());
        Assert.True(resumed.HasHistory);
        Assert.False(resumed.NeedsRebuild);
        Assert.Equal(35, resumed.BuildSnapshot().Level);
        Assert.Single(resumed.History(10));
        Assert.Single(resumed.NotableDrops(10));
    }

    [Fact]
    public async Task Lines_appended_to_the_live_log_show_up_in_the_next_snapshot()
    {
        var now = DateTime.Now;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        var logs = Install(Logs.Crawl(now.AddHours(-2)));
        var (store, svc) = await Imported(logs);
        using var _ = store;
        using var __ = svc;
        LiveSnapshot? seen = null;
        // SnapshotReady hands over each snapshot the running tracker publishes, and seen keeps the
        // latest one for the polling loop below.
        svc.SnapshotReady += s => seen = s;
        svc.Start();
        // The new lines start 60 seconds before now, long after the crawl two hours back. They put
        // one kill and two motes into a new Hard instance.
        File.AppendAllLines(logs.LivePath, Logs.At(now.AddSeconds(-60),
            (0, "Player Kestrel creating instance Cazic Thule 3 (Hard) 1234."),
            (5, "You have entered Cazic Thule 3 (Hard)."),
            (20, "You have slain a lost soul!"),
            (20, "You gain experience! (4%)"),
            (25, "--You have looted 2 Motes of Superior Potential from a lost soul's corpse.--")));

        // Polls up to 100 times at 100 ms, about 10 seconds, until a published snapshot shows the
        // kill. The assertions still use a fresh Query so the snapshot is built by the service
        // itself.
        for (int i = 0; i < 100 && seen?.Current?.Kills != 1; i++) await Task.Delay(100);
        var snap = await svc.Query(s => s.BuildSnapshot());
        Assert.Equal(("Cazic Thule 3 (Hard)", 35), (snap.Zone, snap.Level));
        Assert.Equal(("Cazic Thule", 3, 1, 2, "in progress"), (snap.Current.BaseZone, snap.Current.Difficulty, snap.Current.Kills, snap.Current.Motes, snap.Current.State));
        Assert.Equal(2, snap.SessionHighTier.Sum(d => d.Count));
        Assert.Equal(1, snap.Session.Visits);   // the crawl two hours ago was another sitting
    }

    [Fact]
    public async Task A_query_asked_while_the_running_tracker_reimports_is_answered_once_the_import_is_done()
    {
        var (store, svc) = await Imported(Install(Logs.Crawl(new DateTime(2026, 12, 1, 10, 0, 0))));
        using var _ = store;
        using var __ = svc;
        svc.Start();
        Task<LiveSnapshot>? asked = null;
        await svc.ImportHistoryAsync(new Reporter(_ =>
        {
            // The ??= makes only the first progress report ask; later reports just wait again on
            // the same task.
            asked ??= svc.Query(s => s.BuildSnapshot());
            asked.Wait(TimeSpan.FromSeconds(1));   // answered here only if the loop ran it mid-import
        }));
        // Whenever it was answered, the snapshot must show the import finished and the level of 35
        // restored.
        var snap = await asked!;
        Assert.Equal((false, 35), (snap.Importing, snap.Level));
    }

    sealed class Reporter(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    [Fact]
    public async Task Journeys_carry_the_later_who_back_and_pace_each_relevel_against_the_other()
    {
        var (store, svc) = await Imported(Install(Logs.Relevels(new DateTime(2026, 12, 2, 9, 0, 0))), new TrackerOptions { LevelCap = 10 });
        using var _ = store;
        using var __ = svc;

        // The first relevel reached the cap of 10, and the second is at level 2 yet still gets an
        // estimate.
        var journeys = svc.Journeys();
        Assert.Equal(["NEC/MAG/ENC", "WAR/CLR/WIZ"], journeys.Select(j => j.Trio));   // in the order they were gained
        Assert.Equal(("Froglok", true, 10, 1), (journeys[0].Race, journeys[0].Done, journeys[0].LevelNow, journeys[0].Rank));
        Assert.Equal(("Kerran", false, 2, 2), (journeys[1].Race, journeys[1].Done, journeys[1].LevelNow, journeys[1].Crawls));
        Assert.NotNull(journeys[1].EtaHours);

        var visits = svc.History(10);
        var trios = svc.Trios();
        // visits[1] takes its trio from a later who line and is marked carried, while visits[0]
        // has a who line of its own.
        Assert.Equal(("WAR/CLR/WIZ", "carried"), (trios[visits[1].Id].Trio, trios[visits[1].Id].Source));
        Assert.Equal("who", trios[visits[0].Id].Source);

        var paces = svc.RelevelPaceData().Paces;
        Assert.Equal([1, 2], paces.Select(p => p.Number));
        Assert.All(paces, p => Assert.Equal("kills", p.Kind));
        // Each relevel is paced by kills against the other, so one comes out above 1 and the other
        // below.
        Assert.True(paces[0].Pace > 1 && paces[1].Pace < 1);
    }

    [Fact]
    public async Task A_crawl_leg_slower_than_the_finished_relevels_usually_are_on_its_levels_is_a_detour()
    {
        // Two NEC/MAG/ENC relevels to the cap of 10, three levels a crawl: Harvest, Cazic Thule, Harvest;
        // the second spends two hours instead of one on Cazic Thule.
        IEnumerable<string> Relevel(DateTime t, int slowMinutes) =>
            Logs.Reincarnate(t, "Froglok", "Necromancer", "Magician", "Enchanter")
            .Concat(Logs.At(t.AddMinutes(1), (0, "[1 NEC/MAG/ENC] Kestrel (Froglok)")))
            .Concat(new (int From, string Place, int Minutes)[] { (1, "Harvest 7 (Challenging)", 60), (4, "Cazic Thule 3 (Hard)", slowMinutes), (7, "Harvest 7 (Challenging)", 60) }
                .SelectMany((c, i) => Logs.Run(t.AddHours(1 + 3 * i), c.Place, c.Minutes, 120, 300.0 / (c.Minutes / 2 - 1),   // a kill every two minutes
                    [.. Enumerable.Range(c.From + 1, 3).Select(l => $"You have gained a level! Welcome to level {l}!")])));
        // Each relevel crawls at t+1h, t+4h and t+7h, gaining levels 2–4, 5–7 and 8–10. The slow
        // 120-minute Cazic Thule crawl ends at t+6h, still before the last crawl starts.
        var t = new DateTime(2026, 12, 2, 9, 0, 0);
        // The second relevel starts a day after the first, so the first is finished and sets the
        // usual pace for those levels.
        var (store, svc) = await Imported(Install(Relevel(t, 60).Concat(Relevel(t.AddDays(1), 120))), new TrackerOptions { LevelCap = 10 });
        using var _ = store;
        using var __ = svc;

        var detour = Assert.Single(svc.RelevelPaceData().Detours);
        // The detour is named by place, difficulty and its leg's level range, 4 to 7, and points
        // at relevel 2.
        Assert.Equal("Cazic Thule D3 at 4–7", detour.Name);
        Assert.StartsWith("NEC/MAG/ENC, relevel 2", detour.Source);
    }

    [Fact]
    public async Task The_campaign_plan_follows_from_the_ranks_and_an_impossible_plan_gets_fixes()
    {
        var (store, svc) = await Imported(Install(Logs.Relevels(new DateTime(2026, 12, 2, 9, 0, 0))), new TrackerOptions { LevelCap = 10 });
        using var _ = store;
        using var __ = svc;
        var goals = new CampaignPlan
        {
            Classes = { ["NEC"] = 2, ["WAR"] = 2, ["BER"] = 1 },
            Races = { ["Froglok"] = 2 },
        };

        // The loadouts are rebuilt from the goals and the journeys so far. Here a single Froglok
        // run of BER, NEC and WAR is enough for every goal to reach its target.
        var plan = svc.RebuildCampaign(goals);
        var row = Assert.Single(plan.Loadouts);
        Assert.Equal(("Froglok", 1), (row.Race, row.Times));
        Assert.Equal(["BER", "NEC", "WAR"], row.Classes.Order());
        Assert.NotNull(plan.Since);

        var view = svc.CampaignData(plan, svc.Journeys());
        Assert.Null(view.Fixes);
        // No planned run is done yet and one is left, and that run brings the rank to 2.
        Assert.Equal((0, 1, 1, 2), (view.Done, view.Left, view.Floor.Runs, view.Runs[0].RankAfter));
        Assert.All(view.Goals, g => Assert.Equal(g.Target, g.AtEnd));
        Assert.Contains(new CampaignGain("class", "BER", 1), view.Runs[0].Gains);
        Assert.Equal(2, view.Played!.Count);
        Assert.Equal(3, svc.CampaignOptions(plan, 0).Swaps.Count);

        var wrong = svc.CampaignData(new CampaignPlan
        {
            Classes = goals.Classes, Races = goals.Races,
            Loadouts = [new CampaignLoadout { Race = "Human", Classes = ["ENC", "CLR", "WIZ"], Times = 1 }],
        }, svc.Journeys());
        // A hand-made plan with a Human ENC/CLR/WIZ run leaves some goal short. The single fix
        // offered is a plan whose one loadout is Froglok.
        Assert.Contains(wrong.Goals, g => g.AtEnd < g.Target);
        var fix = Assert.Single(wrong.Fixes!);
        Assert.Equal("Froglok", Assert.Single(fix.Loadouts).Race);
    }
}
