/*
 * Two immutable records: one holds per-difficulty crawl rates, the other groups those columns
 * under a zone and From/To values.
 */
namespace BelleTia.Engine.Analysis;

public sealed record DifficultyColumn(
    int Difficulty,
    int Crawls,
    double LevelsPerHour,
    double T5PerHour,
    double DeathsPerHour,
    double KillsPerMinute,
    DateTime Last);

public sealed record DifficultyCompare(
    string Zone,
    int From,
    int To,
    IReadOnlyList<DifficultyColumn> Columns)
{
    /// <summary>
    /// Omits To and Columns, so compares sharing Zone and From get equal keys, e.g. "Cave|3".
    /// </summary>
    public string Key => $"{Zone}|{From}";
}
