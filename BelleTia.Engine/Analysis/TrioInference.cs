namespace BelleTia.Engine.Analysis;

using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;

/// <summary>
/// Source is "who", "carried", "spells", "partial" or "none". Known lists the classes the evidence
/// is sure of.
/// </summary>
public sealed record TrioCall(string? Trio, string? Race, string Source, IReadOnlyList<string> Known);

/// Attributes each visit a trio of classes. A /who-verified visit keeps the
/// trio Journeys gives it. Otherwise spell evidence decides: casts weighted by
/// count, scored against every three-class combo over the visit and its adjacent
/// run of same-trio, same-level visits. No evidence: the Journeys trio is kept,
/// marked 'carried'.
public static class TrioInference
{
    /// <summary>
    /// A spell cast once is not evidence.
    /// </summary>
    public const int MinCasts = 2;
    /// <summary>
    /// A trio must account for 85% of the weighted casts to be taken.
    /// </summary>
    public const double Explains = 0.85;
    /// <summary>
    /// Combos scoring within 0.03 of the best count as near-best.
    /// </summary>
    public const double Tie = 0.03;
    const int MaxClasses = 9;
    public static readonly TimeSpan SoonAfter = TimeSpan.FromHours(6);

    static readonly string[] Abbrevs = ClassNames.All.Select(c => c.Abbrev).ToArray();
    /// <summary>
    /// Every three-class mask over the class list. Masks are int bit sets, so the class list must
    /// stay under 32.
    /// </summary>
    static readonly int[] Combos = BuildCombos();

    static int[] BuildCombos()
    {
        var list = new List<int>();
        int n = Abbrevs.Length;
        for (int a = 0; a < n; a++) for (int b = a + 1; b < n; b++) for (int c = b + 1; c < n; c++)
                    list.Add((1 << a) | (1 << b) | (1 << c));
        return list.ToArray();
    }

    /// <summary>
    /// Unknown abbreviations are dropped, duplicates count once, and null gives 0. Trio(Mask(x))
    /// returns the classes in list order.
    /// </summary>
    public static int Mask(string? trio)
    {
        int m = 0;
        foreach (var t in trio?.Split('/') ?? [])
        {
            int i = Array.IndexOf(Abbrevs, t);
            if (i >= 0) m |= 1 << i;
        }
        return m;
    }

    public static string Trio(int mask) =>
        string.Join('/', Enumerable.Range(0, Abbrevs.Length).Where(i => (mask & (1 << i)) != 0).Select(i => Abbrevs[i]));

    /// Spell-derived evidence for one visit: (classes able to cast it, count).
    /// Spells over 9 classes are ignored.
    public static List<(int Classes, int Count)> Evidence(Visit v, IReadOnlyDictionary<string, int> spellClasses)
    {
        var list = new List<(int, int)>();
        foreach (var (name, c) in v.Casts)
            if (c >= MinCasts && spellClasses.TryGetValue(name, out int cl) && cl != 0 && Bits(cl) <= MaxClasses)
                list.Add((cl, c));
        return list;
    }

    /// <summary>
    /// The weighted share of casts that at least one trio class can cast. 10 such casts against 2
    /// others gives 0.83, under Explains.
    /// </summary>
    public static double Score(int trio, IReadOnlyList<(int Classes, int Count)> evidence)
    {
        double total = 0, hit = 0;
        foreach (var (cl, c) in evidence) { total += c; if ((cl & trio) != 0) hit += c; }
        return total > 0 ? hit / total : 1.0;   // no knowledge → not contradicted
    }

    /// Trios per visit (Id → that visit's trio and race).
    public static Dictionary<string, TrioCall> Attribute(
        IReadOnlyList<Visit> visits, IReadOnlyDictionary<string, int>? spellClasses)
    {
        var known = Journeys.Attribute(visits);
        var ordered = visits.OrderBy(v => v.Start).ToList();
        var result = new Dictionary<string, TrioCall>();

        if (spellClasses is null || spellClasses.Count == 0)   // no spell data: Journeys' calls as they stand
        {
            foreach (var v in ordered)
            {
                var (trio, race) = known.GetValueOrDefault(v.Id);
                result[v.Id] = new(trio, race, v.TrioConfirmed ? "who" : trio is not null ? "carried" : "none",
                    trio?.Split('/') ?? []);
            }
            return result;
        }

        // evidence[i] belongs to ordered[i].
        var evidence = ordered.Select(v => Evidence(v, spellClasses)).ToList();

        // Each trio seen on a visit: when, and on which race.
        var shown = ordered.Where(v => v.Trio is not null)
            .GroupBy(v => Mask(v.Trio)).ToDictionary(g => g.Key,
                g => g.Select(v => (v.Start, v.Race)).ToList());

        // A pick that replaces the carried trio carries on to the following visits
        // with the same Journeys trio, until a /who-verified visit ends it.
        string? windowTrio = null;
        (int Mask, string? Race)? windowOverride = null;

        for (int i = 0; i < ordered.Count; i++)
        {
            var v = ordered[i];
            var (journeysTrio, race) = known.GetValueOrDefault(v.Id);
            string? trio = journeysTrio;
            // A verified visit clears any carried-forward override.
            if (v.TrioConfirmed && trio is not null)   // /who is never inferred past
            {
                windowTrio = null; windowOverride = null;   // a verified seam ends every window
                result[v.Id] = new(trio, race, "who", trio.Split('/'));
                continue;
            }
            // An override applies only while the Journeys trio is still the one it replaced.
            if (windowOverride is { } o && journeysTrio == windowTrio)
            {
                trio = Trio(o.Mask); race = o.Race;
            }
            int carried = Mask(trio);
            // Keeps the trio in hand when there is no evidence, or when it is a full trio
            // explaining 85%+.
            if (evidence[i].Count == 0 || (Bits(carried) == 3 && Score(carried, evidence[i]) >= Explains))
            {
                result[v.Id] = new(trio, race, evidence[i].Count > 0 ? "spells" : trio is not null ? "carried" : "none",
                    trio?.Split('/') ?? []);
                continue;
            }

            var window = new List<(int, int)>(evidence[i]);        // spells + adjacent same-trio, same-level run
            int? lvl = v.LevelEnd;
            // Pools up to 5 following visits. It stops at a verified visit, a change of Journeys
            // trio, an unknown level, or a start more than 1 level from the previous end.
            for (int j = i + 1; j < ordered.Count && j <= i + 5; j++)
            {
                var n = ordered[j];
                if (n.TrioConfirmed || known.GetValueOrDefault(n.Id).Trio != journeysTrio) break;
                if (n.LevelStart is not int ls || lvl is not int le || ls < le - 1 || ls > le + 1) break;
                window.AddRange(evidence[j]);
                lvl = n.LevelEnd;
            }

            var scored = Combos.Select(c => (Mask: c, Score: Score(c, window))).ToList();
            double best = scored.Max(x => x.Score);
            // When no combo explains 85%, the trio in hand is kept.
            if (best < Explains) { result[v.Id] = new TrioCall(trio, race, trio is not null ? "carried" : "none", trio?.Split('/') ?? []); continue; }

            var near = scored.Where(x => x.Score >= best - Tie).Select(x => x.Mask).ToList();
            // CONTINUITY: the next /who-verified visit's trio, favoured outright when it
            // was verified soon after this visit.
            var verified = ordered.Skip(i + 1).FirstOrDefault(n => n.TrioConfirmed && n.Trio is not null);
            int next = Mask(verified?.Trio);
            // 0 never equals a three-class mask, so with no verified visit within 6 hours this key
            // decides nothing.
            int soon = verified is not null && verified.Start - v.Start <= SoonAfter ? next : 0;
            int lastWho = Mask(journeysTrio);
            // The last key makes the pick deterministic among equal candidates.
            int pick = near.OrderByDescending(c => c == soon)               // verified soon after
                            .ThenByDescending(c => c == lastWho)            // the Journeys trio itself
                            .ThenByDescending(shown.ContainsKey)            // a trio seen before, over an unseen one
                            .ThenByDescending(c => Bits(c & carried))       // overlap with the carried trio
                            .ThenByDescending(c => Bits(c & next))          // overlap with the next verified trio
                            .ThenByDescending(c => shown.GetValueOrDefault(c)?.Count ?? 0)  // seen more often
                            .ThenByDescending(c => Score(c, window))        // better fit
                            .ThenBy(c => c).First();                         // then the lowest mask
            // Known: the classes every near-best combo shares.
            int consensus = near.Aggregate(-1, (acc, c) => acc & c);
            // Keeps the race when the pick shares 2+ classes with the trio in hand. Otherwise it
            // takes the race of the visit nearest in time that showed the pick, or null if it was
            // never shown.
            var pickRace = Bits(pick & carried) >= 2 ? race
                : shown.GetValueOrDefault(pick)?.OrderBy(p => Math.Abs((p.Start - v.Start).TotalSeconds)).Select(p => p.Race).FirstOrDefault(r => r is not null);
            // An empty consensus gives an empty Known list, not one empty name.
            result[v.Id] = new(Trio(pick), pickRace, near.Count == 1 ? "spells" : "partial",
                Trio(consensus).Split('/', StringSplitOptions.RemoveEmptyEntries));

            // Compared with the trio in hand, which may already be an override.
            if (Trio(pick) != trio) { windowTrio = journeysTrio; windowOverride = (pick, pickRace); }
        }
        return result;
    }

    /// (trio, race) per visit id, spell-attributed.
    public static Dictionary<string, (string? Trio, string? Race)> Pairs(
        IReadOnlyList<Visit> visits, IReadOnlyDictionary<string, int>? spellClasses) =>
        Attribute(visits, spellClasses).ToDictionary(x => x.Key, x => (x.Value.Trio, x.Value.Race));

    /// <summary>
    /// The uint cast counts bits of negative masks too.
    /// </summary>
    static int Bits(int m) => System.Numerics.BitOperations.PopCount((uint)m);
}
