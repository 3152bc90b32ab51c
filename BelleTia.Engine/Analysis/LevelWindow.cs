namespace BelleTia.Engine.Analysis;

/// <summary>Per-level windowed yields.</summary>
public sealed record LevelWindow
{
    public double Minutes { get; init; }
    public double T5PerHour { get; init; }
    public int Visits { get; init; }
    public bool Exact { get; init; }
    public double? Hours { get; init; }
    public double HighTierPerHour { get; init; }
    public double FragmentsPerHour { get; init; }
    public double DeathsPerHour { get; init; }
    public double KillsPerMinute { get; init; }
    public double Dps { get; init; }
    public DateTime? Last { get; init; }

    public LevelWindow(
        double Minutes,
        double T5PerHour,
        int Visits,
        bool Exact,
        double? Hours,
        double HighTierPerHour,
        double FragmentsPerHour,
        double DeathsPerHour,
        double KillsPerMinute,
        double Dps,
        DateTime? Last)
    {
        this.Minutes = Minutes;
        this.T5PerHour = T5PerHour;
        this.Visits = Visits;
        this.Exact = Exact;
        this.Hours = Hours;
        this.HighTierPerHour = HighTierPerHour;
        this.FragmentsPerHour = FragmentsPerHour;
        this.DeathsPerHour = DeathsPerHour;
        this.KillsPerMinute = KillsPerMinute;
        this.Dps = Dps;
        this.Last = Last;
    }

    public void Deconstruct(
        out double Minutes,
        out double T5PerHour,
        out int Visits,
        out bool Exact,
        out double? Hours,
        out double HighTierPerHour,
        out double FragmentsPerHour,
        out double DeathsPerHour,
        out double KillsPerMinute,
        out double Dps,
        out DateTime? Last)
    {
        Minutes = this.Minutes;
        T5PerHour = this.T5PerHour;
        Visits = this.Visits;
        Exact = this.Exact;
        Hours = this.Hours;
        HighTierPerHour = this.HighTierPerHour;
        FragmentsPerHour = this.FragmentsPerHour;
        DeathsPerHour = this.DeathsPerHour;
        KillsPerMinute = this.KillsPerMinute;
        Dps = this.Dps;
        Last = this.Last;
    }
}
