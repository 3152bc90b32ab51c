namespace BelleTia.Engine.Analysis;

/// <summary>
/// One trio's pace: the hours per step, with the shared and grouped hours, the deaths, whether
/// the trio is done, its active hours, its rank and its number.
/// </summary>
public sealed record TrioPace(string Trio, string TrioKey, double? Pace, string Kind,
    double SharedHours, double GroupedShare, int Deaths, bool Done, double ActiveHours, int Rank, int Number);

/// <summary>One detour, the hours it cost and where it came from.</summary>
public sealed record RelevelDetour(string Name, double Hours, string Source);

/// <summary>
/// Every trio's pace together with the detours. Both lists are read-only views, so callers cannot
/// add or remove entries through them.
/// </summary>
public sealed record RelevelPaceResult(IReadOnlyList<TrioPace> Paces, IReadOnlyList<RelevelDetour> Detours);
