using BelleTia.Engine.Model;

namespace BelleTia.Engine.Upgrades;

/// <summary>
/// Adjacent-T5 merges performed to climb a chain: Copy motes of FromCopyTier
/// consumed as one CopyTier mote worth <c>CopyProgress</c> points.
/// StartTier/StartProgress are the tier and progress entered at;
/// EndTier/EndProgress the tier the chain climbs to afterwards.
/// </summary>
public sealed record MergeStep(
    int Copy, int FromCopyTier, int CopyTier, long CopyProgress,
    int StartTier, long StartProgress, int EndTier, long EndProgress);

/// <summary>
/// A condense of a tier's MOTES (or FRAGMENTS when Kind says so) into the next
/// tier up. The player offers Offered units; see StageBuilder.Condense.
/// </summary>
public sealed record CondenseStep(MoteTier From, int Offered, LootKind Kind = LootKind.Mote);

/// <summary>
/// The output of one solve: every T5 the player needs to send (bank plus
/// farmed), every condense, the chain steps, and what it costs in T5 at the
/// supplied farm rate.
/// </summary>
public sealed record UpgradePlan(
    int FromTier,
    long Progress,
    int Goal,
    long PointsNeeded,
    int VtpsUsed,
    IReadOnlyList<UpgradeStep> Steps,
    IReadOnlyList<CondenseStep> Condense,
    int[] MotesFromBank,
    int[] FragmentsFromBank,
    int[] MotesToFarm,     // T5-equivalent the player must earn
    double FarmT5,         // MotesToFarm weighted in T5
    double CostT5,         // FarmT5 converted at the supplied farm rate
    long Overshoot,
    int EndTier,           // tier actually reached (>= Goal when feasible)
    long EndProgress,
    IReadOnlyList<double> CostByVtps, // T5 cost per VTPS value
    IReadOnlyList<MergeStep>? Merges = null, // adjacent-tier T5 merges inside the chain
    double? CostOtherWay = null);     // cost of the alternative route, else null
