using System.Collections.Generic;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// One value a player can pick at a campaign step, with its state and the delta to record when the
/// player commits to it, so the caller never needs to know the underlying row/column layout.
/// </summary>
public sealed record CampaignChoice(string Value, string State, CampaignDelta Delta);

/// <summary>A switchable swap: a label for the editor plus the delta and the pack loadouts it implies.</summary>
public sealed record CampaignChange(string Label, CampaignDelta Delta, IReadOnlyList<CampaignLoadout> Loadouts);

/// <summary>
/// The switchable options available at one campaign step. <see cref="Index"/> is the stop index the
/// solver is then asked to solve at. Empty lists mean the step is locked (nothing to switch).
/// </summary>
public sealed record CampaignOptions(
    int Index,
    IReadOnlyList<CampaignChange> Swaps,
    IReadOnlyList<CampaignChoice> Races,
    IReadOnlyList<IReadOnlyList<CampaignChoice>> Classes);
