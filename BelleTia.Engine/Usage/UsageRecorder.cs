/*
 * Listens to one Meter's instruments and folds each measurement into a per-day record, all kept
 * under a single lock. Error measurements become capped error entries, import instruments become
 * count/sum/max stats, and everything else becomes capped counts keyed by UsageKeys.For. Pending
 * and MarkSent form the send cycle: Pending hashes each day's payload against the stored SentHash,
 * and MarkSent then forgets past days or records the hash for today. Save writes JSON only after a
 * change, going through a temp file, and Dispose stops the listener before that last save.
 */
using System.Diagnostics.Metrics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleTia.Engine.Usage;

/// <summary>
/// Records the app's metrics as daily usage counts, timings and errors in a local file,
/// and builds the payload each day would send. Names are catalogued keys and numbers only.
/// </summary>

public sealed class UsageRecorder : IDisposable
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// Caps the distinct error entries per day, and also the number of state entries SetState
    /// keeps.
    /// </summary>
    public const int MaxErrors = 20;
    /// <summary>
    /// Once a day holds this many count keys, new keys add to "more" instead; existing keys still
    /// grow.
    /// </summary>
    public const int MaxCounts = 150;
    /// <summary>
    /// Pending drops any day older than today minus this many days.
    /// </summary>
    public const int KeepDays = 14;

    /// <summary>
    /// Shared by the file and the payloads; nulls are written, so a hash covers every field.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    readonly string _path;
    readonly Func<DateTime> _now;
    readonly MeterListener _listener;
    /// <summary>
    /// Replaced whole by Clear; read and written only under _lock.
    /// </summary>
    FileShape _file;
    /// <summary>
    /// Set by StartVersion and stamped onto each day that is touched afterwards.
    /// </summary>
    string? _app;
    /// <summary>
    /// Set by every change; Save writes only when it is true and sets it back if the write fails.
    /// </summary>
    bool _dirty;
    readonly object _lock = new();

    public UsageRecorder(string path, UsageMetrics metrics, Func<DateTime>? now = null)
    {
        _path = path;
        _now = now ?? (() => DateTime.Now);
        _file = Load(path);
        // Enables only instruments whose Meter is the one given, so other meters in the process
        // are ignored.
        _listener = new MeterListener { InstrumentPublished = (inst, l) => { if (ReferenceEquals(inst.Meter, metrics.Meter)) l.EnableMeasurementEvents(inst); } };
        // Long and double instruments both reach OnMeasurement as a double.
        _listener.SetMeasurementEventCallback<long>((inst, value, tags, _) => OnMeasurement(inst.Name, value, tags));
        _listener.SetMeasurementEventCallback<double>((inst, value, tags, _) => OnMeasurement(inst.Name, value, tags));
        _listener.Start();
    }

    /// <summary>The app version recorded before this one, if any.</summary>
    public string? LastVersion { get { lock (_lock) return _file.LastVersion; } }

    /// <summary>Records the running app version and returns the previous one. <c>null</c> on the first launch.</summary>

    public string? StartVersion(string app)
    {
        lock (_lock)
        {
            var last = _file.LastVersion;
            _app = app;
            _file.LastVersion = app;
            var today = Today();
            today.App = app;
            // Set only on a version change: last "1.2" and app "1.3" gives UpdatedFrom "1.2",
            // while the same version leaves it as it was.
            if (last is not null && !string.Equals(last, app, StringComparison.Ordinal)) today.UpdatedFrom = last;
            _dirty = true;
            return last;
        }
    }

    public void SetState(IReadOnlyDictionary<string, string> state)
    {
        lock (_lock)
        {
            var day = Today();
            // Keeps the first MaxErrors pairs in enumeration order, cuts values to 40 characters
            // and replaces the day's previous state.
            day.State = state.Take(MaxErrors).ToDictionary(kv => UsageKeys.Word(kv.Key), kv => kv.Value.Length > 40 ? kv.Value[..40] : kv.Value);
            if (_app is not null) day.App = _app;
            _dirty = true;
        }
    }

    void OnMeasurement(string instrument, double value, ReadOnlySpan<KeyValuePair<string, object?>> tags)
    {
        // Handled before taking the lock, because AddError takes it itself.
        if (instrument == "pathfinder.errors")
        {
            var kind = "other"; var type = ""; var at = "";
            foreach (var t in tags)
                switch (t.Key)
                {
                    // Kind stays "other" unless the tag holds a string.
                    case "kind": kind = t.Value as string ?? kind; break;
                    case "type": type = t.Value as string ?? ""; break;
                    case "at": at = t.Value as string ?? ""; break;
                }
            // The cast drops any fraction of the value.
            AddError(kind, type, at, (long)value);
            return;
        }
        var key = UsageKeys.For(instrument, tags);
        // An unknown instrument or tag set is dropped without marking anything changed.
        if (key is null) return;
        lock (_lock)
        {
            var day = Today();
            if (_app is not null) day.App = _app;
            _dirty = true;
            // Import timings go to stats, which have no key cap.
            if (instrument.StartsWith("pathfinder.import.", StringComparison.Ordinal))
            {
                if (!day.Stats.TryGetValue(key, out var stat)) day.Stats[key] = stat = new UsageStat();
                stat.N++;
                stat.Sum += value;
                stat.Max = Math.Max(stat.Max, value);
                return;
            }
            // With 150 keys stored, a new key "x" adds to "more"; "more" itself can become the
            // 151st key.
            if (!day.Counts.ContainsKey(key) && day.Counts.Count >= MaxCounts) key = "more";
            day.Counts[key] = day.Counts.GetValueOrDefault(key) + (long)value;
        }
    }

    void AddError(string kind, string type, string at, long n)
    {
        lock (_lock)
        {
            var day = Today();
            if (_app is not null) day.App = _app;
            _dirty = true;
            // An entry matching kind, type and place absorbs the count even when the list is full.
            var same = day.Errors.FirstOrDefault(x => x.Kind == kind && x.Type == type && x.At == at);
            if (same is not null) { same.N += n; return; }
            // Past the cap, the count goes to "error.more", a key not checked against MaxCounts.
            if (day.Errors.Count < MaxErrors) day.Errors.Add(new UsageError { Kind = kind, Type = type, At = at, N = n });
            else day.Counts["error.more"] = day.Counts.GetValueOrDefault("error.more") + n;
        }
    }

    /// <summary>
    /// The invariant yyyy-MM-dd form makes ordinal string comparison chronological, which Pending
    /// and MarkSent rely on.
    /// </summary>
    static string DayOf(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Must run under _lock; it creates today's day on demand, so even Preview adds an empty day.
    /// </summary>
    UsageDay Today()
    {
        var day = DayOf(_now());
        var d = _file.Days.FirstOrDefault(x => x.Day == day);
        if (d is not null) return d;
        d = new UsageDay { Day = day, App = _app };
        _file.Days.Add(d);
        return d;
    }

    /// <summary>
    /// Returns deep copies sorted by day, so callers never touch the live lists outside the lock.
    /// </summary>
    public IReadOnlyList<UsageDay> Days { get { lock (_lock) return _file.Days.OrderBy(d => d.Day, StringComparer.Ordinal).Select(Copy).ToList(); } }

    public UsagePayload Preview(UsageContext who)
    {
        lock (_lock) return Payload(Today(), who);
    }

    /// <summary>Every stored day that differs from what was last sent, after dropping anything past the two-week window.</summary>
    public List<(UsagePayload doc, string hash)> Pending(UsageContext who)
    {
        lock (_lock)
        {
            // Called on the 20th, oldest is the 6th, so the 5th and earlier are removed and the
            // 6th is kept.
            var oldest = DayOf(_now().AddDays(-KeepDays));
            if (_file.Days.RemoveAll(d => string.CompareOrdinal(d.Day, oldest) < 0) > 0) _dirty = true;
            var pending = new List<(UsagePayload, string)>();
            foreach (var d in _file.Days.OrderBy(d => d.Day, StringComparer.Ordinal))
            {
                var doc = Payload(d, who);
                var hash = Hash(doc);
                // A never-sent day has no SentHash, so it is always pending.
                if (hash != d.SentHash) pending.Add((doc, hash));
            }
            return pending;
        }
    }

    /// <summary>Marks a day as sent: a past day is forgotten, today keeps <paramref name="hash"/>
    /// (<see cref="Pending"/>'s) so it is not sent again unless it changes.</summary>
    public void MarkSent(string day, string hash)
    {
        lock (_lock)
        {
            // An unknown or already forgotten day is ignored.
            var d = _file.Days.FirstOrDefault(x => x.Day == day);
            if (d is null) return;
            // a day before today can no longer change, so it can be forgotten.
            if (string.CompareOrdinal(day, DayOf(_now())) < 0) _file.Days.Remove(d);
            else d.SentHash = hash;
            _dirty = true;
        }
    }

    /// <summary>
    /// Forgets every stored day, keeping only the last app version, and deletes the file.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            // Keeping LastVersion lets the next StartVersion still report an update.
            _file = new FileShape { LastVersion = _file.LastVersion };
            _dirty = false;
            // Delete failures are ignored, and the in-memory state is already cleared.
            if (_path is not null) try { File.Delete(_path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public void Save()
    {
        // Serializes under the lock but writes outside it, so file I/O does not block
        // measurements; _dirty is cleared first and restored on failure.
        if (_path is null) return;
        string json;
        lock (_lock)
        {
            if (!_dirty) return;
            json = JsonSerializer.Serialize(_file, Json);
            _dirty = false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temp file and then moving it leaves the old file intact if the write
            // fails partway.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, _path, overwrite: true);
        }
        catch (IOException) { lock (_lock) _dirty = true; }
        catch (UnauthorizedAccessException) { lock (_lock) _dirty = true; }
    }

    public void Dispose()
    {
        // Stops measurements first, so none land after the final save.
        _listener.Dispose();
        Save();
    }

    /// <summary>
    /// Sorted ordinal copies keep the JSON, and so the hash, independent of insertion order; Sum
    /// and Max are rounded to one decimal, and App falls back to _app, then "development".
    /// </summary>
    UsagePayload Payload(UsageDay d, UsageContext? who)
        => new(
            SchemaVersion,
            who?.Id ?? "",
            d.Day,
            d.App ?? _app ?? "development",
            who?.Channel ?? "stable",
            who?.Os ?? "",
            who?.FirstSeen,
            d.UpdatedFrom,
            new SortedDictionary<string, long>(d.Counts, StringComparer.Ordinal),
            new SortedDictionary<string, UsageStat>(d.Stats.ToDictionary(kv => kv.Key, kv => new UsageStat { N = kv.Value.N, Sum = Math.Round(kv.Value.Sum, 1), Max = Math.Round(kv.Value.Max, 1) }), StringComparer.Ordinal),
            new SortedDictionary<string, string>(d.State, StringComparer.Ordinal),
            d.Errors.Select(e => new UsageError { Kind = e.Kind, Type = e.Type, At = e.At, N = e.N }).ToList());

    public static string ToJson(UsagePayload p, bool indented = false) => JsonSerializer.Serialize(p, indented ? new JsonSerializerOptions(Json) { WriteIndented = true } : Json);

    /// <summary>
    /// Takes the first 16 lowercase hex characters of the SHA-256 of the compact JSON.
    /// </summary>
    static string Hash(UsagePayload p) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ToJson(p)))).Substring(0, 16).ToLowerInvariant();

    static UsageDay Copy(UsageDay d) => new()
    {
        Day = d.Day,
        App = d.App,
        UpdatedFrom = d.UpdatedFrom,
        SentHash = d.SentHash,
        Counts = new Dictionary<string, long>(d.Counts),
        State = new Dictionary<string, string>(d.State),
        Stats = d.Stats.ToDictionary(kv => kv.Key, kv => new UsageStat { N = kv.Value.N, Sum = kv.Value.Sum, Max = kv.Value.Max }),
        Errors = d.Errors.Select(e => new UsageError { Kind = e.Kind, Type = e.Type, At = e.At, N = e.N }).ToList()
    };

    /// <summary>
    /// A missing, unreadable or malformed file starts empty instead of throwing.
    /// </summary>
    static FileShape Load(string? path)
    {
        if (path is null || !File.Exists(path)) return new FileShape();
        try { return JsonSerializer.Deserialize<FileShape>(File.ReadAllText(path), Json) ?? new FileShape(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { return new FileShape(); }
    }

    sealed class FileShape
    {
        /// <summary>The app version set by the last <see cref="StartVersion"/>, or <c>null</c> before any.</summary>
        public string? LastVersion { get; set; }
        /// <summary>
        /// Stored in no particular order; readers sort by day.
        /// </summary>
        public List<UsageDay> Days { get; set; } = new();
    }
}
