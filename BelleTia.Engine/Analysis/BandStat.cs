namespace BelleTia.Engine.Analysis;

/// <summary>Per-(band, map) average of real crawl behavior.</summary>
public sealed record BandStat
{
    public string Band { get; init; }
    public string Place { get; init; }
    public bool SincePatch { get; init; }
    public int Crawls { get; init; }
    public double Hours { get; init; }
    public double LevelsPerHour { get; init; }
    public double T5PerHour { get; init; }
    public double HighTierPerHour { get; init; }
    public double FragmentsPerHour { get; init; }
    public double DeathsPerHour { get; init; }
    public double KillsPerMinute { get; init; }
    public double Dps { get; init; }
    public DateTime Last { get; init; }
    public bool Exact { get; init; }

    public BandStat(
        string Band,
        string Place,
        bool SincePatch,
        int Crawls,
        double Hours,
        double LevelsPerHour,
        double T5PerHour,
        double HighTierPerHour,
        double FragmentsPerHour,
        double DeathsPerHour,
        double KillsPerMinute,
        double Dps,
        DateTime Last)
    {
        this.Band = Band;
        this.Place = Place;
        this.SincePatch = SincePatch;
        this.Crawls = Crawls;
        this.Hours = Hours;
        this.LevelsPerHour = LevelsPerHour;
        this.T5PerHour = T5PerHour;
        this.HighTierPerHour = HighTierPerHour;
        this.FragmentsPerHour = FragmentsPerHour;
        this.DeathsPerHour = DeathsPerHour;
        this.KillsPerMinute = KillsPerMinute;
        this.Dps = Dps;
        this.Last = Last;
        this.Exact = true;
    }

    public void Deconstruct(
        out string Band,
        out string Place,
        out bool SincePatch,
        out int Crawls,
        out double Hours,
        out double LevelsPerHour,
        out double T5PerHour,
        out double HighTierPerHour,
        out double FragmentsPerHour,
        out double DeathsPerHour,
        out double KillsPerMinute,
        out double Dps,
        out DateTime Last)
    {
        Band = this.Band;
        Place = this.Place;
        SincePatch = this.SincePatch;
        Crawls = this.Crawls;
        Hours = this.Hours;
        LevelsPerHour = this.LevelsPerHour;
        T5PerHour = this.T5PerHour;
        HighTierPerHour = this.HighTierPerHour;
        FragmentsPerHour = this.FragmentsPerHour;
        DeathsPerHour = this.DeathsPerHour;
        KillsPerMinute = this.KillsPerMinute;
        Dps = this.Dps;
        Last = this.Last;
    }
}
