using System.Text.RegularExpressions;
using BelleTia.Engine.Parsing;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.IO;

/// <summary>
/// Produces an anonymized copy of an EverQuest log. It writes one line per event the engine keeps,
/// and preserves each line's shape, while the parts that name the player or other groupmates are
/// swapped for generic placeholders.
/// </summary>
/// <remarks>
/// Drives the real <see cref="PathfinderEngine"/> over the log, so it only scrubs what that parser
/// recognizes. On the player's own <c>/who</c> line the bracketed guild tag is removed. On an
/// instance invite the inviter's name becomes <c>Groupmate</c>. On a kill that was not made by you,
/// the killer's name becomes <c>Groupmate</c>. Every other kept line is written unchanged.
/// </remarks>
public static partial class LogScrubber
{
    /// <summary>
    /// Reads <paramref name="rawLines"/>, writes the anonymized copy of every event the engine kept
    /// (in order) to <paramref name="output"/>, and returns that count.
    /// </summary>
    /// <param name="character">The character whose log this is.</param>
    /// <param name="rawLines">The unscrubbed log lines, in file order.</param>
    /// <param name="output">Where the anonymized events go, one per line.</param>
    public static int Scrub(string character, IEnumerable<string> rawLines, TextWriter output)
    {
        int kept = 0;
        // The tracker's own output is not wanted here, so it goes to a sink that adds nothing;
        // only the per-event callback below produces output.
        var engine = new PathfinderEngine(character, new TrackerOptions(), new NullSink(), null);
        engine.EventLine = (raw, e) =>
        {
            output.WriteLine(Anonymize(raw, e, engine.State));
            kept++;
        };
        // Lines are fed in file order, so events are written in the same order; lines the engine
        // does not keep write nothing and are not counted.
        foreach (string line in rawLines) engine.ProcessLine(line);
        return kept;
    }

    /// <summary>
    /// The line, with the event's names swapped for placeholders (see the class doc for exactly
    /// which names and when).
    /// </summary>
    private static string Anonymize(string raw, LogEvent e, EngineState s) => e switch
    {
        // The guild tag in brackets after the player's own name identifies the player, so it is dropped.
        WhoSelf => GuildRx().Replace(raw, ""),
        InstanceInvite inv => raw.Replace(inv.Inviter + " has asked", "Groupmate has asked"),
        MobSlain ms when !ms.ByYou && ms.Killer != null =>
            raw.Replace("slain by " + ms.Killer + "!", "slain by Groupmate!"),
        _ => raw,
    };

    /// <summary>
    /// Matches a space followed by an angle-bracketed span, so "Name &lt;Some Guild&gt;" becomes
    /// "Name". Every such span on the line is removed, not just the first.
    /// </summary>
    [GeneratedRegex(@" <[^>]+>")]
    private static partial Regex GuildRx();

    private sealed class NullSink : ITrackerSink;
}
