namespace BelleTia.Engine.Analysis;

/// <summary>
/// Damage of a kill group split into the trio members' spell shares, pet
/// melee, melee, damage nobody in the trio casts, and the overall total.
/// </summary>
public sealed record DamageSplit(
    IReadOnlyDictionary<string, double> Spells,
    long Pet,
    long Melee,
    long Other,
    long Total);
