using BelleTia.Engine.Analysis;
using BelleTia.Engine.Storage;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleTia.Engine.Combat;

/// <summary>
/// Every fight ever, one per character — this is the corpus the observer is judged against.
/// One blob per fight rather than a row: a fight is ~30 lines, our question is never "all
/// the Goraug fights where the third heal missed", it is "this fight" or "these fights", and
/// `zone`/`difficulty`/`trio` are columns because those filters (fights in this place) do run.
/// The same reasoning <see cref="LogStore"/> gave its token blobs.
/// </summary>
public sealed class FightStore : IDisposable
{
    /// <summary>
    /// Nulls and zeros are left out of each blob and come back as defaults on reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    private readonly SqliteConnection _db;
    private readonly WriterLock _writer;
    private readonly object _lock = new();

    public FightStore(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _writer = WriterLock.Take(path);
        try
        {
            // Pooling off, so disposing the connection closes the file instead of parking it in a
            // pool.
            _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            _db.Open();
            // WAL lets reads go on during a write; NORMAL sync can lose the last commits on power
            // loss but does not corrupt the file.
            Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
            // The key (character, start, mob) allows one stored fight per mob name per start
            // second; a second one replaces the first.
            Exec(@"
CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS fights (
    character TEXT NOT NULL, start TEXT NOT NULL, mob TEXT NOT NULL, zone TEXT, difficulty INTEGER, trio TEXT,
    session TEXT NOT NULL, stint TEXT NOT NULL, json BLOB NOT NULL, PRIMARY KEY (character, start, mob)) WITHOUT ROWID;
CREATE INDEX IF NOT EXISTS fights_place ON fights (character, zone, start);");
        }
        catch
        {
            // A store that can't be opened leaves the writer lock free for the next try.
            _db?.Dispose();
            _writer.Dispose();
            throw;
        }
    }

    /// <summary>Where the observer stood after the last line it read, so the day's work isn't repeated.</summary>
    public FightCheckpoint? LoadCheckpoint(string character)
    {
        lock (_lock)
        {
            using var read = Cmd("SELECT value FROM meta WHERE key = $k");
            read.Parameters.AddWithValue("$k", "checkpoint:" + character);
            // With no checkpoint row this returns null, which the caller treats as a fresh start.
            return read.ExecuteScalar() is string json ? JsonSerializer.Deserialize<FightCheckpoint>(json, Json) : null;
        }
    }

    public void Save(string character, IReadOnlyList<Fight> fights, FightCheckpoint? checkpoint)
    {
        // Nothing to write opens no transaction.
        if (fights.Count == 0 && checkpoint == null)
        {
            return;
        }

        lock (_lock)
        {
            // Fights and checkpoint commit together, so the stored cursor never runs ahead of the
            // fights its lines produced.
            using var tx = _db.BeginTransaction();
            if (fights.Count > 0)
            {
                using var put = Cmd("INSERT OR REPLACE INTO fights VALUES ($c,$s,$m,$z,$d,$t,$se,$st,$j)", tx);
                // The nine parameters are made once and rebound for each fight.
                var p = new[] { "$c", "$s", "$m", "$z", "$d", "$t", "$se", "$st", "$j" }
                    .Select(n => { var x = put.CreateParameter(); x.ParameterName = n; put.Parameters.Add(x); return x; })
                    .ToArray();
                foreach (var f in fights)
                {
                    p[0].Value = character;
                    p[1].Value = Iso(f.Start);
                    p[2].Value = f.Mob;
                    p[3].Value = (object?)f.Zone ?? DBNull.Value;
                    p[4].Value = f.Difficulty ?? (object)DBNull.Value;
                    p[5].Value = (object?)f.Trio ?? DBNull.Value;
                    p[6].Value = Iso(f.Session);
                    p[7].Value = Iso(f.Stint);
                    p[8].Value = Pack(f);
                    put.ExecuteNonQuery();
                }
            }

            if (checkpoint != null)
            {
                using var state = Cmd("INSERT OR REPLACE INTO meta VALUES ($k, $v)", tx);
                state.Parameters.AddWithValue("$k", "checkpoint:" + character);
                state.Parameters.AddWithValue("$v", JsonSerializer.Serialize(checkpoint, Json));
                state.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    /// <summary>Drop everything we knew about a character, so the next pass reads them again
    /// from the lines they point at. For when the rules change and the story must be told again.</summary>
    public void Reset(string character)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            using (var fights = Cmd("DELETE FROM fights WHERE character = $c", tx))
            {
                fights.Parameters.AddWithValue("$c", character);
                fights.ExecuteNonQuery();
            }

            using (var state = Cmd("DELETE FROM meta WHERE key = $k", tx))
            {
                state.Parameters.AddWithValue("$k", "checkpoint:" + character);
                state.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    /// <summary>
    /// Session and start are the same Iso strings; start &gt;= session narrows by the primary key
    /// before the session filter.
    /// </summary>
    public List<Fight> Session(string character, DateTime session) => Read(
        "SELECT json, start, mob, zone, difficulty, trio, session, stint FROM fights " +
        "WHERE character = $c AND start >= $a AND session = $a ORDER BY start",
        character, c => c.Parameters.AddWithValue("$a", Iso(session)));

    /// <summary>
    /// IS rather than =, so a null zone, difficulty or trio matches rows where it is null. take is
    /// an int, so it goes into the text directly.
    /// </summary>
    public List<Fight> InPlace(string character, string? zone, int? difficulty, string? trio, int take = 600) => Read(
        $"SELECT {Cols} FROM fights WHERE character = $c AND zone IS $z AND difficulty IS $d AND trio IS $t\r\n" +
        $"ORDER BY start DESC LIMIT {take}",
        character, c => { c.Parameters.AddWithValue("$z", (object?)zone ?? DBNull.Value);
                          c.Parameters.AddWithValue("$d", (object?)difficulty ?? DBNull.Value);
                          c.Parameters.AddWithValue("$t", (object?)trio   ?? DBNull.Value); });

    public List<Fight> Between(string character, DateTime from, DateTime to) => Read(
        "SELECT json, start, mob, zone, difficulty, trio, session, stint FROM fights " +
        "WHERE character = $c AND start >= $a AND start <= $b ORDER BY start",
        character, c => { c.Parameters.AddWithValue("$a", Iso(from)); c.Parameters.AddWithValue("$b", Iso(to)); });

    public int Count(string character)
    {
        lock (_lock)
        {
            using var read = Cmd("SELECT COUNT(*) FROM fights WHERE character = $c");
            read.Parameters.AddWithValue("$c", character);
            return Convert.ToInt32(read.ExecuteScalar());
        }
    }

    private const string Cols = "json, start, mob, zone, difficulty, trio, session, stint";

    private List<Fight> Read(string sql, string character, Action<SqliteCommand> bind)
    {
        lock (_lock)
        {
            using var read = Cmd(sql);
            read.Parameters.AddWithValue("$c", character);
            bind(read);

            // The blob is the fight; the columns around it are only for selecting — but a
            // fight read back must still carry where and when it was, so join them on.
            var fights = new List<Fight>();
            using var rs = read.ExecuteReader();
            while (rs.Read())
            {
                // A blob that deserialises to null is skipped.
                if (Unpack((byte[])rs[0]) is not { } f)
                {
                    continue;
                }

                // The columns overwrite what the blob says, because Relabel only updates the trio
                // column.
                f.Start      = DateTime.Parse(rs.GetString(1), CultureInfo.InvariantCulture);
                f.Mob        = rs.GetString(2);
                f.Zone       = rs.IsDBNull(3) ? null : rs.GetString(3);
                f.Difficulty = rs.IsDBNull(4) ? null : rs.GetInt32(4);
                f.Trio       = rs.IsDBNull(5) ? null : rs.GetString(5);
                f.Session    = DateTime.Parse(rs.GetString(6), CultureInfo.InvariantCulture);
                f.Stint      = DateTime.Parse(rs.GetString(7), CultureInfo.InvariantCulture);
                fights.Add(f);
            }

            return fights;
        }
    }

    /// <summary>The session the character last fought in, at or before a moment — how the missions
    /// line joins to the sitting it played.</summary>
    public DateTime? SessionBefore(string character, DateTime at)
    {
        lock (_lock)
        {
            using var read = Cmd("SELECT session FROM fights WHERE character = $c AND start <= $a ORDER BY start DESC LIMIT 1");
            read.Parameters.AddWithValue("$c", character);
            read.Parameters.AddWithValue("$a", Iso(at));
            return read.ExecuteScalar() is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : null;
        }
    }

    /// <summary>Re-draw who fought alongside whom in the store — after the repair pass gets better
    /// at telling solo from together. The fights keep their fights; only the label moves.</summary>
    public int Relabel(string character, TrioTimeline timeline)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            // Spans are half-open, from inclusive and to exclusive; rows already carrying the
            // span's trio are left alone, so the count is only the rows that moved.
            using var set = Cmd("UPDATE fights SET trio = $t WHERE character = $c AND start >= $a AND start < $b AND trio IS NOT $t", tx);
            var t = set.Parameters.Add("$t", SqliteType.Text);
            set.Parameters.AddWithValue("$c", character);
            var a = set.Parameters.Add("$a", SqliteType.Text);
            var b = set.Parameters.Add("$b", SqliteType.Text);

            var changed = 0;
            foreach (var (from, to, trio) in timeline.Spans())
            {
                t.Value = trio;
                a.Value = Iso(from);
                // An open-ended span: "9999" sorts above every stamp with a year before 9999.
                b.Value = to == DateTime.MaxValue ? "9999" : Iso(to);
                changed += set.ExecuteNonQuery();
            }
            tx.Commit();
            return changed;
        }
    }

    /// <summary>
    /// Fixed width, invariant culture, to the second: text order is time order, which every range
    /// query relies on. Fractions and kind are dropped.
    /// </summary>
    private static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private static byte[] Pack(Fight f)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer readable; the inner block disposes the deflater so its last
        // bytes are flushed before ToArray.
        using (var gz = new DeflateStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
        {
            JsonSerializer.Serialize(gz, f, Json);
        }

        return buffer.ToArray();
    }

    private static Fight? Unpack(byte[] blob)
    {
        // Raw deflate with no gzip header, matching Pack.
        using var gz = new DeflateStream(new MemoryStream(blob), CompressionMode.Decompress);
        return JsonSerializer.Deserialize<Fight>(gz, Json);
    }

    private SqliteCommand Cmd(string sql, SqliteTransaction? tx = null)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        return cmd;
    }

    private void Exec(string sql) { using var cmd = Cmd(sql); cmd.ExecuteNonQuery(); }

    public void Dispose() { _db.Dispose(); _writer.Dispose(); }
}
