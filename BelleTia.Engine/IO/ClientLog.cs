using System.Text.RegularExpressions;

namespace BelleTia.Engine.IO;

/// <summary>
/// Server stays null until the tail fills it in, and Loaded stays null until the entry's
/// initialization line arrives.
/// </summary>
public sealed record WorldEntry(DateTime At, string Player, string? Server, string Zone, DateTime? Loaded = null);

/// <summary>
/// A client session boundary: the client's start time (the first line of its combined
/// debug log) with the world entries attributed to it.
/// </summary>
public sealed record ClientSession(DateTime Started, IReadOnlyList<WorldEntry> Entries)
{
    /// <summary>
    /// Player and server are matched ignoring case. An entry whose server was never read never
    /// matches.
    /// </summary>
    public WorldEntry? EntryOf(string player, string server) =>
        Entries.FirstOrDefault(e => e.Player.Equals(player, StringComparison.OrdinalIgnoreCase) && server.Equals(e.Server, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Reads the client's combined debug log (dbg.txt), which needs no character or server up
/// front: each "Received MSG_EQ_ADDPLAYER, Player = ..., zone = ..." line is a world entry,
/// the "WorldRPServer message: server name ..." lines attribute the server, and "Initialization
/// complete." stamps when the zone finished loading. The client's own start time identifies
/// its session. Tails incrementally and keeps the previous result on a read race.
/// </summary>
public sealed class ClientDebugLog
{
    public const string FileName = "dbg.txt";

    private const string EntryMark = "Received MSG_EQ_ADDPLAYER, Player = ";
    private const string ZoneMark = ", zone = ";
    private const string ServerMark = "WorldRPServer message: server name ";
    private const string LoadedMark = "Initialization complete.";

    /// <summary>
    /// The start of the next unread byte, which ReadFrom moves forward.
    /// </summary>
    private long _offset;
    /// <summary>
    /// -1 can never equal a real length, so the first Read always reads.
    /// </summary>
    private long _length = -1;
    private DateTime _written;
    private ClientSession? _session;
    private readonly List<WorldEntry> _entries = new();
    private string? _server;
    /// <summary>
    /// The index of the entry still waiting for its initialization line, or -1.
    /// </summary>
    private int _loading = -1;

    public ClientDebugLog(string path) => Path = path;

    public string Path { get; }

    /// <summary>
    /// Returns null while the file is missing, and otherwise the session as of the latest
    /// successful read.
    /// </summary>
    public ClientSession? Read()
    {
        try
        {
            var info = new FileInfo(Path);
            // Because the session becomes null, the next Read after the file comes back starts
            // over from the beginning.
            if (!info.Exists) return _session = null;
            // When the size and write time are unchanged there is nothing new, so the same session
            // object is returned.
            if (info.Length == _length && info.LastWriteTimeUtc == _written) return _session;

            // The client's start time is the file's first timestamp; a different one,
            // or a shorter file, resets the tail.
            var started = LogReader.FirstTime(Path);
            // A file with no timestamp yet keeps the previous result. Length and write time are
            // not stored, so the next call tries again.
            if (started is null) return _session;
            // A new start time, or a file shorter than what was read, means a new client run, so
            // every piece of tail state is cleared together.
            if (_session is null || info.Length < _offset || _session.Started != started)
            {
                _offset = 0;
                _entries.Clear();
                _server = null;
                _loading = -1;
                _session = new ClientSession(started.Value, Array.Empty<WorldEntry>());
            }

            var changed = false;
            // |= calls Take on every line. A short-circuit || would skip the lines after the first
            // change.
            _offset = LogReader.ReadFrom(Path, _offset, line => changed |= Take(line));
            // The entries are copied into a new array, so a session already handed out never
            // changes under its holder.
            if (changed) _session = _session with { Entries = _entries.ToArray() };

            // These are stored only after a read completes, so a read that throws is tried again
            // on the next call.
            _length = info.Length;
            _written = info.LastWriteTimeUtc;
            return _session;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return _session;
        }
    }

    private bool Take(string line)
    {
        // Lines without the timestamp bracket give an empty body, which matches no marker below.
        var body = Body(line);

        // The server applies to the entries that follow it, not to those already taken.
        if (body.StartsWith(ServerMark, StringComparison.Ordinal))
        {
            _server = body[ServerMark.Length..].Trim().ToString();
            return false;
        }

        // Entry lines need a timestamp too, because ParseEntry rejects a line it cannot date.
        if (ParseEntry(line) is { } entry)
        {
            // Before any server line has been seen, the entry's server is null.
            entry = entry with { Server = _server };

            // The client can repeat an entry, so dedupe within the session
            // by player and server.
            _loading = _entries.FindIndex(x =>
                x.Player.Equals(entry.Player, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Server, entry.Server, StringComparison.OrdinalIgnoreCase));
            if (_loading >= 0)
            {
                // A repeat of an entry that has already loaded is ignored; one still
                // loading keeps waiting for its initialization line.
                if (_entries[_loading].Loaded.HasValue) _loading = -1;
                // A repeat adds nothing, so no new session snapshot is made.
                return false;
            }
            _entries.Add(entry);
            // The new entry waits for the next initialization line.
            _loading = _entries.Count - 1;
            return true;
        }

        // Only the pending entry gets the time. An initialization line with no entry waiting is
        // ignored.
        if (_loading >= 0 && body.TrimEnd().SequenceEqual(LoadedMark) &&
            Parsing.LogLine.TryParseTime(line.AsSpan(), out var at))
        {
            _entries[_loading] = _entries[_loading] with { Loaded = at };
            _loading = -1;
            return true;
        }

        return false;
    }

    /// <summary>The client's "Received MSG_EQ_ADDPLAYER" world entry, or null if line isn't one.</summary>
    public static WorldEntry? ParseEntry(string line)
    {
        var body = Body(line);
        if (!body.StartsWith(EntryMark, StringComparison.Ordinal) ||
            !Parsing.LogLine.TryParseTime(line.AsSpan(), out var at))
            return null;

        // For "Player = A, zone = B", the player is "A" and the zone is "B". With no zone mark,
        // the whole rest is the player and the zone is empty.
        var rest = body[EntryMark.Length..].TrimEnd();
        var zoneAt = rest.IndexOf(ZoneMark, StringComparison.Ordinal);
        var player = (zoneAt < 0 ? rest : rest[..zoneAt]).Trim().ToString();
        var zone = zoneAt < 0 ? "" : rest[(zoneAt + ZoneMark.Length)..].Trim().ToString();
        // An entry with an empty player name is not counted as an entry.
        return player.Length == 0 ? null : new WorldEntry(at, player, null, zone);
    }

    // Log lines are "[Day Mon NN HH:MM:SS YYYY] marker: text" - the marker and payload
    // come after the timestamp's closing bracket.
    private static ReadOnlySpan<char> Body(string line) =>
        line.Length >= 27 && line[25] == ']' && line.IndexOf(':', 26) is var c and >= 0
            ? line.AsSpan(c + 1).TrimStart()
            : default;
}

/// <summary>One character's logs: its live eqlog path plus the files found for it.</summary>
public sealed record CharacterLogs(string Name, string Server, string LivePath, IReadOnlyList<string> Files)
{
    /// <summary>
    /// The same Name_Server form that FindCharacters groups by.
    /// </summary>
    public string Key => Name + "_" + Server;
}

/// <summary>
/// Finds EverQuest Legends installs and the eqlog files they contain by probing candidate paths across
/// drives.
/// </summary>
public static partial class LogDiscovery
{
    /// <summary>
    /// The PUBLIC folder comes first, then each path under drives C, D and E in turn. Repeats are
    /// possible, and FindLogsDir drops them.
    /// </summary>
    public static IEnumerable<string> CandidateInstallDirs()
    {
        // Used when the variable is unset.
        var pub = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
        yield return Path.Combine(pub, "Daybreak Game Company", "Installed Games", "EverQuest Legends");

        foreach (var drive in new[] { "C", "D", "E" })
        {
            yield return $@"{drive}:\Users\Public\Daybreak Game Company\Installed Games\EverQuest Legends";
            yield return $@"{drive}:\Daybreak Game Company\Installed Games\EverQuest Legends";
            yield return $@"{drive}:\Program Files (x86)\Steam\steamapps\common\EverQuest Legends";
            yield return $@"{drive}:\SteamLibrary\steamapps\common\EverQuest Legends";
        }
    }

    /// <summary>The first install directory whose Logs folder holds eqlogs, or null if none.</summary>
    public static string? FindLogsDir(IEnumerable<string>? extraInstallDirs = null)
    {
        // The caller's directories are tried first. Distinct drops paths that differ only in case.
        foreach (var dir in (extraInstallDirs ?? Array.Empty<string>()).Concat(CandidateInstallDirs()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var logs = Path.Combine(dir, "Logs");
            // A Logs folder with no eqlog_ files does not count as an install.
            if (Directory.Exists(logs) && Directory.EnumerateFiles(logs, "eqlog_*").Any())
                return logs;
        }
        return null;
    }

    /// <summary>
    /// Characters in Logs, named only by eqlog_{Name}_{Server}.*, most recently written
    /// live log first. A character without a live log still lists if any of its files
    /// opens with a timestamp.
    /// </summary>
    public static IReadOnlyList<CharacterLogs> FindCharacters(string logsDir)
    {
        // Names and servers are grouped ignoring case, and the spelling seen first is the one
        // kept.
        var grouped = new Dictionary<string, (string Name, string Server, List<string> Files)>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.EnumerateFiles(logsDir, "eqlog_*"))
        {
            // Names must be letters, servers letters or digits, and something must follow a dot.
            // Files that don't fit are skipped.
            var m = FileRx().Match(Path.GetFileName(f));
            if (!m.Success) continue;
            var key = m.Groups["n"].Value + "_" + m.Groups["s"].Value;
            if (!grouped.TryGetValue(key, out var g)) grouped[key] = g = (m.Groups["n"].Value, m.Groups["s"].Value, new());
            g.Files.Add(f);
        }

        var sessioned = new List<(CharacterLogs Character, DateTime Live)>();
        foreach (var (_, g) in grouped)
        {
            // The live log is looked for under the spelling kept by the grouping.
            var live = Path.Combine(logsDir, $"eqlog_{g.Name}_{g.Server}.txt");
            // Files whose first timestamp can't be read are left out, and the rest are sorted
            // oldest first.
            var files = g.Files.Select(f => (path: f, start: SafeFirstTime(f)))
                .Where(x => x.start.HasValue)
                .OrderBy(x => x.start)
                .Select(x => x.path)
                .ToList();
            if (!File.Exists(live) && files.Count == 0) continue;
            // A character with no live log sorts last, through MinValue.
            sessioned.Add((new CharacterLogs(g.Name, g.Server, live, files), File.Exists(live) ? File.GetLastWriteTime(live) : DateTime.MinValue));
        }
        return sessioned.OrderByDescending(x => x.Live).Select(x => x.Character).ToList();
    }

    /// <summary>
    /// Only an IOException turns into null, and null leaves the file out of the list.
    /// </summary>
    private static DateTime? SafeFirstTime(string f)
    {
        try { return LogReader.FirstTime(f); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// For example, "eqlog_Abc_srv1.txt" and "eqlog_Abc_srv1.old.txt" both give n=Abc and s=srv1.
    /// </summary>
    [GeneratedRegex(@"^eqlog_(?<n>[A-Za-z]+)_(?<s>[A-Za-z0-9]+)\..+$")]
    private static partial Regex FileRx();
}
