namespace BelleTia.Engine.Sharing;

/// <summary>
/// One row's identity + metadata, as transmitted via the
/// <c>?relevels=</c> URL parameter on a shared-character deep link.
///
/// Shape is intentionally minimal — only the fields the wrap + verdict
/// pipelines actually consume. Adding a new field is <b>not</b>
/// non-breaking; bump the URL contract version if the schema grows.
///
/// Field semantics:
/// <list type="bullet">
///   <item><c>Id</c>          — the upstream <c>_meta.id</c>. Stable across
///     re-syncs; used to splice the shared segment into the live set.</item>
///   <item><c>Started</c>     — ISO date / datetime as it appears in the
///     upstream JSON. Parsed downstream by the wrap code path.</item>
///   <item><c>Trio</c>        — canonical <c>"Class-Race-Deity"</c>
///     tostring of the upstream TrioKey.</item>
///   <item><c>Race</c>        — race display name (already canonicalised).</item>
///   <item><c>Rank</c>        — <c>(int)Character.Rank</c>.</item>
///   <item><c>LevelFrom</c>   — start level.</item>
///   <item><c>LevelTo</c>     — end level.</item>
///   <item><c>Finished</c>    — <c>Character.Finished</c>.</item>
///   <item><c>Hours</c>       — <c>TotalHours ?? 0.0</c>.</item>
///   <item><c>OpenWorldHours</c> — <c>OpenWorldHours ?? 0.0</c>.</item>
///   <item><c>Deaths</c>      — death count.</item>
/// </list>
/// </summary>
public sealed record SharedRelevel(
    string Id,
    string Started,
    string Trio,
    string Race,
    int Rank,
    int LevelFrom,
    int LevelTo,
    bool Finished,
    double Hours,
    double OpenWorldHours,
    int Deaths);
