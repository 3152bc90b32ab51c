using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// One stretch of play as the planners read it: a crawl, an instance visit or an open-world
/// hunt, with its place, the level it started at, what it yielded and who played it.
/// <see cref="Type"/> is "crawl", "instance" or "open world"; <see cref="Party"/> is the share of
/// its kills made in a party.
/// </summary>
public sealed record LevelingSegment(
    string Place,
    string Zone,
    int? Difficulty,
    DateTime Start,
    int? LevelStart,
    double ActiveMinutes,
    double Levels,
    double T5,
    double HighTierT5,
    int Fragments,
    int Kills,
    int Deaths,
    double Dps,
    int Rank,
    string Type,
    double Party,
    string? Trio)
{
    /// <summary>What an open-world place's name ends with.</summary>
    public const string OpenWorldSuffix = " · open world";

    /// <summary>The party share from which a segment counts as grouped.</summary>
    public const double GroupedFrom = 0.5;

    /// <summary>Levels from kills alone.</summary>
    public double KillLevels { get; init; }

    /// <summary>The loot split into motes and fragments, where it is known.</summary>
    public LootParts? Loot { get; init; }

    /// <summary>The visit this segment was cut from; null for a hunt or a shared crawl.</summary>
    public string? VisitId { get; init; }

    /// <summary>The active minutes before any drift scaling; null when never scaled.</summary>
    public double? UnscaledMinutes { get; init; }

    /// <summary>The minutes actually played.</summary>
    public double PlayedMinutes => UnscaledMinutes ?? ActiveMinutes;

    /// <summary>The experience multiplier of the rank it was played at.</summary>
    public double XpMultiplier => Planner.XpMultiplier(Rank);

    /// <summary>Played mostly in a party.</summary>
    public bool Grouped => Party >= GroupedFrom;

    /// <summary>The segments in a place kind ("instances", "open", else all) played with whom
    /// ("solo", "group", else either).</summary>
    public static List<LevelingSegment> Filter(IEnumerable<LevelingSegment> segments, string? where, string? with)
        => segments.Where(s => where switch
            {
                "instances" => s.Type != "open world",
                "open" => s.Type == "open world",
                _ => true,
            })
            .Where(s => with switch
            {
                "solo" => !s.Grouped,
                "group" => s.Grouped,
                _ => true,
            }).ToList();

    /// <summary>A tracked visit as a segment.</summary>
    public static LevelingSegment From(VisitStats v, int rank, double partyShare)
        => new(PlaceName(v.BaseZone, v.Difficulty), ZoneName(v.BaseZone), v.Difficulty, v.Start, v.LevelStart,
            v.ActiveMinutes, v.LevelsGained, v.T5, v.HighTierT5, v.Fragments, v.Kills, v.Deaths, v.Dps, rank,
            v.Difficulty.HasValue ? "crawl" : "instance", partyShare, v.Trio)
        {
            KillLevels = v.KillLevels, VisitId = v.Id,
        };

    /// <summary>An open-world hunt as a segment.</summary>
    public static LevelingSegment OpenWorld(FieldStretch f, int rank, string? trio, double t5,
        double highTierT5, int fragments, int deaths)
        => new(OpenPlace(f.Zone), ZoneName(f.Zone), null, f.Start, f.Level, f.Minutes, f.Levels, t5,
            highTierT5, fragments, f.Kills, deaths, 0, rank, "open world",
            f.Kills > 0 ? (double)f.PartyKills / f.Kills : 0, trio)
        {
            KillLevels = f.Levels,
        };

    /// <summary>A crawl's place: the zone without a leading "The ", and " D{n}" for its difficulty.</summary>
    public static string PlaceName(string zone, int? difficulty)
        => ZoneName(zone) + (difficulty is { } d ? $" D{d}" : "");

    /// <summary>The zone without a leading "The ".</summary>
    public static string ZoneName(string zone)
        => zone.StartsWith("The ", StringComparison.Ordinal) ? zone[4..] : zone;

    /// <summary>A zone's open-world place.</summary>
    public static string OpenPlace(string zone) => ZoneName(zone) + OpenWorldSuffix;
}
