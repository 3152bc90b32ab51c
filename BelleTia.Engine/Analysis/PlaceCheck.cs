namespace BelleTia.Engine.Analysis;

using BelleTia.Engine.Community;

/// <summary>
/// What other players did at this place near this level: how many of them, their
/// kills per minute, and the levels per hour that works out to.
/// </summary>
public sealed record OthersHere(int Players, double KillsPerMinute, double LevelsPerHour)
{
    /// <summary>
    /// The community's same-level reading for this place. Null when no window covers
    /// the place and this level, and when fewer than three people played somewhere
    /// near you.
    /// </summary>
    public static OthersHere? At(CommunityView? view, string place, int level, double xpMultiplier)
    {
        if (view is null) return null;
        int players = view.PlayersNear(place, level);
        if (players < RunPace.MinPlayers) return null;
        // The negated test also rejects a NaN rate.
        if (view.Ask.Places.FirstOrDefault(p => p.Place == place)?.Window(level) is not { Minutes: > 0 } w
            || !(w.KillsPerMinute > 0)) return null;
        // For example, 20 minutes at multiplier 1.5 gives 60 / 30 = 2 levels per hour.
        return new OthersHere(players, w.KillsPerMinute, 60 / (w.Minutes * xpMultiplier));
    }
}

/// <summary>
/// Noise circles the pair (0.26): two windows agree while each run swings about
/// this much on experience, so both are compared against shared noise.
/// </summary>
public sealed record PlaceCheck(string Kind, string Place, double LevelsPerHour,
    string Better, double BetterLevelsPerHour)
{
    public const double RunSwing = 0.13;

    /// <summary>
    /// The fading/slower verdict for this place at this level, with the clearly
    /// faster open place it is measured against. Null when no open place is clearly
    /// faster here.
    /// </summary>
    public static PlaceCheck? At(AskData d, string place, int level, double xpMultiplier,
        Func<string, int, bool> open)
    {
        var here = d.Places.FirstOrDefault(p => p.Place == place);
        // One visit is enough here, but Best only accepts alternatives with at least two.
        if (here?.Window(level) is not { Visits: >= 1 } mine) return null;

        var better = Best(d, place, level, open);
        if (better is null || !Clear(mine, better.Value.Item2)) return null;

        // 'fading' when three levels back this place was still at least as quick as
        // the best alternative there, or had none
        bool fading = here.Window(level - 3) is { Visits: >= 2 } tail
            && Best(d, place, level - 3, open) is var prev
            && (prev is null || tail.Minutes <= prev.Value.Item2.Minutes);
        return new PlaceCheck(fading ? "fading" : "slower", place,
            60 / (mine.Minutes * xpMultiplier), better.Value.Item1,
            60 / (better.Value.Item2.Minutes * xpMultiplier));
    }

    static (string, LevelWindow)? Best(AskData d, string place, int level, Func<string, int, bool> open)
        => d.Places
            .Where(p => p.Place != place && open(p.Place, level))
            .Select(p => (p.Place, w: p.Window(level)))
            .Where(x => x.w is { Visits: >= 2 })
            .OrderBy(x => x.w!.Minutes)
            .Cast<(string Place, LevelWindow w)?>()
            .FirstOrDefault();

    // two-sigma shared noise and at least 10% on minutes: identical medians from
    // windows with a visit each never clear this
    static bool Clear(LevelWindow me, LevelWindow other)
    {
        // The log ratio is positive only when this place takes more minutes than the other.
        double gap = Math.Log(me.Minutes / other.Minutes);
        // This is the spread of the log ratio between two window medians. With one visit each it
        // is 0.13·√2 ≈ 0.184, so two-sigma needs about 1.44× the minutes. With many visits,
        // MinGap's 10% floor governs.
        double noise = RunSwing * Math.Sqrt(1 / (double)me.Visits + 1 / (double)other.Visits);
        return gap > Math.Max(2 * noise, MinGap);
    }

    public static readonly double MinGap = Math.Log(1.1);
}
