namespace BelleTia.Engine.Analysis;

/// <summary>Per-level windowed yields.</summary>
public sealed record LevelWindow(
    double Minutes,
    double T5PerHour,
    int Visits,
    bool Exact,
    double? Hours,
    double HighTierPerHour,
    double FragmentsPerHour,
    double DeathsPerHour,
    double KillsPerMinute,
    double Dps,
    DateTime? Last);
