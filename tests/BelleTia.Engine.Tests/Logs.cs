using System.Globalization;

namespace BelleTia.Engine.Tests;

/// <summary>Writes game log lines and hands out a scratch folder per test.</summary>
static class Logs
{
    /// <summary>
    /// The day is padded to two places, so single-digit days get a leading space as in the game's
    /// stamps. The invariant culture keeps English names and colon separators on any machine.
    /// </summary>
    public static string Line(DateTime t, string body) =>
        string.Create(CultureInfo.InvariantCulture, $"[{t:ddd} {t:MMM} {t.Day,2} {t:HH:mm:ss} {t:yyyy}] {body}");

    /// <summary>Lines given as (seconds after <paramref name="start"/>, body).</summary>
    public static IEnumerable<string> At(DateTime start, params (double Seconds, string Body)[] lines) =>
        lines.Select(l => Line(start.AddSeconds(l.Seconds), l.Body));

    /// <summary>A crawl of <paramref name="minutes"/> with a kill every <paramref name="killEvery"/>
    /// seconds worth <paramref name="xp"/>%, the <paramref name="extra"/> lines after the kills, the
    /// completion, and the way out to the open world.</summary>
    public static IEnumerable<string> Run(DateTime start, string instance, int minutes, int killEvery, double xp,
        params string[] extra)
    {
        // The instance is created at 0 seconds and entered at 5, so kill times count from 5.
        var lines = new List<(double, string)> { (0, $"Player Kestrel creating instance {instance} 1."), (5, $"You have entered {instance}.") };
        // The first kill comes one interval after entering, and kills stop short of the end. For
        // example, 40 minutes at 120 seconds gives kills at 125, 245 and on up to 2285: 19 kills.
        for (int s = 5 + killEvery; s < minutes * 60; s += killEvery)
        {
            lines.Add((s, "You have slain a lost soul!"));
            // Formatted with the invariant culture, so the percent always has a dot decimal.
            lines.Add((s, $"You gain experience! ({xp.ToString(CultureInfo.InvariantCulture)}%)"));
        }
        // Extra lines are stamped at the last second of the crawl, just before the completion one
        // second later.
        lines.AddRange(extra.Select(e => ((double)minutes * 60, e)));
        lines.Add((minutes * 60 + 1, "You have completed the Dungeon Crawl!"));
        lines.Add((minutes * 60 + 60, "You have entered East Commonlands."));
        // At takes an array, so the list is spread into one.
        return At(start, [.. lines]);
    }

    /// <summary>The lines of a race and a trio reincarnating together.</summary>
    public static IEnumerable<string> Reincarnate(DateTime at, string race, params string[] classes) =>
        At(at, [.. classes.Prepend(race).Select((n, i) => (0.0, $"You have gained the ability \"{(i == 0 ? "Race" : "Class")} Reincarnation: {n}\""))]);

    /// A life as WAR/CLR/WIZ, then a Froglok NEC/MAG/ENC relevel to the cap of 10 at a kill every two
    /// minutes, then a Kerran WAR/CLR/WIZ relevel at a kill every three, /who'd only in its second crawl.
    public static IEnumerable<string> Relevels(DateTime t) =>
        At(t, (0, "[10 WAR/CLR/WIZ] Kestrel (Human)"))
        .Concat(Reincarnate(t.AddMinutes(1), "Froglok", "Necromancer", "Magician", "Enchanter"))
        .Concat(At(t.AddMinutes(2), (0, "[1 NEC/MAG/ENC] Kestrel (Froglok)")))
        .Concat(Run(t.AddMinutes(5), "Harvest 7 (Challenging)", 40, 120, 5,
            [.. Enumerable.Range(2, 9).Select(l => $"You have gained a level! Welcome to level {l}!")]))
        .Concat(Reincarnate(t.AddHours(2), "Kerran", "Warrior", "Cleric", "Wizard"))
        .Concat(Run(t.AddHours(2).AddMinutes(5), "Harvest 7 (Challenging)", 40, 180, 5))
        .Concat(Run(t.AddHours(3), "Harvest 7 (Challenging)", 10, 120, 5, "[2 WAR/CLR/WIZ] Kestrel (Kerran)"));

    public static string Folder()
    {
        // A new GUID folder per call keeps tests from seeing each other's files.
        var dir = Path.Combine(Path.GetTempPath(), "belletia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A first crawl: /who at 34, a D7 Harvest crawl with one kill, a mote, a chest,
    /// a level and the completion, then an open-world kill and an offering.</summary>
    public static IEnumerable<string> Crawl(DateTime start) => At(start,
        (0, "[34 NEC/MAG/ENC] Kestrel (Froglok) <The Guild>"),
        (5, "Player Kestrel creating instance Harvest 7 (Challenging) 48211."),
        (10, "You have entered Harvest 7 (Challenging)."),
        (60, "You begin casting Burst of Flame III."),
        (62, "You hit a lost soul for 540 points of fire damage by Burst of Flame III. (Critical)"),
        (90, "A lost soul hits YOU for 57 points of damage."),
        (120, "You have slain a lost soul!"),
        (120, "You gain experience! (1.234%)"),
        (125, "--You have looted a Mote of Greater Potential from a lost soul's corpse.--"),
        (1200, "You looted 3 Fragments of Major Potential from Reward Chest."),
        (1230, "You have gained a level! Welcome to level 35!"),
        (1260, "You have completed the Dungeon Crawl!"),
        (1500, "You have entered East Commonlands."),
        (1800, "You have slain a lost soul!"),
        (1800, "You gain party experience! (2.5%)"),
        (1860, "You offered 10 Motes of Major Potential to Forgemaster Vell."));
}
