using System.Text.Json.Serialization;

namespace BelleTia.Engine.Session;

// One combatant's record: its outgoing abilities, the heals attributed to it, its kind and its
// totals. A combatant is a name, so a pet and its owner are two combatants.
public sealed class FighterStat
{
    // Ability -> totals.
    [JsonPropertyName("a")] public Dictionary<string, AbilityStat> Abilities { get; set; } = new(StringComparer.Ordinal);

    // Spell (or item, or combat art) -> healing landed. Healing is not an ability of damage.
    [JsonPropertyName("hs")] public Dictionary<string, long> Heals { get; set; } = new(StringComparer.Ordinal);
    [JsonPropertyName("hl")] public long Healing { get; set; }

    // "me" | "pet" | "other".
    [JsonPropertyName("k")] public string Kind { get; set; } = "other";

    /// <summary>
    /// Kept as its own totals, not computed from Abilities, so each update must feed both.
    /// </summary>
    [JsonPropertyName("t")] public AbilityStat Total { get; set; } = new();

    /// <summary>
    /// Derived from Kind and not serialised. A pet counts as mine, and any Kind other than "me" or
    /// "pet" does not.
    /// </summary>
    [JsonIgnore] public bool Mine => Kind is "me" or "pet";
}
