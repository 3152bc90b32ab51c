using BelleTia.Engine.Analysis;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Live;

/// <summary>Everything backing the dashboard.</summary>
public sealed record LiveSnapshot(
    string Character,
    int? Level,
    string Trio,
    string Race,
    string Zone,
    DateTime? LogTime,
    bool LogQuiet,
    bool Importing,
    double ImportPercent,
    string Mode,
    VisitStats Current,
    double? CostPerLevel,
    PaceCheck Pace,
    double? LevelPercent,
    double? NextLevelMinutes,
    NextStep Next,
    JourneyView Journey,
    SessionStats Session,
    IReadOnlyList<HighTierDrop> SessionHighTier,
    IReadOnlyList<VisitStats> Recent,
    IReadOnlyList<HighTierDrop> HighTier,
    double LootedT5,
    double LootedHighTierT5,
    double FragmentValue);
