using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Analysis;

/// <summary>Pace of each relevel against the player's other relevels of the same trio. Rates are
/// compared only within the same base zone, difficulty and 5-level band. Solo levels per hour is
/// used first, kills per hour as the fallback. Also lists the largest detours in finished
/// relevels, measured against the hours those relevels usually spent on the same levels.</summary>
public static class RelevelPaces
{
    /// <summary>
    /// J is the index into the start-ordered journeys, not a journey id.
    /// </summary>
    private sealed record Row(int J, (string Base, int? Diff, int Band) Cell,
                              double Minutes, double Lph, double Kph, double Party, Visit V);

    // Party ratio below which a row counts as solo, and from which it counts as grouped.
    private const double SoloBelow = 0.25;
    /// <summary>
    /// A party share from 0.25 up to under 0.5 is neither solo nor grouped. Such a row is left out
    /// of the solo reference and out of the grouped share.
    /// </summary>
    private const double GroupedFrom = 0.5;

    // Prior weight, in hours, pulling a relevel's pace back toward 1.
    private const double PriorHours = 2.0;

    public static RelevelPaceResult Build(IReadOnlyList<Visit> visits, IReadOnlyList<Journey> journeys,
                                          EngineState s, TrackerOptions o,
                                          IReadOnlyDictionary<string, (int Kills, int Party)> party)
        => Build(PlayFacts.From(visits, s, party: party), journeys, o);

    public static RelevelPaceResult Build(PlayFacts play, IReadOnlyList<Journey> journeys, TrackerOptions o)
    {
        var cap = o.LevelCap;
        var pairs = play.Pairs;
        // Start order fixes both the row indices and the relevel number, which is i + 1.
        var ordered = journeys.OrderBy(j => j.Start).ToList();

        var rows = new List<Row>();
        var crawlsOf = new List<List<Visit>>(); // each relevel's own crawl, for the detour balance
        for (var i = 0; i < ordered.Count; i++)
        {
            var j = ordered[i];
            var xp = Planner.XpMultiplier(j.Rank);
            var crawl = new List<Visit>();
            foreach (Visit z in play.Visits)
            {
                // Only closed visits with a known difficulty and level below the cap, starting
                // within the journey (inclusive), are counted.
                if (!z.Closed || z.Difficulty is not int d || z.LevelStart is not int lvl ||
                    lvl >= cap || z.Start < j.Start || z.Start > j.End) continue;
                var zTrio = pairs.GetValueOrDefault(z.Id).Trio;
                if (zTrio == null || ClassNames.TrioKey(zTrio) != j.TrioKey) continue;
                // Added before the five-minute check, so detour hours also see short visits.
                crawl.Add(z);
                var stats = VisitStats.From(z, z.EndTime, o);
                if (stats.ActiveMinutes < 5) continue;
                var (zKills, zParty) = play.Party(z.Id);
                // The band is integer division, so levels 1–5 are band 0. Levels per hour are
                // scaled by the rank's XP multiplier so different ranks compare.
                rows.Add(new Row(i, (z.BaseZone, d, (lvl - 1) / 5), stats.ActiveMinutes,
                                 stats.LevelsPerHour * xp, z.Kills / (stats.ActiveMinutes / 60.0),
                                 zKills > 0 ? zParty / (double)zKills : 0, z));
            }
            crawlsOf.Add(crawl);
        }

        // Reference rates: solo rows by levels per hour, all rows by kills per hour.
        var soloRef = LikeForLike(rows.Where(r => r.Party < SoloBelow), r => r.Lph);
        var killsRef = LikeForLike(rows, r => r.Kph);
        var result = new List<TrioPace>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var j = ordered[i];
            var mine = rows.Where(r => r.J == i).ToList();
            var mins = mine.Sum(r => r.Minutes);
            var groupedShare = mins > 0
                ? mine.Where(r => r.Party >= GroupedFrom).Sum(r => r.Minutes) / mins : 0.0;

            // The solo rate when it has at least an hour behind it, else the kills rate from half
            // an hour; otherwise no pace.
            double? pace; string basis; double weight;
            if (soloRef.TryGetValue(i, out var s) && s.Hours >= 1)
            {
                pace = s.Rate; weight = s.Hours; basis = "solo";
            }
            else if (killsRef.TryGetValue(i, out var g) && g.Hours >= 0.5)
            {
                pace = g.Rate; weight = g.Hours; basis = "kills";
            }
            else { pace = null; weight = 0; basis = "none"; }
            // Example: a pace of 1.3 over 2 hours becomes 1 + 0.3 × 2 / 4 = 1.15.
            if (pace is { } p) pace = 1 + (p - 1) * weight / (weight + PriorHours); // pulled back toward 1

            result.Add(new TrioPace(j.Trio, j.TrioKey,
                                    pace is { } ? Math.Round(pace.Value, 2, MidpointRounding.AwayFromZero) : null,
                                    basis, Math.Round(weight, 2), Math.Round(groupedShare, 2),
                                    j.Deaths, j.Done, j.ActiveHours, j.Rank, i + 1));
        }
        return new RelevelPaceResult(result, Detours(ordered, result, crawlsOf, o));
    }

    public static string PaceWords(double pace)
    {
        // Example: a pace of 0.874 gives 12.6, which rounds to 13, so "13% slower than your
        // usual".
        var pct = (int)Math.Round(Math.Abs(pace - 1) * 100, MidpointRounding.AwayFromZero);
        return pct == 0 ? "at your usual pace" : $"{pct}% {(pace > 1 ? "faster" : "slower")} than your usual";
    }

    // Per relevel: the minutes-weighted geometric mean of its rate against the median rate of
    // each zone/difficulty/band cell it shares with at least one other relevel, and its hours there.
    private static Dictionary<int, (double Rate, double Hours)> LikeForLike(
        IEnumerable<Row> rows, Func<Row, double> metric)
    {
        var totals = new Dictionary<int, (double Mine, double Weighted)>();
        foreach (var byZone in rows.GroupBy(r => r.Cell))
        {
            // Each relevel's minutes-weighted rate in the cell. Rates of zero or less are dropped
            // because the log below needs a positive value.
            var cells = byZone.GroupBy(r => r.J)
                .Select(x => (J: x.Key, Rate: x.Sum(r => metric(r) * r.Minutes) / x.Sum(r => r.Minutes),
                              Mine: x.Sum(r => r.Minutes)))
                .Where(x => x.Rate > 0).ToList();
            // A cell played by only one relevel has nothing to compare against.
            if (cells.Count < 2) continue;
            var median = RouteAnalysis.Median(cells.Select(x => x.Rate));
            foreach (var (jLocal, rate, mine) in cells)
            {
                var prev = totals.GetValueOrDefault(jLocal);
                // Minutes times the log ratio accumulate, and exp of their mean gives a geometric
                // mean. Example: 60 minutes at 1.2× the median and 60 at 0.8× give sqrt(0.96),
                // about 0.98.
                totals[jLocal] = (prev.Mine + mine, prev.Weighted + mine * Math.Log(rate / median));
            }
        }
        return totals.ToDictionary(x => x.Key,
                                   x => (Rate: Math.Exp(x.Value.Weighted / x.Value.Mine),
                                         Hours: x.Value.Mine / 60.0));
    }

    // Crawl legs in finished relevels that took at least a quarter hour longer than the finished
    // relevels usually spend on those levels; the three largest.
    private static List<RelevelDetour> Detours(List<Journey> ordered, List<TrioPace> paces,
                                               List<List<Visit>> crawlsOf, TrackerOptions o)
    {
        var solved = Enumerable.Range(0, ordered.Count).Where(i => ordered[i].Done).ToList();
        // With fewer than two finished relevels there is no usual to compare against.
        if (solved.Count < 2) return new List<RelevelDetour>();
        var cap = o.LevelCap;
        // Usual hours per level from finished relevels only. NaN marks a level with no reading.
        var bands = Journeys.HoursPerLevel(solved.SelectMany(i => crawlsOf[i]), o);
        var rows = new List<RelevelDetour>();
        foreach (var idx in solved)
            foreach (var leg in ordered[idx].Route)
            {
                // Only crawl legs spanning two or more levels are checked.
                if (leg.Kind != "crawl" || leg.LevelFrom is not int lo || leg.LevelTo is not int hi ||
                    hi - lo < 2) continue;
                double here = 0; var covered = true;
                for (var l = lo; l < hi && l < cap; l++)
                {
                    // A single unread level in the leg skips it, rather than understating the
                    // usual hours.
                    if (double.IsNaN(bands[l])) { covered = false; break; }
                    here += bands[l];
                }
                if (!covered || here <= 0) continue;
                var over = leg.ActiveMinutes / 60.0 - here;
                // Legs at most 15 minutes over the usual are not listed.
                if (over < 0.25) continue;
                rows.Add(new RelevelDetour($"{leg.Label} at {lo}–{hi}", Math.Round(over, 1),
                    $"{ordered[idx].Trio}, relevel {paces[idx].Number}: {leg.LevelsPerHour:0.0} Lv/h there, " +
                    $"against {(hi - lo) / here:0.0} usual for those levels"));
            }
        return rows.OrderByDescending(d => d.Hours).Take(3).ToList();
    }
}
