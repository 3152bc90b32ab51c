using BelleTia.Engine.Model;

namespace BelleTia.Engine.Parsing;

/// <summary>
/// Emitted on a reincarnation success (<c>Congratulations! You have
/// reincarnated ...</c>) or on a rank earn (<c>You earned a promotion for
/// your long hard work and battle efforts! You are rank N in House
/// &lt;X&gt;</c>). <see cref="Kind"/> tells the two flavors apart;
/// <see cref="Rank"/> is only set for a rank earn.
/// </summary>
public sealed record Reincarnated(
    System.DateTime Time,
    ReincarnationKind Kind,
    string Name,
    int? Rank = null) : LogEvent(Time);
