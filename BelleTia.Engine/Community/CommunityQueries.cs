namespace BelleTia.Engine.Community;

/// <summary>
/// One tier band: the published per-hour rate for one place at one tier
/// band, plus the sample provenance.
/// </summary>
public sealed record CommunityBand(
    string Band,
    string Place,
    bool SincePatch,
    int Crawls,
    int Players,
    double Hours,
    double LevelsPerHour,
    double T5PerHour,
    double HighTierPerHour,
    double FragmentsPerHour,
    double DeathsPerHour,
    double KillsPerMinute,
    double Dps,
    DateTime Last,
    double? MoteT5PerHour = null,
    double? FragmentT5PerHour = null,
    double? MoteHighTierPerHour = null,
    double? FragmentHighTierPerHour = null);

/// <summary>One difficulty column.</summary>
public sealed record CommunityColumn(
    int Difficulty,
    int Crawls,
    int Players,
    double LevelsPerHour,
    double T5PerHour,
    double DeathsPerHour,
    double KillsPerMinute,
    DateTime Last,
    double? MoteT5PerHour = null,
    double? FragmentT5PerHour = null);

/// <summary>Every difficulty column for one zone, ready to place side by side.</summary>
public sealed record CommunityCompare(
    string Zone,
    int From,
    int To,
    IReadOnlyList<CommunityColumn> Columns);
