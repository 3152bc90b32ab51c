using System;
using System.Collections.Generic;

namespace BelleTia.Engine.Parsing;

/// <summary>
/// Per-character accumulated state across log lines — what's not captured
/// on the spell-cast or damage lines themselves but has to be remembered
/// from earlier context. Tracks: charmed pet name, recent cast and landing
/// spell names, learned-spell names, hostile names, and recently targeted
/// names.
/// <para>
/// All time fields use <c>DateTime.MinValue</c> as the "never observed"
/// sentinel.
/// </para>
/// </summary>
public sealed class CharmState
{
    /// <summary>
    /// Name of the character's currently-charmed pet, or null if no pet
    /// is charmed.
    /// </summary>
    public string? Pet { get; set; }

    /// <summary>
    /// Most recent time the charmed pet was observed.
    /// </summary>
    public DateTime Seen { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Most recent spell name observed for the character.
    /// </summary>
    public string? Last { get; set; }

    /// <summary>
    /// Timestamp of the most recent observation of <see cref="Last"/>.
    /// </summary>
    public DateTime LastEnded { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Name of the character's most recent cast.
    /// </summary>
    public string? Cast { get; set; }

    /// <summary>Timestamp of the most recent <see cref="Cast"/>.</summary>
    public DateTime CastAt { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Name of the most recent spell landing.
    /// </summary>
    public string? Landed { get; set; }

    /// <summary>Timestamp of the most recent <see cref="Landed"/>.</summary>
    public DateTime LandedAt { get; set; } = DateTime.MinValue;

    /// <summary>Spell names known to be in the character's spellbook.</summary>
    public HashSet<string> Learned { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cumulative hostile NPC names that have entered any tracked state.</summary>
    public HashSet<string> Hostile { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Names of NPCs the player has targeted, mapped to when the
    /// targeting was observed.
    /// </summary>
    public Dictionary<string, DateTime> Targets { get; set; } = new(StringComparer.Ordinal);
}
