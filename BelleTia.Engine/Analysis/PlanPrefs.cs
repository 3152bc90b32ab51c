using BelleTia.Engine.Model;

namespace BelleTia.Engine.Analysis;

/// <summary>The things that go into a party plan, written the way a player thinks about them
/// rather than the way the search does. "I care most about kills and healing, and here's who I'd
/// take for each job. Now build me parties."</summary>
public sealed class PlanPrefs
{
    /// <summary>Every job, in the order a player would list them, with the plain-language phrasing
    /// behind each one.</summary>
    public static readonly IReadOnlyList<PlanRole> Roles =
    [
        new("carry", "Carry", "carry", "Kills while the trio stays safe: a pet, the bow, charm."),
        new("heals", "Heals", "heals", "Keeps the trio alive."),
        new("proven", "Proven by your relevels",
            "proven", "Shares two classes with a trio you finished: counts for it if that trio was faster than your average, against it if slower."),
        new("burst", "Burst damage", "nukes", "Direct damage spells."),
        new("control", "Crowd control", "control", "Slow, mez, charm."),
        new("tank", "Tank", "tank", "Takes the hits."),
    ];

    /// <summary>The weight of first, second, third choice and so on; every place past the last
    /// one gets the last weight.</summary>
    public static readonly IReadOnlyList<double> Weights = [5, 4, 3, 2, 1, 0.5];

    /// <summary>Your order for the jobs, most important first. Empty means the order you read
    /// them above.</summary>
    public List<string> Order { get; set; } = [..Roles.Select(r => r.Key)];

    /// <summary>Who you'd take for each job, in order within it, as class codes.</summary>
    public Dictionary<string, List<string>> Members { get; set; } = DefaultMembers();

    /// <summary>The out-of-the-box classes for each job.</summary>
    public static Dictionary<string, List<string>> DefaultMembers() => new()
    {
        ["carry"] = ["MAG", "NEC", "BST", "RNG", "ENC"],
        ["heals"] = ["CLR", "DRU", "SHM", "PAL"],
        ["burst"] = ["WIZ", "MAG", "DRU", "CLR"],
        ["control"] = ["SHM", "ENC", "BRD", "BST"],
        ["tank"] = ["WAR", "PAL", "SHD"],
    };

    /// <summary>The preference behind a rank (0 is first choice).</summary>
    public static double Weight(int place)
        => place < Weights.Count ? Weights[place] : Weights[^1];

    public static PlanRole Role(string key) => Roles.First(r => r.Key == key);

    /// <summary>A saved answer made safe to use: no unknown job keys, a full order (everything
    /// missing goes at the end in the order above), and every member a class that still exists,
    /// in first-wins order.</summary>
    public PlanPrefs Normalized()
    {
        var known = Roles.Select(r => r.Key).ToList();
        // A null order counts as empty. Unknown keys are dropped, and a repeated key keeps only
        // its first place.
        var order = (Order ?? []).Where(known.Contains).Distinct().ToList();
        // Jobs the player left out go at the end in Roles order, so saved ["tank","heals"] becomes
        // tank, heals, carry, proven, burst, control.
        order.AddRange(known.Where(k => !order.Contains(k)));
        var defaults = DefaultMembers();
        var members = new Dictionary<string, List<string>>();
        // "proven" has no member list, and DefaultMembers has no entry for it, so defaults[key]
        // would throw if it weren't skipped.
        foreach (var key in known.Where(k => k != "proven"))
        {
            // A null Members or a missing job falls back to the defaults, but a saved empty list
            // stays empty.
            var saved = Members?.GetValueOrDefault(key) ?? defaults[key];
            // Mapping through Abbrev before Distinct makes two spellings of one class collapse to
            // the first.
            members[key] = saved.Select(m => ClassNames.Abbrev(m))
                .Where(a => ClassNames.Info(a) != null)
                .Distinct().ToList();
        }
        return new PlanPrefs { Order = order, Members = members };
    }

    /// <summary>
    /// This must stay below Roles, since static fields initialize in textual order and Normalized
    /// reads Roles.
    /// </summary>
    public static PlanPrefs Default { get; } = new PlanPrefs().Normalized();
}
