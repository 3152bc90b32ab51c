using System.Collections.Generic;

namespace BelleTia.Engine.Pages;

/// <summary>One efficiency band — crawls counted per place.</summary>
public sealed record AskPoolBand(string Place, int Crawls, double Hours,
    double LevelsPerHour, double T5PerHour, double HighTierPerHour,
    double FragmentsPerHour, double DeathsPerHour, double Dps, int Players);

/// <summary>Damage figures for a band, one row per place.</summary>
public sealed record AskDamage(int At, string Band, IReadOnlyList<AskDamageRow> Rows);

/// <summary>One place inside a damage band.</summary>
public sealed record AskDamageRow(string Place, int Crawls, double Dps,
    double? Typical, int TypicalPlayers);

/// <summary>Pool band picked for a difficulty, the community's pick and the available options.</summary>
public sealed record AskDifficulty(AskDiffPick? Pick, AskDiffPick? Community,
    IReadOnlyList<AskDiffOption> Options);

/// <summary>A pool band picked for a difficulty and optional player count.</summary>
public sealed record AskDiffPick(string Key, string? Zone, int From, int To,
    IReadOnlyList<AskDiffColumn> Columns);
