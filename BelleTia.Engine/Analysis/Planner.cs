using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// Upgrade planning: what to reincarnate next, and which trio to level after.
/// Compares <i>active</i> hours of finished relevels.
/// </summary>
public static class Planner
{
    /// <summary>10% more XP per rank, capped at +300%.</summary>
    public static double XpMultiplier(int rank) => 1.0 + Math.Min(3.0, 0.1 * rank);

    /// <summary>
    /// Messages for the Overview screen. Deterministic for a given state and journal.
    /// </summary>
    public static List<Advice> Advise(EngineState s, IReadOnlyList<Journey> journeys, TrackerOptions o)
    {
        var roster = s.Roster;
        var advice = new List<Advice>();

        var unclassed = ClassNames.All.Where(c => ClassRank(roster, c.Abbrev) == 0).ToList();
        // Messages appear only while 1 to 15 classes are unclassed; when none are left, the else
        // branch takes over.
        if (unclassed.Count > 0 && unclassed.Count < 16)
        {
            advice.Add(new Advice(
                "completionist",
                unclassed.Count == 1
                    ? $"{unclassed[0].Name} is the last class for Completionist"
                    : $"{unclassed.Count} classes left for Completionist",
                "Completionist (melee damage, rank goes up each time every class has reincarnated) needs " +
                string.Join(", ", unclassed.Select(c => c.Name)) + ". " +
                "Reincarnating them first also keeps their relevel cheapest (each level needs +10% XP instead of +20%)."));
        }
        else if (unclassed.Count == 0)
        {
            // Every class has rank 1 or more here, so this is the rank the next Completionist step
            // waits on.
            var minRank = ClassNames.All.Min(c => ClassRank(roster, c.Abbrev));
            var at = ClassNames.All.Where(c => ClassRank(roster, c.Abbrev) == minRank)
                .Select(c => c.Name).ToList();
            advice.Add(new Advice(
                "completionist",
                $"Every class has reincarnated {minRank}×",
                $"For the next Completionist rank: {string.Join(", ", at)} {(at.Count == 1 ? "is" : "are")} still at rank {minRank}."));
        }

        // The first unfinished journey in the order given is treated as the current one.
        var current = journeys.FirstOrDefault(j => !j.Done);
        if (current is not null)
        {
            advice.Add(new Advice(
                "current",
                $"Finish {current.Trio} first: level {current.LevelNow} of {o.LevelCap}",
                current.EtaHours is { } eta
                    ? $"About {eta:0.0} active hours to go ({current.EtaNote})."
                    : "Not enough finished trios yet to estimate the rest."));
        }

        var ranks = ClassNames.All
            .GroupBy(c => ClassRank(roster, c.Abbrev)).OrderBy(g => g.Key)
            .Select(g => $"rank {g.Key}: {string.Join(" ", g.Select(c => c.Abbrev))}")
            .ToList();
        advice.Add(new Advice(
            "rule",
            "A relevel needs the XP of its most-reincarnated class or race",
            $"Each reincarnation makes every level need 10% more XP (up to +300%). Mobs give the same XP; the bar is bigger. " +
            $"A trio and its race level together, so all four need the XP of the highest rank among them. " +
            $"Group classes of the same rank so none drags the others. Now: {string.Join(" · ", ranks)}."));

        // Relevels of an hour or less are ignored. The list is ascending, so done[0] is the
        // fastest.
        var done = journeys.Where(j => j.Done && j.ActiveHours > 1.0).OrderBy(j => j.ActiveHours).ToList();
        string Fmt(Journey j) => $"{j.Trio} {j.Race} {j.ActiveHours:0.0} h";
        if (done.Count >= 2)
        {
            var carryDone = done.Where(j => HasCarry(j.TrioKey)).ToList();
            var noneDone = done.Where(j => !HasCarry(j.TrioKey)).ToList();
            // The split is shown only when both groups are non-empty, since Average throws on an
            // empty sequence.
            var split = carryDone.Count > 0 && noneDone.Count > 0
                ? $" Trios with a pet, bow or charm carry averaged {carryDone.Average(j => j.ActiveHours):0.0} h; without one, {noneDone.Average(j => j.ActiveHours):0.0} h."
                : "";
            advice.Add(new Advice(
                "evidence",
                "Fastest relevel so far: " + Fmt(done[0]),
                "All finished: " + string.Join(" · ", done.Select(Fmt)) + "." + split));
        }

        var racesLeft = ClassNames.Races.Where(r => RaceRank(roster, r) == 0).ToList();
        if (racesLeft.Count > 0)
        {
            advice.Add(new Advice(
                "races",
                $"{racesLeft.Count} races not reincarnated yet",
                string.Join(", ", racesLeft) +
                ". A race needs to be unlocked (max faction with its 3 city factions) before you can use it."));
        }

        return advice;
    }

    /// <summary>
    /// The constraints ideas are built under: classes already being levelled, and the
    /// reincarnated classes at the lowest rank. A candidate leaves out every class of
    /// the first list and includes every class of the second; the second only applies
    /// when it is small enough to be a real rule.
    /// </summary>
    public static (IReadOnlyList<string> Busy, IReadOnlyList<string> AtRank) Constraints(
        EngineState s, IReadOnlyList<Journey> journeys)
    {
        var roster = s.Roster;
        // The classes of every unfinished journey, taken from the slash-separated trio key.
        var busy = journeys.Where(j => !j.Done)
            .SelectMany(j => j.TrioKey.Split('/')).Distinct().ToList();

        var reincarnated = ClassNames.All.Select(c => c.Abbrev)
            .Where(c => !busy.Contains(c))
            .Where(c => ClassRank(roster, c) > 0 || true).ToList();
        // The lowest rank among classes that are not busy, or 0 when every class is busy.
        var minRank = reincarnated.Count > 0
            ? reincarnated.Min(c => ClassRank(roster, c))
            : 0;
        var atRank = reincarnated.Where(c => ClassRank(roster, c) == minRank).ToList();

        // Once more classes share the lowest rank than a trio holds, "every class at
        // one rank" is no longer a rule to keep.
        return (busy, atRank.Count <= 3 ? atRank : new List<string>());
    }

    /// <summary>
    /// Every 3-class combination of classes not being levelled that includes every
    /// class of the lowest rank, scored against your stated preferences, best first.
    /// Empty once nothing is left under the constraints.
    /// </summary>
    public static List<TrioIdea> Ideas(EngineState s, IReadOnlyList<Journey> journeys,
        int take = 5, PlanPrefs? prefs = null)
    {
        var (busy, atRank) = Constraints(s, journeys);
        var candidates = ClassNames.All.Select(c => c.Abbrev)
            .Where(c => !busy.Contains(c)).ToList();

        var ideas = new List<TrioIdea>();
        // Only non-busy classes are combined, and every class in atRank must be in the trio.
        foreach (var combo in Combinations(candidates, 3))
            if (atRank.All(combo.Contains)) ideas.Add(Evaluate(combo, s, journeys, prefs));

        // The ordinal tie-break on joined class names keeps equal scores in a fixed order.
        return ideas.OrderByDescending(i => i.Score).ThenBy(i => string.Join("/", i.Classes), StringComparer.Ordinal)
            .Take(take).ToList();
    }

    /// <summary>One candidate trio, scored. <c>prefs</c> defaults to the stock order.</summary>
    public static TrioIdea Evaluate(IReadOnlyList<string> combo, EngineState s,
        IReadOnlyList<Journey> journeys, PlanPrefs? prefs = null)
    {
        prefs ??= PlanPrefs.Default;
        var roster = s.Roster;
        // The trio reincarnates together, so it levels at its highest rank plus one.
        var rankAfter = combo.Max(c => ClassRank(roster, c)) + 1;

        var done = journeys.Where(j => j.Done && j.ActiveHours > 1.0).ToList();
        // With no finished relevel, typical is 0, and the proven branch below then never scores.
        var typical = done.Count > 0 ? done.Average(j => j.ActiveHours) : 0.0;

        var tags = new List<IdeaTag>();
        double score = 0;
        // What the reading line under the combo quotes; set only when a proven route
        // scored, so it is never present without its tag.
        string? reason = null;
        bool reasonFaster = true;
        double? reasonHours = null;
        string? reasonTrio = null;

        for (int pos = 0; pos < prefs.Order.Count; pos++)
        {
            string key = prefs.Order[pos];
            double weight = PlanPrefs.Weight(pos);
            var role = PlanPrefs.Role(key);

            if (key == "proven")
            {
                // The fastest finished trio sharing at least two classes with this one.
                var have = combo.ToHashSet(StringComparer.Ordinal);
                // The fastest finished relevel sharing two or more classes. Intersect yields each
                // shared class once.
                var near = done.Select(j => new { J = j, Match = j.TrioKey.Split('/').Intersect(have).ToList() })
                    .Where(x => x.Match.Count >= 2)
                    .OrderBy(x => x.J.ActiveHours).FirstOrDefault();
                if (near is not null && done.Count >= 2 && typical > 0)
                {
                    // Scaled difference from your average, clamped to one weight either way.
                    double delta = Math.Clamp((typical - near.J.ActiveHours) / typical * 12.0, -1.0, 1.0);
                    score += weight * delta;
                    reason = $"Shares {string.Join(" and ", near.Match)} with {near.J.Trio} ({near.J.ActiveHours:0.0} h, " +
                             $"{(delta >= 0 ? "faster" : "slower")} than your average {typical:0.0} h)";
                    reasonFaster = delta >= 0;
                    reasonHours = near.J.ActiveHours;
                    reasonTrio = near.J.Trio;
                    tags.Add(new IdeaTag(delta >= 0 ? "ok" : "no", "proven"));
                }
                else
                {
                    tags.Add(new IdeaTag("none", "untested"));
                }
                continue;
            }

            var want = prefs.Members.GetValueOrDefault(key);

            // A key missing from Members gives null, which fills nothing and falls to the "no"
            // tag.
            var filled = combo.Where(c => want?.Contains(c) ?? false).ToList();
            if (filled.Count > 0)
            {
                score += weight;
                tags.Add(new IdeaTag("ok", role.Short + ": " +
                    string.Join(", ", filled.Select(c =>
                        key == "carry" && ClassNames.Carries.TryGetValue(c, out var w) ? w : c))));
            }
            else
            {
                tags.Add(new IdeaTag("no", "no " + role.Short));
            }
        }

        // The two penalties are independent, so a trio can lose 2 in all.
        var pets = combo.Count(c => c is "MAG" or "NEC" or "BST");
        if (pets >= 2) { score -= 1; tags.Add(new IdeaTag("penalty", "one pet at a time until Kunark's Summoner arte")); }

        var melee = combo.Count(c => c is "WAR" or "MNK" or "ROG" or "BER" or "PAL" or "SHD");
        if (melee >= 2) { score -= 1; tags.Add(new IdeaTag("penalty", "melee-heavy")); }

        // Example: a highest member rank of 2 gives rankAfter 3 and a multiplier of 1.3. Rank 30
        // and up gives 4.0.
        return new TrioIdea(combo.ToList(), rankAfter, XpMultiplier(rankAfter), Math.Round(score, 2),
            tags, reason, reasonFaster, reasonHours, reasonTrio);
    }

    /// <summary>
    /// A class or race missing from the roster counts as rank 0.
    /// </summary>
    static int ClassRank(Roster roster, string c) => roster.Classes.GetValueOrDefault(c)?.Rank ?? 0;

    static int RaceRank(Roster roster, string r) => roster.Races.GetValueOrDefault(r)?.Rank ?? 0;

    static bool HasCarry(string trioKey) => trioKey.Split('/').Any(ClassNames.Carries.ContainsKey);

    /// <summary>All unordered combinations of three; <paramref name="k"/> is not read.</summary>
    static IEnumerable<List<string>> Combinations(List<string> items, int k)
    {
        // Small, fixed sizes here; a simple nested loop keeps it readable.
        for (int i = 0; i < items.Count; i++)
            for (int j = i + 1; j < items.Count; j++)
                for (int m = j + 1; m < items.Count; m++)
                    yield return [items[i], items[j], items[m]];
    }
}
