namespace BelleTia.Engine.Parsing;

/// <summary>
/// Emitted on <c>You begin casting &lt;spell name&gt;.</c>. The name is
/// the raw string, not normalized — callers decide whether to match
/// SingleCombatArts / MultiCombatArts / Spells (they intentionally hold
/// different name formats).
/// </summary>
public sealed record SpellCast(
    System.DateTime Time,
    string Spell) : LogEvent(Time);
