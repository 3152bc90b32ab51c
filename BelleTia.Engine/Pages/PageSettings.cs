using System.Linq;
using BelleTia.Engine.Model;

namespace BelleTia.Engine.Pages;

// One source of truth for what the Settings dialog shows and saves.
public sealed record PageSettings {
    /// <summary>
    /// Every required member must be set in each initializer that builds this record, so adding one
    /// forces a change at every construction site.
    /// </summary>
    public required double FragmentValue { get; init; }
    public required bool FragmentRecommended { get; init; }
    /// <summary>
    /// This is computed on each read, not stored. Every instance reports the same value, and it
    /// takes no part in record equality.
    /// </summary>
    public double FragmentRecommendedValue => Potential.RecommendedFragmentValue;
    public required bool Sound { get; init; }

    // The (label, value) pairs the fragment-value <select> offers.
    private static readonly IReadOnlyList<PageFragmentChoice> Choices =
        [.. Potential.FragmentValueChoices.Select(c => new PageFragmentChoice(c.Goal, c.Value))];
    /// <summary>
    /// The list is built once, when the type initializes, and every instance shares it.
    /// </summary>
    public IReadOnlyList<PageFragmentChoice> FragmentChoices => Choices;

    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    public required IReadOnlyList<PageOverlay> Overlays { get; init; }
    public required bool OverlaysOnlyWithGame { get; init; }
    public required bool OverlaysLocked { get; init; }

    // The arrange mode for the overlays.
    public required bool Arranging { get; init; }

    // The campaign card's intro has been seen once.
    public required bool ShareIntroSeen { get; init; }
    public required double FarmRate { get; init; }
    public required string FarmRateMode { get; init; }
    public required string Goal { get; init; }  // the campaign goal
    public required string StartWindow { get; init; }
    public required string Version { get; init; }
    public required string PendingUpdate { get; init; }  // announced-but-uninstalled version, or ""

    // The "Check for updates" opt-out.
    public required bool UpdatesEnabled { get; init; }
    public required string LogsDir { get; init; }
    public required string Character { get; init; }

    // /api/state's own flags, for the header's in-game light and the Stop-tracking menu item.
    public required bool GameRunning { get; init; }
    public required bool Beta { get; init; }

    // This machine's install is the beta branch.
    public required bool OnBetaBuild { get; init; }

    public required bool ShareEnabled { get; init; }

    // Anonymous usage statistics.
    public required bool Usage { get; init; }

    // The notices the player has already seen; an empty list means they've seen none.
    public required IReadOnlyList<string> NoticesSeen { get; init; }
}

public sealed record PageFragmentChoice(int Goal, double Value);

public sealed record PageOverlay {
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string About { get; init; }
    public required bool Visible { get; init; }
    public required bool Locked { get; init; }
    public required double Opacity { get; init; }

    // option names → values
    public required IReadOnlyDictionary<string, string> Options { get; init; }
}
