namespace BelleTia.Engine.Analysis;

/// <summary>Per-level extras.</summary>
public sealed record LevelExtras(
    double[] Hours,
    double[] HighTierPerHour,
    double[] FragmentsPerHour,
    double[] DeathsPerHour,
    double[] KillsPerMinute,
    double[] Dps);
