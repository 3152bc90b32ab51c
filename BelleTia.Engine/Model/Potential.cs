namespace BelleTia.Engine.Model;

/// <summary>Potential forging arithmetic: tier costs, what a mote or fragment is worth toward a spell or a gear item, and the reference fragment values.</summary>
public static class Potential
{
    /// <summary>Two of a tier condense into one of the next.</summary>
    public const int CondenseRatio = 2;

    /// <summary>A fragment's points on gear, by tier.</summary>
    private static readonly int[] GearFragmentPoints = [0, 2, 3, 4, 6, 8, 11, 16, 22, 32, 45];

    /// <summary>The goal the default reference fragment value is taken at.</summary>
    public const int RecommendedGoal = 9;

    /// <summary>Points to fill a tier: 2^tier.</summary>
    public static long TierCost(int tier) => 1L << tier;

    /// <summary>Points to reach a tier from nothing: 2^tier − 1.</summary>
    public static long PointsToReach(int tier) => (1L << tier) - 1;

    /// <summary>Points left from a (tier, progress) position until <paramref name="goal"/>, never below zero.</summary>
    public static long PointsNeeded(int tier, long progress, int goal) => Math.Max(0, PointsToReach(goal) - PointsToReach(tier) - progress);

    /// <summary>Adds points to a (tier, progress) position, cascading overflow into higher tiers.</summary>
    public static (int tier, long progress) Add(int tier, long progress, long points)
    {
        // Progress may start at or above the current tier's cost; the loop below settles it.
        progress += points;
        // Each pass pays one tier's cost and moves up. Tier 3, progress 5, plus 10 points gives
        // 15; paying 8 leaves (4, 7), and 7 is below 16. The tier never goes down.
        for (; progress >= TierCost(tier); progress -= TierCost(tier), tier++) { }
        return (tier, progress);
    }

    /// <summary>Points one mote or fragment of a tier is worth toward a spell or a gear item.</summary>
    public static int Points(LootKind kind, MoteTier tier, UpgradeTarget target) => target switch
    {
        UpgradeTarget.Spell => kind == LootKind.Mote ? 1 << (int)tier - 1 : kind == LootKind.Fragment ? 1 << (int)tier : GearFragmentPoints[(int)tier],
        UpgradeTarget.Gear => kind == LootKind.Mote ? (int)tier : GearFragmentPoints[(int)tier],
        _ => GearFragmentPoints[(int)tier],
    };

    /// <summary>The highest item tier a mote or fragment of this tier counts on: one below its own.</summary>
    public static int GearMaxTier(MoteTier tier) => (int)tier - 1;

    /// <summary>A mote or fragment's gear points in t5 equivalents on an item of the given tier, or null where the item is above <see cref="GearMaxTier"/>.</summary>
    public static double? GearMajors(LootKind kind, MoteTier tier, int itemTier)
        => itemTier <= GearMaxTier(tier) ? Points(kind, tier, UpgradeTarget.Gear) / (double)GearPointsPerMajor(itemTier) : null;

    /// <summary>A mote or fragment's spell points in t5 equivalents, at 16 points each.</summary>
    public static double SpellT5(LootKind kind, MoteTier tier) => Points(kind, tier, UpgradeTarget.Spell) / 16.0;

    /// <summary>Gear points one t5 equivalent is worth on an item of the given tier.</summary>
    public static double GearPointsPerMajor(int itemTier) { var t = Math.Clamp(itemTier + 1, 5, 10); return t / Math.Pow(2, t - 5); }

    /// <summary>The reference fragment value, in t5 equivalents, at a goal: the better of a fragment on a spell and a fragment on gear at the goal's tier, rounded to two places.</summary>
    public static double FragmentValue(int goal)
    {
        // The goal is clamped to 1..10, and c is the item tier one below it.
        var c = Math.Clamp(goal, 1, 10) - 1;
        // The fragment tier is one above c but never below 5. Then GearMaxTier(tier) is at least
        // c, so the GearMajors call below always returns a value.
        var tier = (MoteTier)Math.Clamp(c + 1, 5, 10);
        // At goal 9: c is 8 and the tier is 9. That is 32 gear points / GearPointsPerMajor(8) =
        // 0.5625, then / 2^4, about 3.56.
        var reference = GearMajors(LootKind.Fragment, tier, c)!.Value / Math.Pow(2, (int)tier - 5);
        // Whichever of the spell side and the gear side is larger becomes the reference.
        return Math.Round(Math.Max(SpellT5(LootKind.Fragment, MoteTier.Major), reference), 2);
    }

    /// <summary>The reference at <see cref="RecommendedGoal"/>.</summary>
    public static double RecommendedFragmentValue => FragmentValue(RecommendedGoal);

    /// <summary>The reference at goals 10 down to 6.</summary>
    public static IReadOnlyList<(int Goal, double Value)> FragmentValueChoices { get; } = [.. new[] { 10, 9, 8, 7, 6 }.Select(g => (g, FragmentValue(g)))];
}
