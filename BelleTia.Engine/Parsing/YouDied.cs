namespace BelleTia.Engine.Parsing;

/// <summary>
/// Emitted on <c>You have been slain by &lt;Killer&gt;!</c>. Complements
/// <see cref="MobSlain"/>(ByYou=false), which covers deaths reported as
/// <c>&lt;X&gt; has been slain by &lt;Y&gt;!</c> — this record covers the
/// self-directed variant addressed to the player.
/// </summary>
public sealed record YouDied(
    System.DateTime Time,
    string Killer) : LogEvent(Time);
