/*
 * Holds user-editable tracking and planning settings, each starting from a default, with fragment
 * value taken from the recommended value in Potential.
 */
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Model;

namespace BelleTia.Engine.Tracking;

/// <summary>User settings for tracking and planning.</summary>
public sealed class TrackerOptions
{
    public const double DefaultFarmRate = 50d;

    public double FragmentValue { get; set; } = Potential.RecommendedFragmentValue;

    public double ResumeMinutes { get; set; } = 10d;

    public double IdleThresholdSeconds { get; set; } = 180d;

    public double SilentLogMinutes { get; set; } = 30d;

    public double FightGapSeconds { get; set; } = 10d;

    public double ResetCapMinutes { get; set; } = 30d;

    public double FarmRate { get; set; } = DefaultFarmRate;

    public string FarmRateMode { get; set; } = "best";

    /// <summary>
    /// Starts at the same shared default as FarmRate.
    /// </summary>
    public double FarmRateManual { get; set; } = DefaultFarmRate;

    public string Goal { get; set; } = "balanced";

    public int LevelCap { get; set; } = 50;

    public PlanPrefs Plan { get; set; } = PlanPrefs.Default;

    /// <summary>
    /// Keys compare case-insensitively by ordinal rules, so names differing only in letter case
    /// share one entry.
    /// </summary>
    public Dictionary<string, EnteredCount> EnteredCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
