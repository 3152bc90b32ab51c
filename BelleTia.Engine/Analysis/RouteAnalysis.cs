namespace BelleTia.Engine.Analysis;

using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;

/// <summary>Where this character tends to level from.</summary>
public sealed record RouteOption(string Zone, int? Difficulty, int Crawls, double LevelsPerHour,
    double T5PerHour, double KillsPerMinute, double? Cost, IReadOnlyList<string> Trios,
    int LevelFrom, int LevelTo, double HighTierPerHour);

/// <summary>How the current crawl compares to this character's usual there.</summary>
public sealed record PaceCheck(int Samples, double? UsualLevelsPerHour, double? UsualT5PerHour, double? UsualKillsPerMinute,
    double? UsualPercentPerKill, string Verdict, string Text, double? UsualHighTierPerHour)
{
    /// <summary>This run judged against its own history, when leveling.</summary>
    public RunPace? Run { get; init; }
    /// <summary>Whether a clearly faster open place stands beside this one.</summary>
    public PlaceCheck? Place { get; init; }
}

/// <summary>Personal aggregation: where do YOUR characters level or farm, and what is it worth.</summary>
public static class RouteAnalysis
{
    /// <summary>The live tier's start: crawls before this date ran a different farm.</summary>
    public static readonly DateTime FarmPatch = new(2026, 11, 10, 12, 0, 0);

    /// <summary>Level bands, low sections to high.</summary>
    public static IReadOnlyList<LevelBand> Bands(int cap) =>
    [
        new(1, 10), new(11, 19), new(20, 25), new(26, 33), new(34, 39), new(40, 45), new(46, cap - 1),
    ];

    /// <summary>Which band a level falls into (caps roll into the top band).</summary>
    public static LevelBand BandFor(int level, int cap) =>
        Bands(cap).FirstOrDefault(b => level >= b.Low && level <= b.High) ?? new(cap, cap);

    /// <summary>For route analysis at all: closed, has a difficulty, lasted at least 5 min, and
    /// has 5+ kills or, at the cap, some motes or fragments; pre-nerf Denon's crawls are excluded.</summary>
    public static bool Usable(Visit v) => Usable(v, 50);

    /// <summary>As <see cref="Usable(Visit)"/>, with this character's own level cap.</summary>
    public static bool Usable(Visit v, int cap) =>
        v.Difficulty is not null && v.Closed && v.CrawlSeconds(v.EndTime) >= 300 &&
        (v.Kills >= 5 || ((v.LevelStart ?? 0) >= cap && v.Loot.MoteCount + v.Loot.FragmentCount > 0)) &&
        !PreNerfDdd(v);

    /// <summary>Is this ability Denon's Desperate Dirge.</summary>
    public static bool IsDdd(string ability) =>
        ability.StartsWith("Denon's Desperate Dirge", StringComparison.OrdinalIgnoreCase) ||
        ability.StartsWith("Denon`s Desperate Dirge", StringComparison.OrdinalIgnoreCase);

    /// <summary>Denon's share of the crawl's total damage.</summary>
    public static double DddShare(Visit v) =>
        v.Damage.Total <= 0 ? 0 :
            (double)v.Damage.ByAbility.Where(kv => IsDdd(kv.Key)).Sum(kv => kv.Value) / v.Damage.Total;

    /// <summary>A pre-nerf crawl that also rang Denon's (at least half the crawl's damage) ran a
    /// different farm: kept out of the rates and baseline.</summary>
    public static bool PreNerfDdd(Visit v) => v.Start < FarmPatch && DddShare(v) >= 0.5;

    /// <summary>When these characters were last reincarnated (the start of the current era),
    /// or null if none of them has been reincarnated since importing.</summary>
    public static DateTime? EraStart(EngineState s) =>
        s.Roster.Classes.Values.Concat(s.Roster.Races.Values).Select(i => i.Reincarnated)
            .Where(t => t is not null).ToArray() is { Length: > 0 } eras ? eras.Min() : null;

    /// <summary>Where this character tends to level from, best options first.</summary>
    public static List<RouteOption> LevelingOptions(IEnumerable<Visit> visits, int low, int high,
        TrackerOptions o, DateTime? since, string? trioKey = null) =>
            Rank(Group(visits.Where(v => Usable(v) && (since is null || v.Start >= since) &&
                v.LevelStart is { } l && l >= low && l <= high && l < o.LevelCap &&
                v.LevelsGained > 0 && (trioKey is null || (v.Trio is { } t && ClassNames.TrioKey(t) == trioKey))), o, true), o.Goal, true);

    /// <summary>Where this character tends to farm T5, best options first.</summary>
    public static List<RouteOption> FarmingOptions(IEnumerable<Visit> visits, TrackerOptions o,
        DateTime? since) => Rank(Group(visits.Where(v => Usable(v, o.LevelCap) && (since is null || v.Start >= since) &&
            (v.LevelStart ?? 0) >= o.LevelCap), o, false), o.Goal, false);

    /// <summary>Rank options for the player's goal.</summary>
    public static List<RouteOption> Rank(IEnumerable<RouteOption> options, string goal,
        bool leveling) => (goal switch
        {
            "speed" when leveling => options.OrderByDescending(x => x.LevelsPerHour),
            "rare" => options.OrderByDescending(x => x.HighTierPerHour).ThenByDescending(x => x.T5PerHour),
            "motes" => options.OrderByDescending(x => x.T5PerHour),
            _ => leveling
                ? options.OrderBy(x => x.Cost ?? double.MaxValue)
                : options.OrderByDescending(x => x.T5PerHour),
        }).ThenByDescending(x => x.Crawls).ToList();

    /// <summary>
    /// Builds one option per (base zone, difficulty). Rates are medians of per-crawl stats, so a
    /// single freak crawl cannot drag an option up or down.
    /// </summary>
    private static List<RouteOption> Group(IEnumerable<Visit> pool, TrackerOptions o, bool leveling)
    {
        List<RouteOption> result = [];
        foreach (var g in pool.GroupBy(v => (v.BaseZone, v.Difficulty)))
        {
            // Crawls under 3 active minutes are dropped from the rates and from Crawls. A group
            // left with none yields no option at all.
            var stats = g.Select(v => VisitStats.From(v, v.EndTime, o)).Where(s => s.ActiveMinutes >= 3).ToList();
            if (stats.Count == 0) continue;
            var cph = Median(stats.Select(s => s.LevelsPerHour));
            var tph = Median(stats.Select(s => s.T5PerHour));
            var kpm = Median(stats.Select(s => s.KillsPerMinute));
            // The 3-minute filter above keeps ActiveMinutes nonzero here.
            var highTierPerHour = Median(stats.Select(s => s.HighTierT5 * 60 / s.ActiveMinutes));
            // Cost is the T5 given up per level gained: farm rate 300, leveling 60 T5/h at 4 Lv/h
            // gives (300 - 60) / 4 = 60. It goes negative when leveling out-earns the farm rate.
            // Below 0.05 Lv/h it stays null, and Rank sorts null last.
            double? cost = leveling && cph > 0.05 ? (o.FarmRate - tph) / cph : null;
            // Trios and the level range come from every visit in the group, including those
            // dropped for short active time.
            var trios = g.Where(v => v.Trio is not null).Select(v => v.Trio!).Distinct().ToList();
            var levels = g.Where(v => v.LevelStart is not null).Select(v => v.LevelStart!.Value).ToList();
            // LevelFrom and LevelTo read 0 when no visit in the group has a start level.
            result.Add(new(g.Key.BaseZone, g.Key.Difficulty, stats.Count, cph, tph, kpm, cost,
                trios, levels.Count > 0 ? levels.Min() : 0, levels.Count > 0 ? levels.Max() : 0, highTierPerHour));
        }
        return result;
    }

    /// <summary>Farm rate on this character at the cap, since the live tier began and before it
    /// (never mixes the two).</summary>
    public static FarmRateInfo FarmRates(IEnumerable<Visit> visits, TrackerOptions o)
    {
        // A null LevelStart compares false here, so visits of unknown level never count as
        // farming.
        var farmable = visits.Where(v => Usable(v, o.LevelCap) && v.LevelStart >= o.LevelCap).ToList();
        (int Crawls, double? Usual, double? Best, string? BestZone, int BestCrawls) Stats(IEnumerable<Visit> vs)
        {
            var list = vs.Select(v => (V: v, S: VisitStats.From(v, v.EndTime, o)))
                .Where(x => x.S.ActiveMinutes >= 3).ToList();
            if (list.Count == 0) return (0, null, null, null, 0);
            // Only a zone with 3+ qualifying crawls can be "best". The label drops a leading "The
            // " and adds the difficulty, e.g. "The Mines" at 4 becomes "Mines D4".
            var best = list.GroupBy(x => (x.V.BaseZone, x.V.Difficulty))
                .Where(g => g.Count() >= 3)
                .Select(g => (Zone: (g.Key.BaseZone.StartsWith("The ") ? g.Key.BaseZone.Substring(4) : g.Key.BaseZone) +
                        (g.Key.Difficulty is { } d ? $" D{d}" : ""),
                    Rate: Median(g.Select(x => x.S.T5PerHour)), Count: g.Count()))
                .OrderByDescending(z => z.Rate)
                .FirstOrDefault();
            // With no zone at 3+ crawls, FirstOrDefault yields the default tuple with a null Zone,
            // and Best stays null.
            return (list.Count, Median(list.Select(x => x.S.T5PerHour)),
                best.Zone is null ? default(double?) : best.Rate, best.Zone, best.Count);
        }
        // Split at FarmPatch so the two farms' rates never blend.
        var current = Stats(farmable.Where(v => v.Start >= FarmPatch));
        var pre = Stats(farmable.Where(v => v.Start < FarmPatch));
        return new(FarmPatch, current.Crawls, current.Usual, current.Best, current.BestZone, current.BestCrawls,
            pre.Crawls, pre.Usual, pre.Best, pre.BestZone);
    }

    /// <summary>The farm rate the recommender uses for estimates: per the chosen mode (usual = your
    /// median, best = your best zone with 3+ crawls), falling back to your set rate with too few crawls.</summary>
    public static double EffectiveFarmRate(FarmRateInfo info, TrackerOptions o) => FarmSource(info, o).Rate;

    /// <summary>Which farm rate wins for estimates and where it came from.</summary>
    public static FarmRateSource FarmSource(FarmRateInfo info, TrackerOptions o)
    {
        // Order matters: manual always wins. Any mode but "usual" then takes the best zone when
        // one exists. After that comes the overall median at 3+ crawls, and last the set rate,
        // flagged as a fallback.
        if (o.FarmRateMode == "manual")
            return new("set", o.FarmRateManual, null, 0, false);
        if (o.FarmRateMode != "usual" && info.Best is { } b)
            return new("best", b, info.BestZone, info.BestCrawls, false);
        if (info.Crawls >= 3 && info.Usual is { } u)
            return new("usual", u, null, info.Crawls, false);
        // Reads "default" only while the set rate is within 0.001 of the built-in default.
        return new(Math.Abs(o.FarmRateManual - TrackerOptions.DefaultFarmRate) > 0.001 ? "set" : "default", o.FarmRateManual, null, info.Crawls, true);
    }

    /// <summary>Pace so far this crawl vs your usual here, to offer a reroll when pace is off.</summary>
    public static PaceCheck Pace(IEnumerable<Visit> history, Visit current, VisitStats now,
        bool farming, TrackerOptions o)
    {
        var level = current.LevelStart ?? 0;
        // Comparable crawls exclude the current one and must share zone and difficulty. Farming
        // means at the cap. Leveling means starting within the spread of this level and gaining at
        // least one level.
        List<Visit> Pool(int spread) => history.Where(v => Usable(v, o.LevelCap) && v.Id != current.Id &&
            v.BaseZone == current.BaseZone && v.Difficulty == current.Difficulty &&
            (farming ? (v.LevelStart ?? 0) >= o.LevelCap
                     : v.LevelStart is { } l && Math.Abs(l - level) <= spread && v.LevelsGained > 0)).ToList();
        var pool = Pool(2);
        // Fewer than 3 within ±2 levels widens the search to ±4.
        if (pool.Count < 3) pool = Pool(4);
        if (pool.Count < 2)
            return new(pool.Count, null, null, null, null, "none",
                "No past crawls here at this level yet: this one sets your baseline.", null);
        // Unlike Group, no active-minutes floor applies here, so the high-tier median below skips
        // zero-minute crawls itself.
        var stats = pool.Select(v => VisitStats.From(v, v.EndTime, o)).ToList();
        var cph = Median(stats.Select(s => s.LevelsPerHour));
        var tph = Median(stats.Select(s => s.T5PerHour));
        var kpm = Median(stats.Select(s => s.KillsPerMinute));
        // Percent of a level per kill, from crawls with kills only, so no division by zero.
        var kpct = Median(pool.Where(v => v.Kills > 0).Select(v => v.KillPercent / v.Kills));
        var highTierPerHour = Median(stats.Where(s => s.ActiveMinutes > 0).Select(s => s.HighTierT5 * 60 / s.ActiveMinutes));
        var sample = new PaceCheck(pool.Count, cph, tph, kpm, kpct, "none", "", highTierPerHour);
        // Too early to judge: spawn timers, first kills.
        if (now.ActiveMinutes < 6 || (!farming && now.Kills < 8))
            return sample with
            {
                Verdict = "early",
                Text = farming
                    ? $"Your usual here: {tph:0} T5-eq/h ({pool.Count} crawls)."
                    : $"Your usual here: {cph:0.0} Lv/h, {tph:0} T5-eq/h ({pool.Count} crawls).",
            };
        // Farming is judged on T5-eq/h, leveling on Lv/h.
        var nowEff = farming ? now.T5PerHour : now.LevelsPerHour;
        var baseEff = farming ? tph : cph;
        // A zero baseline would make the ratio infinite or NaN, so no verdict is given.
        if (baseEff <= 0) return sample with { Verdict = "none", Text = "" };
        var ratio = nowEff / baseEff;
        var unit = farming ? "T5-eq/h" : "Lv/h";
        var usual = farming ? $"{baseEff:0}" : $"{baseEff:0.0}";
        // Bands by ratio: 1.1+ ahead, 0.9+ on pace, 0.75+ "ok", else "slow". At 0.8 the text reads
        // "20% below".
        if (ratio >= 0.9)
            return sample with
            {
                Verdict = "good",
                Text = $"{(ratio >= 1.1 ? "Ahead of" : "On")} pace · your usual here {usual} {unit}",
            };
        // Why is it slow? Kill rate vs XP per kill separates slow fights from lower-value mobs.
        List<string> reasons = [];
        // A reason is named only at 15% or more below the usual.
        if (kpm > 0 && now.KillsPerMinute < kpm * 0.85)
            reasons.Add($"fewer kills ({now.KillsPerMinute:0.0}/min vs {kpm:0.0})");
        var nowPct = current.Kills > 0 ? current.KillPercent / current.Kills : 0;
        // XP per kill is checked only when leveling. Farming at the cap gains no levels.
        if (!farming && kpct > 0 && nowPct < kpct * 0.85)
            reasons.Add($"less XP per kill ({nowPct:0.00}% vs {kpct:0.00}%): mobs may be conning low");
        if (now.IdleMinutes >= 3) reasons.Add($"{now.IdleMinutes:0} min idle");
        var why = reasons.Count > 0 ? ": " + string.Join(", ", reasons) : "";
        return sample with
        {
            Verdict = ratio >= 0.75 ? "ok" : "slow",
            Text = $"{(1 - ratio) * 100:0}% below your usual {usual} {unit}{why}",
        };
    }

    /// <summary>Median of values (0 if empty).</summary>
    public static double Median(IEnumerable<double> xs)
    {
        // NaN is dropped, infinities are kept. {3, 1, NaN, 2} gives 2; {1, 2, 3, 4} gives 2.5.
        var a = xs.Where(x => !double.IsNaN(x)).Order().ToArray();
        if (a.Length == 0) return 0;
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2;
    }
}
