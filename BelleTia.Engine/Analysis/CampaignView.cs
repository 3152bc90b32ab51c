/*
 * Immutable snapshot of a campaign: its plan, loadouts, runs, progress counts, XP totals, goals,
 * rank maps and floor, with optional trailing fix, played and unseen data.
 */
using System.Collections.Generic;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// Fixes and Played default to null and Unseen to zero; Before reads a null Played as zero, so
/// Played null with Unseen 3 gives 3.
/// </summary>
public sealed record CampaignView(
    CampaignPlan Plan,
    IReadOnlyList<CampaignLoadoutRow> Loadouts,
    IReadOnlyList<CampaignRun> Runs,
    int Done,
    int Left,
    double TotalXp,
    double LastXp,
    IReadOnlyList<CampaignGoal> Goals,
    int CompletionistNow,
    int CompletionistAtEnd,
    IReadOnlyList<CampaignOffPlan> OffPlan,
    IReadOnlyList<CampaignPreset> Presets,
    IReadOnlyDictionary<string, int> ClassRanks,
    IReadOnlyDictionary<string, int> RaceRanks,
    CampaignFloor Floor,
    int? ClassesDoneAt,
    IReadOnlyList<CampaignChange>? Fixes = null,
    IReadOnlyList<CampaignPlayed>? Played = null,
    int Unseen = 0)
{
	/// <summary>Played + Unseen, counted as one block.</summary>
	public int Before => (Played?.Count ?? 0) + Unseen;
}
