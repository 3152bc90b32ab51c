namespace BelleTia.Engine.Tracking;

using BelleTia.Engine.Model;
using BelleTia.Engine.Parsing;

/// <summary>The tracker's persisted state.</summary>
public sealed class EngineState
{
    public const int CurrentVersion = 9;

    public int Version { get; set; } = CurrentVersion;
    public string Character { get; set; } = "";
    public DateTime? FirstTime { get; set; }
    public DateTime? LastTime { get; set; }
    public int? Level { get; set; }
    public bool LevelPositionKnown { get; set; }
    public double KillPercentInLevel { get; set; }
    public RewardRef? LastReward { get; set; }
    public DateTime? LastRewardTime { get; set; }
    public List<RewardRef> OpenLevelRewards { get; set; } = [];
    public List<string>? Classes { get; set; }
    public string? Race { get; set; }
    public int Reincarnations { get; set; }
    public HashSet<string> Pets { get; set; } = new(StringComparer.Ordinal);
    public CharmState Charm { get; set; } = new();
    public Roster Roster { get; set; } = new();
    public List<BonusXpSpan> BonusXp { get; set; } = [];
    public InstanceWatch Instance { get; set; } = new();
    public string? Zone { get; set; }
    public Visit? Current { get; set; }
    public Dictionary<string, Visit> AwaitingReward { get; set; } = new();
    public DateTime? LastVisitExit { get; set; }
    public bool NewInstanceSinceEntry { get; set; }
    public PendingKill? Pending { get; set; }
    public Dictionary<string, DateTime> Engaged { get; set; } = new(StringComparer.Ordinal);
    public string? LastSlainMob { get; set; }
    public DateTime? LastSlainTime { get; set; }
    public double? LastSlainSeconds { get; set; }
    public int VoidTouchedReceived { get; set; }
    public LootTally Looted { get; set; } = new();
    public LootTally Offered { get; set; } = new();

    /// <summary>The classes joined with "/", or null when none are known.</summary>
    public string? Trio => Classes is { Count: > 0 } ? string.Join("/", Classes) : null;

    /// <summary>Extends the last bonus-xp span when <paramref name="t"/> falls within an hour of its
    /// end, otherwise starts a new span.</summary>
    public void NoteBonusXp(DateTime t)
    {
        if (BonusXp.Count > 0)
        {
            var last = BonusXp[^1];
            // Extends only when t is at or after the last span's start and at most an hour past
            // its end. Example: span 10:00–10:30 and t 11:15 extends it to 11:15; t 11:45 starts a
            // new span. A null last entry also starts a new span.
            if (last is not null && t >= last.Start && t - last.End <= TimeSpan.FromHours(1))
            {
                // The end only moves forward, so a t inside the span leaves it unchanged.
                if (t > last.End) last.End = t;
                return;
            }
        }
        // A new span starts and ends at t, covering no time until a later call extends it.
        BonusXp.Add(new BonusXpSpan { Start = t, End = t });
    }
}

/// <summary>Identifies one specific reward within one specific visit.</summary>
public sealed record RewardRef(string VisitId, string RewardId);

/// <summary>
/// A kill held back until a reward decides which visit it belongs to.
/// </summary>
public sealed class PendingKill
{
    public DateTime Time { get; set; }
    public double Percent { get; set; }
    public bool Party { get; set; }

    /// <summary>The open visit this kill was heard in, if there was one then.</summary>
    public string? VisitId { get; set; }

    /// <summary>The mob's zone and difficulty.</summary>
    public string? Zone { get; set; }
    public int? Difficulty { get; set; }

    /// <summary>The level recorded for this kill, if known.</summary>
    public int? Level { get; set; }
}

public sealed class BonusXpSpan
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
}

/// <summary>Loot counts, one tally per tier (1..10, index 0 unused).</summary>
public sealed class LootTally
{
    /// <summary>
    /// Eleven slots so a tier's numeric value indexes directly. A tier outside 0..10 throws in Add.
    /// </summary>
    public int[] Motes { get; set; } = new int[11];
    public int[] Fragments { get; set; } = new int[11];
    public int[] ChestMotes { get; set; } = new int[11];
    public int[] ChestFragments { get; set; } = new int[11];

    public void Add(LootKind kind, MoteTier tier, int n, bool chest)
    {
        var i = (int)tier;
        if (kind == LootKind.Fragment)
        {
            Fragments[i] += n;
            // Chest counts are a subset: each chest drop is added to the total as well.
            if (chest) ChestFragments[i] += n;
        }
        else
        {
            Motes[i] += n;
            if (chest) ChestMotes[i] += n;
        }
    }

    public int MoteCount => Motes.Sum();
    public int FragmentCount => Fragments.Sum();

    /// <summary>Loot value in T5 units, fragments at face value.</summary>
    public double MoteT5 => Sum(Motes);
    public double FragmentBaseT5 => Sum(Fragments);
    public double ChestMoteT5 => Sum(ChestMotes);
    public double ChestFragmentBaseT5 => Sum(ChestFragments);

    /// <summary>Total loot value in T5: motes as-is, each fragment's face value times
    /// <paramref name="fragmentValue"/>.</summary>
    public double T5(double fragmentValue) => MoteT5 + FragmentBaseT5 * fragmentValue;
    public double ChestT5(double fragmentValue) => ChestMoteT5 + ChestFragmentBaseT5 * fragmentValue;

    /// <summary>T6-and-above, fragment portion at <paramref name="fragmentValue"/> too.</summary>
    public double HighTierT5(double fragmentValue)
    {
        double v = 0;
        // Only tiers 6 to 10 count; fragments are weighted by fragmentValue as in T5.
        for (int t = 6; t <= 10; t++)
            v += Motes[t] * MoteTiers.T5Value((MoteTier)t) + Fragments[t] * MoteTiers.T5Value((MoteTier)t) * fragmentValue;
        return v;
    }

    static double Sum(int[] counts)
    {
        double v = 0;
        // Starts at 1, so slot 0 never adds value.
        for (int t = 1; t < counts.Length; t++) v += counts[t] * MoteTiers.T5Value((MoteTier)t);
        return v;
    }

    public void AddFrom(LootTally o)
    {
        // Expects every array in both tallies to hold at least 11 slots; a shorter one throws.
        for (int i = 0; i < 11; i++)
        {
            Motes[i] += o.Motes[i]; Fragments[i] += o.Fragments[i];
            ChestMotes[i] += o.ChestMotes[i]; ChestFragments[i] += o.ChestFragments[i];
        }
    }
}
