/*
 * Immutable record of damage totals, fight length and keyed breakdowns.
 */
namespace BelleTia.Engine.Sharing;

/// <summary>
/// Record equality compares both dictionaries by reference, not contents.
/// </summary>
public sealed record SharedDamage(
	long Total,
	double FightSeconds,
	long Taken,
	IReadOnlyDictionary<string, long> BySource,
	IReadOnlyDictionary<string, long> ByAbility);
