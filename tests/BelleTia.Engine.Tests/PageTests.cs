/*
 * Builds each page's data from a played log and checks it by serializing it with PageJson.Options
 * and reading the camelCase JSON back. Played imports day one's crawl and day two's relevels into
 * a store and tracker service through TrackerServiceTests.Imported, and each test disposes both.
 * The tests then cover the dashboard through PageData.Build, the Ask answers with and without a
 * community file, the upgrade page read from an inventory export, and UpgradePlanner on its own.
 */
using System.Text.Json;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Community;
using BelleTia.Engine.Live;
using BelleTia.Engine.Model;
using BelleTia.Engine.Pages;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Upgrades;

namespace BelleTia.Engine.Tests;

public class PageTests
{
    static readonly DateTime Day1 = new(2026, 12, 1, 10, 0, 0);

    /// <summary>The crawl of day one, then the two relevels of day two.</summary>
    static Task<(PathfinderStore, TrackerService)> Played(TrackerOptions? o = null) =>
        TrackerServiceTests.Imported(TrackerServiceTests.Install(Logs.Crawl(Day1).Concat(Logs.Relevels(Day1.AddDays(1)))), o);

    /// <summary>
    /// Fixed settings; Goal "speed" is echoed back under settings.
    /// </summary>
    static PageSettings Settings() => new()
    {
        FragmentValue = 2, FragmentRecommended = true, Sound = true, Overlays = [], OverlaysOnlyWithGame = true,
        OverlaysLocked = false, Arranging = false, ShareIntroSeen = true, FarmRate = 50, FarmRateMode = "best", Goal = "speed",
        StartWindow = "Open", Version = "0.4.0", PendingUpdate = "", UpdatesEnabled = false, LogsDir = "", Character = "Kestrel_test",
        GameRunning = false, Beta = false, OnBetaBuild = false, ShareEnabled = false, Usage = true, NoticesSeen = [],
    };

    [Fact]
    public async Task The_dashboard_data_carries_history_drops_the_loot_ledger_reincarnations_and_settings()
    {
        var (store, svc) = await Played();
        using var _ = store;
        using var __ = svc;
        // BER is a goal that no played relevel includes, so its atEnd stays 0.
        var plan = new CampaignPlan { Classes = { ["BER"] = 1 } };
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(PageData.Build(svc, svc.BuildSnapshot(), plan, Settings()), PageJson.Options));
        var page = doc.RootElement;

        // History holds four crawls: day one's crawl plus the three Run crawls in Relevels.
        Assert.Equal(("Kestrel", "test", 4), (page.GetProperty("character").GetString(), page.GetProperty("server").GetString(),
            page.GetProperty("history").GetArrayLength()));
        // Day one's crawl opened with a /who at 34, and being oldest it comes last.
        Assert.Equal(34, page.GetProperty("history")[3].GetProperty("levelStart").GetInt32());   // newest first: day one's crawl is last
        // The only notable drop is the Mote of Greater Potential looted at 125s.
        var drop = page.GetProperty("notableDrops").EnumerateArray().Single();
        Assert.Equal(("Mote", "Greater"), (drop.GetProperty("kind").GetString(), drop.GetProperty("tier").GetString()));
        var ledger = page.GetProperty("loot").GetProperty("rows").EnumerateArray()
            .ToDictionary(r => r.GetProperty("name").GetString()!, r => (r.GetProperty("motes").GetInt32(), r.GetProperty("fragments").GetInt32(), r.GetProperty("chestFragments").GetInt32()));
        // Major shows the three chest fragments in both columns and no motes, so the ten Major
        // motes offered do not appear as motes; Greater shows the one looted mote.
        Assert.Equal(new Dictionary<string, (int, int, int)> { ["Major"] = (0, 3, 3), ["Greater"] = (1, 0, 0) }, ledger);

        var reinc = page.GetProperty("reincarnate");
        // Sixteen classes and races are listed, and the two journeys are the Froglok and Kerran
        // reincarnations.
        Assert.Equal((16, 16, 2), (reinc.GetProperty("classes").GetArrayLength(), reinc.GetProperty("races").GetArrayLength(),
            reinc.GetProperty("journeys").GetArrayLength()));
        // NEC was gained once, in the Froglok reincarnation.
        Assert.Equal(1, reinc.GetProperty("classes").EnumerateArray().Single(c => c.GetProperty("key").GetString() == "NEC").GetProperty("rank").GetInt32());
        var goal = reinc.GetProperty("campaign").GetProperty("goals").EnumerateArray().Single();
        Assert.Equal(("BER", 1, 0), (goal.GetProperty("key").GetString(), goal.GetProperty("target").GetInt32(), goal.GetProperty("atEnd").GetInt32()));
        // The state level 2 is the last /who of the relevels, "[2 WAR/CLR/WIZ]".
        Assert.Equal(("speed", 2.0), (page.GetProperty("settings").GetProperty("goal").GetString(), page.GetProperty("state").GetProperty("level").GetDouble()));
    }

    [Fact]
    public async Task Ask_answers_every_kind_and_adds_the_community_once_a_file_is_read()
    {
        var (store, svc) = await Played(new TrackerOptions { LevelCap = 10 });
        using var _ = store;
        using var __ = svc;
        AskAnswer Ask(string q, int? from = null, int? to = null, int? at = null) => svc.AskPage(new AskQuery(q, from, to, null, at, "all", null));

        // The route runs from level 2 to 2 + 10 = 12, which the cap of 10 cuts to 10.
        var level = Ask("level");   // names no range: from the character's level to ten more, under the cap
        Assert.Equal(("level", 2, 10), (level.Q, level.Route.From, level.Route.To));
        Assert.Equal("Harvest D7", level.Route.Legs[0].Place);
        Assert.Null(level.Community);
        Assert.Equal((1, 6), (Ask("level", 1, 6).Route.From, Ask("level", 1, 6).Route.To));
        Assert.Equal(4, Ask("farm", at: 4).Farm.At);
        // Harvest was played on one difficulty only, so there is no pick.
        Assert.Null(Ask("diff", at: 3).Difficulty.Pick);   // Harvest was only played on one difficulty
        Assert.Equal(3, Ask("dmg", at: 3).Damage.At);
        var places = Ask("places").Places;
        Assert.Equal(9, places.Levels.Count);
        Assert.Contains(places.Levels[0].Rows, r => r.Place == "Harvest D7");
        // An unknown question is answered as "level".
        Assert.Equal("level", Ask("bogus").Q);   // an unknown question is answered as the level one

        // The same shared crawls are filed under two players, "a" and "b", so the built file
        // reports two players and twice the crawls.
        var shared = svc.SharePayload("0.4.0", new byte[16]).Crawls;
        var file = CommunityBuilder.Build(shared.Select(c => new PlayerCrawl("a", c)).Concat(shared.Select(c => new PlayerCrawl("b", c))),
            new CommunityRules(2, 1, 1.0), Day1.AddDays(2));
        var path = Path.Combine(Logs.Folder(), "community-v1.json");
        File.WriteAllText(path, JsonSerializer.Serialize(file, CommunityBuilder.Json));
        // The community file is round-tripped through disk with CommunityBuilder.Json and
        // CommunityData.Parse.
        svc.Community = CommunityData.Parse(File.ReadAllText(path));
        var pooled = Ask("level");
        Assert.Equal((2, shared.Count * 2), (pooled.Community.Players, pooled.Community.Crawls));
        Assert.NotNull(pooled.Route.Community);
        // A file whose schema Parse does not accept gives null.
        Assert.Null(CommunityData.Parse("{\"schema\":3}"));
    }

    [Fact]
    public async Task The_upgrade_page_reads_the_inventory_export_and_the_bank_with_what_was_looted_and_offered_since()
    {
        var (store, svc) = await Played();
        using var _ = store;
        using var __ = svc;
        // The inventory export is written two folders above the live log, named after the
        // character key, as tab-separated rows under a header.
        File.WriteAllLines(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(svc.Logs.LivePath))!, "Kestrel_test-Inventory.txt"),
            ["Location\tName\tID\tCount\tSlots", "Primary\tCudgel of the Fool +5\t1\t1\t0", "General1\tCudgel of the Fool +3\t2\t1\t0",
             "Equipment\tPlain Robe\t3\t1\t0", "General2\tRations\t4\t1\t0"]);
        // The bank was entered on day one with 40 tier-5 motes, so later loot and offerings are
        // applied on top.
        var bank = new MoteBank { EnteredAt = Day1, Vtps = 1 };
        bank.Motes![5] = 40;
        var request = JsonSerializer.SerializeToElement(new { target = "gear", tier = 5, progress = 0, goal = 7, copies = new[] { 3 } });
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(UpgradePage.Build(svc.Logs, bank, svc.BankEventsAfter(Day1), request), PageJson.Options));
        var page = doc.RootElement;

        Assert.True(page.GetProperty("export").GetProperty("present").GetBoolean());
        // Tiers are read from the "+N" suffix and places from the Location column (Primary is
        // Worn, General slots are Bags), and Rations is left out.
        Assert.Equal(["Cudgel of the Fool 5 Worn", "Cudgel of the Fool 3 Bags", "Plain Robe 0 Equipment"], page.GetProperty("gear").EnumerateArray()
            .Select(g => $"{g.GetProperty("name").GetString()} {g.GetProperty("tier").GetInt32()} {g.GetProperty("place").GetString()}"));
        var held = page.GetProperty("bank");
        // 40 entered, 10 offered into 5 Greater, one Greater looted; 3 Major fragments looted
        Assert.Equal((30, 6, 3), (held.GetProperty("banked")[5].GetInt32(), held.GetProperty("banked")[6].GetInt32(), held.GetProperty("carried")[5].GetInt32()));
        var plan = page.GetProperty("plan");
        // The plan runs from the requested tier 5 to goal 7.
        Assert.Equal((5, 7), (plan.GetProperty("fromTier").GetInt32(), plan.GetProperty("goal").GetInt32()));
        Assert.Single(plan.GetProperty("merges").EnumerateArray());
        // With no request, plan serializes as null.
        Assert.True(JsonSerializer.SerializeToElement(UpgradePage.Build(svc.Logs, new MoteBank(), [], null), PageJson.Options).GetProperty("plan").ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public void The_planner_spends_the_bank_first_farms_the_rest_and_takes_vtps_off_the_goal()
    {
        // Eleven slots, one per tier; 1000 tier-5 motes is enough that nothing needs farming.
        var rich = new int[11];
        rich[5] = 1000;
        var banked = UpgradePlanner.Plan(new UpgradeRequest(UpgradeTarget.Spell, 3, 0, 6, rich, null));
        Assert.Equal(Potential.PointsNeeded(3, 0, 6), banked.PointsNeeded);
        Assert.True(banked.EndTier >= 6);
        Assert.All(banked.MotesToFarm, n => Assert.Equal(0, n));
        Assert.True(banked.MotesFromBank[5] > 0);

        var farmed = UpgradePlanner.Plan(new UpgradeRequest(UpgradeTarget.Spell, 3, 0, 6, null, null));
        Assert.True(farmed.FarmT5 > 0);
        // Two vtps take two tiers off the goal, so the points needed are those from tier 3 to 4
        // while EndTier still reaches 6.
        var helped = UpgradePlanner.Plan(new UpgradeRequest(UpgradeTarget.Spell, 3, 0, 6, null, null, Vtps: 2));
        Assert.Equal((2, Potential.PointsNeeded(3, 0, 4), 6), (helped.VtpsUsed, helped.PointsNeeded, helped.EndTier));
        Assert.True(helped.FarmT5 < farmed.FarmT5);

        // Four Infinitesimal fragments make two Minor or one Lesser, not both: the bank covers every fragment spent.
        var fragments = new int[11];
        fragments[1] = 4;
        var fused = UpgradePlanner.Plan(new UpgradeRequest(UpgradeTarget.Gear, 1, 0, 3, null, fragments));
        // A fragment of tier t counts as 2^(t-1) tier-1 fragments: two Minor make 2 << 1 = 4 and
        // one Lesser makes 1 << 2 = 4, so the steps spend exactly what the bank supplied.
        Assert.Equal(fused.FragmentsFromBank[1], fused.Steps.Where(s => s.Kind == LootKind.Fragment).Sum(s => s.Count << ((int)s.Tier - 1)));
        Assert.NotEmpty(fused.Condense);

        // Tier 6 is already past goal 3, so Goal reports 6, no points are needed and no steps are
        // planned.
        var done = UpgradePlanner.Plan(new UpgradeRequest(UpgradeTarget.Gear, 6, 0, 3, rich, null));
        Assert.Equal((6, 0L), (done.Goal, done.PointsNeeded));
        Assert.Empty(done.Steps);
    }
}
