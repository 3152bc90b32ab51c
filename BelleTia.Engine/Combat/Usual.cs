using BelleTia.Engine.Analysis;

namespace BelleTia.Engine.Combat;

/// Someone's usual work, worked up from finished fights: mean DPS over combat time and per
/// fight, and the usual mix by ability, each stint's weight halving every 30 days.
/// KillClock holds the same figures taken on the kill clock.
public sealed record Usual(int Fights, double Dps, double FightDps,
                           IReadOnlyDictionary<string, double> ByAbility)
{
    /// <summary>
    /// This is only set on the active-clock usual. The kill-clock one carries no KillClock of its
    /// own.
    /// </summary>
    public Usual? KillClock { get; init; }

    /// The same figures on another clock, or this one when there's nothing to speak of.
    public Usual For(string clock) => clock == "kill" && KillClock is not null ? KillClock : this;

    /// All pet damage folds under this one key.
    public const string PetKey = "\u0001pet";

    /// Fewer fights than this is a sample, not a usual.
    public const int MinFights = 5;
    public const double HalfLifeDays = 30;

    public static Usual? From(IEnumerable<Fight> fights, DateTime now)
    {
        // The fights are materialized once because they are read twice, once per clock. When there
        // is no active usual, there is no usual at all.
        var all = fights is IReadOnlyCollection<Fight> c ? c : [.. fights];
        var active = From(all, now, "active");
        return active is null ? null : active with { KillClock = From(all, now, "kill") };
    }

    private static Usual? From(IEnumerable<Fight> fights, DateTime now, string clock)
    {
        double combat = 0, dmg = 0, seconds = 0;
        var n = 0;
        var by = new Dictionary<string, double>(StringComparer.Ordinal);
        // Fights are weighed by stint: each stint decays with the age of its first fight.
        foreach (var stint in fights.Where(f => f.MyDamage > 0 && !PreNerfDdd(f, f.MyDamage)).GroupBy(f => f.Stint))
        {
            var group = stint.ToList();
            // 1 for a stint starting now, halving every HalfLifeDays.
            var decay = Math.Pow(0.5, Math.Max(0, (now - group.Min(f => f.Start)).TotalDays) / HalfLifeDays);
            n += group.Count;
            // Combat time and fight time ride in the same decayed weight as damage, so the
            // ratios are stint-weighted rates.
            combat += decay * MeterViews.CombatSeconds(group, clock);
            seconds += decay * group.Sum(f => f.SecondsBy(clock));
            foreach (var f in group)
            {
                dmg += decay * f.MyDamage;
                foreach (var (key, damage) in MyAbilities(f))
                    by[key] = by.GetValueOrDefault(key) + decay * damage;
            }
        }
        // The threshold counts fights, not stints.
        if (n < MinFights || combat <= 0) return null;
        // ByAbility is per combat second, so the meter can divide a live ability rate by it
        // directly.
        return new Usual(n, dmg / combat, dmg / seconds,
            by.ToDictionary(kv => kv.Key, kv => kv.Value / combat, StringComparer.Ordinal));
    }

    public static IEnumerable<(string Key, long Damage)> MyAbilities(Fight f)
    {
        foreach (var s in f.Fighters.Values)
            if (s.Kind == "pet") yield return (PetKey, s.Total.Damage);
            else if (s.Kind == "me") foreach (var (key, a) in s.Abilities) yield return (key, a.Damage);
    }

    /// Before the farm patch, a fight where those abilities made up half or more of my
    /// damage is left out.
    private static bool PreNerfDdd(Fight f, long mine) =>
        f.Start < RouteAnalysis.FarmPatch
            && f.Fighters.Values.Where(s => s.Kind == "me").SelectMany(s => s.Abilities)
                .Where(a => RouteAnalysis.IsDdd(a.Key)).Sum(a => a.Value.Damage) * 2 >= mine;
}
