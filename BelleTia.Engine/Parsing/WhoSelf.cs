namespace BelleTia.Engine.Parsing;

/// <summary>
/// Parsed from the player's own /who line: <c>[Level Class] Name
/// (Race) &lt;House X&gt;</c>. The name suffix is omitted: it's
/// readable from the file path on the caller's side. Classes are kept in
/// the order they appear so callers can treat the last as primary and the
/// rest as prestige-line ancestors.
/// </summary>
public sealed record WhoSelf(
    System.DateTime Time,
    int Level,
    System.Collections.Generic.IReadOnlyList<string> Classes,
    string Race) : LogEvent(Time);
