/*
 * Immutable records carry one result set: AskFarm holds AskBand rows, a separate Before row, two
 * AskPoolBand lists and thresholds.
 */
using System.Collections.Generic;

namespace BelleTia.Engine.Pages;

/// <summary>
/// Record equality compares the list fields by reference, not by content.
/// </summary>
public sealed record AskFarm(int At, string Band, string Scope, IReadOnlyList<AskBand> Rows, AskBand Before, IReadOnlyList<AskPoolBand> Community, IReadOnlyList<AskPoolBand> CommunityAllTime, int Crawls, int MinCrawls, double MinHours);

public sealed record AskBand(string Place, int Crawls, double Hours, double LevelsPerHour, double T5PerHour, double HighTierPerHour, double FragmentsPerHour, double DeathsPerHour, double Dps);
