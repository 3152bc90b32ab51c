namespace BelleTia.Engine.Model;

/// <summary>Mote tier helpers: a tier's value in t5 equivalents, parsing and short names.</summary>
public static class MoteTiers
{
    /// <summary>A <see cref="MoteTier"/>'s value in t5 equivalents: 2^(tier − 5).</summary>
    public static double T5Value(MoteTier tier) => Math.Pow(2, (int)tier - 5);

    /// <summary>Whether the tier is above 5.</summary>
    public static bool IsHighTier(MoteTier tier) => (int)tier > 5;

    /// <summary>Parses a tier name; an empty word reads as <see cref="MoteTier.Potential"/>.</summary>
    public static bool TryParse(string? word, out MoteTier tier)
    {
        // Null counts as empty, so both succeed with Potential.
        if (string.IsNullOrEmpty(word)) { tier = MoteTier.Potential; return true; }
        // Names match case-sensitively. IsDefined rejects numeric strings such as "99" that
        // Enum.TryParse accepts without a matching member.
        return Enum.TryParse(word, false, out tier) && Enum.IsDefined(tier);
    }

    /// <summary>The tier's short name.</summary>
    public static string Abbrev(MoteTier tier) => tier switch
    {
        MoteTier.Infinitesimal => "Tiny", MoteTier.Minor => "Min", MoteTier.Lesser => "Les", MoteTier.Potential => "Pot", MoteTier.Major => "Maj",
        MoteTier.Greater => "Gr", MoteTier.Superior => "Sup", MoteTier.Grand => "Grd", MoteTier.Ascendant => "Asc", MoteTier.Infinite => "Inf",
        _ => tier.ToString(),
    };
}
