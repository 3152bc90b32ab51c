/*
 * Immutable record holding one band's crawl count, hours and per-hour rates for a place, plus an
 * init-only flag.
 */
namespace BelleTia.Engine.Analysis;

/// <summary>Per-(band, map) average of real crawl behavior.</summary>
public sealed record BandStat(
    string Band,
    string Place,
    bool SincePatch,
    int Crawls,
    double Hours,
    double LevelsPerHour,
    double T5PerHour,
    double HighTierPerHour,
    double FragmentsPerHour,
    double DeathsPerHour,
    double KillsPerMinute,
    double Dps,
    DateTime Last)
{
    /// <summary>
    /// Defaults to true; only an object initializer or with-expression can set it to false.
    /// </summary>
    public bool Exact { get; init; } = true;
}
