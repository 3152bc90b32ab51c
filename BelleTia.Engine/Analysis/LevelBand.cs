namespace BelleTia.Engine.Analysis;

/// <summary>A span of levels, both ends included.</summary>
public sealed record LevelBand(int Low, int High);
