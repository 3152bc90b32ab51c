using System;

namespace BelleTia.Engine.Pages;

/// <summary>
/// Minutes, KillsPerMinute, XpPerKill and Rank default to 0, so a caller that omits them gets
/// zeros, not missing values.
/// </summary>
public sealed record AskMapBar(string Place, int Level, double Gained, double LevelsPerHour,
                               double T5PerHour, string Trio, DateTime Start, string Type,
                               double Minutes = 0, double KillsPerMinute = 0,
                               double XpPerKill = 0, int Rank = 0);

/// <summary>How many crawls back the picked trajectory(s), and how many of those are in range of
/// the player's origin.</summary>
public sealed record AskSources(int Instances, int Open, int Grouped, int InRangeGrouped, int InRange);
