/*
 * Tails one character's game log through a parsing engine, stores what it parses, and serves live
 * snapshots and analysis built from that history. A background loop started by Start runs Step
 * over and over while holding the gate. Each step first runs the queries queued by Query, then
 * reads any new bytes of the live log, ticks the tracker, commits and publishes a snapshot. While
 * it reads, the engine reports visits, kills, loot, levels and high-tier drops to the nested Sink.
 * The Sink appends them to a pending batch for the store and to the in-memory lists the analysis
 * reads. ImportHistoryAsync holds the gate for its whole run, wipes the stored statistics and
 * replays every log file. Most analysis methods keep their last result in a cache field, keyed on
 * visit counts, roster ranks, the running visit or the hour, and rebuild it only when that key
 * changes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Community;
using BelleTia.Engine.IO;
using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Usage;
using BelleTia.Engine.Pages;
using BelleTia.Engine.Sharing;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Upgrades;

namespace BelleTia.Engine.Live;

// THREAD SAFETY:
//  • _storeLock    — one store connection; every _store call and every commit of
//                    _batch is inside this lock.
//  • _historyLock  — closed visits (written by the loop's sink, read by queries),
//                    the open-world kills and the party counts.
//  • _gate         — the background loop runs each step, and the queries queued
//                    for it, while holding the gate; an import holds it throughout.
//  • _wake         — cuts the loop's wait short when a query or a state change
//                    arrives, so it does not sit out the whole delay.
public sealed class TrackerService : IDisposable
{
    private readonly PathfinderStore _store;
    private readonly CharacterLogs _logs;
    private readonly TrackerOptions _options;
    /// <summary>
    /// Replaced by a fresh engine on every import, so code that keeps the engine or its State
    /// across an import keeps the old one.
    /// </summary>
    private PathfinderEngine _engine;
    /// <summary>
    /// Holds the byte offset reached in each log file plus the engine state; it goes to the store
    /// with every SaveCheckpoint commit.
    /// </summary>
    private Checkpoint _checkpoint;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Set once the loop starts; the Sink announces high-tier drops only after this.
    /// </summary>
    private bool _live;
    /// <summary>
    /// Set by the Sink and by Step whenever new data arrives, and cleared by SaveCheckpoint; Step
    /// commits only while it is set.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Volatile because the Importing property and snapshots read it on other threads while the
    /// import thread writes it.
    /// </summary>
    private volatile bool _importing;
    private double _importPercent;
    private List<Journey>? _journeys;
    private string? _journeysKey;
    private DateTime _journeysBuilt;
    /// <summary>
    /// Loaded in the background by the constructor; SpellClasses exposes it only after a
    /// successful, non-empty load. Several cache keys include whether it is exposed, so those
    /// caches rebuild once it arrives.
    /// </summary>
    private readonly Task<Dictionary<string, int>> _spellClasses;
    private Task? _importTask;
    private CommunityData? _community;
    private (CommunityData? Data, List<LevelingSegment>? Segments, DateTime? From, CommunityData? Result) _forYou;
    /// <summary>
    /// These cache tuples take no lock of their own. Query and the loop's step run their callers
    /// under the gate, which keeps two of them from rebuilding a cache at the same time.
    /// </summary>
    private (string? Key, PaceCheck? Result) _paceCache;
    private (string? Key, NextStep? Result) _nextCache;
    private (int Count, FarmRateInfo? Info) _farmCache;
    private (List<LevelingSegment>? Segments, AskData? Ask, Dictionary<string, LevelingSegment>? ClaimByKey, Dictionary<string, List<LevelingSegment>>? LadderByPlace) _paceData;
    private (List<LevelingSegment>? Segments, Dictionary<string, (RunPace Run, PlaceCheck Place)>? ByVisitId) _judged;
    private (string Key, List<CampaignPreset> Presets)? _presetCache;
    private (string Key, List<CampaignChange> Fixes)? _fixCache;
    private (string? Key, List<LevelingSegment>? Segments, int Crawls, int Hunts, int Deaths) _askCache;
    private (string? Key, PlayFacts? Facts) _facts;
    private (PlayFacts? Facts, TrioTimeline? Timeline) _timeline;

    public bool Importing => _importing;

    private readonly object _storeLock = new();
    private readonly object _historyLock = new();
    /// <summary>
    /// Rows the Sink has collected but not yet written; every commit drains it, and the import
    /// commits part-way once it passes 20000 rows.
    /// </summary>
    private readonly PathfinderStore.Batch _batch = new();
    // The loop's sink appends here while other threads read; copies are taken
    // only inside the lock, so a query sees a settled list.
    private readonly List<Visit> _history = new();
    /// <summary>
    /// Newest first and at most 25 entries, as the Sink keeps it; unlike the fields below, it is
    /// not guarded by _historyLock.
    /// </summary>
    private readonly List<HighTierDrop> _highTier = new();
    /// <summary>
    /// MinValue makes the ten-second commit condition in Step true on the first dirty step.
    /// </summary>
    private DateTime _lastCommit = DateTime.MinValue;
    /// <summary>
    /// Per visit id: the total kills, and how many of those were flagged as party kills.
    /// </summary>
    private readonly Dictionary<string, (int Kills, int Party)> _party = new();
    /// <summary>
    /// Kills that carried no visit id, meaning open-world kills; kills with a visit id go to _party
    /// instead.
    /// </summary>
    private readonly List<KillRecord> _fieldKills = new();
    /// <summary>
    /// "Farming" and "Leveling" force the mode; any other value, "Auto" included, picks farming
    /// when the level has reached the cap.
    /// </summary>
    public string ModeSetting { get; set; } = "Auto";
    /// <summary>
    /// Starts at zero; Wake releases it only when it is zero, so repeated wakes fold into one
    /// pending signal.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private volatile bool _gameRunning = true;
    /// <summary>
    /// True at first, so the first step publishes a snapshot at once.
    /// </summary>
    private volatile bool _publishNow = true;
    private DateTime _lastPublish = DateTime.MinValue;
    private readonly ConcurrentQueue<Action> _queries = new();
    /// <summary>
    /// Binary gate, count one: the loop step, BeforeLoop queries and the import each take it before
    /// touching the engine.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Restores the saved checkpoint and in-memory history for this character key, then finds the
    /// game install from the log folder. No import is started here; that is left to
    /// ImportHistoryAsync.
    /// </summary>
    public TrackerService(PathfinderStore store, CharacterLogs logs, TrackerOptions options)
    {
        _store = store;
        _logs = logs;
        _options = options;
        _checkpoint = store.LoadCheckpoint(logs.Key) ?? new Checkpoint();
        // A checkpoint whose state has an empty character name starts a blank engine instead of
        // resuming the stored state.
        _engine = NewEngine(_checkpoint.State.Character.Length > 0 ? _checkpoint.State : null);
        // When a rebuild is pending, the stale roster is not touched; the import applies the
        // entered counts after it replays the logs.
        if (!NeedsRebuild) _engine.State.Roster.Apply(options.EnteredCounts);
        // At most 100000 recent closed visits are loaded; older visits stay only in the store.
        _history.AddRange(store.RecentVisits(logs.Key, 100000));
        _highTier.AddRange(store.HighTierDrops(logs.Key, 25));
        foreach (var (visitId, counts) in store.PartyKillsByVisit(logs.Key))
            _party[visitId] = counts;
        _fieldKills.AddRange(store.OpenWorldKills(logs.Key));
        // When no install is found, Passives is empty and the spell-class task completes with an
        // empty map, so SpellClasses stays null.
        var install = GameData.InstallDirFromLogs(Path.GetDirectoryName(logs.LivePath));
        Passives = install != null ? GameData.LoadReincarnationPassives(install) : new Dictionary<string, Passive>();
        _spellClasses = install != null
            ? Task.Run(() => GameData.LoadSpellClasses(install))
            : Task.FromResult(new Dictionary<string, int>());
    }

    public CharacterLogs Logs => _logs;

    /// <summary>
    /// True once any file offset has been recorded, meaning at least one log has been read and
    /// checkpointed.
    /// </summary>
    public bool HasHistory => _checkpoint.Offsets.Count > 0;
    // Incompatible parser version: needs a full re-import
    public bool NeedsRebuild => HasHistory && _checkpoint.State.Version < EngineState.CurrentVersion;

    public TrackerOptions Options => _options;

    public IReadOnlyDictionary<string, Passive> Passives { get; }

    /// <summary>
    /// Read and written with Volatile so that a snapshot assigned on another thread becomes visible
    /// to the loop.
    /// </summary>
    public CommunityData? Community
    {
        get => Volatile.Read(ref _community);
        set => Volatile.Write(ref _community, value);
    }

    /// <summary>
    /// Supplies the instant from which the player's own crawls were shared; when it is missing or
    /// returns null, CommunityForYou hands back the community data unchanged.
    /// </summary>
    public Func<DateTime?>? SharedFrom { get; set; }
    // The community data with the player's own shared crawls left out, cached
    // per community snapshot, segment list and share start.
    private CommunityData? CommunityForYou()
    {
        CommunityData? p = Community;
        if (p == null || SharedFrom?.Invoke() is not { } from) return p;
        var segments = AskSegments().Segments;
        var c = _forYou;
        // Both checks compare references. AskSegments returns the same list until its key changes,
        // so a new community object or a new segment list triggers a new LeavingOut call.
        if (ReferenceEquals(c.Data, p) && ReferenceEquals(c.Segments, segments)
            && c.From == from) return c.Result;
        var r = p.LeavingOut(segments, from);
        _forYou = (p, segments, from, r);
        return r;
    }

    /// <summary>
    /// Raised from Publish on the loop thread while the gate is held, so a slow handler delays the
    /// next step.
    /// </summary>
    public event Action<LiveSnapshot>? SnapshotReady;
    public event Action<HighTierDrop>? HighTierDropped;
    /// <summary>
    /// Raised for exceptions caught in the loop, both in a step and in the final checkpoint save;
    /// the loop keeps running after a failed step.
    /// </summary>
    public event Action<Exception>? Error;

    // Compare and copy live settings from HERE, not from Settings. The user can
    // change the farm rate, fragment value or cap while the tracker is running;
    // the engine, cards and predictions must all read one source of truth.
    public double FragmentValue
    {
        get => _options.FragmentValue;
        set => _options.FragmentValue = value;
    }

    /// <summary>
    /// Each engine gets its own Sink bound to this service. A null state starts the parse from
    /// nothing.
    /// </summary>
    private PathfinderEngine NewEngine(EngineState? state)
        => new(_logs.Name, _options, new Sink(this), state);

    // Tracked, not fire-and-forget: queries issued before the loop starts wait
    // for the import in flight instead of reading a half-written store.
    public Task ImportHistoryAsync(
        IProgress<double>? progress = null,
        CancellationToken ct = default)
        => _importTask = ImportCoreAsync(progress, ct);

    /// <summary>
    /// The work runs on a pool thread. The token is also passed to Task.Run, so a token cancelled
    /// before the work starts cancels the task without it ever taking the gate.
    /// </summary>
    private async Task ImportCoreAsync(IProgress<double>? progress, CancellationToken ct)
    {
        await Task.Run(() =>
        {
            // The loop and its queries wait while the engine and the store are rebuilt.
            _gate.Wait(ct);
            _importing = true;
            var started = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Play statistics start again from the logs. Existing user
                // settings (goal, farm rate, fragment value, cap, group/solo) remain.
                lock (_storeLock) _store.Reset(_logs.Key);
                lock (_historyLock) { _history.Clear(); _party.Clear(); _fieldKills.Clear(); }
                // Runs outside _historyLock, like every other access to this list.
                _highTier.Clear();
                _checkpoint = new Checkpoint();
                _engine = NewEngine(null);

                // Falls back to the live log alone when the character has no listed log files.
                var files = _logs.Files.Count > 0 ? _logs.Files.ToList() : [_logs.LivePath];
                // Total bytes across all files; a file whose length cannot be read counts as zero.
                var total = files.Sum(SafeLength);
                long done = 0;
                DateTime? fileStart = null;
                foreach (var f in files)
                {
                    // Captured per file so the progress callback adds the current position to the
                    // bytes done before this file.
                    var fileDone = done;
                    // Each file skips what the previous one already covered.
                    _engine.SkipThrough = fileStart;
                    var prog = new InlineProgress(pos =>
                    {
                        // Example: with 200 MB in total, 100 MB in earlier files and the reader at
                        // 50 MB, the report is 75. With no readable bytes at all, it reports 100.
                        _importPercent = total > 0 ? 100.0 * (fileDone + pos) / total : 100;
                        progress?.Report(_importPercent);
                        // Commit in chunks while parsing: a real log can hold
                        // millions of loot rows, which must not accumulate in RAM
                        // between commits on a lightweight player's PC.
                        if (_batch.Count > 20000)
                            lock (_storeLock) _store.Commit(_logs.Key, _batch, null);
                    });
                    // Returns the position reached in the file, which becomes that file's offset;
                    // for the live log, Step resumes reading from it.
                    var n = _engine.ReadFile(f, 0, prog, ct);
                    _checkpoint.Offsets[f] = n;
                    // Progress advances by the file's length measured now, not by the offset
                    // reached.
                    done += SafeLength(f);
                    fileStart = _engine.State.LastTime;
                }
                // Runs once after the last file, before the roster counts are applied and the
                // final commit is made.
                _engine.Flush();
                // Reapplies the counts the user entered, since the constructor skipped them on the
                // stale roster when a rebuild was pending.
                _engine.State.Roster.Apply(_options.EnteredCounts);
                _journeys = null;
                // Writes the remaining batch together with the new offsets and engine state in a
                // single commit.
                SaveCheckpoint();
                _importPercent = 100;
                progress?.Report(100.0);
                // Reports the elapsed time in seconds and the log size in millions of bytes.
                UsageMetrics.Default.Import(started.Elapsed.TotalSeconds, total / 1_000_000.0);
            }
            finally { _importing = false; _gate.Release(); }
        }, ct);
    }

    /// <summary>
    /// FileInfo.Length throws FileNotFoundException for a missing file, which is an IOException, so
    /// a missing file counts as zero bytes.
    /// </summary>
    private static long SafeLength(string f)
    {
        try { return new FileInfo(f).Length; } catch (IOException) { return 0; }
    }

    /// <summary>
    /// Assigning the current value does nothing. A real change forces a publish and wakes the loop,
    /// so the new poll interval takes effect right away.
    /// </summary>
    public bool GameRunning
    {
        get => _gameRunning;
        set
        {
            if (_gameRunning == value) return;
            _gameRunning = value;
            _publishNow = true;
            Wake();
        }
    }

    private void Wake()
    {
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    /// <summary>
    /// A second call does nothing. Each pass takes the gate, runs one step and releases the gate
    /// before waiting, so queries and an import can take the gate between steps.
    /// </summary>
    public void Start()
    {
        if (_loop != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(async () =>
        {
            // From this point the Sink may raise HighTierDropped for fresh drops.
            _live = true;
            while (!ct.IsCancellationRequested)
            {
                try { _gate.Wait(ct); }
                catch (OperationCanceledException) { break; }
                try { Step(); }
                catch (Exception ex) { Error?.Invoke(ex); }
                finally { _gate.Release(); }
                // Waits 500 ms while the game runs and 5 s when it does not; Wake cuts either wait
                // short.
                try { await _wake.WaitAsync(_gameRunning ? 500 : 5000, ct); }
                catch (OperationCanceledException) { break; }
            }
            // Reached only after cancellation, which Dispose signals, so pending rows and offsets
            // get one last commit.
            try { SaveCheckpoint(); }
            catch (Exception ex) { Error?.Invoke(ex); }
        }, ct);
    }

    // Runs f on the loop's thread between steps, so it never shares the store
    // or the engine with a step in progress.
    public Task<T> Query<T>(Func<TrackerService, T> f)
    {
        // Before Start there is no loop to drain the queue, so the query runs directly instead.
        if (_loop == null) return BeforeLoop(f);
        // RunContinuationsAsynchronously keeps awaiting code off the loop thread, which still
        // holds the gate while it drains the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queries.Enqueue(() =>
        {
            try { tcs.SetResult(f(this)); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        // Without this wake, a query could sit in the queue for up to the full 500 ms or 5 s loop
        // delay.
        Wake();
        return tcs.Task;
    }

    private async Task<T> BeforeLoop<T>(Func<TrackerService, T> f)
    {
        var import = _importTask;
        if (import != null && !import.IsCompleted)
        {
            // The import's own caller sees its failure; the query runs regardless.
            try { await import.ConfigureAwait(false); }
            catch (Exception) { }
        }
        // The gate also orders this query against an import started after the check above.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return f(this); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Queries queued since the last step run first and see the state as it stood at the end of
    /// that step. New bytes are then read, the tracker is ticked, and a commit and a publish follow
    /// when due.
    /// </summary>
    private void Step()
    {
        while (_queries.TryDequeue(out var query)) query();
        bool read = false;
        var live = _logs.LivePath;
        if (File.Exists(live))
        {
            long length = SafeLength(live);
            // A file with no recorded offset starts at zero.
            long offset = _checkpoint.Offsets.GetValueOrDefault(live);
            // Example: a recorded offset of 5000 against a file that is now 1000 bytes long resets
            // to zero, and the whole new file is read.
            if (length < offset) offset = 0;   // the log was truncated or replaced
            if (length > offset)
            {
                // Passes no progress reporter and no cancellation token, so a read always runs to
                // the end of the available bytes.
                _checkpoint.Offsets[live] = _engine.ReadFile(live, offset, null, default);
                _dirty = true;
                read = true;
            }
        }
        // Ticked with the wall clock on every step, even when nothing new was read.
        _engine.Tracker.Tick(DateTime.Now);
        // Commits when new data arrived and either rows are pending or more than ten seconds have
        // passed since the last commit.
        if (_dirty && (_batch.Count > 0 || (DateTime.Now - _lastCommit).TotalSeconds > 10))
            SaveCheckpoint();
        var sincePublish = (DateTime.Now - _lastPublish).TotalSeconds;
        var current = _engine.State.Current;
        bool inSegment = current != null && current.SegmentStart.HasValue;
        // Seconds between publishes: 300 while the game is closed, 1 inside a segment, 3
        // otherwise; a step that read new bytes uses 1.
        double every = !_gameRunning ? 300 : inSegment ? 1 : 3;
        if (_publishNow || sincePublish >= (read ? 1 : every))
        {
            _publishNow = false;
            Publish();
        }
    }

    /// <summary>
    /// Stores the engine state and its last event time in the checkpoint, then writes them with the
    /// pending rows in one commit. If Commit throws, _dirty stays set and the next step tries
    /// again.
    /// </summary>
    private void SaveCheckpoint()
    {
        _checkpoint.State = _engine.State;
        _checkpoint.LastTime = _engine.State.LastTime;
        lock (_storeLock) _store.Commit(_logs.Key, _batch, _checkpoint);
        _lastCommit = DateTime.Now;
        _dirty = false;
    }

    // Closed visits plus the running one.
    private List<Visit> AllVisits()
    {
        lock (_historyLock)
        {
            var all = new List<Visit>(_history);
            if (_engine.State.Current is { } current) all.Add(current);
            return all;
        }
    }

    // Rebuilt when the visits, level, trio or race change, and at least every 30 seconds.
    public List<Journey> Journeys()
    {
        int closed;
        lock (_historyLock) closed = _history.Count;
        var s = _engine.State;
        var key = $"{closed}|{s.Level}|{s.Trio}|{s.Race}|{s.Current?.Id}|{SpellClasses != null}";
        if (_journeys == null || _journeysKey != key || (DateTime.Now - _journeysBuilt).TotalSeconds >= 30)
        {
            List<KillRecord> field;
            lock (_historyLock) field = _fieldKills.ToList();
            // The open-world kills are copied under the lock, so the builder works on a settled
            // list.
            _journeys = Analysis.Journeys.Build(Facts(), s, _options, FieldHunts.From(field, _options.LevelCap, 4));
            _journeysKey = key;
            _journeysBuilt = DateTime.Now;
        }
        return _journeys;
    }

    // Also sets the effective farm rate on the shared options.
    public FarmRateInfo FarmInfo()
    {
        int closed;
        lock (_historyLock) closed = _history.Count;
        // The per-visit farm rates are recomputed only when the closed-visit count changes, while
        // the effective rate below is recomputed on every call, since the options can change in
        // between.
        if (_farmCache.Info is null || _farmCache.Count != closed)
        {
            List<Visit> history;
            lock (_historyLock) history = _history.ToList();
            _farmCache = (closed, RouteAnalysis.FarmRates(history, _options));
        }
        _options.FarmRate = RouteAnalysis.EffectiveFarmRate(_farmCache.Info, _options);
        return _farmCache.Info;
    }

    /// <summary>
    /// Builds the full state the live view shows, using cached pace, advice and journeys where
    /// their keys have not changed. Many of its values feed one another, so the order of the steps
    /// matters.
    /// </summary>
    public LiveSnapshot BuildSnapshot()
    {
        var now = DateTime.Now;
        var s = _engine.State;
        // Example: if the last log line was at 10:00 and it is now 10:20, stats are measured at
        // 10:05, so a silent log does not keep the running visit's clock going.
        var nowForStats = (s.LastTime is { } t && now > t.AddMinutes(5)) ? t.AddMinutes(5) : now;
        var cur = s.Current;
        var opt = _options;
        FarmInfo();   // refresh the effective farm rate before anything reads it
        var visits = AllVisits().Where(v => v.Closed).ToList();
        // Goal/Farm mode setting overrides the level trigger when set
        bool farming = ModeSetting switch { "Farming" => true, "Leveling" => false, _ => s.Level is { } l && l >= opt.LevelCap };
        var curStats = cur != null ? VisitStats.From(cur, nowForStats, opt, true) : null;
        // Example: with a farm rate of 120 T5/h, a visit earning 40 T5/h and 2 levels/h costs 40
        // T5 per level. No cost is given while farming or at 0.05 levels/h or less.
        var cost = curStats is { LevelsPerHour: > 0.05 } && !farming
            ? (opt.FarmRate - curStats.T5PerHour) / curStats.LevelsPerHour : default(double?);
        PaceCheck? pace = null;
        if (cur != null && curStats != null && cur.Difficulty is not null)
        {
            // Keyed on what can change the verdict, so it is not rerun on every state signal.
            var paceKey = $"{cur.Id}|{cur.Kills}|{(int)curStats.ActiveMinutes}|{farming}|{visits.Count}|{(int)curStats.IdleMinutes}";
            if (_paceCache.Key != paceKey)
                _paceCache = (paceKey, WithRun(RouteAnalysis.Pace(visits, cur, curStats, farming, _options),
                    cur, curStats, farming));
            pace = _paceCache.Result;
        }
        // Capped at 100, and null while the position within the level is unknown.
        double? levelPct = s.LevelPositionKnown ? Math.Min(100, s.KillPercentInLevel) : null;
        double? nextMin = null;
        if (!farming && levelPct is { } n)
        {
            // The running visit's own rate counts only after 6 active minutes and above 0.1
            // levels/h; otherwise the usual rate from the pace check is used.
            var lph = curStats is { ActiveMinutes: >= 6, LevelsPerHour: > 0.1 }
                ? curStats.LevelsPerHour : pace?.UsualLevelsPerHour;
            // Example: 40 percent through the level at 2 levels/h gives 0.6 / 2 × 60 = 18 minutes.
            if (lph is > 0.1) nextMin = ((100 - n) / 100 / lph.Value) * 60;
        }
        // The live trio's unfinished journey, if any.
        var me = Journeys().FirstOrDefault(j => !j.Done && s.Trio != null && j.TrioKey == ClassNames.TrioKey(s.Trio));
        // Shows the live level when it is known and the journey's own level otherwise.
        var journey = me is null ? null
            : new JourneyView(me.Trio, me.Race, s.Level ?? me.LevelNow, _options.LevelCap,
                me.ActiveHours, me.EtaHours, me.EtaNote);

        // "What next?" between visits. A visit that has not finished is still in progress,
        // so the advice is computed only when there is no current visit or it is completed.
        NextStep? next = null;
        if (cur is null || cur.Completed)
        {
            // Advice depends on data, not on this next-second state snapshot. Key exactly
            // those inputs.
            var nextKey = $"{visits.Count}|{s.Level}|{cur?.Id}|{cur?.Loot.MoteCount}|{cur?.Loot.FragmentCount}|{cur?.Loot.T5(1)}|{cur?.Kills}|{cur?.LevelsGained}|{farming}|{opt.FarmRate}|{opt.FragmentValue}|{opt.Goal}|{now:yyyyMMddHH}";
            // The hour stamp in the key makes the advice recompute at least hourly, so the
            // six-hour review window in BuildNext is re-checked.
            if (_nextCache.Key != nextKey) _nextCache = (nextKey, BuildNext(visits, cur, farming, s));
            next = _nextCache.Result;
        }

        // At most the last 60 closed visits plus the running one are passed in to pick out the
        // current session.
        var recent = visits.TakeLast(60).ToList();
        if (cur != null) recent.Add(cur);
        var sessionVisits = SessionStats.CurrentSession(recent, 30);
        var sessionHighTier = sessionVisits.SelectMany(v => v.HighTier).OrderByDescending(d => d.Time).ToList();

        // The flag after the last event time is true when the log has been silent for more than
        // five minutes.
        return new LiveSnapshot(
            _logs.Name, s.Level, s.Trio, s.Race, s.Zone, s.LastTime,
            s.LastTime is { } lt && (now - lt).TotalMinutes > 5,
            _importing, _importPercent,
            farming ? "farming" : "leveling",
            curStats, cost, pace, levelPct, nextMin, next, journey,
            SessionStats.From(sessionVisits, nowForStats, opt),
            sessionHighTier,
            visits.AsEnumerable().Reverse().Take(6)
                .Select(v => VisitStats.From(v, nowForStats, opt)).ToList(),
            _highTier.ToList(), s.Looted.T5(opt.FragmentValue),
            s.Looted.HighTierT5(opt.FragmentValue), opt.FragmentValue);
    }

    /// <summary>
    /// Builds the "what next" card: a review of the last crawl, then either the best farm spots or
    /// the leveling options and the route's next leg. Returns null when it has no lines to show.
    /// </summary>
    private NextStep? BuildNext(List<Visit> history, Visit? finished, bool farming, EngineState s)
    {
        // Shows one decimal with a typographic minus, or a dash when there is no cost.
        string Cost(double? t) => t is { } v
            ? v.ToString("0.0").Replace("-", "−") : "—";
        var now = DateTime.Now;
        // The visit that just finished, or else the newest usable closed one.
        var last = finished ?? history.LastOrDefault(RouteAnalysis.Usable);
        // Uses the highest rank among the classes of the live trio; with no trio the rank is 0.
        var xp = Planner.XpMultiplier(
            s.Trio?.Split('/').Select(c => s.Roster.Classes.GetValueOrDefault(c)?.Rank ?? 0).DefaultIfEmpty(0).Max() ?? 0);
        var lines = new List<string>();
        var choices = new List<NextOption>();
        VisitStats? lastStats = null;
        double? lastUsual = null;
        int? place = null, of = null;
        // only a crawl that just finished, or a proper rest after it, is reviewed
        if (last is { Difficulty: { } } && (now - last.EndTime).TotalHours < 6)
        {
            var lst = lastStats = VisitStats.From(last, last.EndTime, _options);
            // Comparable crawls share the base zone and difficulty. When farming they must also
            // have started at the cap; when leveling, their start level must be within two of the
            // last crawl's.
            var similar = history.Where(v => RouteAnalysis.Usable(v, _options.LevelCap) && v.Id != last.Id
                      && v.BaseZone == last.BaseZone && v.Difficulty == last.Difficulty
                      && (farming ? v.LevelStart >= _options.LevelCap
                          : v.LevelStart is { } a && last.LevelStart is { } b && Math.Abs(a - b) <= 2))
                .Select(v => VisitStats.From(v, v.EndTime, _options)).ToList();
            double mine = farming ? lst.T5PerHour : lst.LevelsPerHour;
            string lastLine = farming
                ? $"{lst.T5:0.#} T5-eq · {lst.ActiveMinutes:0} min · {lst.T5PerHour:0} T5/h"
                : $"{lst.LevelsGained:0.00} levels{(lst.RewardSizing ? " + reward" : "")} · {lst.ActiveMinutes:0} min · {lst.LevelsPerHour:0.0} Lv/h";
            lines.Add("Last: " + lastLine);
            if (similar.Count >= 2)
            {
                // Example: if the comparable rates are 3, 5 and 2 and the last crawl made 4, one
                // beats it, so it is #2 of 4.
                place = similar.Count(x => (farming ? x.T5PerHour : x.LevelsPerHour) > mine) + 1;
                of = similar.Count + 1;
                lastUsual = RouteAnalysis.Median(similar.Select(x => farming ? x.T5PerHour : x.LevelsPerHour));
                lines.Add($"#{place} of your {of} {Short(last.BaseZone)} D{last.Difficulty} crawls{(farming ? "" : " at this level")}");
            }
        }
        string lastPlace = last is { } l ? LevelingSegment.PlaceName(l.BaseZone, l.Difficulty) : "";
        // Run and place verdicts are only made for leveling crawls that were reviewed above.
        var judged = farming || last is null || lastStats is null ? null : Judge(last, lastStats);
        const string reviewScope = "instances";
        var ask = Analysis.AskData.From(LevelingSegment.Filter(AskSegments().Segments, reviewScope, null), RouteAnalysis.FarmPatch, DateTime.Now);
        if (farming)
        {
            // Keeps at most two farm spots with at least three crawls each, starting with the
            // post-patch data.
            var bands = Ask.Farms(ask, _options.LevelCap, true)
                .Where(x => x.Crawls >= 3).Take(2).ToList();
            // nothing since the patch: fall back to the crawls before it
            bool beforePatch = bands.Count == 0;
            if (beforePatch)
                bands = Ask.Farms(ask, _options.LevelCap, false).Where(x => x.Crawls >= 3).Take(2).ToList();
            if (bands.Count == 0)
                return Answer("CRAWL DONE");
            lines.Add($"Best farm {(beforePatch ? "before the patch" : "since the patch")}: {bands[0].Place} · {bands[0].T5PerHour:0} T5-eq/h ({bands[0].Crawls} crawls)");
            if (bands.Count > 1) lines.Add($"or {bands[1].Place} · {bands[1].T5PerHour:0}/h");
            choices.AddRange(bands.Select(x => new NextOption(x.Place, x.LevelsPerHour / xp, x.T5PerHour,
                default(double?), x.Crawls, default(int?), Again: x.Place == lastPlace, HighTierPerHour: x.HighTierPerHour)));
            return Answer(finished != null ? "CRAWL DONE" : "NEXT");
        }
        // Advice stops when the level is unknown or already at the cap.
        if (s.Level is not { } level || level >= _options.LevelCap) return Answer("CRAWL DONE");
        // motes lead unless the player's goal is speed
        bool motes = _options.Goal != "speed";
        // Judges one place at a level. It returns nothing when the zone is gated at that level or
        // fewer than two visits cover it. A non-null from marks an option judged ahead of the
        // current level, and such an option is never flagged as a repeat.
        NextOption? square(PlaceLevels p, int lv, int? from = null)
        {
            if (!ZoneGates.Open(p.Place, lv)) return null;
            var w = p.Window(lv);
            if (w is null || w.Visits < 2) return null;
            // Example: 30 minutes per level with an XP multiplier of 1.5 gives 60 / 45 = 1.33
            // levels/h.
            double per = 60.0 / (w.Minutes * xp);
            double t5 = w.T5PerHour;
            return new NextOption(p.Place, per, t5, (_options.FarmRate - t5) / per, w.Visits, from, Again: from is null && p.Place == lastPlace);
        }
        var options = ask.Places
            .Select(p => square(p, level))
            .OfType<NextOption>()
            .OrderBy(x => motes ? x.Cost : -x.LevelsPerHour).ToList();
        // The route looks at most six levels ahead, and never past the cap.
        var route = Ask.Chain(ask, level, Math.Min(_options.LevelCap, level + 6),
            motes, _options.FarmRate, xp, null);

        // if the route names this place as its first leg this is not a detour —
        // the numbers back up the chain instead of contradicting it
        if (route.Legs.Count > 0)
        {
            int on = options.FindIndex(x => x.Label == route.Legs[0].Place);
            // An index of 0 means the leg is already first; -1 means the place is not among the
            // options.
            if (on > 0)
            {
                var first = options[on];
                options.RemoveAt(on);
                options.Insert(0, first);
            }
        }
        if (options.Count > 0)
        {
            var top = options[0];
            lines.Add($"NEXT ▸ {top.Label}{(top.Again ? " again" : "")}");
            lines.Add($"   {top.LevelsPerHour:0.0} Lv/h · {top.T5PerHour:0} T5/h · cost {Cost(top.Cost)} · {top.Crawls} crawls near {level}");
            if (options.Count > 1) lines.Add($"or {options[1].Label}: {options[1].LevelsPerHour:0.0} Lv/h · cost {Cost(options[1].Cost)}");
            choices.AddRange(options.Take(2));
        }

        // when the chain moves on within two levels, name the place it moves to,
        // judged at the level it would be played at
        if (route.Legs.Count > 1 && route.Legs[1].From - level <= 2)
            if (ask.Places.FirstOrDefault(p => p.Place == route.Legs[1].Place) is { } upPlace
                && square(upPlace, route.Legs[1].From, route.Legs[1].From) is { } up)
            {
                lines.Add($"from {up.FromLevel}: {up.Label} ({up.LevelsPerHour:0.0} Lv/h · cost {Cost(up.Cost)})");
                choices.Add(up);
            }

        return Answer(finished != null ? "CRAWL DONE" : "BETWEEN CRAWLS");

        // A local function, so it reads lines and choices as they stand at the return that calls
        // it.
        NextStep? Answer(string title) => lines.Count > 0
            ? new NextStep(title, lines) { Last = lastStats, LastUsual = lastUsual, Place = place, Of = of, Options = choices,
                LastPace = judged?.Run, LastPlace = judged?.Place }
            : null;
    }
    // Zone names run long; the leading article is dropped for the row.
    private static string Short(string zone)
        => zone.StartsWith("The ") ? zone[4..] : zone;

    // A snapshot that shows the newest usable closed visit of the given mode,
    // optionally before an instant, as if it were the current one.
    public LiveSnapshot PreviewAsCurrent(bool farming, DateTime? before = null)
    {
        var opt = _options;
        var visits = AllVisits().Where(h => h.Closed).ToList();
        // A visit with an unknown start level fails both mode comparisons, so it is never
        // previewed.
        var visit = visits.LastOrDefault(x => RouteAnalysis.Usable(x, opt.LevelCap)
            && (farming ? x.LevelStart >= opt.LevelCap : x.LevelStart < opt.LevelCap)
            && (before is not { } b || x.Start <= b));
        // Built first so that, when no visit matches, the live snapshot is returned unchanged.
        var snap = BuildSnapshot();
        if (visit is null) return snap;

        var proof = VisitStats.From(visit, visit.EndTime, opt) with { State = "in progress" };
        // The visit itself is left out of the history it is paced against.
        var pace = WithRun(RouteAnalysis.Pace(visits.Where(x => x.Id != visit.Id), visit, proof, farming, opt),
            visit, proof, farming);
        double? cost = farming || proof.LevelsPerHour <= 0.05 ? null
            : (opt.FarmRate - proof.T5PerHour) / proof.LevelsPerHour;

        return snap with
        {
            Mode = farming ? "farming" : "leveling", Current = proof, Pace = pace,
            CostPerLevel = cost, Next = null,
            NextLevelMinutes = farming ? null : 7,
            Level = visit.LevelEnd,
            Trio = visit.Trio ?? snap.Trio,
        };
    }

    /// <summary>
    /// Runs on the loop thread inside a step, so handlers see the snapshot while the gate is still
    /// held.
    /// </summary>
    private void Publish()
    {
        _lastPublish = DateTime.Now;
        SnapshotReady?.Invoke(BuildSnapshot());
    }

    // Most recent first; enough to show before/after of a route change.
    public List<VisitStats> History(int limit)
    {
        List<Visit> recent;
        // The last limit closed visits; the reversal below puts the newest first.
        lock (_historyLock) recent = _history.TakeLast(limit).ToList();
        var now = DateTime.Now;
        var trios = Trios();
        var judged = Judged();
        return recent.AsEnumerable().Reverse().Select(v =>
        {
            var stats = VisitStats.From(v, now, _options);
            if (trios.TryGetValue(v.Id, out var t))
                stats = stats with { Trio = t.Trio, Race = t.Race, TrioSource = t.Source };
            if (judged.TryGetValue(v.Id, out var j))
                stats = stats with
                {
                    Pace = j.Run.Verdict == "early" ? "none" : j.Run.Verdict,
                    KillSpeed = j.Run.KillSpeed,
                    XpVerdict = j.Run.Xp,
                    PlaceVerdict = j.Place?.Kind,
                    BetterPlace = j.Place?.Better,
                };
            return stats;
        }).ToList();
    }

    // The instance segments indexed for judging, cached until the segments change.
    private (AskData Ask, Dictionary<string, LevelingSegment> ClaimByKey, Dictionary<string, List<LevelingSegment>> LadderByPlace) PaceData()
    {
        var seg = AskSegments().Segments;
        if (!ReferenceEquals(seg, _paceData.Segments))
            _paceData = (seg, Analysis.AskData.From(LevelingSegment.Filter(seg, "instances", null), RouteAnalysis.FarmPatch, DateTime.Now),
                seg.Where(x => x.VisitId is not null).GroupBy(x => x.VisitId!).ToDictionary(g => g.Key, g => g.First()),
                seg.GroupBy(x => x.Place).ToDictionary(g => g.Key, g => g.ToList()));

        return (_paceData.Ask!, _paceData.ClaimByKey!, _paceData.LadderByPlace!);
    }

    // Judge one visit against the same segment index the cards judge the library by.
    // None at all when the level or the site is unknown.
    private (RunPace Run, PlaceCheck Place)? Judge(Visit v, VisitStats st)
    {
        if (v.Difficulty is null || v.LevelStart is not { } lv || lv >= _options.LevelCap) return null;
        var (ask, claimByKey, ladderByPlace) = PaceData();
        // A visit with no indexed segment gets one built from its own stats, the trio rank at its
        // start and its party share.
        if (!claimByKey.TryGetValue(v.Id, out var seg))
        {
            var f = Facts();
            var t = f.Trio(v.Id).Trio;
            seg = LevelingSegment.From(st, f.RankAt(t, v.Start), f.PartyShare(v.Id)) with { Trio = t };
        }
        var pace = RunPace.For(seg, ladderByPlace.GetValueOrDefault(seg.Place) ?? []);
        // The community comparison is consulted only when the player's own data gives no verdict,
        // and it uses the group or solo slice to match the segment.
        if (pace.Verdict == "none" && CommunityForYou()?.For("instances", seg.Grouped ? "group" : "solo", 2) is { } c)
            pace = pace with { Others = OthersHere.At(c, seg.Place, lv, seg.XpMultiplier) };
        return (pace, PlaceCheck.At(ask, seg.Place, lv, seg.XpMultiplier, ZoneGates.Open));
    }

    // One pass over every usable crawl, cached until the segments change.
    private Dictionary<string, (RunPace Run, PlaceCheck Place)> Judged()
    {
        var seg = AskSegments().Segments;
        if (ReferenceEquals(seg, _judged.Segments) && _judged.ByVisitId is not null) return _judged.ByVisitId;

        var (ask, _, ladderByPlace) = PaceData();
        var judged = new Dictionary<string, (RunPace Run, PlaceCheck Place)>();
        foreach (var x in seg)
            if (x.VisitId is { } id && x.Type == "crawl" && x.LevelStart is { } lv && lv < _options.LevelCap)
                judged[id] = (RunPace.For(x, ladderByPlace[x.Place]), PlaceCheck.At(ask, x.Place, lv, x.XpMultiplier, ZoneGates.Open));
        _judged = (seg, judged);
        return judged;
    }

    // Adds the run and place verdicts to a leveling pace check.
    private PaceCheck WithRun(PaceCheck p, Visit v, VisitStats st, bool farming)
    {
        if (farming) return p;
        var judged = Judge(v, st);
        return judged is not { } j ? p : p with { Run = j.Run, Place = j.Place };
    }
    /// <summary>
    /// Read from the store, unlike the in-memory list, which holds only the last 25.
    /// </summary>
    public List<HighTierDrop> HighTierHistory(int limit)
    {
        lock (_storeLock) return _store.HighTierDrops(_logs.Key, limit);
    }
    // Notable drops across all stored history, as the store selects them.
    public List<HighTierDrop> NotableDrops(int limit)
    {
        lock (_storeLock) return _store.NotableDrops(_logs.Key, limit);
    }
    // Compact rows for the report card: enums and flags as integers.
    public object AllLootCompact()
    {
        List<PathfinderStore.LootRow> all;
        lock (_storeLock) all = _store.AllLoot(_logs.Key);
        return all.Select(x => new
        {
            ts = x.Time, kind = (int)x.Kind, tier = (int)x.Tier, count = x.Count, chest = x.Chest ? 1 : 0,
            source = x.Source, place = x.Place, inInstance = x.InInstance ? 1 : 0,
        }).ToList();
    }

    // Every bank deposit or withdrawal since a point in time.
    public List<BankEvent> BankEventsAfter(DateTime after)
    {
        lock (_storeLock) return _store.BankEventsAfter(_logs.Key, after);
    }

    /// <summary>
    /// Totals per mote tier from Lesser upward, split into motes and fragments, with the share that
    /// came from chests; tiers with no drops are left out.
    /// </summary>
    public object LootLedger()
    {
        List<PathfinderStore.LootTotal> totals;
        DateTime? since;
        lock (_storeLock) (totals, since) = _store.LootTotals(_logs.Key);
        var rows = Enum.GetValues<MoteTier>().Where(t => t >= MoteTier.Lesser)
            .Select(t => new
            {
                tier = (int)t, name = t.ToString(), t5 = MoteTiers.T5Value(t),
                motes = totals.Where(x => x.Tier == t && x.Kind == LootKind.Mote).Sum(x => x.Count),
                fragments = totals.Where(x => x.Tier == t && x.Kind == LootKind.Fragment).Sum(x => x.Count),
                chestMotes = totals.Where(x => x.Tier == t && x.Kind == LootKind.Mote).Sum(x => x.FromChests),
                chestFragments = totals.Where(x => x.Tier == t && x.Kind == LootKind.Fragment).Sum(x => x.FromChests),
            }).Where(x => x.motes + x.fragments > 0).ToList();
        return new { since, rows };
    }
    /// <summary>
    /// Goes through Query, so the roster is changed on the loop's thread between steps.
    /// </summary>
    public Task ApplyEnteredCounts() => Query(s =>
    {
        s._engine.State.Roster.Apply(s._options.EnteredCounts);
        s._journeys = null; s._nextCache = default;   // journeys cache ignores the count; advice reads it
        // Marked dirty so that the next step saves the changed roster, and forced to publish on
        // that step.
        s._dirty = true; s._publishNow = true;
        return true;
    });
    // Everyone the tracker has sighted, for the /companions table.
    public object RosterCounts()
    {
        var r = _engine.State.Roster;
        var entered = _options.EnteredCounts;
        // The rank falls back to the entered count when the tracker has not seen the class or
        // race.
        object row(bool race, string key, string name)
        {
            var inc = race ? r.Races.GetValueOrDefault(key) : r.Classes.GetValueOrDefault(key);
            var e = entered.GetValueOrDefault(Roster.Key(race, key));
            return new { key, name, seen = inc?.Seen.Count ?? 0, rank = inc?.Rank ?? e?.Count ?? 0,
                entered = e?.Count, asOf = e?.AsOf,
                // newest appearance
                lastSeen = inc?.Seen.Count > 0 ? inc.Seen[^1] : default(DateTime?) };
        }
        return new
        {
            classes = ClassNames.All.Select(c => row(false, c.Abbrev, c.Name)).ToList(),
            races = ClassNames.Races.Select(x => row(true, x, x)).ToList(),
            since = _engine.State.FirstTime, updated = _engine.State.LastTime,
        };
    }

    // Reincarnation progress: every class and race with its rank, sightings and
    // entered counts, the journeys, the matching ask answer, the relevel paces and
    // the campaign view.
    public object ReincarnationData(CampaignPlan? campaign = null)
    {
        var s = _engine.State;
        var o = _options;
        var farm = FarmInfo();
        var journeys = Journeys();
        // a race's level is the deepest of its sighting and its journeys
        int levelOf(string race, Incarnation? inc)
            => Math.Max(inc?.Level ?? 0, journeys.Where(j => j.Race == race).Select(j => j.LevelNow).DefaultIfEmpty(0).Max());
        var classes = ClassNames.All.Select(c =>
        {
            var inc = s.Roster.Classes.GetValueOrDefault(c.Abbrev);
            var passive = Passives.GetValueOrDefault(c.Abbrev);
            var e = o.EnteredCounts.GetValueOrDefault(Roster.Key(false, c.Abbrev));
            return new
            {
                key = c.Abbrev, name = c.Name, rank = inc?.Rank ?? 0, seen = inc?.Seen.Count ?? 0,
                entered = e?.Count, asOf = e?.AsOf, level = inc?.Level, reincarnated = inc?.Reincarnated,
                reachedCap = inc?.ReachedCap, lastActive = inc?.LastActive,
                traits = c.Traits.ToString(), note = c.Note, carries = ClassNames.Carries.GetValueOrDefault(c.Abbrev),
                healer = ClassNames.IsHealer(c.Abbrev), passive = passive?.Description, ability = passive?.Ability,
            };
        }).ToList();
        var races = ClassNames.Races.Select(r =>
        {
            var inc = s.Roster.Races.GetValueOrDefault(r);
            var passive = Passives.GetValueOrDefault(r);
            var e = o.EnteredCounts.GetValueOrDefault(Roster.Key(true, r));
            int lv = levelOf(r, inc);
            return new
            {
                key = r, name = r, rank = inc?.Rank ?? 0, seen = inc?.Seen.Count ?? 0,
                entered = e?.Count, asOf = e?.AsOf, level = lv > 0 ? lv : default(int?),
                reincarnated = inc?.Reincarnated, passive = passive?.Description,
            };
        }).ToList();
        var eraStart = RouteAnalysis.EraStart(s);
        int current = s.Level ?? 1;
        // At the cap the page asks the farm question for the current patch; below it, it asks how
        // to level from the current level to the cap.
        var query = current >= o.LevelCap
            ? new AskQuery("farm", null, null, null, o.LevelCap, "patch", null, null, null)
            : new AskQuery("level", current, o.LevelCap, null, null, null, null, null, null);
        var ask = AskPage(query);
        return new
        {
            levelCap = o.LevelCap, farmRate = o.FarmRate, farm, goal = o.Goal,
            farmRateMode = o.FarmRateMode, farmRateManual = o.FarmRateManual,
            farmSource = RouteAnalysis.FarmSource(farm, o),
            completionist = Passives.GetValueOrDefault("Completionist")?.Description,
            classes, races, journeys, ask, trio = s.Trio, level = s.Level, eraStart, since = s.FirstTime,
            relevel = RelevelPaceData(journeys),
            preferences = Campaign.Preferences.Select(r => new { key = r.Key, name = r.Name, hint = r.Hint }),
            campaign = CampaignData(campaign ?? new CampaignPlan(), journeys),
        };
    }

    /// <summary>
    /// Every known class and race, with rank 0 for those never seen.
    /// </summary>
    private (Dictionary<string, int> Classes, Dictionary<string, int> Races) Ranks()
    {
        var r = _engine.State.Roster;
        return (ClassNames.All.ToDictionary(c => c.Abbrev, c => r.Classes.GetValueOrDefault(c.Abbrev)?.Rank ?? 0),
            ClassNames.Races.ToDictionary(x => x, x => r.Races.GetValueOrDefault(x)?.Rank ?? 0));
    }

    // The plan evaluated against the roster; fixes are searched only when the
    // plan misses a goal or runs past its floor. Both searches are cached.
    public CampaignView CampaignData(CampaignPlan plan, List<Journey> journeys)
    {
        plan = plan.Normalized();
        var (classes, races) = Ranks();
        // The values are joined in ClassNames order, so the key changes whenever any rank or
        // preference changes.
        var ranksKey = string.Join(",", classes.Values) + "|" + string.Join(",", races.Values) + "|" + string.Join(",", plan.Prefer);
        if (_presetCache?.Key != ranksKey)
            _presetCache = (ranksKey, Campaign.Presets(classes, races, Campaign.Quality(plan.Prefer)));
        var open = journeys.FirstOrDefault(j => !j.Done);
        var events = Campaign.Events(_engine.State.Roster);
        var view = Campaign.Evaluate(plan, classes, races, events,
            open is null ? default((string, string)?) : (open.Race, open.TrioKey), _presetCache.Value.Presets);
        // Returns without searching for fixes when every goal reaches its target and the runs left
        // fit within the floor.
        if (view.Goals.All(g => g.AtEnd >= g.Target) && view.Left <= view.Floor.Runs) return view;
        // The serialized plan is part of the key, so any edit to the plan invalidates the cached
        // fixes.
        var fixKey = JsonSerializer.Serialize(plan) + "|" + ranksKey + "|" + events.Count;
        if (_fixCache?.Key != fixKey)
            _fixCache = (fixKey, Campaign.Fixes(plan, classes, races, events, Campaign.Quality(plan.Prefer)));
        return view with { Fixes = _fixCache.Value.Fixes };
    }

    /// <summary>
    /// Not cached; each call evaluates the options again.
    /// </summary>
    public CampaignOptions CampaignOptions(CampaignPlan plan, int index)
    {
        plan = plan.Normalized();
        var (classes, races) = Ranks();
        return Campaign.Options(plan, classes, races, Campaign.Events(_engine.State.Roster), Campaign.Quality(plan.Prefer), index);
    }

    /// <summary>
    /// Fills in the loadouts on the normalized plan and returns it. A start time is set only when
    /// loadouts were generated and the plan had none.
    /// </summary>
    public CampaignPlan RebuildCampaign(CampaignPlan plan)
    {
        plan = plan.Normalized();
        var (classes, races) = Ranks();
        var done = Campaign.DoneCounts(plan, Campaign.Events(_engine.State.Roster)).Item1;
        plan.Loadouts = Campaign.Generate(plan, classes, races, done, Campaign.Quality(plan.Prefer));
        if (plan.Loadouts.Count > 0)
            plan.Since ??= _engine.State.LastTime ?? DateTime.Now;
        return plan;
    }

    public SharePayload SharePayload(string appVersion, byte[] salt, DateTime? since = null)
    {
        var journeys = Journeys();
        // With no start given, every stored kill and level event is included.
        var from = since ?? DateTime.MinValue;
        List<KillRecord> kills;
        List<LevelRecord> levels;
        lock (_storeLock)
        {
            kills = _store.KillsSince(_logs.Key, from);
            levels = _store.LevelEventsSince(_logs.Key, from);
        }
        return ShareBuilder.Build(appVersion, _logs.Server, _logs.Key, salt,
            AllVisits().Where(v => v.Closed).ToList(), journeys, kills, levels,
            _engine.State, _options, since, Facts());
    }

    /// <summary>
    /// Built from all segments, while PaceData and BuildNext filter them to instances first.
    /// </summary>
    public AskData AskData()
        => Analysis.AskData.From(AskSegments().Segments, RouteAnalysis.FarmPatch, DateTime.Now);

    // Segments over all history, open-world loot and deaths; cached per visit
    // count, field-kill count, roster and hour.
    private (List<LevelingSegment> Segments, int Crawls, int Hunts, int Deaths) AskSegments()
    {
        int closed, field;
        lock (_historyLock) { closed = _history.Count; field = _fieldKills.Count; }
        var s = _engine.State;
        // The hour stamp in the key forces a rebuild at least hourly even when nothing else has
        // changed.
        var key = $"{closed}|{field}|{s.Roster.Classes.Values.Sum(i => i.Rank)}|{SpellClasses != null}|{DateTime.Now:yyyyMMddHH}";
        if (_askCache.Segments != null && _askCache.Key == key)
            return (_askCache.Segments, _askCache.Crawls, _askCache.Hunts, _askCache.Deaths);
        List<KillRecord> kills;
        lock (_historyLock) kills = _fieldKills.ToList();
        List<PathfinderStore.LootRow> loot;
        List<LevelRecord> deathEvents;
        lock (_storeLock)
        {
            // Only loot dropped outside instances, and only death events, feed the open-world
            // segments.
            loot = _store.AllLoot(_logs.Key).Where(l => !l.InInstance).ToList();
            deathEvents = _store.LevelEventsSince(_logs.Key, DateTime.MinValue).Where(e => e.Kind == "death").ToList();
        }
        var (segments, crawls, hunts, deaths) = Facts().Segments(kills, loot, deathEvents, _options);
        _askCache = (key, segments, crawls, hunts, deaths);
        return (segments, crawls, hunts, deaths);
    }

    public AskAnswer AskPage(AskQuery query)
    {
        var (segments, crawls, hunts, deaths) = AskSegments();
        // Called for its side effect of refreshing the effective farm rate in the options before
        // the page reads them.
        FarmInfo();
        var st = _engine.State;
        int rank = st.Trio?.Split('/').Select(c => st.Roster.Classes.GetValueOrDefault(c)?.Rank ?? 0).DefaultIfEmpty(0).Max() ?? 0;
        return Pages.AskPage.Build(query, new AskInputs(segments, crawls, hunts, _options, st.Level ?? 1,
            st.Trio, rank, CommunityForYou(), DateTime.Now, deaths));
    }

    /// <summary>
    /// Stays null while the load runs, and also when it fails or finds nothing.
    /// </summary>
    private IReadOnlyDictionary<string, int>? SpellClasses
        => _spellClasses.IsCompletedSuccessfully && _spellClasses.Result.Count > 0
            ? _spellClasses.Result : null;
    // Closed visits plus the running one. Keyed on counts and the roster rather
    // than object identity: the live Current is mutated in place and the sink
    // hands back a new object only at close.
    public PlayFacts Facts()
    {
        int closed;
        lock (_historyLock) closed = _history.Count;
        var s = _engine.State;
        // the running visit's casts count in steps of ten
        var key = $"{closed}|{SpellClasses != null}|{s.Trio}|{s.Roster.Classes.Values.Sum(i => i.Rank)}|{s.Current?.Id}|{(s.Current?.Casts.Values.Sum() ?? 0) / 10}";
        if (_facts.Facts == null || _facts.Key != key)
        {
            Dictionary<string, (int Kills, int Party)> party;
            lock (_historyLock) party = new(_party);
            _facts = (key, PlayFacts.From(AllVisits(), s, SpellClasses, party));
        }
        return _facts.Facts;
    }
    // One timeline per facts object.
    public TrioTimeline TrioTimeline()
    {
        var f = Facts();
        // Rebuilt whenever Facts returns a new object, and only visits with a known trio enter the
        // timeline.
        if (!ReferenceEquals(_timeline.Facts, f) || _timeline.Timeline == null)
            _timeline = (f, new TrioTimeline(f.Visits.Select(v => (v.Start, Trio: f.Trio(v.Id).Trio)).Where(x => x.Trio != null).Select(x => (x.Start, x.Trio!))));
        return _timeline.Timeline;
    }
    // The trio each visit went with, read from the cache PlayFacts already filled.
    public IReadOnlyDictionary<string, TrioCall> Trios() => Facts().Calls;

    // The five most cast spells of each closed visit.
    public Dictionary<string, string[]> CastSummary()
        => AllVisits().Where(v => v.Closed).ToDictionary(v => v.Id,
            v => v.Casts.OrderByDescending(c => c.Value).Take(5).Select(c => $"{c.Key} ×{c.Value}").ToArray());

    /// <summary>
    /// True when the spell data finished loading within the timeout. A failed or cancelled load
    /// throws AggregateException here, which yields false.
    /// </summary>
    public bool WaitForGameData(TimeSpan timeout)
    {
        try { return _spellClasses.Wait(timeout); }
        catch (AggregateException) { return false; }
    }

    public RelevelPaceResult RelevelPaceData(List<Journey>? journeys = null) =>
        RelevelPaces.Build(Facts(), journeys ?? Journeys(), _options);

    /// <summary>
    /// Cancels the loop and waits up to five seconds, which gives its final checkpoint save time to
    /// run.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        _cts?.Dispose();
    }

    /// <summary>
    /// Receives the engine's callbacks during reads, ticks and flushes, all of which this class
    /// makes only while holding the gate. Rows go to the pending batch, and visits and kills also
    /// go to the in-memory lists.
    /// </summary>
    private sealed class Sink : ITrackerSink
    {
        private readonly TrackerService _owner;

        public Sink(TrackerService owner) => _owner = owner;

        public void OnVisitClosed(Visit v)
        {
            _owner._batch.Visits.Add(v);
            lock (_owner._historyLock) _owner._history.Add(v);
            _owner._dirty = true;
        }

        /// <summary>
        /// Replaces the newest entry with the same id. A visit not found in the loaded history is
        /// only written to the store.
        /// </summary>
        public void OnVisitUpdated(Visit v)
        {
            _owner._batch.Visits.Add(v);
            lock (_owner._historyLock)
            {
                int i = _owner._history.FindLastIndex(x => x.Id == v.Id);
                if (i >= 0) _owner._history[i] = v;
            }
            _owner._dirty = true;
        }

        /// <summary>
        /// Kills inside a visit only bump that visit's counters; kills without a visit id are kept
        /// whole as open-world kills.
        /// </summary>
        public void OnKill(KillRecord k)
        {
            _owner._batch.Kills.Add(k);
            lock (_owner._historyLock)
            {
                if (k.VisitId is { } visitId)
                {
                    var (kills, party) = _owner._party.GetValueOrDefault(visitId);
                    _owner._party[visitId] = (kills + 1, party + (k.Party ? 1 : 0));
                }
                else _owner._fieldKills.Add(k);
            }
            _owner._dirty = true;
        }

        public void OnLoot(LootRecord l)
        {
            _owner._batch.Loot.Add(l);
            _owner._dirty = true;
        }

        public void OnLevel(LevelRecord l)
        {
            _owner._batch.Levels.Add(l);
            _owner._dirty = true;
        }

        public void OnHighTier(HighTierDrop d)
        {
            // Keeps the list newest first and trims it back to 25 entries.
            _owner._highTier.Insert(0, d);
            if (_owner._highTier.Count > 25) _owner._highTier.RemoveAt(_owner._highTier.Count - 1);
            // only fresh drops while tailing the live log are announced
            if (_owner._live && !_owner._importing && (DateTime.Now - d.Time).TotalMinutes < 3)
                _owner.HighTierDropped?.Invoke(d);
        }
    }

    // Reports on the calling thread, unlike Progress<T>.
    private sealed class InlineProgress : IProgress<long>
    {
        private readonly Action<long> _report;

        public InlineProgress(Action<long> report) => _report = report;

        public void Report(long value) => _report(value);
    }
}
