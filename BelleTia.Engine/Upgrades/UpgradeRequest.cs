using BelleTia.Engine.Model;

namespace BelleTia.Engine.Upgrades;

/// <summary>A request for one item's upgrade progress.</summary>
public sealed record UpgradeRequest(
    UpgradeTarget Target,
    int FromTier,
    long Progress,
    int Goal,
    int[]? Motes,             // bank counts by tier (index 1..10)
    int[]? Fragments,
    int Vtps = 0,
    ItemCopy[]? Copies = null,
    bool MergeCopies = true);

/// <summary>One copy entering a sweep: its tier and how far along it already is.</summary>
public sealed record ItemCopy(int Tier, long Progress = 0);

/// <summary>One step in an upgrade plan.</summary>
public sealed record UpgradeStep(
    LootKind Kind,
    MoteTier Tier,
    int Count,
    int PointsEach,
    int StartTier,
    long StartProgress,
    int EndTier,
    long EndProgress,
    int Copy = 0);       // which copy of the item this acquisition is for
