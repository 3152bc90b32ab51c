namespace BelleTia.Engine.Pages;

/// <summary>A per-place efficiency row for the Ask page's comparison table.</summary>
public sealed record AskPlaceRow(string Place, int Crawls, double Hours, double LevelsPerHour,
                                 double T5PerHour, double HighTierPerHour, double FragmentsPerHour,
                                 double DeathsPerHour, double KillsPerMinute, bool Enough,
                                 string Last, bool Exact, bool Fading = false);
