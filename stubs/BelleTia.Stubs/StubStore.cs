// Stand-in storage: the one SQLite file behind the stand-in server. Not the real service's.
using Microsoft.Data.Sqlite;

namespace BelleTia.Stubs;

/// <summary>The stand-in's tables; players, installs, units and config are the ones the community
/// build's D1 queries read.</summary>
public sealed class StubStore : IDisposable
{
    readonly SqliteConnection _db;
    readonly object _lock = new();

    public StubStore(string path)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        Run(@"
CREATE TABLE IF NOT EXISTS players (id TEXT PRIMARY KEY, created INTEGER NOT NULL, flagged INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS installs (id TEXT PRIMARY KEY, player TEXT NOT NULL, pubkey TEXT NOT NULL, created INTEGER NOT NULL,
    flagged INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS units (id TEXT PRIMARY KEY, player TEXT NOT NULL, install TEXT NOT NULL, kind TEXT NOT NULL,
    schema INTEGER NOT NULL, character TEXT, day TEXT, facts BLOB, uploaded INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS config (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS codes (code TEXT PRIMARY KEY, kind TEXT NOT NULL, player TEXT NOT NULL, salt TEXT,
    expires INTEGER NOT NULL, used INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS votes (item TEXT NOT NULL, voter TEXT NOT NULL, PRIMARY KEY (item, voter));
CREATE TABLE IF NOT EXISTS feedback (id INTEGER PRIMARY KEY AUTOINCREMENT, voter TEXT, kind TEXT, text TEXT, contact TEXT,
    page TEXT, version TEXT, details TEXT, debug TEXT, created INTEGER NOT NULL, upload TEXT, shot BLOB);
CREATE TABLE IF NOT EXISTS usage (id TEXT NOT NULL, day TEXT NOT NULL, json TEXT NOT NULL, PRIMARY KEY (id, day));
CREATE TABLE IF NOT EXISTS objects (bucket TEXT NOT NULL, key TEXT NOT NULL, body BLOB NOT NULL, PRIMARY KEY (bucket, key));");
    }

    /// <summary>Runs a statement; numbered parameters ?1, ?2… take <paramref name="args"/> in order.</summary>
    public int Run(string sql, params object?[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Every row of a query, as column → value.</summary>
    public List<Dictionary<string, object?>> Rows(string sql, params object?[] args)
    {
        lock (_lock)
        {
            using var cmd = Command(sql, args);
            using var r = cmd.ExecuteReader();
            var rows = new List<Dictionary<string, object?>>();
            while (r.Read())
                rows.Add(Enumerable.Range(0, r.FieldCount).ToDictionary(r.GetName, i => r.IsDBNull(i) ? null : r.GetValue(i)));
            return rows;
        }
    }

    public object? Value(string sql, params object?[] args) => Rows(sql, args).FirstOrDefault()?.Values.FirstOrDefault();

    SqliteCommand Command(string sql, object?[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("?" + (i + 1), args[i] ?? DBNull.Value);
        return cmd;
    }

    public void Dispose() => _db.Dispose();
}
