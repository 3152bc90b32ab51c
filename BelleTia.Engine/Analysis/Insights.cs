namespace BelleTia.Engine.Analysis;

/// <summary>One sampled point on a journey's level-versus-hours curve.</summary>
public sealed record CurvePoint(double Hours, double Level);

/// <summary>One Trio's journey across a single reincarnation.</summary>
public sealed record Journey(
    string Trio, string TrioKey, string Race, DateTime Reincarnated, DateTime Start, DateTime End,
    int LevelFrom, int LevelNow, bool Done, double ActiveHours, double WallHours, int Crawls,
    int Kills, int Deaths, double T5, double Levels, int Rank,
    IReadOnlyList<JourneyLeg> Route, double? EtaHours, double? Pace, string EtaNote,
    IReadOnlyList<CurvePoint> Curve, IReadOnlyList<CurvePoint>? Projection = null,
    double FieldHours = 0, double FieldLevels = 0, double InstanceHours = 0, double InstanceLevels = 0);
