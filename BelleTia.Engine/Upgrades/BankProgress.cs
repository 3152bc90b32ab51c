using BelleTia.Engine.Model;

namespace BelleTia.Engine.Upgrades;

/// <summary>One bank event: when it happened, the kind of loot, its tier, how many,
/// and whether it was offered.
/// </summary>
public sealed record BankEvent(DateTime Time, LootKind Kind, MoteTier Tier, int Count, bool Offered);
