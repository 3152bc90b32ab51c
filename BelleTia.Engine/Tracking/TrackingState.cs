namespace BelleTia.Engine.Tracking;

using BelleTia.Engine.Model;
using BelleTia.Engine.Parsing;

/// <summary>A count entered from outside, valid as of <see cref="AsOf"/>.</summary>
public sealed record EnteredCount(int Count, DateTime AsOf);

/// <summary>One incarnation: a class abbrev, or the whole race identity.</summary>
public sealed class Incarnation
{
    public string Name { get; set; } = "";
    public int Rank { get; set; }

    /// <summary>The rank last logged, together with <see cref="LoggedAt"/>; <see cref="Rank"/> is
    /// recomputed from it by <see cref="Roster.Apply"/>.</summary>
    public int LoggedRank { get; set; }
    public DateTime? LoggedAt { get; set; }
    public DateTime? Reincarnated { get; set; }
    public int? Level { get; set; }
    public DateTime? ReachedCap { get; set; }
    public DateTime? LastActive { get; set; }

    /// <summary>Times of every tracked kill, appended kill by kill; counted against an entered
    /// count's time in <see cref="Roster.Effective"/>.</summary>
    public List<DateTime> Seen { get; set; } = [];
}

/// <summary>The character's class and race incarnations.</summary>
public sealed class Roster
{
    /// <summary>Class abbrev → incarnation.</summary>
    public Dictionary<string, Incarnation> Classes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Race name → incarnation.</summary>
    public Dictionary<string, Incarnation> Races { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Get-or-create: the first lookup of a name adds an incarnation at rank 0. Names match
    /// case-insensitively.
    /// </summary>
    public Incarnation Class(string abbrev) =>
        Classes.TryGetValue(abbrev, out var i) ? i : Classes[abbrev] = new Incarnation { Name = abbrev };

    public Incarnation Race(string name) =>
        Races.TryGetValue(name, out var i) ? i : Races[name] = new Incarnation { Name = name };

    /// <summary>
    /// Apply parses these same prefixes: "race:" is 5 characters and "class:" is 6, matching its
    /// slices.
    /// </summary>
    public static string Key(bool race, string name) => race ? $"race:{name}" : $"class:{name}";

    /// <summary>The incarnation's effective rank: the entered count plus every kill seen since that
    /// count was taken; without an entered count, the larger of the logged rank and the kills seen.</summary>
    public static int Effective(Incarnation i, EnteredCount entered)
    {
        if (entered is null) return Math.Max(i.LoggedRank, i.Seen.Count);
        // A rank logged after the entered count was taken supersedes it.
        if (i.LoggedAt is { } logged && logged > entered.AsOf)
            return i.LoggedRank;
        // Negative entered counts count as zero. Only kills strictly after AsOf add. Example:
        // entered 3 at 12:00 with kills seen at 11:00, 12:30 and 13:00 gives 5.
        return Math.Max(0, entered.Count)
             + i.Seen.Count(t => t > entered.AsOf);
    }

    /// <summary>Creates an incarnation for every entered key, then recomputes each incarnation's
    /// <see cref="Incarnation.Rank"/> from its entered count, if any.</summary>
    public void Apply(IReadOnlyDictionary<string, EnteredCount>? entered)
    {
        if (entered is not null)
            foreach (var key in entered.Keys)
            {
                if (key.StartsWith("race:", StringComparison.OrdinalIgnoreCase)) Race(key[5..]);
                else if (key.StartsWith("class:", StringComparison.OrdinalIgnoreCase)) Class(key[6..]);
            }

        // This runs after the creation loop, so incarnations that exist only as entered keys get a
        // Rank too. Incarnations with no entered key still get recomputed.
        foreach (var (key, i) in Classes)
            i.Rank = Effective(i, entered?.GetValueOrDefault(Key(false, key)));
        foreach (var (key, i) in Races)
            i.Rank = Effective(i, entered?.GetValueOrDefault(Key(true, key)));
    }
}
