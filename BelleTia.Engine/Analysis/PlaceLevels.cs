namespace BelleTia.Engine.Analysis;

/// <summary>
/// One place, level by level (index = level − 1, levels 1 to 49): minutes per level (null where
/// too thin to read), T5 per hour, the crawls behind each level and when it was last played.
/// </summary>
public sealed record PlaceLevels(string Place, double?[] Minutes, double[] T5PerHour, int[] Crawls, DateTime?[] Last)
{
    /// <summary>The per-level vitals, where they are known.</summary>
    public LevelExtras? Extras { get; set; }

    /// <summary>Minutes per level at exactly this level, or null.</summary>
    public double? At(int level) => level is >= 1 and <= 49 ? Minutes[level - 1] : null;

    /// <summary>The crawls behind exactly this level.</summary>
    public int CrawlsAt(int level) => level is >= 1 and <= 49 ? Crawls[level - 1] : 0;

    /// <summary>
    /// The reading around a level: every read level within <paramref name="window"/> of it,
    /// averaged by the crawls behind each. <see cref="LevelWindow.Exact"/> says the level itself
    /// was read. Null outside 1..49 and where no level in the window was read.
    /// </summary>
    public LevelWindow? Window(int level, int window = AskData.WindowLevels)
    {
        if (level is < 1 or > 49) return null;
        // The window can reach past 1..49, and those levels are dropped. With level 2 and window
        // 3, -1..5 becomes 1..5.
        var levels = Enumerable.Range(level - window, 2 * window + 1)
            .Where(l => l is >= 1 and <= 49 && Minutes[l - 1] is not null).ToList();
        if (levels.Count == 0) return null;
        // A read level with zero crawls still weighs 1, so total is never zero here.
        double Weight(int l) => Math.Max(1, Crawls[l - 1]);
        var total = levels.Sum(Weight);
        double Mean(Func<int, double> f) => levels.Sum(l => Weight(l) * f(l)) / total;
        var x = Extras;
        // Hours are summed across the window while the other vitals are averaged. Max over the
        // nullable Last values skips nulls.
        return new LevelWindow(
            Mean(l => Minutes[l - 1]!.Value), Mean(l => T5PerHour[l - 1]), levels.Max(l => Crawls[l - 1]),
            Minutes[level - 1] is not null, x is null ? null : levels.Sum(l => x.Hours[l - 1]),
            x is null ? 0 : Mean(l => x.HighTierPerHour[l - 1]), x is null ? 0 : Mean(l => x.FragmentsPerHour[l - 1]),
            x is null ? 0 : Mean(l => x.DeathsPerHour[l - 1]), x is null ? 0 : Mean(l => x.KillsPerMinute[l - 1]),
            x is null ? 0 : Mean(l => x.Dps[l - 1]), levels.Max(l => Last[l - 1]));
    }
}
