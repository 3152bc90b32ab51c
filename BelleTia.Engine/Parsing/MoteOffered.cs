using BelleTia.Engine.Model;

namespace BelleTia.Engine.Parsing;

/// <summary>
/// Emitted when the player dumps a mote stack into the Mote Trader
/// experience quest: <c>You offer N &lt;Tier&gt; Mote of &lt;X&gt; and
/// receive &lt;Y&gt; experience!</c>. Count and Tier are carried as
/// separate fields.
/// </summary>
public sealed record MoteOffered(
    System.DateTime Time,
    LootKind Kind,
    MoteTier Tier,
    int Count) : LogEvent(Time);
