using BelleTia.Engine.Model;

namespace BelleTia.Engine.Upgrades;

/// <summary>Turns a quantity of raw progression into the cheapest way to spend it on an upgrade goal.</summary>
public static class UpgradePlanner
{
    public const int MaxTier = 10;

    // Per-point nudge on a unit's cost, so that at equal cost the unit carrying more points is preferred.
    private const double LeftoverTieBreak = -1e-9;
    private const double FragmentTieBreak = 1e-7;

    /// <summary>One input unit (a single mote or fragment) — one alternative the planner may take.</summary>
    private sealed record UnitType(
        LootKind Kind, MoteTier Tier, int Points, double Cost, int Count, long Cap);

    /// <summary>How one kind of raw material gets used: what the bank contributes, what has to be farmed, and
    /// which condense steps raise lower tiers into higher ones.</summary>
    private sealed record Allocation(int[] FromBank, int[] ToFarm, List<CondenseStep> Condense);

    /// <summary>Cumulative points of a (tier, progress) position.</summary>
    private static long Cum((int, long) x) => Potential.PointsToReach(x.Item1) + x.Item2;

    /// <summary>The tier a cumulative-point position sits in.</summary>
    private static int TierAt(long points)
    {
        // The highest tier whose threshold is at or below points, capped at MaxTier.
        int t = 0;
        while (t < MaxTier && Potential.PointsToReach(t + 1) <= points) t++;
        return t;
    }

    /// <summary>For each count of added points from 0 to <paramref name="n"/>, the position of the lowest lane
    /// when those points fill the lowest lanes evenly.</summary>
    private static long[] Levels(long[] starts, int n)
    {
        var s = starts.OrderBy(x => x).ToArray();
        var lowest = new long[n + 1];
        // The k lowest lanes are raised together, and e is the sum of their starts. A lane joins
        // once the points bring the lower ones up to it. With starts 0 and 4: j = 0..4 gives j, j
        // = 5 gives 4, j = 6 gives 5. starts must not be empty.
        int k = 1; long e = s[0];
        for (int j = 0; j <= n; j++)
        {
            while (k < s.Length && j + e >= s[k] * k) e += s[k++];
            lowest[j] = (j + e) / k;
        }
        return lowest;
    }

    /// <summary>Counts indexed 1..10; index 0 unused, negatives read as zero and a missing array as all-zero.</summary>
    private static int[] Counts(int[]? a)
    {
        var r = new int[MaxTier + 1];
        if (a is not null)
            for (int tier = 1; tier <= MaxTier && tier < a.Length; tier++)
                r[tier] = Math.Max(0, a[tier]);
        return r;
    }

    /// <summary>Every raw unit worth spending on this goal, with its points, cost, available count and cap.</summary>
    private static List<UnitType> UnitTypes(UpgradeTarget target, int[] motes, int[] frags)
    {
        var types = new List<UnitType>();

        // Fragments fuse two-to-one going up, so each tier also counts what the tier below can make; a unit type
        // holds the tier's own fragments, and the solver adds what the tiers below leave unspent.
        var frag = new int[MaxTier + 1];
        // With 5 tier-1 and 1 tier-2 fragments, frag[2] is 1 + 5/2 = 3.
        for (int tier = 1; tier <= MaxTier; tier++) frag[tier] = frags[tier] + frag[tier - 1] / 2;

        for (var tier = MoteTier.Infinitesimal; (int)tier <= MaxTier; tier++)
        {
            int z = (int)tier;
            // Gear units stop paying off once the lowest lane stands above 2^z − 2; spells have no cap.
            long cap = target == UpgradeTarget.Gear ? (1L << z) - 2 : long.MaxValue;
            // Motes of tier 5 and up count as unlimited; lower tiers are limited to those held.
            int m = z >= 5 ? int.MaxValue : motes[z];
            int mp = Potential.Points(LootKind.Mote, tier, target), fp = Potential.Points(LootKind.Fragment, tier, target);
            if (m > 0)
                types.Add(new(LootKind.Mote, tier, mp,
                    MoteCharge(tier) + (mp * LeftoverTieBreak), m, cap));
            if (frag[z] > 0)
                types.Add(new(LootKind.Fragment, tier, fp,
                    FragmentCharge(tier) * 0.9999999 + fp * LeftoverTieBreak,
                    frags[z], cap));
        }
        return types;
    }

    private static (List<(UnitType T, int Count)> Picks, double Cost) Solve(List<UnitType> types, long[] lanes, int stop)
    {
        // gap is the cumulative position after merging all lanes, each merge adding its lane plus
        // one (see the merge in Plan). Lanes at 10 and 5 give 16. A stop already reached costs
        // nothing.
        long gap = lanes.Sum() + lanes.Length - 1, target = Potential.PointsToReach(stop);
        if (target <= gap) return ([], 0);

        // dp[d] is the cheapest cost of adding d points, for d from 0 to width.
        int width = (int)(target - gap);
        var level = Levels(lanes, width);
        var dp = new double[width + 1];
        Array.Fill(dp, double.PositiveInfinity);
        dp[0] = 0;
        var trace = new List<(int[] Prev, int[] Taken)>();
        // Fragments of the last fragment tier left unspent on the way to each point; two of them make one of the next.
        var left = new int[width + 1];
        foreach (var t in types)
        {
            // Each unit type is used once, as a bounded knapsack. Starting from a copy of dp
            // covers taking none of it.
            var next = (double[])dp.Clone();
            var prev = new int[width + 1];
            var taken = new int[width + 1];
            bool fragment = t.Kind == LootKind.Fragment;
            // Mote types pass the leftover through unchanged. A fragment type adds half of what
            // the previous fragment tier left.
            var nextLeft = fragment ? left.Select(l => t.Count + l / 2).ToArray() : (int[])left.Clone();
            for (int d = 0; d < width; d++)
            {
                if (double.IsPositiveInfinity(dp[d])) continue;
                int count = fragment ? t.Count + left[d] / 2 : t.Count;
                // A unit can't be spent once the lowest lane already stands above its cap.
                for (int n = 1; n <= count; n++)
                {
                    // Reads the lowest lane's position before the nth unit. It stays within level
                    // because the loop stops on reaching width.
                    if (level[d + (n - 1) * t.Points] > t.Cap) break;
                    // Overshoot counts as reaching the target exactly.
                    int to = (int)Math.Min(d + (long)n * t.Points, width);
                    double c = dp[d] + n * t.Cost;
                    // The small margin keeps an earlier equal-cost choice instead of letting
                    // rounding noise replace it.
                    if (c < next[to] - 1e-12) { next[to] = c; prev[to] = d; taken[to] = n; nextLeft[to] = fragment ? count - n : left[d]; }
                    // Past width, more units only add cost.
                    if (to == width) break;
                }
            }
            dp = next;
            left = nextLeft;
            trace.Add((prev, taken));
        }

        // Walk back from the full width through each unit type's choice, then restore the type order.
        var picks = new List<(UnitType T, int Count)>();
        int at = width;
        // Taken is 0 where a type was not used at that point; Prev is only read where it was.
        for (int k = types.Count - 1; k >= 0; k--)
        {
            int count = trace[k].Taken[at];
            if (count == 0) continue;
            picks.Add((types[k], count));
            at = trace[k].Prev[at];
        }
        picks.Reverse();
        // When the target is unreachable, dp[width] stays infinite and picks are empty.
        return (picks, dp[width]);
    }

    /// <summary>
    /// Cost at the plain charges, without the tie-break nudges.
    /// </summary>
    private static double Exact(List<(UnitType T, int Count)> picks) =>
        picks.Sum(x => x.Count * (x.T.Kind == LootKind.Mote
            ? MoteCharge(x.T.Tier)
            : FragmentCharge(x.T.Tier)));

    /// <summary>Meets each tier's demand from the bank first, then by condensing units from the tiers below, and
    /// leaves the rest to be farmed; the condense steps list how many units of each tier were fused upward.</summary>
    private static Allocation Allocate(int[] needs, int[] owned, LootKind kind)
    {
        var bank = (int[])owned.Clone(); var fromBank = new int[MaxTier + 1]; var toFarm = new int[MaxTier + 1];
        var offered = new int[MaxTier + 1];
        // Returns how many units of tier r were made from tier r − 1, taking from the bank first
        // and condensing from further down. Tier 1 cannot be made.
        int Make(int r, int x)
        {
            if (r - 1 < 1 || x <= 0) return 0;
            // Two units of the tier below per unit wanted: from the bank first, the shortfall condensed from
            // further down; an odd unit left over goes back to the bank.
            int make = 2 * x, take = Math.Min(make, bank[r - 1]); bank[r - 1] -= take; fromBank[r - 1] += take;
            int have = take;
            if (have < make) have += Make(r - 1, make - have);
            if (have % 2 == 1)
            {
                // The odd unit goes back to the bank. It is taken off fromBank only when the bank
                // supplied some units.
                bank[r - 1]++; if (take > 0) fromBank[r - 1]--; have--;
            }
            offered[r - 1] += have;
            return have / 2;
        }
        // Tiers run upward, so lower demand takes from the bank before higher tiers condense from
        // it.
        for (int tier = 1; tier <= MaxTier; tier++)
        {
            int demand = needs[tier];
            if (demand == 0) continue;
            int spend = Math.Min(demand, bank[tier]);
            bank[tier] -= spend; fromBank[tier] += spend; demand -= spend;
            demand -= Make(tier, demand);
            toFarm[tier] = demand;
        }

        var condense = new List<CondenseStep>();
        // Tier 10 is never fused upward.
        for (int tier = 1; tier < MaxTier; tier++)
        {
            if (offered[tier] > 0) condense.Add(new((MoteTier)tier, offered[tier], kind));
        }
        return new(fromBank, toFarm, condense);
    }

    /// <summary>The value of one fragment of <paramref name="tier"/>: the best of what it buys at its own tier or,
    /// fused upward, at any tier above, per fragment spent. Above the top fusing tier it doubles per tier.</summary>
    public static double FragmentCharge(MoteTier tier)
    {
        // Tier 10 is valued at the Ascendant charge times 2^(tier − 9), so twice that charge.
        if ((int)tier > MaxTier - 1) return FragmentCharge(MoteTier.Ascendant) * (1 << ((int)tier - (MaxTier - 1)));
        double g = 0;
        for (int z = (int)tier; z <= MaxTier - 1; z++)
        {
            // At tier z a fragment buys the better of its gear majors and its spell value; reaching z takes
            // 2^(z − tier) fragments of the starting tier.
            var opener = Potential.GearMajors(LootKind.Fragment, (MoteTier)z, Potential.GearMaxTier((MoteTier)z))!.Value;
            var close = Math.Max(opener, Potential.SpellT5(LootKind.Fragment, (MoteTier)z));
            // A tier-7 fragment reaching tier 9 takes 4, so the value there is divided by 4.
            g = Math.Max(g, close / (1L << (z - (int)tier)));
        }
        return g;
    }

    /// <summary>Cheapest way to spend <paramref name="req"/>'s inventory on its upgrade goal.</summary>
    public static UpgradePlan Plan(UpgradeRequest req)
    {
        // Goal is never below from.
        int from = Math.Clamp(req.FromTier, 0, MaxTier), goal = Math.Clamp(req.Goal, from, MaxTier);
        // Progress is kept inside the current tier, below its cost.
        long typed = Math.Clamp(req.Progress, 0, Potential.TierCost(from) - 1);

        var motes = Counts(req.Motes); var frags = Counts(req.Fragments);
        var types = UnitTypes(req.Target, motes, frags);

        // Every extra copy is a lane of its own, at its own cumulative progress.
        var copies = (req.Copies ?? Array.Empty<ItemCopy>()).Select(c => Math.Clamp(c.Tier, 0, MaxTier)).ToArray();
        // Lane positions are in cumulative points, the same scale Solve and Cum use.
        var own = new long[] { Potential.PointsToReach(from) + typed };
        var starts = own.Concat((req.Copies ?? Array.Empty<ItemCopy>())
            .Select((c, j) => Potential.PointsToReach(copies[j]) + Math.Clamp(c.Progress, 0, Potential.TierCost(copies[j]) - 1)))
            .ToArray();
        // The copies join the solve only when the request asks to merge them.
        bool quote = req.MergeCopies && copies.Length > 0;
        long[] solveLanes = quote ? starts : own;

        int numLevels = goal - from;
        // Cost of stopping up to five levels short of the goal.
        var levels = new List<double>();
        // levels[v] is the cost of stopping v levels short. It is infinite where the stop cannot
        // be reached.
        for (int v = 0; v <= Math.Min(numLevels, 5); v++) levels.Add(Solve(types, solveLanes, goal - v).Cost);

        // Levels covered by virtual slots come off the build goal, at most as many as there are
        // levels.
        int vt = Math.Clamp(req.Vtps, 0, numLevels), buildGoal = goal - vt;
        var (picks, _) = Solve(types, solveLanes, buildGoal);
        // With copies present, the other choice of lanes is priced too, for comparison.
        double? exact = copies.Length == 0 ? null : Exact(Solve(types, quote ? own : starts, buildGoal).Picks);

        // Hand out each pick one unit at a time, always onto the lane lowest in cumulative progress.
        var lanes = solveLanes.Select(c => (Tier: TierAt(c), Progress: c - Potential.PointsToReach(TierAt(c)))).ToArray();
        var laneSteps = Enumerable.Range(0, solveLanes.Length).Select(_ => new List<UpgradeStep>()).ToArray();
        var moteNeeds = new int[MaxTier + 1]; var fragmentNeeds = new int[MaxTier + 1];
        foreach (var (t, count) in picks)
        {
            var gained = new int[solveLanes.Length];
            var before = lanes.ToArray();
            for (int k = 0; k < count; k++)
            {
                int lane = 0;
                // Strict < sends ties to the lowest index, so the main lane is filled first.
                for (int j = 1; j < solveLanes.Length; j++) if (Cum(lanes[j]) < Cum(lanes[lane])) lane = j;
                lanes[lane] = Potential.Add(lanes[lane].Tier, lanes[lane].Progress, t.Points);
                gained[lane]++;
            }
            for (int i = 0; i < solveLanes.Length; i++)
                if (gained[i] > 0)
                    laneSteps[i].Add(new(t.Kind, t.Tier, gained[i], t.Points,
                                         before[i].Tier, before[i].Progress, lanes[i].Tier, lanes[i].Progress, i));
            if (t.Kind == LootKind.Mote) moteNeeds[(int)t.Tier] += count; else fragmentNeeds[(int)t.Tier] += count;
        }

        // Then merge each copy's lane into the main one, in order.
        var everything = new List<UpgradeStep>(laneSteps[0]);
        var carried = new List<MergeStep>();
        var (fm, fp) = lanes[0];
        for (int i = 1; i < solveLanes.Length; i++)
        {
            everything.AddRange(laneSteps[i]);
            // The merge adds the lane's cumulative points plus one, matching gap in Solve.
            var (mt, mp) = Potential.Add(fm, fp, Cum(lanes[i]) + 1);
            carried.Add(new(i, copies[i - 1], lanes[i].Tier, lanes[i].Progress, fm, fp, mt, mp));
            fm = mt; fp = mp;
        }

        // Points carried past the build goal.
        long copyEnd = picks.Count > 0 || carried.Count > 0
            ? Math.Max(0, Cum((fm, fp)) - Potential.PointsToReach(buildGoal))
            : 0;
        // Virtual slots raise the final tier by vt and report its progress as 0.
        if (vt > 0) fm = Math.Max(fm, buildGoal) + vt;

        var motesUsed = Allocate(moteNeeds, motes, LootKind.Mote);
        var fragsUsed = Allocate(fragmentNeeds, frags, LootKind.Fragment);

        double plannedPooled = 0;
        // Only motes still to farm are priced, each at its spell value.
        for (int s = 1; s <= MaxTier; s++) plannedPooled += motesUsed.ToFarm[s] * MoteCharge((MoteTier)s);

        // Never negative.
        long cost = Math.Max(0, Potential.PointsNeeded(from, typed, buildGoal));

        return new(from, typed, goal, cost, vt,
            everything, [.. motesUsed.Condense, .. fragsUsed.Condense], motesUsed.FromBank, fragsUsed.FromBank, motesUsed.ToFarm,
            plannedPooled, Exact(picks), copyEnd, Math.Min(fm, MaxTier), vt > 0 ? 0 : fp, levels, carried, exact);
    }

    /// <summary>The value of one mote of <paramref name="tier"/>: its spell value.</summary>
    public static double MoteCharge(MoteTier tier) => Potential.SpellT5(LootKind.Mote, tier);
}
