using BelleTia.Engine.Model;

namespace BelleTia.Engine.Tracking;

// One row of flattened numbers for the advice line. Rates are over active time (idle
// excluded). KillLevels/RewardLevels are the kill and reward percentages expressed in levels.
//
// FightDps is damage per second of actual combat, and Top is the six abilities with the most
// damage, for finding a proc that's quietly carrying the run.
public sealed record VisitStats(string Id, DateTime Start, string Zone, string BaseZone,
    int? Difficulty, string Trio, string Race, int? LevelStart, int? LevelEnd, string State,
    double Minutes, double IdleMinutes, double ActiveMinutes, double? ResetMinutes,
    double KillLevels, double RewardLevels, bool RewardSizing, bool RewardEstimated,
    double LevelsPerHour,
    double T5, double MoteT5, double FragmentT5, double ChestT5, double HighTierT5,
    double T5PerHour, double MotesOnlyPerHour, int Motes, int Fragments, string Tiers,
    int Kills, double KillsPerMinute, double? MedianKillSeconds, int Deaths,
    long Damage, double Dps, double FightDps,
    IReadOnlyList<KeyValuePair<string, long>> TopAbilities,
    bool Completed, bool Refunded,
    DateTime End)
{
    // Levels gained over the visit, from both sources.
    public double LevelsGained => KillLevels + RewardLevels;

    public string? TrioSource { get; init; }

    // Plain-English lines for the UI: the pace, the XP verdict and the place verdict.
    public string? Pace { get; init; }
    public double? KillSpeed { get; init; }
    public string? XpVerdict { get; init; }
    public string? PlaceVerdict { get; init; }
    public string? BetterPlace { get; init; }

    // 'now' is passed in rather than read inside because an in-progress visit's times run up to it.
    public static VisitStats From(Visit v, DateTime now, TrackerOptions o,
        bool isCurrent = false)
    {
        var crawlSeconds = v.CrawlSeconds(now);
        var minutes = crawlSeconds / 60.0;
        var idle = v.IdleSeconds(o.IdleThresholdSeconds, now) / 60.0;
        // Clamped so that idle time exceeding the wall time never yields negative active minutes.
        var active = Math.Max(0, minutes - idle);
        // The one-minute floor keeps the rate divisions finite, but each rate is also gated on a
        // full active minute, so short visits report 0 instead of an inflated figure. Example: 0.5
        // active minutes would give hours = 1/60.
        var hours = Math.Max(active / 60.0, 1.0 / 60.0);    // floor: one minute
        var frag = o.FragmentValue;
        var t5 = v.Loot.T5(frag);
        // Completed is checked before Closed, so a finished visit never reads as "left". An open
        // visit with no segment start reads as paused.
        var state = v.Completed ? "finished" : v.Closed ? "left" : v.SegmentStart == null ? "paused" : "in progress";
        // OrderByDescending is stable, so abilities with equal damage keep their ByAbility order.
        var top = v.Damage.ByAbility.OrderByDescending(x => x.Value).Take(6).ToList();
        return new VisitStats(
            v.Id, v.Start, v.Zone, v.BaseZone, v.Difficulty, v.Trio, v.Race, v.LevelStart, v.LevelEnd, state,
            minutes, idle, active, v.ResetMinutes,
            v.KillPercent / 100.0, v.RewardPercent / 100.0,
            v.RewardSizing, v.Rewards.Any(r => r.Estimated || r.Unknown), active >= 1 ? v.LevelsGained / hours : 0,
            t5, v.Loot.MoteT5, v.Loot.FragmentBaseT5 * frag,
            v.Loot.ChestT5(frag), v.Loot.HighTierT5(frag),
            active >= 1 ? t5 / hours : 0, active >= 1 ? v.Loot.MoteT5 / hours : 0,
            v.Loot.MoteCount, v.Loot.FragmentCount, FormatTiers(v.Loot),
            v.Kills, active > 0 ? v.Kills / active : 0, v.MedianKillSeconds, v.Deaths,
            v.Damage.Total, crawlSeconds > 0 ? v.Damage.Total / crawlSeconds : 0,
            v.Damage.FightSeconds > 0 ? v.Damage.Total / v.Damage.FightSeconds : 0,
            top,
            v.Completed, v.Refunded,
            v.EndTime);
    }

    public static string FormatTiers(LootTally t)
    {
        var parts = new List<string>();
        // Highest tier first, motes before fragments, zero counts skipped. An empty tally yields
        // an empty string.
        for (int tier = 10; tier >= 1; tier--)
            if (t.Motes[tier] > 0) parts.Add($"{MoteTiers.Abbrev((MoteTier)tier)} {t.Motes[tier]}");
        for (int tier = 10; tier >= 1; tier--)
            if (t.Fragments[tier] > 0) parts.Add($"frag {MoteTiers.Abbrev((MoteTier)tier)} {t.Fragments[tier]}");
        return string.Join("  ", parts);
    }
}
