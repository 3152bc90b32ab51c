using System.Globalization;
using System.Text.Json;
using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Upgrades;
using Microsoft.Data.Sqlite;

namespace BelleTia.Engine.Storage;

/// <summary>
/// What the tracker has learned, per character (<see cref="IO.CharacterLogs.Key"/>): the closed
/// visits as JSON blobs, every kill, loot and level event as a row, and the checkpoint the next
/// start resumes from. Each <see cref="Commit"/> is one transaction.
/// </summary>
public sealed class PathfinderStore : IDisposable
{
    /// <summary>
    /// Default options use the property names as written. Renaming a property of Visit or
    /// Checkpoint leaves blobs already stored unable to fill it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    private readonly SqliteConnection _db;
    private readonly WriterLock _writer;
    private readonly object _lock = new();

    public PathfinderStore(string dbPath)
    {
        // SQLite creates the file but not missing folders.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        // The lock is taken before opening and is released in the catch below if opening fails.
        _writer = WriterLock.Take(dbPath);
        try
        {
            // Pooling is off so that Dispose really closes the file before the writer lock is
            // released.
            _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
            _db.Open();
            // WAL lets reads go on while a commit writes. NORMAL sync may lose the latest commits
            // on power loss but keeps the file consistent.
            Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
            // Every statement is IF NOT EXISTS, so opening an existing store changes nothing. The
            // event tables keep their rowid; reads order by it to keep insertion order among rows
            // stamped with the same second.
            Exec(@"
CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS visits (character TEXT NOT NULL, id TEXT NOT NULL, start TEXT NOT NULL,
    json TEXT NOT NULL, PRIMARY KEY (character, id)) WITHOUT ROWID;
CREATE INDEX IF NOT EXISTS visits_start ON visits (character, start);
CREATE TABLE IF NOT EXISTS kills (character TEXT NOT NULL, time TEXT NOT NULL, visit TEXT, zone TEXT,
    difficulty INTEGER, level INTEGER, mob TEXT, percent REAL NOT NULL, party INTEGER NOT NULL, seconds REAL);
CREATE INDEX IF NOT EXISTS kills_time ON kills (character, time);
CREATE TABLE IF NOT EXISTS loot (character TEXT NOT NULL, time TEXT NOT NULL, visit TEXT, zone TEXT,
    kind INTEGER NOT NULL, tier INTEGER NOT NULL, count INTEGER NOT NULL, source TEXT,
    chest INTEGER NOT NULL, spent INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS loot_time ON loot (character, time);
CREATE TABLE IF NOT EXISTS levels (character TEXT NOT NULL, time TEXT NOT NULL, kind TEXT NOT NULL,
    level INTEGER, detail TEXT);
CREATE INDEX IF NOT EXISTS levels_time ON levels (character, time);");
        }
        catch
        {
            // A store that can't be opened leaves the writer lock free for the next try.
            _db?.Dispose();
            _writer.Dispose();
            throw;
        }
    }

    /// <summary>Rows waiting for the next <see cref="Commit"/>.</summary>
    public sealed class Batch
    {
        public List<Visit> Visits { get; } = [];
        public List<KillRecord> Kills { get; } = [];
        public List<LootRecord> Loot { get; } = [];
        public List<LevelRecord> Levels { get; } = [];
        public int Count => Visits.Count + Kills.Count + Loot.Count + Levels.Count;

        internal void Clear() { Visits.Clear(); Kills.Clear(); Loot.Clear(); Levels.Clear(); }
    }

    /// <summary>One loot event as stored; <see cref="Place"/> is the zone it dropped in.</summary>
    public sealed record LootRow(DateTime Time, LootKind Kind, MoteTier Tier, int Count, bool Chest,
        string Source, string? Place, bool InInstance);

    /// <summary>Everything looted of one kind and tier, and how much of it came from chests.</summary>
    public sealed record LootTotal(LootKind Kind, MoteTier Tier, int Count, int FromChests);

    /// <summary>The checkpoint the last commit saved for the character; null when there is none.</summary>
    public Checkpoint? LoadCheckpoint(string key)
    {
        // One connection is shared by all callers, so every use of it goes through this lock.
        lock (_lock)
        {
            using var read = Cmd("SELECT value FROM meta WHERE key = $k");
            read.Parameters.AddWithValue("$k", "checkpoint:" + key);
            // Null both when no row exists and when the value is not text.
            return read.ExecuteScalar() is string json ? JsonSerializer.Deserialize<Checkpoint>(json, Json) : null;
        }
    }

    /// <summary>Writes the batch and empties it: visits are replaced by id, events appended, and
    /// the checkpoint saved when given, all in one transaction.</summary>
    public void Commit(string key, Batch batch, Checkpoint? checkpoint)
    {
        // Nothing to write and no checkpoint: no transaction is opened.
        if (batch.Count == 0 && checkpoint == null) return;
        lock (_lock)
        {
            // If any insert throws, the transaction is disposed uncommitted and rolls back. The
            // batch is only cleared after Commit, so it stays intact for a retry.
            using var tx = _db.BeginTransaction();
            // Visits are replaced by (character, id), so closing a visit again overwrites it.
            // Events are plain inserts, so committing the same batch twice duplicates them.
            Write(tx, "INSERT OR REPLACE INTO visits VALUES ($1, $2, $3, $4)", batch.Visits,
                v => [key, v.Id, Iso(v.Start), JsonSerializer.Serialize(v, Json)]);
            // Values are bound by position and must follow the column order of CREATE TABLE.
            Write(tx, "INSERT INTO kills VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10)", batch.Kills,
                k => [key, Iso(k.Time), k.VisitId, k.Zone, k.Difficulty, k.Level, k.Mob, k.Percent, k.Party, k.KillSeconds]);
            Write(tx, "INSERT INTO loot VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10)", batch.Loot,
                l => [key, Iso(l.Time), l.VisitId, l.Zone, (int)l.Kind, (int)l.Tier, l.Count, l.Source, l.FromChest, l.Spent]);
            Write(tx, "INSERT INTO levels VALUES ($1, $2, $3, $4, $5)", batch.Levels,
                e => [key, Iso(e.Time), e.Kind, e.Level, e.Detail]);
            // Saving the checkpoint in the same transaction keeps its offsets from ever running
            // ahead of the rows stored.
            if (checkpoint != null)
                Write(tx, "INSERT OR REPLACE INTO meta VALUES ($1, $2)", [checkpoint],
                    c => ["checkpoint:" + key, JsonSerializer.Serialize(c, Json)]);
            tx.Commit();
            batch.Clear();
        }
    }

    /// <summary>Forgets everything stored for a character, checkpoint included.</summary>
    public void Reset(string key)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            // Table names come only from this fixed list; the key is bound as a parameter.
            foreach (var table in new[] { "visits", "kills", "loot", "levels" })
                Run(tx, $"DELETE FROM {table} WHERE character = $c", ("$c", key));
            Run(tx, "DELETE FROM meta WHERE key = $k", ("$k", "checkpoint:" + key));
            tx.Commit();
        }
    }

    /// <summary>The newest <paramref name="limit"/> closed visits, oldest first.</summary>
    public List<Visit> RecentVisits(string key, int limit) => Read(
        "SELECT json FROM (SELECT json, start FROM visits WHERE character = $c ORDER BY start DESC LIMIT $n) ORDER BY start",
        r => JsonSerializer.Deserialize<Visit>(r.GetString(0), Json)!, ("$c", key), ("$n", limit));

    /// <summary>The newest drops above T5, newest first.</summary>
    public List<HighTierDrop> HighTierDrops(string key, int limit) => Read(
        "SELECT time, kind, tier, count, chest, source, visit, zone FROM loot WHERE character = $c AND spent = 0 AND tier > 5 " +
        "ORDER BY time DESC LIMIT $n",
        r => new HighTierDrop
        {
            Time = Time(r, 0), Kind = (LootKind)r.GetInt32(1), Tier = (MoteTier)r.GetInt32(2), Count = r.GetInt32(3),
            FromChest = r.GetBoolean(4), Source = r.IsDBNull(5) ? "" : r.GetString(5), VisitId = Text(r, 6), Zone = Text(r, 7),
        }, ("$c", key), ("$n", limit));

    /// <summary>The drops worth naming across all history, newest first: those above T5.</summary>
    public List<HighTierDrop> NotableDrops(string key, int limit) => HighTierDrops(key, limit);

    /// <summary>Kills and party kills per visit.</summary>
    public Dictionary<string, (int Kills, int Party)> PartyKillsByVisit(string key) => Read(
        "SELECT visit, COUNT(*), SUM(party) FROM kills WHERE character = $c AND visit IS NOT NULL GROUP BY visit",
        r => (Visit: r.GetString(0), Kills: r.GetInt32(1), Party: r.GetInt32(2)), ("$c", key))
        .ToDictionary(x => x.Visit, x => (x.Kills, x.Party));

    /// <summary>Kills made outside any visit, oldest first.</summary>
    public List<KillRecord> OpenWorldKills(string key) => Kills("visit IS NULL", ("$c", key));

    /// <summary>Every kill from a moment on, in or out of a visit, oldest first.</summary>
    public List<KillRecord> KillsSince(string key, DateTime from) => Kills("time >= $a", ("$c", key), ("$a", Iso(from)));

    /// <summary>Every level event from a moment on, oldest first.</summary>
    public List<LevelRecord> LevelEventsSince(string key, DateTime from) => Read(
        "SELECT time, kind, level, detail FROM levels WHERE character = $c AND time >= $a ORDER BY time, rowid",
        r => new LevelRecord(Time(r, 0), r.GetString(1), Int(r, 2), Text(r, 3)!), ("$c", key), ("$a", Iso(from)));

    /// <summary>Every loot event (offerings left out), oldest first.</summary>
    public List<LootRow> AllLoot(string key) => Read(
        "SELECT time, kind, tier, count, chest, source, zone, visit IS NOT NULL FROM loot WHERE character = $c AND spent = 0 ORDER BY time, rowid",
        r => new LootRow(Time(r, 0), (LootKind)r.GetInt32(1), (MoteTier)r.GetInt32(2), r.GetInt32(3), r.GetBoolean(4),
            Text(r, 5) ?? "", Text(r, 6), r.GetBoolean(7)), ("$c", key));

    /// <summary>Loot and offerings after a moment, for the bank.</summary>
    public List<BankEvent> BankEventsAfter(string key, DateTime after) => Read(
        "SELECT time, kind, tier, count, spent FROM loot WHERE character = $c AND time > $a ORDER BY time, rowid",
        r => new BankEvent(Time(r, 0), (LootKind)r.GetInt32(1), (MoteTier)r.GetInt32(2), r.GetInt32(3), r.GetBoolean(4)),
        ("$c", key), ("$a", Iso(after)));

    /// <summary>Loot totals per kind and tier (offerings left out), and the first loot's time.</summary>
    public (List<LootTotal> Totals, DateTime? Since) LootTotals(string key)
    {
        // chest is stored as 0 or 1, so the CASE adds up only the chest counts.
        var totals = Read(
            "SELECT kind, tier, SUM(count), SUM(CASE WHEN chest THEN count ELSE 0 END) FROM loot " +
            "WHERE character = $c AND spent = 0 GROUP BY kind, tier ORDER BY kind, tier",
            r => new LootTotal((LootKind)r.GetInt32(0), (MoteTier)r.GetInt32(1), r.GetInt32(2), r.GetInt32(3)), ("$c", key));
        // MIN over no rows still yields one row holding NULL, which becomes a null Since.
        var since = Read("SELECT MIN(time) FROM loot WHERE character = $c AND spent = 0",
            r => r.IsDBNull(0) ? default(DateTime?) : Time(r, 0), ("$c", key));
        return (totals, since.FirstOrDefault());
    }

    /// <summary>
    /// The where text is spliced into the SQL, so only fixed text may be passed; values go through
    /// args.
    /// </summary>
    private List<KillRecord> Kills(string where, params (string, object?)[] args) => Read(
        $"SELECT time, visit, zone, difficulty, level, mob, percent, party, seconds FROM kills WHERE character = $c AND {where} ORDER BY time, rowid",
        r => new KillRecord(Time(r, 0), Text(r, 1)!, Text(r, 2)!, Int(r, 3), Int(r, 4), Text(r, 5)!, r.GetDouble(6),
            r.GetBoolean(7), r.IsDBNull(8) ? null : r.GetDouble(8)), args);

    /// <summary>
    /// The whole result is read into the list while the lock is held.
    /// </summary>
    private List<T> Read<T>(string sql, Func<SqliteDataReader, T> row, params (string, object?)[] args)
    {
        lock (_lock)
        {
            using var cmd = Cmd(sql, null, args);
            using var rs = cmd.ExecuteReader();
            var list = new List<T>();
            while (rs.Read()) list.Add(row(rs));
            return list;
        }
    }

    /// <summary>Runs one statement per row on a single command, its parameters $1, $2… bound anew for
    /// each row: an import commits tens of thousands of rows at a time.</summary>
    private void Write<T>(SqliteTransaction tx, string sql, IEnumerable<T> rows, Func<T, object?[]> values)
    {
        // Parameters are created on the first row from its value count, so every row of one call
        // must give the same number of values. With no rows the statement never runs.
        using var cmd = Cmd(sql, tx);
        SqliteParameter[]? bound = null;
        foreach (var row in rows)
        {
            var v = values(row);
            bound ??= Enumerable.Range(1, v.Length).Select(i => cmd.Parameters.Add(new SqliteParameter { ParameterName = "$" + i })).ToArray();
            // A null value is bound as DBNull.
            for (int i = 0; i < v.Length; i++) bound[i].Value = v[i] ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }
    }

    private void Run(SqliteTransaction tx, string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(sql, tx, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The stored text carries no zone, so the parsed time has an unspecified kind.
    /// </summary>
    private static DateTime Time(SqliteDataReader r, int i) => DateTime.Parse(r.GetString(i), CultureInfo.InvariantCulture);
    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    private static int? Int(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
    /// <summary>
    /// Seconds precision, no zone, fixed width: text order equals time order, which the indexes and
    /// the &gt;= and &gt; comparisons rely on. Fractions of a second are dropped.
    /// </summary>
    private static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private SqliteCommand Cmd(string sql, SqliteTransaction? tx = null, params (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql) { using var cmd = Cmd(sql); cmd.ExecuteNonQuery(); }

    /// <summary>
    /// The connection is closed before the writer lock is freed.
    /// </summary>
    public void Dispose() { _db.Dispose(); _writer.Dispose(); }
}
