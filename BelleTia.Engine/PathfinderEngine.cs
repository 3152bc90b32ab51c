using System;
using System.Threading;
using BelleTia.Engine.Parsing;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine;

/// <summary>
/// The live use case in one place: parse a line, let the <see cref="Tracker"/> decide what it says
/// about the character, and tell the sink only when something changed it.
///
/// It holds no UI and no I/O of its own.
/// </summary>
public sealed class PathfinderEngine
{
    public PathfinderEngine(string character, TrackerOptions options, ITrackerSink sink, EngineState state = null)
    {
        State   = state ?? new EngineState { Character = character };
        State.Character = character;            // a state that came back from disk must know whose log this is
        Options = options;
        Parser  = new LineParser(character, State.Pets, State.Charm);
        Tracker = new Tracker(State, options, sink);
    }

    public EngineState State     { get; }
    public TrackerOptions Options { get; }
    public LineParser Parser     { get; }
    public Tracker Tracker       { get; }

    /// Lines this engine has accepted (past <see cref="SkipThrough"/> and parseable).
    public long Lines { get; private set; }
    /// Lines that turned into an event.
    public long Events { get; private set; }

    /// <summary>
    /// Only lines after this moment are fed in. Once a later line arrives the cut is cleared.
    /// </summary>
    public DateTime? SkipThrough { get; set; }

    /// <summary>
    /// Each event line just as it was written, before the tracker acts on it. Fires only for the
    /// lines that parsed, so a consumer sees exactly what the engine saw and nothing it discarded.
    /// Keep it cheap - it runs once per event, synchronously.
    /// </summary>
    public Action<string, LogEvent> EventLine { get; set; }

    /// Feed one raw log line. Safe to call with non-event lines; they are ignored.
    public void ProcessLine(string raw)
    {
        if (!LogLine.TryParse(raw, out var line)) return;
        if (SkipThrough is { } cut)
        {
            if (line.Time <= cut) return;
            SkipThrough = null;
        }
        Lines++;
        Tracker.OnLine(line.Time);

        var e = Parser.Parse(line);
        if (e is null) return;

        Events++;
        EventLine?.Invoke(raw, e);
        Tracker.Apply(e);
    }

    /// Push any final buffered state through (end of a read, or the log has gone quiet).
    public void Flush() => Tracker.Flush();

    /// <summary>Feed a whole file, or just its tail. Returns the offset reached.</summary>
    public long ReadFile(string path, long offset = 0, IProgress<long> progress = null, CancellationToken ct = default)
        => IO.LogReader.ReadFrom(path, offset, ProcessLine, progress, ct);
}
