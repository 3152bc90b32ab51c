using System.Text.Json.Serialization;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// How your pace is changing over time: a pooled least-squares fit, per cell (place
/// and three-level band), of the log of your active minutes per level against the
/// date of the visit. The per-day slope is clamped to a bounded range.
/// </summary>
public sealed record PaceDrift(double PerDay, int Cells, int Visits)
{
    public const int MinCells = 5;
    public const int MinVisits = 20;
    /// <summary>
    /// A slope of ln(0.6)/30 per day takes minutes per level to 0.6 of their value after 30 days,
    /// so drift is capped at 40% faster per month. ln(1.25)/30 caps it at 25% slower.
    /// </summary>
    public static readonly double MaxFasterPerDay = Math.Log(0.6) / 30;
    public static readonly double MaxSlowerPerDay = Math.Log(1.25) / 30;
    /// <summary>
    /// Scale is clamped to between 1/1.5 (about 0.67) and 1.5, however long the span.
    /// </summary>
    public static readonly double MaxScale = 1.5;

    /// <summary>Drift over thirty days, as a percentage change of minutes per level.</summary>
    public double PerMonthPercent => (Math.Exp(PerDay * 30) - 1) * 100;

    /// <summary>Cumulative, multiplicative pace drift since a moment; 1 is no drift.</summary>
    /// <param name="now">The present being aged.</param>
    public double Scale(DateTime start, DateTime now) =>
        Math.Clamp(Math.Exp(PerDay * Math.Max(0, (now - start).TotalDays)), 1 / MaxScale, MaxScale);

    public static PaceDrift? From(IEnumerable<LevelingSegment> visits)
    {
        // Open-world rows are dropped, as are starts outside 1..49, rows under half a level and
        // rows under five active minutes. The band is integer division, so levels 1–3 are band 0
        // and 4–6 are band 1. Minutes per level are divided by the XP multiplier before the log is
        // taken.
        var rows = visits.Where(v => v.Type != "open world" && v.LevelStart is >= 1 and < 50 && v.Levels >= 0.5 && v.ActiveMinutes >= 5)
                         .Select(v => (Key: $"{v.Place}|{(v.LevelStart!.Value - 1) / 3}",
                                       LogMinutes: Math.Log(v.ActiveMinutes / v.Levels / v.XpMultiplier),
                                       Day: (v.Start - DateTime.UnixEpoch).TotalDays))
                         .GroupBy(r => r.Key)
                         .Where(g => g.Count() >= 2 && g.Max(r => r.Day) - g.Min(r => r.Day) >= 7)
                         .ToList();
        var visitCount = rows.Sum(g => g.Count());
        // Below five cells or twenty pooled visits there is no estimate.
        if (rows.Count < MinCells || visitCount < MinVisits) return null;
        // Pooled within-cell OLS (demeaned per cell) keeps cells that happen to
        // span late time from hiding real movement in ones that don't.
        double sxy = 0, sxx = 0;
        foreach (var g in rows)
        {
            var mx = g.Average(r => r.Day); var my = g.Average(r => r.LogMinutes);
            foreach (var r in g) { sxy += (r.Day - mx) * (r.LogMinutes - my); sxx += (r.Day - mx) * (r.Day - mx); }
        }
        // Zero spread in days would divide by zero.
        if (sxx <= 0) return null;
        return new(Math.Clamp(sxy / sxx, MaxFasterPerDay, MaxSlowerPerDay), rows.Count, visitCount);
    }
}

/// <summary>
/// Homework: what to get out of the log, as things to chase rather than
/// measurements.
/// </summary>
public sealed record Advice(string Kind, string Title, string Detail);

/// <summary>One of a trio's headline tags.</summary>
public sealed record IdeaTag(string Kind, string Text);

/// <summary>
/// One classed candidate, with its facts kept apart from how they're drawn.
/// <c>Tags</c> is the headline tagset itself.
/// </summary>
public sealed record TrioIdea(IReadOnlyList<string> Classes, int RankAfter, double XpMultiplier, double Score, IReadOnlyList<IdeaTag> Tags, string Evidence, bool EvidenceGood, double? SimilarHours, string? SimilarFrom)
{
    /// <summary>Text of the tags of kind <c>ok</c>.</summary>
    [JsonIgnore]
    public IEnumerable<string> Pros => Tags.Where(t => t.Kind == "ok").Select(t => t.Text);
    /// <summary>Text of the tags of kind <c>no</c> or <c>penalty</c>.</summary>
    [JsonIgnore]
    public IEnumerable<string> Cons => Tags.Where(t => t.Kind is "no" or "penalty").Select(t => t.Text);
}
