namespace BelleTia.Engine.Parsing;

/// <summary>
/// Emitted on <c>You have slain &lt;X&gt;!</c> (ByYou=true) or
/// <c>&lt;X&gt; has been slain by &lt;Y&gt;!</c> (ByYou=false). The victim
/// name is whatever the log uses — callers are responsible for case-
/// insensitive path lookups.
/// </summary>
public sealed record MobSlain(
    System.DateTime Time,
    string Mob,
    string Killer,
    bool ByYou) : LogEvent(Time);
