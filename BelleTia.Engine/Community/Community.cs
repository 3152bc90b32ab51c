/*
 * Records carry the published community tables of places, bands and difficulty comparisons,
 * optionally repeated as separate Solo and Group sets. CommunityStats tallies why data was left
 * out and how many place-and-level cells were shown.
 */
namespace BelleTia.Engine.Community;

public sealed record CommunityTables(
    IReadOnlyList<CommunityPlace> Places,
    IReadOnlyList<CommunityBand> Bands,
    IReadOnlyList<CommunityCompare> Difficulties);

public sealed record CommunityFile(
    int Schema,
    DateTime Generated,
    int Players,
    int Crawls,
    int LeftOut,
    CommunityRules Rules,
    IReadOnlyList<CommunityPlace> Places,
    IReadOnlyList<CommunityBand> Bands,
    IReadOnlyList<CommunityCompare> Difficulties,
    CommunityTables? Solo = null,
    CommunityTables? Group = null,
    int Stretches = 0);

/// <summary>Why a crawl (or a place's table) came out short - for the maintainer's log.</summary>
public sealed class CommunityStats
{
    public Dictionary<string, int> LeftOut { get; } = new();
    public int CellsWithPlay { get; set; }
    public int CellsOnePlayer { get; set; }
    public int CellsPublished { get; set; }

    public void Count(string why, int n = 1)
    {
        // A zero or negative n is ignored, so no zero-count reasons appear. Calling Count("x")
        // twice records 2.
        if (n > 0) LeftOut[why] = LeftOut.GetValueOrDefault(why) + n;
    }

    /// <summary>
    /// Reasons are listed from highest to lowest count, such as "3 a, 1 b". An empty tally prints
    /// "nothing".
    /// </summary>
    public override string ToString()
        => $"left out: {(LeftOut.Count == 0 ? "nothing" : string.Join(", ", LeftOut.OrderByDescending(x => x.Value).Select(x => $"{x.Value} {x.Key}")))}; {CellsPublished} of {CellsWithPlay} place-and-level cells shown ({CellsOnePlayer} have only one player)";
}
