namespace BelleTia.Engine.Analysis;

/// <summary>Per-level extras.</summary>
public sealed record LevelExtras
{
    public double[] Hours { get; init; }
    public double[] HighTierPerHour { get; init; }
    public double[] FragmentsPerHour { get; init; }
    public double[] DeathsPerHour { get; init; }
    public double[] KillsPerMinute { get; init; }
    public double[] Dps { get; init; }

    public LevelExtras(
        double[] Hours,
        double[] HighTierPerHour,
        double[] FragmentsPerHour,
        double[] DeathsPerHour,
        double[] KillsPerMinute,
        double[] Dps)
    {
        this.Hours = Hours;
        this.HighTierPerHour = HighTierPerHour;
        this.FragmentsPerHour = FragmentsPerHour;
        this.DeathsPerHour = DeathsPerHour;
        this.KillsPerMinute = KillsPerMinute;
        this.Dps = Dps;
    }

    public void Deconstruct(
        out double[] Hours,
        out double[] HighTierPerHour,
        out double[] FragmentsPerHour,
        out double[] DeathsPerHour,
        out double[] KillsPerMinute,
        out double[] Dps)
    {
        Hours = this.Hours;
        HighTierPerHour = this.HighTierPerHour;
        FragmentsPerHour = this.FragmentsPerHour;
        DeathsPerHour = this.DeathsPerHour;
        KillsPerMinute = this.KillsPerMinute;
        Dps = this.Dps;
    }
}
