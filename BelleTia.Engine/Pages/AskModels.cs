using System;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Pages;

/// <summary>One character's computed stats in the comparison — or <c>null</c> when the
/// tracker has nothing on them.</summary>
public sealed record AskDiffColumn(
    int D, int Crawls, double LevelsPerHour, double T5PerHour, double DeathsPerHour, double KillsPerMinute, int Players);

/// <summary>A character the ability quartet has resolved, for the compare dropdown.</summary>
public sealed record AskDiffOption(string Key, string Label);

/// <summary>The active-player pool the generator picks from.</summary>
/// <param name="Players">Distinct active characters.</param>
/// <param name="Crawls">Crawls they logged (with duplicates).</param>
/// <param name="Generated">Timestamp of the newest event.</param>
public sealed record AskPool(
    int Players,
    int Crawls,
    DateTime Generated,
    int Places,
    int MinPlayers,
    int MinCrawls,
    double MaxShare,
    // The three named spaces. A space nothing qualifies for is omitted: "players=lots"
    // with a count of 0 is noise, and leaving it out is exactly "never suggested".
    int Stretches = 0,
    bool SoloGroup = false,
    bool LeftYouOut = false,
    // The You-and-one settings, whenever no plain group fits.
    System.Collections.Generic.IReadOnlyList<string> YouAndOne = null);

/// <summary>
/// Everything <see cref="AskEngine.Analyze"/> reads — folding in the whole ability
/// quartet means the inputs are the tracker's, not a crawl-sheet snapshot's.
/// <para>
/// Live details <b>never</b> belong here: the live task's <em>Refresh live</em> runs on a
/// background thread and computes live cards from a snapshot taken at <em>Analyze</em>
/// (the <c>Json.Clone</c> contract), so anything <see cref="BelleTia.AppState"/> the
/// engine consults must already be a plain value by the time this record exists.
/// </para>
/// </summary>
/// <param name="Segments">Crawl segments, newest first.</param>
/// <param name="LeftOut">Left-out child count at analysis time.</param>
/// <param name="OpenLeftOut">How many of them are crawlable right now.</param>
/// <param name="Options">Death / stretch thresholds and other toggles.</param>
/// <param name="Level">The D-card's declared level.</param>
/// <param name="Trio">The T-card's declared trio.</param>
/// <param name="Rank">The R-card's declared crawler rank.</param>
/// <param name="Community">Bundled crawl-window tables; <c>null</c> when unavailable.</param>
/// <param name="Now">"Now" for the community window-match estimate.</param>
public sealed record AskInputs(
    System.Collections.Generic.IReadOnlyList<LevelingSegment> Segments,
    int LeftOut,
    int OpenLeftOut,
    TrackerOptions Options,
    int Level,
    string Trio,
    int Rank,
    BelleTia.Engine.Community.CommunityData Community,
    DateTime Now,
    int BonusLeftOut = 0);
