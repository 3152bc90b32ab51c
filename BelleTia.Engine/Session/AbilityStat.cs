using System.Text.Json.Serialization;

namespace BelleTia.Engine.Session;

// One ability's totals: damage, hits, crits and the largest single hit.
//
// WHY PROPERTIES, NOT FIELDS: System.Text.Json does not serialise fields by default
// (JsonSerializerOptions.IncludeFields is false).
//
// WHY SHORT PROPERTY NAMES: they keep the serialised form small.
public sealed class AbilityStat
{
    [JsonPropertyName("d")] public long Damage { get; set; }
    [JsonPropertyName("h")] public int Hits { get; set; }
    [JsonPropertyName("c")] public int Crits { get; set; }
    [JsonPropertyName("m")] public int Max { get; set; }

    public void Add(int amount, bool crit)
    {
        // A long total, so many int-sized hits add up without overflow. Every call counts one hit,
        // including a zero amount.
        Damage += amount;
        Hits++;
        if (crit) Crits++;
        if (amount > Max) Max = amount;
    }

    /// <summary>
    /// Counts are summed but Max takes the larger, so merges give the same result in any order.
    /// </summary>
    public void Add(AbilityStat o)
    {
        Damage += o.Damage;
        Hits += o.Hits;
        Crits += o.Crits;
        if (o.Max > Max) Max = o.Max;
    }
}
