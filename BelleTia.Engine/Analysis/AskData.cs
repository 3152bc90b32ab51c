using System;
using System.Collections.Generic;
using System.Linq;
using BelleTia.Engine.Model;

namespace BelleTia.Engine.Analysis;

/// <summary>The command-layer lookup: per-place, per-level expectations from whatever the
/// journal holds, age-weighted. Places closed to a level by <see cref="ZoneGates"/> are left
/// out. A level too thin to read stays empty.</summary>
public sealed class AskData
{
    /// <summary>
    /// A visit's weight halves every HalfLifeDays. One 60 days older than the newest visit weighs
    /// 0.25.
    /// </summary>
    public const double HalfLifeDays = 30;
    public const int WindowLevels = 1;

    /// <summary>The fork both commands share: what the journal has shown overall, and what it
    /// showed since the patch. Independent readings, never blended — one per level, one per band.</summary>
    public required IReadOnlyList<PlaceLevels> Places { get; init; }
    /// <summary>
    /// Empty unless set. From fills it from visits starting on or after the patch.
    /// </summary>
    public IReadOnlyList<PlaceLevels> PlacesSincePatch { get; init; } = Array.Empty<PlaceLevels>();
    public required IReadOnlyList<BandStat> Bands { get; init; }
    /// <summary>One place at a time, what its zone hands out on each difficulty level —
    /// XP, T5, deaths, kills.</summary>
    public required IReadOnlyList<DifficultyCompare> Difficulties { get; init; }
    public int Visits { get; init; }
    /// <summary>
    /// From never sets this, so data it builds is judged by crawls and hours in Ask.Enough.
    /// </summary>
    public bool Published { get; init; }
    /// <summary>The adjustment applied to the active minutes for the server's break schedule —
    /// null when not applied. <see cref="PaceDrift.From"/>.</summary>
    public PaceDrift? Drift { get; init; }

    /// <summary>The level's band. On purpose no higher bands: a 50-column with four visits
    /// would be a number next to numbers built on thousands.</summary>
    public static string BandOf(int level) =>
        level <= 10 ? "1-10" : level <= 20 ? "11-20" : level <= 30 ? "21-30"
        : level <= 40 ? "31-40" : level <= 49 ? "41-49" : "50";

    public static readonly string[] BandNames = { "1-10", "11-20", "21-30", "31-40", "41-49", "50" };

    /// <summary>
    /// Index 0 is level 1, giving 49 entries for levels 1-49.
    /// </summary>
    internal static double[] Row(Func<int, double> f) => Enumerable.Range(1, 49).Select(f).ToArray();

    public static AskData From(IEnumerable<LevelingSegment> visits, DateTime patch, DateTime? now = null,
        double halfLifeDays = HalfLifeDays, int minDifficulties = 2, bool drift = true)
    {
        // Visits under three active minutes are dropped, as are those starting in a closed zone. A
        // visit with no start level is kept.
        var all = visits.Where(v => v.ActiveMinutes >= 3 && (v.LevelStart is not { } ls || ZoneGates.Open(v.Place, ls))).ToList();
        // Unless now is given, weights are relative to the newest visit rather than the clock.
        // With no visits the clock is used.
        var at = now ?? (all.Count > 0 ? all.Max(v => v.Start) : DateTime.Now);
        // A visit dated after at is clamped to weight 1.
        double W(LevelingSegment v) => Math.Pow(0.5, Math.Max(0, (at - v.Start).TotalDays) / halfLifeDays);
        // Rebate the break schedule before weighting
        var paceDrift = drift ? PaceDrift.From(all.Where(v => v.Start <= at)) : null;
        if (paceDrift is not null)
            all = all.Select(v => v with { ActiveMinutes = v.ActiveMinutes * paceDrift.Scale(v.Start, at), UnscaledMinutes = v.PlayedMinutes }).ToList();
        var places = Levels(all, W);
        var patched = Levels(all.Where(v => v.Start >= patch), W);
        var levelled = all.Where(v => v.LevelStart is not null).ToList();
        var bands = new List<BandStat>();
        // The overall pass takes every levelled visit. The since-patch pass takes only those
        // starting on or after the patch.
        foreach (var since in new[] { false, true })
            bands.AddRange(levelled.Where(v => !since || v.Start >= patch)
                .GroupBy(v => (Band: BandOf(v.LevelStart!.Value), v.Place))
                .Select(g => Stat(g.Key.Band, g.Key.Place, since, g.ToList(), W)));
        // One zone and five-level bucket at a time, one column per difficulty
        var difficulties = levelled.Where(v => v.Difficulty is not null && v.LevelStart < 50)
            .GroupBy(v => (v.Zone, From: (v.LevelStart!.Value - 1) / 5 * 5 + 1)).Select(g =>
                new DifficultyCompare(g.Key.Zone, g.Key.From, Math.Min(50, g.Key.From + 4),
                    g.GroupBy(v => v.Difficulty!.Value).OrderBy(x => x.Key).Select(x =>
                    {
                        // Game-hours before this column's rates, like every number below
                        double hours = Math.Max(1.0 / 3600, x.Sum(v => W(v) * v.ActiveMinutes) / 60);
                        double P(Func<LevelingSegment, double> f) => Round(x.Sum(v => W(v) * f(v)) / hours);
                        // Buckets are five levels wide: a visit starting at 12 lands in
                        // (12-1)/5*5+1 = 11, covering 11-15. Columns with no levels gained are
                        // dropped, and a bucket needs minDifficulties columns to be kept.
                        return new DifficultyColumn(x.Key, x.Count(), P(v => v.Levels * v.XpMultiplier), P(v => v.T5), P(v => v.Deaths),
                            Round(x.Sum(v => W(v) * v.Kills) / (hours * 60)), x.Max(v => v.Start));
                    })
                    .Where(c => c.LevelsPerHour > 0).ToList()))
            .Where(c => c.Columns.Count >= minDifficulties).OrderBy(c => c.From).ThenBy(c => c.Zone, StringComparer.Ordinal)
            .ToList();
        return new AskData
        {
            Places = places, PlacesSincePatch = patched, Bands = bands,
            Difficulties = difficulties, Visits = all.Count,
            Drift = paceDrift,
        };
    }

    /// <summary>Per place, per level: what every visit to it handed over while it was
    /// passing through that level — weighted by each level's share of the visit. Minutes per
    /// level come from the active minutes; the played hours from the played minutes. A level
    /// backed by less than 0.3 of a visit's level stays empty.</summary>
    static List<PlaceLevels> Levels(IEnumerable<LevelingSegment> visits, Func<LevelingSegment, double> weight)
    {
        var cells = new Dictionary<string, Cells>();
        // Only visits starting at levels 1-49 with more than 0.05 levels gained are used. This
        // also keeps the division by Levels away from zero.
        foreach (var v in visits.Where(v => v.LevelStart is int ls && ls >= 1 && ls < 50 && v.Levels > 0.05))
        {
            if (!cells.TryGetValue(v.Place, out var c)) cells[v.Place] = c = new Cells();
            double minutesPerLevel = v.ActiveMinutes / v.Levels;
            double left = v.Levels, w = weight(v);
            // A visit is spread over the levels it passed. Starting at 12 with 2.5 levels, it
            // gives 12 and 13 a full share and 14 half. Anything past 49 is dropped.
            for (int L = v.LevelStart!.Value; left > 1e-9 && L < 50; left -= 1, L++)
            {
                // share is the part of the visit's totals credited to this level: 0.4, 0.4 and 0.2
                // in the example, times the weight.
                double f = Math.Min(1, left), share = w * f / v.Levels;
                // Min0 divides out the visit's XP multiplier. MinA keeps the minutes as played and
                // is the denominator of every rate.
                c.Min0[L] += w * f * minutesPerLevel / v.XpMultiplier;
                c.MinA[L] += w * f * minutesPerLevel;
                c.Lv[L] += w * f;
                c.LvRaw[L] += f; // the visits behind the level, undecayed — the evidence line
                c.RawMin[L] += f * v.PlayedMinutes / v.Levels;
                c.T5[L] += share * v.T5; c.High[L] += share * v.HighTierT5; c.Frag[L] += share * v.Fragments;
                c.Deaths[L] += share * v.Deaths; c.Kills[L] += share * v.Kills;
                if (v.Dps > 0) { c.DpsNum[L] += share * v.ActiveMinutes * v.Dps; c.DpsDen[L] += share * v.ActiveMinutes; }
                // Counts each visit touching the level once, whatever its fraction.
                c.N[L]++;
                if (c.Last[L] is not { } last || v.Start > last) c.Last[L] = v.Start;
            }
        }
        // Places come out in ordinal name order. Those with no readable level are dropped.
        return cells.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv =>
        {
            var c = kv.Value;
            // Per game-hour at this level; 0 for a level never played
            double R(double[] x, int L) => c.MinA[L] > 0 ? Math.Round(x[L] / c.MinA[L] * 60, 2) : 0;
            // A level's minutes are the weighted mean Min0 / Lv, kept only with at least 0.3
            // undecayed levels behind it.
            return new PlaceLevels(kv.Key, Enumerable.Range(1, 49).Select(L => c.LvRaw[L] >= 0.3 && c.Lv[L] > 0 ? Math.Round(c.Min0[L] / c.Lv[L], 1) : (double?)null).ToArray(),
                Row(L => c.MinA[L] > 0 ? Math.Round(c.T5[L] / c.MinA[L] * 60, 1) : 0), Enumerable.Range(1, 49).Select(L => c.N[L]).ToArray(),
                Enumerable.Range(1, 49).Select(L => c.Last[L]).ToArray())
            { Extras = new(Row(L => Math.Round(c.RawMin[L] / 60, 3)), Row(L => R(c.High, L)), Row(L => R(c.Frag, L)), Row(L => R(c.Deaths, L)),
                Row(L => c.MinA[L] > 0 ? Math.Round(c.Kills[L] / c.MinA[L], 2) : 0), Row(L => c.DpsDen[L] > 0 ? Math.Round(c.DpsNum[L] / c.DpsDen[L]) : 0)) };
        }).Where(p => p.Minutes.Any(m => m is not null)).ToList();
    }

    /// <summary>The window's label: level±1, clamped to 1-49.</summary>
    public static string WindowOf(int level) => $"{Math.Max(1, level - 1)}-{Math.Min(49, level + 1)}";

    /// <summary>The window(L) lookup: every open place's level±1 reading around level L.
    /// `sincePatch` swaps in the readings taken since the patch.</summary>
    public List<BandStat> Near(int level, bool sincePatch)
    {
        var near = (sincePatch ? PlacesSincePatch : Places).Where(p => ZoneGates.Open(p.Place, level))
            .Select(p => (p, w: p.Window(level, WindowLevels))).Where(x => x.w is not null);
        return near.Select(x =>
        {
            var w = x.w!;
            // Minutes per level become levels per hour, so 12 minutes gives 5.
            return new BandStat(WindowOf(level), x.p.Place, sincePatch, w.Visits, Math.Round(w.Hours ?? 0, 2), Math.Round(60 / w.Minutes, 2),
                Math.Round(w.T5PerHour, 2), Math.Round(w.HighTierPerHour, 2), Math.Round(w.FragmentsPerHour, 2), Math.Round(w.DeathsPerHour, 2),
                Math.Round(w.KillsPerMinute, 2), Math.Round(w.Dps), w.Last ?? DateTime.MinValue) { Exact = w.Exact };
        }).ToList();
    }

    /// <summary>
    /// Crawls and Hours are raw counts; only the rates carry the weights. Dps is the upper median
    /// of the positive readings, so 10, 20, 30, 40 give 30.
    /// </summary>
    static BandStat Stat(string band, string place, bool since, List<LevelingSegment> g, Func<LevelingSegment, double> w)
    {
        // Game-hours carry the weights
        double hours = Math.Max(1.0 / 3600, g.Sum(v => w(v) * v.ActiveMinutes) / 60);
        double R(Func<LevelingSegment, double> f) => Round(g.Sum(v => w(v) * f(v)) / hours);
        var dps = g.Select(v => v.Dps).Where(x => x > 0).Order().ToList();
        return new BandStat(band, place, since, g.Count, Round(g.Sum(v => v.PlayedMinutes) / 60.0),
            R(v => v.Levels * v.XpMultiplier), R(v => v.T5), R(v => v.HighTierT5), R(v => v.Fragments), R(v => v.Deaths),
            Round(g.Sum(v => w(v) * v.Kills) / (hours * 60)), dps.Count > 0 ? Math.Round(dps[dps.Count / 2]) : 0, g.Max(v => v.Start));
    }
    static double Round(double x) => Math.Round(x, 2);

    /// <summary>
    /// Indexed by level directly, so index 0 is never used.
    /// </summary>
    sealed class Cells
    {
        public readonly double[] Min0 = new double[50];
        public readonly double[] MinA = new double[50];
        public readonly double[] Lv = new double[50];
        public readonly double[] LvRaw = new double[50];
        public readonly double[] RawMin = new double[50];
        public readonly double[] T5 = new double[50];
        public readonly double[] High = new double[50];
        public readonly double[] Frag = new double[50];
        public readonly double[] Deaths = new double[50];
        public readonly double[] Kills = new double[50];
        public readonly double[] DpsNum = new double[50];
        public readonly double[] DpsDen = new double[50];
        public readonly int[] N = new int[50];
        public readonly DateTime?[] Last = new DateTime?[50];
    }
}
