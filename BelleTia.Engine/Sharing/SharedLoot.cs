using System.Collections.Generic;

namespace BelleTia.Engine.Sharing;

/// <summary>
/// Session loot tallies keyed by item ID, with separate tallies for
/// chest drops.
/// </summary>
public sealed record SharedLoot(
    IReadOnlyDictionary<int, int> Motes,
    IReadOnlyDictionary<int, int> Fragments,
    IReadOnlyDictionary<int, int> ChestMotes,
    IReadOnlyDictionary<int, int> ChestFragments);

/// <summary>
/// Derived crawl totals.
/// </summary>
public sealed record CrawlDerived(
    double Levels,
    double KillLevels,
    double RewardLevels,
    double ActiveMinutes,
    double IdleMinutes);

/// <summary>
/// A kill stretch in native form, holding its kill rows as
/// <see cref="CompactRow"/> values.
/// </summary>
public sealed record SharedStretch(
    string Id,
    string Day,
    int Seq,
    string Zone,
    IReadOnlyList<CompactRow> Kills,
    StretchDerived Derived,
    string? Trio = null,
    int? Rank = null,
    bool? Bonus = null);

/// <summary>
/// Stretch derived totals.
/// </summary>
public sealed record StretchDerived(double Minutes, double Levels);

/// <summary>
/// A session reincarnation event.
/// </summary>
public sealed record SharedReincarnation(
    string Id,
    string Day,
    int Seq,
    string Kind,
    string Name);
