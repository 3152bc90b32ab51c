/*
 * Positional records derived from the abstract LogEvent, each passing its own Time up to the base
 * so every event carries a timestamp and consumers can pattern-match on the concrete type.
 */
namespace BelleTia.Engine.Parsing;

public abstract record LogEvent(System.DateTime Time);

public sealed record ZoneEntered(
    System.DateTime Time,
    string Zone,
    string BaseZone,
    int? Difficulty,
    string DifficultyLabel,
    bool IsInstance) : LogEvent(Time);

public sealed record CrawlCompleted(System.DateTime Time) : LogEvent(Time);

public sealed record InstanceRefunded(System.DateTime Time) : LogEvent(Time);

public sealed record InstanceCreated(System.DateTime Time, string Zone) : LogEvent(Time);

public sealed record InstanceInvite(System.DateTime Time, string Inviter, string Zone) : LogEvent(Time);

/// <summary>
/// Bonus is optional and defaults to false when a caller omits it.
/// </summary>
public sealed record ExperienceGained(System.DateTime Time, double Percent, bool Party, bool Bonus = false) : LogEvent(Time);

public sealed record RewardExperience(System.DateTime Time) : LogEvent(Time);

public sealed record LevelGained(System.DateTime Time, int Level) : LogEvent(Time);
