using BelleTia.Engine.Parsing;

namespace BelleTia.Engine.Combat;

// COMBAT line grammar, from the log's own language table (ParserRegex.txt):
//   swingdamage   "X slices Y for N points of damage. (...)"
//   spelldamage   "X hits Y for N points of magic damage by SPELL."
//   healdamage    "X healed Y [over time] for N (M) hit points by SPELL."
//   otherdamage   "Y has taken N damage from SPELL by X."
//   swingmiss     "X tries to BARD on Y, but MISS!"
//   swingblock    "X tries to BARD on Y, but Y BLOCKS!"  (etc.: dodges, ripostes, parries)
// Item click-cast attribution:  "SPELL hits Y ... by Item: ITEM." Same family.
//
// Combat lines are not entities; they are parsed into these records and grouped per fight,
// never related into a graph.

public sealed record OtherDamage(
    DateTime Time, string Actor, string Target, int Amount, string Ability, bool Critical
) : LogEvent(Time);

/// <summary>
/// Target equals Actor for a self-heal, since the parser replaces "himself", "herself", "itself"
/// and "yourself" with the healer. Amount is N, never the bracketed (M).
/// </summary>
public sealed record HealLanded(
    DateTime Time, string Actor, string Target, int Amount, string Ability
) : LogEvent(Time);

/// Damage an NPC landed on me: "X hits you for N points of magic damage by SPELL."
public sealed record SpellHitYou(
    DateTime Time, string From, int Amount, string Ability
) : LogEvent(Time);

/// <summary>
/// An attempt that landed nothing (a miss, a defence or a resist), so it carries no amount.
/// </summary>
public sealed record Swing(
    DateTime Time, string Actor, string Target
) : LogEvent(Time);
