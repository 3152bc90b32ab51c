using BelleTia.Engine.Analysis;

namespace BelleTia.Engine.Tracking;

/// <summary>
/// The current sitting: its visits, where the last one was, and its rates over the minutes
/// spent in crawls and over the wall clock, resets included.
/// </summary>
public sealed record SessionStats(int Visits, string? Zone, int? Difficulty, double CrawlMinutes,
    double WallMinutes, double T5, double Levels, int Kills)
{
    /// <summary>The crawl minutes a sitting needs before its rates say anything.</summary>
    public double RateFromMinutes => RunPace.MinMinutes;

    /// <summary>
    /// True while the sitting has fewer crawl minutes than the threshold.
    /// </summary>
    public bool Early => CrawlMinutes < RateFromMinutes;
    public double T5PerHourCrawl => PerHour(T5, CrawlMinutes);
    public double T5PerHourWall => PerHour(T5, WallMinutes);
    public double LevelsPerHourCrawl => PerHour(Levels, CrawlMinutes);
    public double LevelsPerHourWall => PerHour(Levels, WallMinutes);

    /// <summary>
    /// No minutes gives a rate of 0, not infinity. For example, 3 T5 over 45 minutes gives 4 per
    /// hour.
    /// </summary>
    static double PerHour(double x, double minutes) => minutes > 0 ? x * 60 / minutes : 0;

    /// <summary>The newest visits that follow one another with no gap longer than
    /// <paramref name="gapMinutes"/> between one's end and the next one's start.</summary>
    public static List<Visit> CurrentSession(List<Visit> visits, int gapMinutes)
    {
        var ordered = visits.OrderBy(v => v.Start).ToList();
        int first = ordered.Count - 1;
        // Walks back from the newest visit while each gap is at most gapMinutes. With a 15-minute
        // limit, one visit ending 10:00 and the next starting 10:20 split the sitting.
        while (first > 0 && (ordered[first].Start - ordered[first - 1].EndTime).TotalMinutes <= gapMinutes)
            first--;
        // An empty list leaves first at −1; Max(0, …) then returns an empty list.
        return ordered.Skip(Math.Max(0, first)).ToList();
    }

    /// <summary>The sitting's figures; a running visit counts up to <paramref name="now"/>.</summary>
    public static SessionStats From(IReadOnlyList<Visit> visits, DateTime now, TrackerOptions o)
    {
        if (visits.Count == 0) return new(0, null, null, 0, 0, 0, 0, 0);
        var stats = visits.Select(v => VisitStats.From(v, now, o)).ToList();
        var last = visits[^1];
        // A visit with a segment started but not completed is treated as running until now.
        var end = visits.Max(v => v.SegmentStart is not null && !v.Completed ? now : v.EndTime);
        var crawl = stats.Sum(s => s.ActiveMinutes);
        // Wall minutes are never reported below crawl minutes.
        return new(visits.Count, last.BaseZone, last.Difficulty, crawl,
            Math.Max(crawl, (end - visits[0].Start).TotalMinutes),
            stats.Sum(s => s.T5), stats.Sum(s => s.LevelsGained), stats.Sum(s => s.Kills));
    }
}
