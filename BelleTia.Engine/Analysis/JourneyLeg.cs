namespace BelleTia.Engine.Analysis;

/// <summary>
/// One destination's share of the journey's <b>earning</b> time: every crawl
/// kept in that base zone, one leg of the loop. Legs are consecutive runs —
/// re-entering a destination after an open-world detour is a new entry.
/// </summary>
public sealed record JourneyLeg(
    string BaseZone, int? Difficulty, int? LevelFrom, int? LevelTo,
    int Crawls, double ActiveMinutes, double Levels, double T5,
    string Kind = "crawl")
{
    /// <summary>
    /// The reader's name for the leg: base zone with "The " dropped, " D{n}"
    /// when a difficulty is known, and " (open world)" for open-world legs.
    /// </summary>
    public string Label =>
        (BaseZone.StartsWith("The ") ? BaseZone.Substring(4) : BaseZone)
        + (Difficulty is { } d ? $" D{d}" : "")
        + (Kind == "open world" ? " (open world)" : "");

    /// <summary>
    /// Legs of one minute or less report 0 instead of a rate over a near-zero span; 0.5 levels over
    /// 30 minutes gives 1 per hour.
    /// </summary>
    public double LevelsPerHour => ActiveMinutes > 1 ? Levels * 60 / ActiveMinutes : 0;

    /// <summary>
    /// Same one-minute floor as LevelsPerHour.
    /// </summary>
    public double T5PerHour => ActiveMinutes > 1 ? T5 * 60 / ActiveMinutes : 0;
}
