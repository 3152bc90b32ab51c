using System.Text.RegularExpressions;

namespace BelleTia.Engine.Parsing;

/// <summary>
/// Attaches the difficulty EverQuest Legends embeds in instanced zone names, such as the
/// number in "Harvest 7 (Challenging)". A created or invited announcement is
/// held as pending; the next zone entry resolves it only when it names the
/// same base zone within <see cref="Minutes"/>, while any other entry
/// discards it.
/// </summary>
public sealed class InstanceWatch
{
    public const double Minutes = 5.0;
    static readonly Regex InstanceNumber = new(@" \d+$", RegexOptions.CultureInvariant);
    static readonly Regex InstanceName = new(
        @"^(?<base>.+?) (?<d>\d+) \((?<label>[A-Za-z]+)\)$", RegexOptions.CultureInvariant);

    public string? Pending { get; set; }
    public DateTime? PendingAt { get; set; }
    public int PendingDifficulty { get; set; }
    public string? PendingLabel { get; set; }

    /// <summary>
    /// A trailing space and number are cut off before matching, so the name is read without that
    /// suffix.
    /// </summary>
    public void Created(DateTime t, string zone)
        => Expect(t, InstanceNumber.Replace(zone, ""));

    public void Invited(DateTime t, string zone) => Expect(t, zone);

    void Expect(DateTime t, string name)
    {
        // Plain names ("East Commonlands") are the difficulty-0 case.
        var m = InstanceName.Match(name);
        // A name not of the "Base D (Label)" shape is kept whole as the base.
        Pending = m.Success ? m.Groups["base"].Value : name;
        PendingDifficulty = m.Success ? int.Parse(m.Groups["d"].Value) : 0;
        PendingLabel = m.Success ? m.Groups["label"].Value : "Normal";
        PendingAt = t;
    }

    public ZoneEntered Resolve(ZoneEntered z)
    {
        var expected = Pending;
        var at = PendingAt;
        // The pending state is cleared before any check, so every entry consumes it whether or not
        // it matches.
        Pending = null; PendingAt = null;
        // Entries that already carry a difficulty, or arrive with nothing pending, pass through
        // unchanged.
        if (z.Difficulty != null || expected is null || at is not { } et) return z;
        var age = (z.Time - et).TotalMinutes;
        // Entries dated before the announcement, more than five minutes after it, or naming
        // another zone (case-sensitive) get no difficulty.
        if (age < 0 || age > Minutes || !string.Equals(z.Zone, expected, StringComparison.Ordinal))
            return z;
        // Zone equals the pending base here, so it doubles as BaseZone.
        return z with
        {
            BaseZone = z.Zone, Difficulty = PendingDifficulty,
            DifficultyLabel = PendingLabel, IsInstance = true,
        };
    }

    /// <summary>
    /// The difficulty-0 resolution: marks the entry as an instance of the
    /// given base zone at difficulty 0.
    /// </summary>
    public static ZoneEntered AsD0(ZoneEntered z, string baseZone, string? label) => z with
    {
        BaseZone = baseZone, Difficulty = 0, DifficultyLabel = label ?? "Normal",
        IsInstance = true,
    };
}
