namespace BelleTia.Engine.Tracking;

using BelleTia.Engine.Model;

/// <summary>One T6+ drop, kept individually rather than rolled into one number.</summary>
public sealed class HighTierDrop
{
    public DateTime Time { get; set; }
    public LootKind Kind { get; set; }
    public MoteTier Tier { get; set; }
    public int Count { get; set; }
    public bool FromChest { get; set; }
    public string Source { get; set; } = "";
    public string? VisitId { get; set; }
    public string? Zone { get; set; }

    /// <summary>T5 of this drop at face value.</summary>
    public double BaseT5 => MoteTiers.T5Value(Tier) * Count;
}

/// <summary>Damage figures for one visit.</summary>
public sealed class DamageTally
{
    public long Total { get; set; }
    public long Hits { get; set; }
    public long Crits { get; set; }
    public double FightSeconds { get; set; }
    public DateTime? LastAt { get; set; }
    public long Taken { get; set; }
    public Dictionary<string, long> BySource { get; set; } = new();
    public Dictionary<string, long> ByAbility { get; set; } = new();
}

/// <summary>One quest turn-in inside a visit.</summary>
public sealed class VisitReward
{
    public string Id { get; set; } = "";
    public DateTime Time { get; set; }
    public double Share { get; set; }
    public bool Estimated { get; set; }
    public bool Unknown { get; set; }
    public bool Sizing { get; set; } = true;
}

/// <summary>One visit to a zone.</summary>
public sealed class Visit
{
    public string Id { get; set; } = "";
    public int? Difficulty { get; set; }

    /// <summary>The difficulty's label, null when unknown.</summary>
    public string? DifficultyLabel { get; set; }
    public DateTime Start { get; set; }
    public DateTime? SegmentStart { get; set; }
    public DateTime? PausedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? ActiveUntil { get; set; }
    public DateTime? ExitedAt { get; set; }
    public DateTime? LastActivity { get; set; }
    public string Zone { get; set; } = "";
    public string BaseZone { get; set; } = "";
    public double ActiveSeconds { get; set; }
    public bool Completed { get; set; }
    public List<VisitReward> Rewards { get; set; } = [];

    public double? ResetMinutes { get; set; }
    public bool Refunded { get; set; }
    public bool Closed { get; set; }
    public string? Trio { get; set; }
    public string? Race { get; set; }

    /// <summary>True once the trio was confirmed for this visit; until then,
    /// <see cref="Trio"/> is only the last known one.</summary>
    public bool TrioConfirmed { get; set; }

    public int? LevelStart { get; set; }
    public int? LevelEnd { get; set; }
    public int Kills { get; set; }

    /// <summary>Summed at each kill's own level.</summary>
    public double KillPercent { get; set; }
    public int Deaths { get; set; }

    public LootTally Loot { get; set; } = new();
    public List<HighTierDrop> HighTier { get; set; } = [];
    public DamageTally Damage { get; set; } = new();
    public Dictionary<string, int> Casts { get; set; } = new();
    public List<PauseSpan> Pauses { get; set; } = [];

    public bool IsCrawlish => Difficulty is not null;

    /// <summary>
    /// The visit's reward total, summed straight from each reward's share.
    /// </summary>
    public double RewardPercent => Rewards.Sum(r => r.Share);

    /// <summary>Whether any of this visit's rewards is marked as sizing.</summary>
    public bool RewardSizing => Rewards.Any(r => r.Sizing);

    /// <summary>Kill and reward percentages summed, in levels.</summary>
    public double LevelsGained => (KillPercent + RewardPercent) / 100d;

    /// <summary>Active time of this visit, plus the running segment while not completed.</summary>
    public double CrawlSeconds(DateTime now)
    {
        double s = ActiveSeconds;
        // Only a running, uncompleted visit adds its open segment; a segment start later than now
        // adds nothing rather than a negative amount.
        if (SegmentStart is { } t && !Completed) s += Math.Max(0, (now - t).TotalSeconds);
        // Clamps the total too, so a negative stored ActiveSeconds still yields zero.
        return Math.Max(0, s);
    }

    /// <summary>Idle time between kills, capped at the crawl time.</summary>
    public double IdleSeconds(double thresholdSeconds, DateTime now) =>
        KillTimes.Count == 0 ? 0 : Math.Min(ActiveTime.IdleSeconds(
            KillTimes.Select(T).ToList(), T(IdleEnd(now)),
            Pauses.Select(p => (T(p.From), T(p.To)))
                .ToList(), thresholdSeconds), CrawlSeconds(now));

    /// <summary>
    /// Where idle time is measured to: now while a segment runs; otherwise the pause, the exit or
    /// the last kill of an open visit, and the active end or completion of a completed one.
    /// </summary>
    public DateTime IdleEnd(DateTime now)
    {
        // An open visit measures to now while a segment runs; otherwise to the pause, then the
        // exit, then the last kill, falling back to Start when there are no kills.
        if (!Completed) return SegmentStart is { } started ? now : PausedAt ?? ExitedAt ?? KillTimes.LastOrDefault(Start);
        // A completed visit prefers the active end, then completion; now is the last fallback.
        return ActiveUntil ?? CompletedAt ?? now;
    }

    public List<DateTime> KillTimes { get; set; } = [];

    /// <summary>Seconds from the previous kill to each kill, in the order recorded.</summary>
    public List<double> KillSeconds { get; set; } = [];

    /// <summary>The median of <see cref="KillSeconds"/>, null when there are none.</summary>
    public double? MedianKillSeconds
    {
        get
        {
            if (KillSeconds.Count == 0) return null;
            // Example: kill gaps 4, 10, 2 and 6 sort to 2, 4, 6, 10, an even count, so the median
            // is (4 + 6) / 2 = 5.
            var sorted = KillSeconds.Order().ToArray();
            int n = sorted.Length;
            return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2d;
        }
    }

    /// <summary>
    /// Falls back through each recorded end in turn and ends at Start, so it is never null.
    /// </summary>
    public DateTime EndTime =>
        ActiveUntil ?? CompletedAt ?? ExitedAt ?? PausedAt ?? LastActivity ?? Start;

    /// <summary>
    /// Offset from the visit start; times before Start come out negative.
    /// </summary>
    double T(DateTime t) => (t - Start).TotalSeconds;
}

/// <summary>One contiguous stretch of paused play.</summary>
public sealed record PauseSpan(DateTime From, DateTime To);
