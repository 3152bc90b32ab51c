namespace BelleTia.Engine.Analysis;

/// <summary>One loadout row as the campaign page shows it: how many of its runs are done, and
/// the experience multiplier of its dearest run still to play.</summary>
public sealed record CampaignLoadoutRow(int Index, string Race, IReadOnlyList<string> Classes, int Times,
    int Done, bool Pinned, double Xp);

/// <summary>A reincarnation since the plan began that matches none of its rows.</summary>
public sealed record CampaignOffPlan(DateTime At, string Race, string TrioKey);

/// <summary>A ready-made campaign, solved against the roster: its rows and runs.</summary>
public sealed record CampaignPreset(string Name, string Label, CampaignPlan Plan, int Runs);

/// <summary>The fewest runs that can still meet the goals: one race rank a run, and three class
/// ranks a run with no class twice in one run.</summary>
public sealed record CampaignFloor(int Runs);

/// <summary>A reincarnation played before the plan began.</summary>
public sealed record CampaignPlayed(DateTime At, string Race, string TrioKey);

/// <summary>An edit to the plan: row <see cref="Row"/> takes this race and these classes; a row of
/// −1 replaces every row with the change's loadouts.</summary>
public sealed record CampaignDelta(int Row, string? Race = null, IReadOnlyList<string>? Classes = null);
