using BelleTia.Engine.Analysis;
using BelleTia.Engine.IO;
using BelleTia.Engine.Parsing;
namespace BelleTia.Engine.Combat;

/// <summary>
/// Tails the log in the background and keeps a frame ready for whoever asks.
/// One tracker per character, many overlays reading it, so the parse only
/// happens once however many copies are up.
///
/// The read cursor is a byte offset into each file, kept in the checkpoint,
/// not a line count or a timestamp.
/// </summary>
public sealed class FightMeterService : IDisposable
{
    /// <summary>
    /// Checkpoints older than this force a full re-import of the log files.
    /// </summary>
    public const int CurrentVersion = 5;

    readonly CharacterLogs _logs;
    readonly FightStore _store;

    FightCheckpoint _checkpoint;
    FightTracker _tracker;
    LineParser _parser;
    DateTime? _skipThrough;
    readonly List<Fight> _closed = [];
    readonly List<Fight> _session = [];
    int _closedCount;

    TrioTimeline? _timeline;
    TrioTimeline? _pendingTimeline;
    (string Key, int Folded, Usual? Table) _usual = ("", 0, null);

    public FightMeterService(CharacterLogs logs, string storePath)
    {
        _logs = logs;
        _store = new FightStore(storePath);
        // No stored checkpoint means Version 0, which is below CurrentVersion, so the first start
        // always imports.
        _checkpoint = _store.LoadCheckpoint(logs.Key) ?? new FightCheckpoint();
        (_tracker, _parser) = NewTracker(_checkpoint.Context);
        // An outdated store is about to be rebuilt, so its session rows aren't worth loading.
        if (!NeedsImport)
            _session.AddRange(_store.Session(logs.Key, _checkpoint.Context.Session));
    }

    public bool NeedsImport => _checkpoint.Version < CurrentVersion;
    public event Action<MeterFrame>? FrameChanged;
    public event Action<Exception>? Error;
    public MeterFrame? Frame { get; private set; }
    public FightStore Store => _store;
    /// <summary>
    /// Whether the game is running at all. Polled every five seconds when it
    /// isn't instead of every 250 msec.
    /// </summary>
    public bool GameRunning { get => _gameRunning; set => _gameRunning = value; }
    volatile bool _gameRunning = true;
    /// <summary>
    /// Quiet time before a fight's totals are final, clamped to 3-30 seconds.
    /// </summary>
    public double LingerSeconds { get => _linger; set { _linger = Math.Clamp(value, FightTracker.MinLingerSeconds, FightTracker.MaxLingerSeconds); _tracker.LingerSeconds = _linger; } }
    double _linger = FightTracker.DefaultLingerSeconds;

    /// <summary>
    /// Hands a new timeline to the loop; it is applied on the next tick.
    /// </summary>
    public void SetTrioTimeline(TrioTimeline timeline) =>
        Volatile.Write(ref _pendingTimeline, timeline);

    void ApplyTimeline(TrioTimeline timeline)
    {
        _timeline = timeline;
        _tracker.Context.Timeline = timeline;
        // While an import runs, the checkpoint version is still 0, so relabelling waits for the
        // end of Run, which relabels everything it wrote.
        if (!NeedsImport)
            _store.Relabel(_logs.Key, timeline);
        // Emptying the key forces the usual table to be refetched under the new trio on the next
        // publish.
        _usual = ("", 0, null);
        Publish();
    }

    /// <summary>
    /// Before any line has been read, the wall clock stands in for the game time.
    /// </summary>
    string? TrioNow => _tracker.Context.TrioAt(_tracker.Context.LastLine ?? DateTime.Now);

    (FightTracker tracker, LineParser parser) NewTracker(FightContext context)
    {
        context.Timeline = _timeline;
        return (new FightTracker(_logs.Name, context,
            f =>
            {
                _closed.Add(f);
                _closedCount++;
                // Reads _tracker at call time, so after Run swaps trackers it compares against the
                // new context. Only fights of the current session are kept; a fight from another
                // session first empties the list.
                if (_session.Count > 0 && _session[^1].Session != f.Session)
                    _session.Clear();
                if (f.Session == _tracker.Context.Session)
                    _session.Add(f);
            }) { LingerSeconds = _linger }, new LineParser(_logs.Name, context.Pets, context.Charm));
    }

    void ProcessLine(string raw)
    {
        if (!LogLine.TryParse(raw, out var line))
            return;
        if (_skipThrough is { } skip)
        {
            // Lines stamped at the same second as the last line already held are skipped as well.
            if (line.Time <= skip) return;
            _skipThrough = null;      // past the lines the checkpoint already held
        }
        _tracker.OnLine(line.Time);
        // Pets first: a pet line wins for the owner when there is one.
        var ev = _parser.Parse(line) ?? CombatParser.Parse(line);
        if (ev is not null)
            _tracker.Apply(ev);
    }

    /// <summary>
    /// Rebuilds every stored fight from the log files. Not guarded against
    /// Start's background import; don't run both.
    /// </summary>
    public void Import(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        _importPercent = 0;
        // A non-null percent marks an import in progress; Publish leaves the usual table out until
        // it is cleared.
        try { Run(progress, ct); } finally { _importPercent = null; }
        Publish();
    }

    double? _importPercent;

    void Run(IProgress<double>? progress, CancellationToken ct)
    {
        _store.Reset(_logs.Key);
        _checkpoint = new FightCheckpoint();
        (_tracker, _parser) = NewTracker(_checkpoint.Context);
        _closed.Clear();
        _session.Clear();

        var files = _logs.Files.Count > 0 ? _logs.Files.ToList() : [_logs.LivePath];
        // At least 1, so an empty or unreadable set of files can't divide by zero.
        long total = Math.Max(1, files.Sum(SafeLength));
        long before = 0;
        foreach (var file in files)
        {
            long start = before;
            // Every line up to here belongs to a fight already stored, and
            // every stored fight is inside this file or an earlier one.
            _skipThrough = _tracker.Context.LastLine;
            // Runs on the reading thread; it publishes once per whole percent, so about a hundred
            // frames per import.
            var inline = new SyncProgress(pos =>
            {
                _importPercent = 100.0 * (start + pos) / total;
                progress?.Report(_importPercent.Value);
                // Fights are flushed every 2000 without a checkpoint; the version is only written
                // at the end, so a cancelled import starts over on the next launch.
                if (_closed.Count >= 2000) Commit(null);
                // Without this a whole archive produces no frame until its
                // last line.
                if (Frame is null || (int)_importPercent.Value != (int)(Frame.ImportPercent ?? -1))
                    Publish();
            });
            _checkpoint.Offsets[file] = LogReader.ReadFrom(file, 0, ProcessLine, inline, ct);
            before += SafeLength(file);
        }
        _tracker.CloseAll();
        _checkpoint.Version = CurrentVersion;
        Commit(_checkpoint);
        // The session's fights were committed in batches, so they are read
        // back from the store.
        _session.Clear();
        // The timeline may have changed since these rows were stamped.
        if (_timeline is not null)
            _store.Relabel(_logs.Key, _timeline);
        _session.AddRange(_store.Session(_logs.Key, _tracker.Context.Session));
    }

    /// <summary>
    /// A missing or locked file counts as empty rather than failing the import or the tick.
    /// </summary>
    static long SafeLength(string f) { try { return new FileInfo(f).Length; } catch (IOException) { return 0; } }

    void Commit(FightCheckpoint? checkpoint)
    {
        _store.Save(_logs.Key, _closed, checkpoint);
        _closed.Clear();
    }

    CancellationTokenSource? _cts;
    Task? _loop;

    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(async () =>
        {
            // Off the foreground thread: a log that has been filling a file for
            // a few minutes is minutes of parse.
            try { if (NeedsImport) Import(ct: ct); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Error?.Invoke(ex); return; }
            Publish();
            while (!ct.IsCancellationRequested)
            {
                try { Step(); }
                catch (Exception ex) { Error?.Invoke(ex); }
                try { await Task.Delay(_gameRunning ? 250 : 5000, ct); }
                catch (OperationCanceledException) { break; }
            }
            // Every open fight out, and the cursor with it: without the second
            // a relaunch would parse those lines again and write every one of
            // those fights a second time.
            try
            {
                _tracker.CloseAll();
                _checkpoint.Offsets[_logs.LivePath] = _liveOffset;
                Commit(_checkpoint);
            }
            catch (Exception ex) { Error?.Invoke(ex); }
        }, ct);
    }

    /// <summary>
    /// Exchange takes and clears in one step, so a timeline set meanwhile is neither lost nor
    /// applied twice.
    /// </summary>
    void Step()
    {
        // A timeline change that landed between ticks is applied here, on the
        // loop's own thread.
        if (Interlocked.Exchange(ref _pendingTimeline, null) is { } t)
            ApplyTimeline(t);
        var path = _logs.LivePath;
        bool changed = false;
        if (File.Exists(path))
        {
            if (_liveOffset < 0)
                _liveOffset = _checkpoint.Offsets.GetValueOrDefault(path);
            long length = SafeLength(path);
            if (length < _liveOffset) _liveOffset = 0;    // the file was truncated or replaced
            if (length > _liveOffset)
            {
                int open = _tracker.Open.Count;
                // Total of damage, taken and healing on open fights; a change in it or in the open
                // count means the frame is out of date.
                long weight = _tracker.Open.Sum(f => f.Damage + f.Taken + f.Healing);
                _liveOffset = LogReader.ReadFrom(path, _liveOffset, ProcessLine);
                changed = _closed.Count > 0 || _tracker.Open.Count != open
                    || _tracker.Open.Sum(f => f.Damage + f.Taken + f.Healing) != weight;
            }
        }
        if (_tracker.Open.Count > 0)
        {
            // Wall-clock time, so fights close on real quiet even when no new line arrives.
            _tracker.Tick(DateTime.Now);
            if (_closed.Count > 0) changed = true;
        }
        // The cursor is only saved while nothing is open, so after a crash the lines of an
        // unfinished fight are read again rather than lost.
        if (_tracker.Open.Count == 0 && _liveOffset >= 0
            && _checkpoint.Offsets.GetValueOrDefault(path) != _liveOffset)
        {
            // Quiet between fights is the normal case, and without this the
            // cursor move rode along on the next commit - which is a fight.
            _checkpoint.Offsets[path] = _liveOffset;
            Commit(_checkpoint);
        }
        else if (_closed.Count > 0)
            Commit(null);

        if (changed || Frame is null || ContextChanged())
            Publish();
    }

    /// <summary>
    /// Byte cursor into the live file; -1 until it is taken from the checkpoint.
    /// </summary>
    long _liveOffset = -1;

    bool ContextChanged()
    {
        var c = _tracker.Context;
        if (Frame is { } f && f.Zone == c.Zone && f.Difficulty == c.Difficulty
            && f.Stint == c.Stint && f.Session == c.Session
            // A timeline change flips the trio, and without a publish the
            // overlay stays stale until a line lands.
            && f.Trio == TrioNow)
            return false;
        return true;
    }

    void Publish()
    {
        var c = _tracker.Context;
        if (_session.Count > 0 && _session[^1].Session != c.Session)
            _session.Clear();
        var trio = TrioNow;
        // Keyed on place + trio but not time: a change of place refetches at
        // once, otherwise every 25 closed fights earn one walk of the archive.
        string key = $"{c.Zone}|{c.Difficulty}|{trio}";
        // Not recomputed during an import, while the store is only partly written.
        if (_importPercent is null && (_usual.Key != key || _closedCount - _usual.Folded >= 25))
            _usual = (key, _closedCount,
                c.Zone is { } z
                    ? Usual.From(_store.InPlace(_logs.Key, z, c.Difficulty, trio, 600), c.LastLine ?? DateTime.Now)
                    : null);
        // Open fights are cloned, so overlays never see a fight the loop is still changing.
        var frame = new MeterFrame(
            _logs.Name, c.Zone, c.Difficulty, c.InInstance, trio,
            c.Session, c.Stint,
            _session.ToList(),
            _tracker.Open.Select(f => f.Clone()).ToList(),
            _importPercent is null ? _usual.Table : null,
            _importPercent);
        Frame = frame;
        FrameChanged?.Invoke(frame);
    }

    public void Dispose()
    {
        _cts?.Cancel();
        // Waits at most three seconds for the loop's final commit; a faulted loop's exception is
        // dropped here.
        try { _loop?.Wait(3000); } catch (AggregateException) { }
        _store.Dispose();
    }
}

/// <summary>Progress handler that runs where it's called instead of on a pool.</summary>
sealed class SyncProgress(Action<long> f) : IProgress<long>
{
    /// <summary>
    /// Progress&lt;T&gt; posts to a captured context or the pool; this runs on the caller's thread,
    /// so _closed is touched by the thread doing the reading.
    /// </summary>
    public void Report(long value) => f(value);
}

/// <summary>
/// The cursor, kept separate from the fights it has produced.
/// Offsets are in bytes of the file named, so they are only meaningful alongside it:
/// a renamed file reads as fresh and a reused name reads as done.
/// </summary>
public sealed class FightCheckpoint
{
    public int Version { get; set; }
    /// <summary>
    /// Path keys ignore case, as Windows file names do.
    /// </summary>
    public Dictionary<string, long> Offsets { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public FightContext Context { get; set; } = new();
}
