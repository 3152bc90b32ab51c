/*
 * Tests how the game's log folder is read. ClientDebugLog turns the client's debug file into a
 * start time and per-character entries, which LogOffCheck uses to decide whether a character's log
 * is off. LogDiscovery groups eqlog files by character, and LogScrubber rewrites one character's
 * lines for sharing. Each test writes into its own scratch folder from Logs.Folder, with lines
 * stamped by Logs.At.
 */
using BelleTia.Engine.IO;
using BelleTia.Engine.Live;

namespace BelleTia.Engine.Tests;

public class LogFileTests
{
    static readonly DateTime T = new(2026, 12, 3, 20, 0, 0);

    [Fact]
    public void The_log_is_off_when_the_client_loaded_the_character_and_its_log_says_nothing_since()
    {
        var dir = Logs.Folder();
        // The client starts at T, names the server at 20s, loads Kestrel at 30s and finishes at
        // 40s.
        File.WriteAllLines(Path.Combine(dir, ClientDebugLog.FileName), Logs.At(T,
            (0, "0: Starting EverQuest"),
            (20, "0: WorldRPServer message: server name oggok"),
            (30, "0: Received MSG_EQ_ADDPLAYER, Player = Kestrel, zone = East Commonlands"),
            (40, "0: Initialization complete.")));
        var client = new ClientDebugLog(Path.Combine(dir, ClientDebugLog.FileName)).Read();
        // The lookup uses a lowercase name and a capitalised server against "Kestrel" and "oggok"
        // in the file, so the match ignores case.
        var entry = client!.EntryOf("kestrel", "Oggok")!;
        // Started comes from the "Starting" line, At from the ADDPLAYER line and Loaded from
        // "Initialization complete".
        Assert.Equal((T, T.AddSeconds(30), T.AddSeconds(40)), (client.Started, entry.At, entry.Loaded));

        // Three minutes on, with the character's log last written an hour before the load, the log
        // counts as off.
        Assert.True(LogOffCheck.IsOff(T.AddMinutes(3), T, client, "Kestrel", "oggok", T.AddHours(-1)));
        Assert.False(LogOffCheck.IsOff(T.AddMinutes(3), T, client, "Kestrel", "oggok", T.AddSeconds(50)));  // the log wrote since
        // 90 seconds after start is only 50 seconds after the load at 40s, so the minute is
        // counted from the load, not from the client start.
        Assert.False(LogOffCheck.IsOff(T.AddSeconds(90), T, client, "Kestrel", "oggok", null));             // still inside the minute
        Assert.False(LogOffCheck.IsOff(T.AddMinutes(3), T, client, "Kestrel", "other", null));              // another server's character
        // The expected client start is two minutes later than this file's start, so this entry
        // belongs to an older run and is ignored.
        Assert.False(LogOffCheck.IsOff(T.AddMinutes(3), T.AddMinutes(2), client, "Kestrel", "oggok", null)); // an older client run
        // A missing file reads as null rather than throwing.
        Assert.Null(new ClientDebugLog(Path.Combine(dir, "missing.txt")).Read());
    }

    [Fact]
    public void Discovery_lists_each_character_with_its_files_oldest_first_and_the_newest_played_first()
    {
        var dir = Logs.Folder();
        void Write(string name, DateTime start, DateTime written)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllLines(path, Logs.At(start, (0, "You have entered East Commonlands.")));
            // The write time is set apart from the first line's time; here both agree, so the
            // ordering below holds either way.
            File.SetLastWriteTime(path, written);
        }
        Write("eqlog_Kestrel_oggok.txt", T, T);
        Write("eqlog_Kestrel_oggok.2025-old", T.AddDays(-30), T.AddDays(-30));
        Write("eqlog_Kestrel_oggok.archive", T.AddDays(-60), T.AddDays(-60));
        Write("eqlog_Grimsby_oggok.txt", T.AddDays(-2), T.AddDays(-2));
        Write("eqlog_Orlith_bristle.2024", T.AddDays(-400), T.AddDays(-400));   // no live log, still listed
        // This file has no stamped line and the next has no eqlog name, and neither shows up in
        // the results.
        File.WriteAllText(Path.Combine(dir, "eqlog_Empty_oggok.old"), "not a log line\n");
        File.WriteAllText(Path.Combine(dir, "dbg.txt"), "");

        var found = LogDiscovery.FindCharacters(dir);
        // Characters are ordered by their newest file: Kestrel at T, Grimsby two days back, Orlith
        // 400 days back.
        Assert.Equal(["Kestrel_oggok", "Grimsby_oggok", "Orlith_bristle"], found.Select(c => c.Key));
        Assert.Equal(["eqlog_Kestrel_oggok.archive", "eqlog_Kestrel_oggok.2025-old", "eqlog_Kestrel_oggok.txt"],
            found[0].Files.Select(Path.GetFileName));
        // The server is the part after the underscore, and LivePath is the .txt file.
        Assert.Equal((Path.Combine(dir, "eqlog_Kestrel_oggok.txt"), "oggok"), (found[0].LivePath, found[0].Server));
        // Orlith has only a .2024 file, so its LivePath names a .txt that does not exist.
        Assert.False(File.Exists(found[2].LivePath));
    }

    [Fact]
    public void The_scrubber_keeps_the_events_drops_the_guild_tag_and_renames_others()
    {
        var output = new StringWriter();
        var kept = LogScrubber.Scrub("Kestrel", Logs.At(T,
            (0, "[34 NEC/MAG/ENC] Kestrel (Froglok) <The Guild>"),
            (1, "Grimsby has asked you to join the instance: Harvest 7 (Challenging)."),
            (2, "Somebody said something nobody tracks."),
            (3, "A lost soul has been slain by Grimsby!"),
            (4, "You have slain a lost soul!")), output);

        var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // The count Scrub returns equals the lines it wrote.
        Assert.Equal(kept, lines.Length);
        Assert.EndsWith("] [34 NEC/MAG/ENC] Kestrel (Froglok)", lines[0]);
        // No output line keeps Grimsby, the guild tag or the untracked chat.
        Assert.DoesNotContain(lines, l => l.Contains("Grimsby") || l.Contains("Guild") || l.Contains("nobody"));
        Assert.Contains(lines, l => l.EndsWith("slain by Groupmate!"));
        // The player's own kill passes through unchanged and is the last line.
        Assert.EndsWith("You have slain a lost soul!", lines[^1]);
    }
}
