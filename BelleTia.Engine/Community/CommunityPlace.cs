namespace BelleTia.Engine.Community;

/// <summary>How strict the community's existing per-place aggregate must be before it is used.</summary>
public sealed record CommunityRules(
    int MinPlayers = 2,
    int MinCrawls = 5,
    double MaxShare = 0.20,
    int MinPlayerDays = 0);

/// <summary>
/// One place's raw counters from the community's aggregate; the optional series are null where
/// they were absent.
/// </summary>
public sealed record CommunityPlace(
    string Place,
    double?[] Minutes,
    double[] T5PerHour,
    int[] Crawls,
    int[] Players,
    DateTime?[] Last,
    double[]? Hours = null,
    double[]? HighTierPerHour = null,
    double[]? FragmentsPerHour = null,
    double[]? DeathsPerHour = null,
    double[]? KillsPerMinute = null,
    double[]? Dps = null,
    double[]? MoteT5PerHour = null,
    double[]? FragmentT5PerHour = null,
    double[]? MoteHighTierPerHour = null,
    double[]? FragmentHighTierPerHour = null);
