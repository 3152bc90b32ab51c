/*
 * Shared enums for loot, upgrades and class roles.
 */
namespace BelleTia.Engine.Model;

/// The fragment's color.
public enum MoteTier
{
    /// <summary>
    /// Numbering starts at 1, so Infinite is 10 and default(MoteTier), 0, names no tier.
    /// </summary>
    Infinitesimal = 1, Minor, Lesser, Potential, Major,
    Greater, Superior, Grand, Ascendant, Infinite,
}

public enum LootKind { Mote, Fragment }
public enum UpgradeTarget { Spell, Gear }

/// <summary>
/// Each trait is its own bit, so Tank|Heal is 33.
/// </summary>
[Flags]
public enum ClassTrait
{
    None       = 0,
    Tank       = 1 << 0,
    Melee      = 1 << 1,
    Ranged     = 1 << 2,
    Pet        = 1 << 3,
    Charm      = 1 << 4,
    Heal       = 1 << 5,
    Nuke       = 1 << 6,
    Slow       = 1 << 7,
    Lifetap    = 1 << 8,
    Songs      = 1 << 9,
}
