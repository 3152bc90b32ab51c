using BelleTia.Engine.Analysis;
using BelleTia.Engine.IO;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Live;

/// <summary>
/// Whether a logged-out character's boot epilogue is safe to show — the layer over
/// the engine's core rule. Two clocks fail open: the client may have no memory of
/// this character (started at or after when it logged out), or no data of its own
/// has been processed since logout (the crash-without-a-character-select case,
/// where the boot's data trail ends at its last result). The one pass is
/// time-bounded: loading takes about a minute, after which the character renders
/// from any fresh data — say, the identical cave it was standing in.
/// </summary>
public static class LogOffCheck
{
    /// <summary>
    /// IsOff compares strictly, so exactly one minute after loading still returns false.
    /// </summary>
    public static readonly TimeSpan AfterLoading = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A boot within a minute of "started" is the same run — a player logging in
    /// twice at login start up logs, five seconds apart. One minute sits between
    /// that gap and the shortest honest unload gap (100 seconds), so the pass
    /// that exists to be once still is.
    /// </summary>
    static readonly TimeSpan SameRun = TimeSpan.FromMinutes(1);

    public static bool IsOff(DateTime now, DateTime gameStarted, ClientSession? client,
        string player, string server, DateTime? lastLine)
    {
        // All three conditions must hold, or the result is false: the session began no earlier
        // than one minute before the game started, it holds an entry with a load time for this
        // player and server, and no line is at or after that entry's time. A null lastLine makes
        // the lifted comparison false, so it counts as no line since.
        if (client is not null && client.Started >= gameStarted - SameRun
            && client.EntryOf(player, server) is { Loaded: { } loaded } entry
            && !(lastLine >= entry.At))
            return now - loaded > AfterLoading;
        return false;
    }
}

/// <summary>
/// One way to spend the phase cap: its level per hour, the trio's high-level (T5+)
/// kills per hour, the rare cost per crawl where there is one, and the crawl levels
/// it consumes — so the footer can fold in the hours of filler levels still to grind.
/// HighTierPerHour carries the T4 pools' rate for an eternal option — see EternalPace.
/// </summary>
public sealed record NextOption(string Label, double LevelsPerHour, double T5PerHour,
    double? Cost, int Crawls, int? FromLevel, bool Again, double HighTierPerHour = 0);

public sealed record NextStep(string Title, IReadOnlyList<string> Lines)
{
    public VisitStats? Last { get; init; }
    public RunPace? LastPace { get; init; }
    public PlaceCheck? LastPlace { get; init; }
    public double? LastUsual { get; init; }
    public int? Place { get; init; }
    public int? Of { get; init; }
    /// <summary>
    /// Defaults to empty, so Options is not null when an initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<NextOption> Options { get; init; } = Array.Empty<NextOption>();
}

/// <summary>
/// The journey footer for a returning character: its race and trio, and where it
/// stands against the level cap. The cap and its gap live in Phase — the engine, the
/// planner, and this view all sit above it, so none has to reach into another layer.
/// </summary>
public sealed record JourneyView(string Trio, string Race, int Level, int Cap,
    double ActiveHours, double? EtaHours, string? EtaNote);
