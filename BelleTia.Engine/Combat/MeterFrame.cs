using BelleTia.Engine.Analysis;

namespace BelleTia.Engine.Combat;

/// <summary>
/// A scope brush — the meter analogue of the map's <c>Frame</c>: where the group has been
/// recently, in what makes that meaningful. <see cref="Fights"/> is the corpus the wire
/// aggregates over and the name column reads from.
/// </summary>
public sealed record MeterFrame(
    string? Me, string? Zone, int? Difficulty, bool InInstance, string? Trio,
    DateTime Session, DateTime Stint, IReadOnlyList<Fight> Fights, IReadOnlyList<Fight> Open,
    Usual Usual, double? ImportPercent = null)
{
    // The column's header: the zone without a leading "The ", with the difficulty
    // appended when there is one ("Sanctum D1").
    public string Place => Zone is not { } z ? "" : LevelingSegment.PlaceName(z, Difficulty);
}
