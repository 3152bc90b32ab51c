/*
 * Categories of damage source and of reincarnation, numbered from zero.
 */
namespace BelleTia.Engine.Parsing;

public enum DamageSource { Melee, Spell, DoT, Pet, DamageShield }
public enum ReincarnationKind { Race, Class }
