namespace BelleTia.Engine.Analysis;
using System.Linq;
using BelleTia.Engine.Community;

/// <summary>
/// How fast this run is going. Kills per active minute now are measured against
/// the same runs at this place near this level. The experience each kill brings is
/// measured against what this place usually gives.
///
/// Expected experience comes from a line fit in log space through this place's
/// runs. A long run climbs through higher levels than a short one, so runs are
/// placed by the middle of their level span rather than averaged. The run's
/// experience multiplier is divided out of the expectation.
/// </summary>
public sealed record RunPace(
    string Verdict,                     // "pace" | "fast" | "slow" | "early" | "none"
    double? KillSpeed,                  // kills per active minute now, relative to the usual
    double? UsualKillsPerMinute,        // what the same runs here usually do
    int Runs,
    double Band,                        // the bar, e.g. 0.15 — shown, so it can be read
    double? XpPerKill,                  // experience per kill, great hunts included
    double? ExpectedXpPerKill,          // what this place usually gives for this stretch
    string? Xp,                         // "normal" | "high" | "low" | null
    double? ExpectedLevelsPerHour)      // usual kill speed times expected experience per kill
{
    public const int MinPlayers = 3;
    /// <summary>
    /// Fewer than 3 peer runs gives no kill verdict, and fewer than 3 fitted runs gives no
    /// expectation.
    /// </summary>
    public const int MinRuns = 3;
    /// <summary>
    /// The wide bar applies with under 5 peers, the narrow one with 5 or more.
    /// </summary>
    public const double WideBand = 0.18;
    public const double NarrowBand = 0.15;
    public const double XpBand = 0.15;  // within 15% of the fit reads "normal"
    public const double MinMinutes = 6; // a kill or three in a half-minute say nothing
    /// <summary>
    /// History runs need 15 kills; the run being judged needs only 8 (see Early).
    /// </summary>
    public const int MinKills = 15;

    /// <summary>What other players do at this place and level, when known.</summary>
    public OthersHere? Others { get; init; }

    /// <summary>
    /// A run too short to judge: fewer than six active minutes or fewer than
    /// eight kills.
    /// </summary>
    public static bool Early(LevelingSegment run)
        => run.PlayedMinutes < MinMinutes || run.Kills < 8;

    /// <summary>
    /// Judges one run against the comparable runs in its history. Open-world
    /// segments are left out of the comparison.
    /// </summary>
    public static RunPace For(LevelingSegment run, IEnumerable<LevelingSegment> history)
        => Judge(run, history) with { XpMultiplier = run.XpMultiplier };

    /// <summary>This run's detected multiplier — shown beside the verdict only when not 1.</summary>
    public double XpMultiplier { get; init; } = 1.0;

    static RunPace Judge(LevelingSegment run, IEnumerable<LevelingSegment> history)
    {
        // Comparable runs share place and grouped state, are not open world, have a known start
        // level and at least 6 minutes and 15 kills. The run itself is excluded by visit id when
        // it has one, and always by start time.
        var same = history.Where(h =>
            h.Type != "open world" && h.Place == run.Place && h.Grouped == run.Grouped
            && h.LevelStart is not null && h.PlayedMinutes >= MinMinutes && h.Kills >= MinKills
            && (run.VisitId is null || h.VisitId != run.VisitId) && h.Start != run.Start).ToList();

        // 100 × KillLevels per kill: KillLevels 1.5 over 50 kills gives 3.0.
        double? xp = run.Kills >= 8 && run.KillLevels > 0 ? 100.0 * run.KillLevels / run.Kills : null;
        double? expected = ExpectedXp(same, run);
        // With an expectation of 2.0, below 1.7 reads "low" and above 2.3 "high".
        string? xpRead = xp is { } x && expected is { } e
            ? (x < e * (1 - XpBand) ? "low" : x > e * (1 + XpBand) ? "high" : "normal") : null;

        // Peers start within 2 levels of this run. A run with no start level has no peers and gets
        // "none".
        var peers = same.Where(h => run.LevelStart is { } start && Math.Abs(h.LevelStart!.Value - start) <= 2).ToList();
        double band = peers.Count >= 5 ? NarrowBand : WideBand;
        double? typical = peers.Count < MinRuns ? null
            : RouteAnalysis.Median(peers.Select(h => h.Kills / h.PlayedMinutes));

        // Kills/min × experience per kill × 60 / 100: 4 kills/min at 2.0 gives 4.8 levels an hour.
        double? usual = typical is { } t && expected is { } es ? t * es * 60 / 100 : null;
        // "none" is checked before "early", so an early run still reports the usual kill speed.
        if (typical is null) return new RunPace("none", null, null, peers.Count, band, xp, expected, xpRead, usual);
        if (Early(run)) return new RunPace("early", null, typical, peers.Count, band, xp, expected, xpRead, usual);

        double kills = run.Kills / run.PlayedMinutes;
        double pace = kills / typical.Value;
        // With a 0.15 bar, pace 0.8 is "slow", 1.2 "fast", and 0.9 "pace".
        string verdict = pace < 1 - band ? "slow" : pace > 1 + band ? "fast" : "pace";

        return new RunPace(verdict, pace, typical, peers.Count, band, xp, expected, xpRead, usual);
    }

    /// <summary>
    /// The slope used when a place's runs don't show their own: experience per
    /// kill falling about 8% a level, in log space.
    /// </summary>
    public static readonly double TypicalSlope = Math.Log(0.92);

    /// <summary>
    /// What this place has been giving per kill over this run's stretch of levels.
    /// Fit in log space: log(xp) = intercept + slope×level, through the middle level
    /// of each comparable run, with each run's multiplier applied.
    /// </summary>
    public static double? ExpectedXp(IReadOnlyList<LevelingSegment> same, LevelingSegment run)
    {
        if (run.LevelStart is not { } start) return null;
        // each run is one point: its middle level and the log of its kill experience
        var runs = same.Where(h => h.KillLevels > 0).Select(h => (
            level: h.LevelStart!.Value + h.Levels / 2.0,
            log: Math.Log(100.0 * h.KillLevels / h.Kills * h.XpMultiplier))).ToList();
        // Runs with no kill experience are not points. Fewer than 3 points gives no fit.
        if (runs.Count < MinRuns) return null;

        // only read the line near the levels the data covers
        double middle = start + Math.Max(0, run.Levels) / 2;
        // The line is read at most 2 levels beyond the span of the points' middle levels.
        if (middle < runs.Min(p => p.level) - 2 || middle > runs.Max(p => p.level) + 2) return null;

        // least squares for the place's own slope when the runs span enough levels,
        // clamped to a sane range
        double mx = runs.Average(p => p.level), my = runs.Average(p => p.log), slope = TypicalSlope;
        // A span of 3+ levels keeps sxx above zero below.
        if (runs.Count >= 4 && runs.Max(p => p.level) - runs.Min(p => p.level) >= 3)
        {
            double sxx = runs.Sum(p => (p.level - mx) * (p.level - mx));
            // Clamped between 20% falling and 5% rising per level.
            slope = Math.Clamp(runs.Sum(p => (p.level - mx) * (p.log - my)) / sxx,
                Math.Log(0.8), Math.Log(1.05));
        }
        // Each point was scaled by its own run's multiplier, and this run's is divided out. For
        // example, with a mean of 2.0, slope ln 0.92 and one level above the mean, the fit gives
        // 1.84; a multiplier of 2 halves that to 0.92.
        return Math.Exp(my + slope * (middle - mx)) / run.XpMultiplier;
    }
}
