using BelleTia.Engine.Model;

namespace BelleTia.Engine.Parsing;

/// <summary>
/// Emitted when the player picks up a mote (Kind=Mote).
///
/// <para><c>FromChest</c> distinguishes the two paths:</para>
/// <list type="bullet">
///   <item>false — derived from <c>&lt;A&gt; has been slain by &lt;B&gt;! You receive N &lt;Tier&gt; Mote of &lt;Target&gt; as loot!</c>;
///         <see cref="Source"/> holds the slain mob's name.</item>
///   <item>true  — derived from the three-line cadence (header, item
///         lines, wait-for line); <see cref="Source"/> holds the caller-
///         provided chest-source string, or null when none was supplied.</item>
/// </list>
///
/// <para>Non-mote loot (silver, gems) is intentionally not surfaced on
/// this record — callers regex the silver/gem shapes independently
/// where they need them, keeping Kind a single-purpose discriminator.</para>
/// </summary>
public sealed record MoteLooted(
    System.DateTime Time,
    LootKind Kind,
    MoteTier Tier,
    int Count,
    string? Source,
    bool FromChest) : LogEvent(Time);
