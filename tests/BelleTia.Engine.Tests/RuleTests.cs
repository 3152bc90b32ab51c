/*
 * Checks three analysis rules on hand-built data, with no store or log involved.
 * LevelingSegment.Filter narrows segments by kind and by party share, PlaceLevels.Window fills in
 * a level from its neighbours, and SessionStats cuts the newest sitting out of a visit list and
 * turns it into rates.
 */
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Tests;

public class RuleTests
{
    /// <summary>
    /// Only the segment type and party share vary, and every other field is fixed, so each filter
    /// result depends on those two alone.
    /// </summary>
    static LevelingSegment Segment(string type, double party) =>
        new("Harvest D7", "Harvest", 7, new DateTime(2026, 12, 1), 20, 30, 1, 10, 0, 0, 40, 0, 0, 0, type, party, null);

    [Fact]
    public void Filter_narrows_by_where_and_with()
    {
        var solo = Segment("crawl", 0.1);
        var grouped = Segment("crawl", 0.5);
        var hunt = Segment("open world", 0);
        LevelingSegment[] all = [solo, grouped, hunt];

        // A party share of 0.1 counts as solo and 0.5 as group, so the cut between them lies in
        // that range; "all", "either" and null leave that dimension unfiltered.
        Assert.Equal([solo, grouped], LevelingSegment.Filter(all, "instances", null));
        Assert.Equal([hunt], LevelingSegment.Filter(all, "open", "solo"));
        Assert.Equal([grouped], LevelingSegment.Filter(all, null, "group"));
        Assert.Equal(all, LevelingSegment.Filter(all, "all", "either"));
    }

    [Fact]
    public void A_window_reads_the_levels_around_it_weighted_by_crawls()
    {
        // Slots are indexed by level minus one, as the comments on the next lines show, so 49
        // slots cover levels 1 to 49.
        var minutes = new double?[49];
        var crawls = new int[49];
        minutes[9] = 30; crawls[9] = 3;    // level 10
        minutes[11] = 60; crawls[11] = 1;  // level 12
        var place = new PlaceLevels("Harvest D7", minutes, new double[49], crawls, new DateTime?[49]);

        var at11 = place.Window(11)!;
        Assert.False(at11.Exact);
        // Level 11 has no data, so it is filled from levels 10 and 12 weighted by crawls: (30×3 +
        // 60×1) / (3+1) = 37.5.
        Assert.Equal(37.5, at11.Minutes);
        Assert.Equal(3, at11.Visits);
        Assert.True(place.Window(10)!.Exact);
        // Level 14 has no data at 13 or 15, and levels 0 and 50 fall outside the 49 slots, so all
        // three give null.
        Assert.Null(place.Window(14));
        Assert.Null(place.Window(0));
        Assert.Null(place.Window(50));
    }

    static Visit Crawl(DateTime start, int minutes, int kills) => new()
    {
        Id = "v-" + start.Ticks, Zone = "Harvest 7 (Challenging)", BaseZone = "Harvest", Difficulty = 7,
        Start = start, ActiveSeconds = minutes * 60, Completed = true, Closed = true,
        CompletedAt = start.AddMinutes(minutes), KillPercent = 10 * kills, Kills = kills,
    };

    [Fact]
    public void A_session_is_the_newest_run_of_visits_without_a_long_gap()
    {
        var t = new DateTime(2026, 12, 1, 10, 0, 0);
        var old = Crawl(t, 20, 10);                         // ends 10:20
        var first = Crawl(t.AddMinutes(60), 20, 10);        // 40 minutes later: a new sitting
        var second = Crawl(t.AddMinutes(90), 30, 20);       // 10 minutes after the first ends

        // The visits are passed out of order with a 30-minute gap limit. First starts 40 minutes
        // after old ends, which splits them, while second starts only 10 minutes after first ends.
        var sitting = SessionStats.CurrentSession([second, old, first], 30);
        Assert.Equal([first, second], sitting);

        var stats = SessionStats.From(sitting, t.AddHours(3), new TrackerOptions());
        // Kill percents of 100 + 200 give 3 levels and crawl minutes are 20 + 30 = 50. Wall
        // minutes run from first's start to second's end, which is 60. So 3 levels over 50/60
        // hours is 3.6 per hour, and over one hour it is 3.0.
        Assert.Equal((2, "Harvest", 7, 3), (stats.Visits, stats.Zone, stats.Difficulty, (int)stats.Levels));
        Assert.Equal(50, stats.CrawlMinutes);
        Assert.Equal(60, stats.WallMinutes);
        Assert.Equal(3.6, stats.LevelsPerHourCrawl, 3);
        Assert.Equal(3.0, stats.LevelsPerHourWall, 3);
        Assert.False(stats.Early);
        // A single five-minute crawl is flagged Early, while the 50-minute sitting is not.
        Assert.True(SessionStats.From([Crawl(t, 5, 3)], t.AddHours(1), new TrackerOptions()).Early);
        Assert.Empty(SessionStats.CurrentSession([], 30));
    }
}
