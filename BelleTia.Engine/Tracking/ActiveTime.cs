namespace BelleTia.Engine.Tracking;

/// <summary>Idle time between kills, with paused spans left out.</summary>
public static class ActiveTime
{
    /// <summary>Sum of every gap between consecutive kills (and from the last kill to <paramref name="end"/>) beyond
    /// <paramref name="threshold"/> seconds, not counting time inside <paramref name="pauses"/>.</summary>
    public static double IdleSeconds(IReadOnlyList<double> kills, double end, IReadOnlyList<(double, double)> pauses, double threshold)
    {
        if (kills.Count == 0) return 0;
        double idle = 0;
        // The first gap is measured from time zero.
        double last = 0;
        // The trailing gap runs to end, or is zero when end precedes the last kill.
        foreach (var t in kills.Append(Math.Max(end, kills[kills.Count - 1])))
        {
            double gap = Counted(last, t, pauses);
            // Only the excess counts: a gap of 200 with threshold 180 adds 20.
            if (gap > threshold) idle += gap - threshold;
            // An out-of-order kill never moves last backwards, so its gap is zero.
            if (t > last) last = t;
        }
        return idle;
    }

    /// <summary>Length of the span from <paramref name="from"/> to <paramref name="to"/> minus its overlap with
    /// each pause, never below zero.</summary>
    private static double Counted(double from, double to, IReadOnlyList<(double, double)> pauses)
    {
        double span = Math.Max(0, to - from);
        foreach (var (start, stop) in pauses)
        {
            double lo = Math.Max(start, from);
            double hi = Math.Min(stop, to);
            if (hi > lo) span -= hi - lo;
        }
        // Overlapping pauses each subtract their overlap, so this clamp keeps the result at zero
        // or above.
        return Math.Max(0, span);
    }
}
