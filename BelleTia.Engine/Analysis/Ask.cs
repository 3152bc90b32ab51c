using BelleTia.Engine.Model;
namespace BelleTia.Engine.Analysis;

/// <summary>
/// The merged, comparative reads. Pure.
/// </summary>
public static class Ask
{
    /// <summary>
    /// Minutes one zone switch costs on top of crawling. The exact fare is
    /// untracked, so a round constant, charged both while choosing the path
    /// and in the route's total.
    /// </summary>
    public const double SwitchMinutes = 6;

    /// <summary>
    /// Extra cost for a level answered only by our own data when that data
    /// is inexact or backed by fewer than two crawls.
    /// </summary>
    public const double ThinPenalty = 2.0;

    /// <summary>
    /// The weight of the shared pool in <see cref="MineShare"/>, counted in
    /// visits.
    /// </summary>
    public const double PoolVisits = 1.0;

    /// <summary>
    /// A row has to be backed by this many crawls before it is answered from.
    /// It is not a requirement of the fitted sums; it is a requirement of not
    /// printing a single crawl as an answer.
    /// </summary>
    public const int MinCrawls = 2;

    /// <summary>
    /// A log also has to be long enough to have actually been playing. A crawl
    /// measures levelling; twenty minutes is the shortest one that reflects
    /// that.
    /// </summary>
    public const double MinHours = 20.0 / 60.0;

    /// <summary>
    /// The mine share of a shared space while the shared pool has not caught
    /// up: its visit count over itself plus the pool's unit. Visits rather
    /// than minutes, because a town camp pads minutes and says nothing about
    /// how much of the space is really ours. Saturates, so both halves of a
    /// merge converge on the pooled minutes exactly.
    /// </summary>
    public static double MineShare(int visits) => visits / (visits + PoolVisits);

    /// <summary>
    /// The cheapest path from level from up to to, with one place per level. Each level L is the
    /// step from L to L+1, so to itself is never read.
    /// </summary>
    public static Route Chain(AskData d,
                              int from,
                              int to,
                              bool countMotes,
                              double farmRate,
                              double xpMultiplier = 1.0,
                              AskData? pool = null)
    {
        // A place listed more than once keeps only its first entry. With no pool, every level is
        // answered from our own data alone.
        var mine = d.Places.GroupBy(p => p.Place)
                   .ToDictionary(g => g.Key, g => g.First());
        var theirs = (pool?.Places ?? []).GroupBy(p => p.Place)
                       .ToDictionary(g => g.Key, g => g.First());
        // Clamped to at least 1 so the mote discount below never divides by zero.
        farmRate = Math.Max(1, farmRate);

        // Expected kills per minute, blended by the same share the minutes
        // are, so the mote run can discount for what it reverts on its own.
        double ShareOf(LevelWindow? w, LevelWindow? t)
            => w is null ? 0 : t is null ? 1 :
               MineShare(w.Visits);

        // One level at one place, or null when neither side has a window there. Past that check, w
        // is non-null whenever t is null.
        Step? Cell(string name, int lvl)
        {
            var w = mine.GetValueOrDefault(name)?.Window(lvl);
            var t = theirs.GetValueOrDefault(name)?.Window(lvl);
            if (w is null && t is null) return null;
            double share = ShareOf(w, t);
            // Minutes blend by the visit share. With 3 visits the share is 3/4, so mine 10 and
            // theirs 14 give 0.75*10 + 0.25*14 = 11 before the multiplier.
            var m = (share * (w?.Minutes ?? 0) + (1 - share) * (t?.Minutes ?? 0))
                    * xpMultiplier;
            double t5PerHour = share * (w?.T5PerHour ?? 0) + (1 - share) * (t?.T5PerHour ?? 0);
            // Only a level with no pool window can be thin. mine[name] exists here because w came
            // from it.
            bool thin = t is null && (w!.Exact == false || mine[name].CrawlsAt(lvl) < 2);
            // With motes counted, the minutes shrink by the part the farm would have paid for. 10
            // minutes at 30 T5/h against a farm rate of 60 cost 10*(1-0.5) = 5.
            double cost = (countMotes ? m * (1 - t5PerHour / farmRate) : m)
                          + (thin ? ThinPenalty : 0);
            // Crawls are reported only behind an exact window of our own. Mine and Theirs keep
            // each side's minutes, and are null where that side has none.
            return new Step(lvl, name, m,
                 w is { Exact: true } ? mine[name].CrawlsAt(lvl) : 0, t5PerHour,
                 w?.Last,
                 w is null ? null : w.Minutes * xpMultiplier,
                 t is null ? null : t.Minutes * xpMultiplier,
                 share,
                 cost);
        }

        // Our places come first, then the pool's extras. This order decides which predecessor wins
        // a tie below.
        var zones = mine.Keys
                        .Concat(theirs.Keys.Where(k => !mine.ContainsKey(k)))
                        .ToList();

        var best = new Dictionary<string, (double Cost, List<Step> Path)>();
        var gaps = new List<int>();
        for (int L = from; L < to; L++)
        {
            var open = zones.Where(z => ZoneGates.Open(z, L))
                            .Select(z => Cell(z, L))
                            .OfType<Step>().ToList();
            // A level that no open place covers is recorded as a gap and skipped. best carries
            // over unchanged, so the path resumes past the gap.
            if (open.Count == 0) { gaps.Add(L); continue; }

            var next = new Dictionary<string, (double Cost, List<Step> Path)>();
            foreach (var c in open)
            {
                // Before the first covered level there is nothing to extend, so a cell starts from
                // zero with an empty path.
                double bestCost = best.Count == 0 ? 0 : double.PositiveInfinity;
                var bestPath = new List<Step>();
                foreach (var (prev, s) in best)
                {
                    // Staying in the same place is free. Moving from another place adds
                    // SwitchMinutes.
                    double t = s.Cost + (prev == c.Place ? 0 : SwitchMinutes);
                    // Strict less-than keeps the first predecessor met when costs are equal.
                    if (t < bestCost) { bestCost = t; bestPath = s.Path; }
                }
                // The spread builds a new list, so paths that share a prefix never share a list.
                next[c.Place] = (bestCost + c.Cost, [.. bestPath, c]);
            }
            best = next;
        }

        // Consecutive levels in one place merge into a single leg; until the
        // legs are rounded, T5PerHour and MineShare hold minute-weighted sums.
        var legs = new List<Leg>();
        // best is empty when every level was a gap or from is not below to. The route then has no
        // legs.
        if (best.Count > 0)
            foreach (var c in best.Values.MinBy(s => s.Cost).Path)
            {
                // A step joins the last leg only when it is in the same place and directly follows
                // it. A gap level in between starts a new leg.
                if (legs.Count > 0 && legs[^1].Place == c.Place && legs[^1].To == c.Level)
                {
                    var x = legs[^1];
                    // Mine and Theirs stay summed only while every merged step has that side. One
                    // missing side makes the total null.
                    legs[^1] = new Leg(
                        x.Place, x.From, c.Level + 1,
                        x.Minutes + c.Minutes,
                        Math.Max(x.MaxCrawls, c.Crawls),
                        x.T5PerHour + c.T5PerHour * c.Minutes,
                        Later(x.LastRun, c.Last),
                        x.Mine is null || c.Mine is null ? null : x.Mine + c.Mine,
                        x.Theirs is null || c.Theirs is null ? null : x.Theirs + c.Theirs,
                        x.MineShare + c.Share * c.Minutes);
                }
                else legs.Add(new Leg(c.Place, c.Level, c.Level + 1, c.Minutes, c.Crawls,
                                      c.T5PerHour * c.Minutes, c.Last, c.Mine, c.Theirs,
                                      c.Share * c.Minutes));
            }

        // Every boundary between legs is charged a switch, including one between two legs of the
        // same place split by a gap. Three legs of 40 minutes in all make 40 + 2*6 = 52.
        double minutes = legs.Sum(l => l.Minutes) + Math.Max(0, legs.Count - 1) * SwitchMinutes;
        // Each leg still holds T5 rate times minutes, so dividing by 60 gives its expected T5
        // count. 30 an hour over 20 minutes is 600/60 = 10.
        double t5 = legs.Sum(l => l.T5PerHour / 60);
        return new Route(
            legs.Select(l =>
            {
                // Dividing the weighted sums by the leg's minutes turns them back into averages. A
                // zero-minute leg gets pace 0 and share 1.
                double pace = l.Minutes > 0 ? Math.Round(l.T5PerHour / l.Minutes, 1) : 0;
                return new Leg(l.Place, l.From, l.To, Math.Round(l.Minutes, 1),
                               l.MaxCrawls, pace, l.LastRun,
                               l.Mine is { } a ? Math.Round(a, 1) : null,
                               l.Theirs is { } b ? Math.Round(b, 1) : null,
                               l.Minutes > 0 ? Math.Round(l.MineShare / l.Minutes, 2) : 1);
            }).ToList(),
            Math.Round(minutes, 1), Math.Round(t5, 1), gaps);
    }

    private static DateTime? Later(DateTime? a, DateTime? b)
        => a is null ? b : b is null ? a : a > b ? a : b;

    /// <param name="MineShare">1 if the mine term alone, 0 if the pool
    /// alone, a blend between — the solid/striped split.</param>
    public sealed record Leg(string Place, int From, int To, double Minutes, int MaxCrawls, double T5PerHour,
                      DateTime? LastRun,
                      double? Mine = null, double? Theirs = null,
                      double MineShare = 1.0)
    {
        /// <summary>
        /// To is exclusive, so a leg from 12 to 15 covers three levels.
        /// </summary>
        public int Levels => To - From;
    }
    private sealed record Step(int Level, string Place, double Minutes, int Crawls, double T5PerHour,
                        DateTime? Last, double? Mine, double? Theirs, double Share, double Cost);
    public sealed record Route(IReadOnlyList<Leg> Legs, double Minutes, double T5, IReadOnlyList<int> Gaps);

    /// <summary>
    /// A place that could stand in for the chosen route: whole when it holds
    /// a window at every level of the band, otherwise the part it covers.
    /// </summary>
    public sealed record Alternative(string Place, double Minutes, bool Whole, int From, int To);

    public static List<Alternative> Alternatives(AskData d, int from, int to,
                                                 Route chosen, int take = 3,
                                                 double xpMultiplier = 1.0)
    {
        // to must not be below from, because Enumerable.Range throws on a negative count. An empty
        // band gives no alternatives.
        int span = to - from;
        // Per place: (levels it holds a window for, total minutes),
        // each counted only where it overlaps the band and its zone is open.
        var used = chosen.Legs.Select(l => l.Place).ToHashSet();
        // Only our own places are offered. Each listed entry is scored on its own, duplicates
        // included.
        var cov = d.Places.Select(p =>
        {
            var levels = Enumerable.Range(from, span)
                .Where(L => ZoneGates.Open(p.Place, L)
                            && p.Window(L) is not null)
                .ToList();
            return (p.Place, levels, Minutes: levels.Sum(L => p.Window(L)!.Minutes
                                                        * xpMultiplier));
        }).Where(x => x.levels.Count > 0).ToList();

        // A whole place covers every level of the band. It is left out only when the route is a
        // single leg already in that place. Fewest minutes come first.
        var result = cov.Where(x => x.levels.Count == span && (chosen.Legs.Count != 1 || !used.Contains(x.Place)))
                        .OrderBy(x => x.Minutes).Take(take)
                        .Select(x => new Alternative(x.Place, Math.Round(x.Minutes, 1), true,
                                                     from, to))
                        .ToList();
        // Partial places fill the remaining slots, skipping every place the route uses, with the
        // most levels first. The covered levels need not be contiguous, so From..To can span
        // holes, while Minutes counts only the covered levels.
        result.AddRange(cov.Where(x => x.levels.Count < span && !used.Contains(x.Place))
            .OrderByDescending(x => x.levels.Count).Take(Math.Max(0, take - result.Count))
            .Select(x => new Alternative(x.Place, Math.Round(x.Minutes, 1), false,
                                         x.levels.Min(), x.levels.Max() + 1)));
        return result;
    }

    public sealed record Versus(string Place, int From, int To, int Levels,
                         double Mine, double Theirs, int Visits,
                         double KillsMine, double KillsTheirs)
    {
        // The relative gap of the mine minutes over the theirs minutes;
        // zero where the theirs side has none.
        public double Gap => Theirs > 0 ? Mine / Theirs - 1 : 0;
    }

    /// <summary>
    /// Places both sides actually crawled in the same levels, ranked by the
    /// gap between them. This names the narrow genuine disagreements rather
    /// than applying one log's table to the other's zones.
    /// </summary>
    public static List<Versus> Against(AskData d, AskData pool, int from, int to,
                                       double xpMultiplier = 1.0)
    {
        var theirs = pool.Places.GroupBy(p => p.Place)
                         .ToDictionary(g => g.Key, g => g.First());
        var rows = new List<Versus>();
        foreach (var p in d.Places)
        {
            // A place the pool never saw has nothing to compare against.
            if (!theirs.TryGetValue(p.Place, out var t)) continue;
            double mine = 0, them = 0, km = 0, kt = 0;
            int n = 0, visits = 0;
            // Only levels where the zone is open and both sides hold an
            // exact window are compared.
            int lo = 0, hi = 0;
            bool exact = true;
            for (int L = from; L < to; L++)
            {
                if (!ZoneGates.Open(p.Place, L)) continue;
                var w = p.Window(L);
                if (w is null || !w.Exact) continue;
                var ow = t.Window(L);
                if (ow is null || !ow.Exact) continue;
                mine += w.Minutes;   them += ow.Minutes;
                km += w.KillsPerMinute * w.Minutes;
                kt += ow.KillsPerMinute * ow.Minutes;
                // A single level with no kill count on either side zeroes both kill rates for the
                // whole row.
                exact &= w.KillsPerMinute > 0 && ow.KillsPerMinute > 0;
                // The largest visit count at any compared level, not their sum.
                visits = Math.Max(visits, w.Visits);
                if (n++ == 0) lo = L;
                hi = L;
            }
            // Rows with nothing compared, or backed by fewer than MinCrawls of our own visits, are
            // dropped.
            if (n == 0 || visits < MinCrawls) continue;
            // Minutes are per-level averages. 30 and 24 over three levels give 10 and 8, a gap of
            // 0.25.
            rows.Add(new(p.Place, lo, hi + 1, n,
                         Math.Round(mine / n * xpMultiplier, 1),
                         Math.Round(them / n * xpMultiplier, 1),
                         visits,
                         // Kill rates weighted by minutes; zero unless both
                         // sides counted kills at every compared level
                         exact ? Math.Round(km / mine, 2) : 0,
                         exact ? Math.Round(kt / them, 2) : 0));
        }
        // Largest gap first. Ordinal name order keeps ties stable.
        return [.. rows.OrderByDescending(v => v.Gap)
                       .ThenBy(v => v.Place, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Whether a row is trustworthy enough to answer from: the data is
    /// published, or the row is backed by enough crawls over enough hours.
    /// </summary>
    public static bool Enough(AskData d, BandStat b)
        => d.Published || b.Crawls >= MinCrawls && b.Hours >= MinHours;

    /// <summary>High-level rows are per-band; level comes from the stamp.</summary>
    public static IEnumerable<BandStat> RowsAt(AskData d, int level, bool sincePatch)
    {
        // From level 50 the answer is the "50" band row for each open zone. Below that, it is the
        // level±WindowLevels window.
        if (level >= 50)
            return d.Bands.Where(b => b.Band == AskData.BandOf(level)
                                      && b.SincePatch == sincePatch
                                      && ZoneGates.Open(b.Place, level));
        return d.Near(level, sincePatch);
    }

    /// <summary>
    /// The rows for this level that farm at least one T5 an hour and are
    /// trustworthy enough, best rate first.
    /// </summary>
    public static List<BandStat> Farms(AskData d, int level, bool sincePatch)
        => RowsAt(d, level, sincePatch)
            .Where(b => b.T5PerHour >= 1 && Enough(d, b))
            .OrderByDescending(b => b.T5PerHour).ToList();

    /// <summary>
    /// The crawls behind every row that answers for <paramref name="level"/>,
    /// summed.
    /// </summary>
    public static int FarmCrawls(AskData d, int level, bool sincePatch)
        => RowsAt(d, level, sincePatch).Sum(b => b.Crawls);

    /// <summary>
    /// Always reads the overall rows, never the since-patch ones.
    /// </summary>
    public static List<BandStat> Damage(AskData d, int level)
        => RowsAt(d, level, false)
            .Where(b => b.Dps > 0 && b.T5PerHour >= 1 && Enough(d, b))
            .OrderByDescending(b => b.Dps).ToList();

    /// <summary>
    /// The difficulty comparison the level asks comes from — nearest range,
    /// bigger breakdown on a tie.
    /// </summary>
    public static DifficultyCompare? NearestDifficulty(AskData d, int level)
        => d.Difficulties.OrderBy(c => level >= c.From && level <= c.To ? 0
                        : Math.Min(Math.Abs(level - c.From), Math.Abs(level - c.To)))
            .ThenByDescending(c => c.Columns.Sum(x => x.Crawls)).FirstOrDefault();
}
