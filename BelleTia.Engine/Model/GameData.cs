using System.Text.RegularExpressions;
using BelleTia.Engine.Parsing;

namespace BelleTia.Engine.Model;

/// <summary>One reincarnation passive: its name, its ability line and its description.</summary>
public sealed record Passive(string Name, string Ability, string Description);

public static class GameData
{
    /// <summary>The class, race and Completionist reincarnation passives from dbstr_us.txt, keyed by class abbreviation, race name or "Completionist".</summary>
    public static Dictionary<string, Passive> LoadReincarnationPassives(string installDir)
    {
        var result = new Dictionary<string, Passive>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(installDir, "dbstr_us.txt");
        if (!File.Exists(path)) return result;

        // Rows are "id^category^text…" with ids 26000–26299: category 1 is the name, 2 the ability line, 4 the description.
        var names = new Dictionary<int, string>();
        var abilities = new Dictionary<int, string>();
        var descs = new Dictionary<int, string>();
        // ReadWrite sharing lets the file open while another process holds it for writing.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var sr = new StreamReader(fs))
        {
            while (sr.ReadLine() is { } line)
            {
                // A cheap filter before splitting: a five-digit id starting "26" and a '^' at
                // index 5. The length check keeps this indexing in range.
                if (line.Length < 8 || line[0] != '2' || line[1] != '6' || line[5] != '^') continue;
                var f = line.Split('^');
                if (f.Length < 3 || !int.TryParse(f[0], out var id) || id is < 26000 or >= 26300) continue;
                // Other categories are ignored; a repeated id and category keeps the last row.
                switch (f[1])
                {
                    case "1": names[id] = f[2]; break;
                    case "2": abilities[id] = f[2]; break;
                    case "4": descs[id] = f[2]; break;
                }
            }

            // Class passives are keyed by the class's abbreviation, race passives by the race's name; other names are skipped.
            foreach (var (id, raw) in names)
            {
                string key;
                // 21 and 20 are the lengths of the "Class Reincarnation: " and "Race
                // Reincarnation: " prefixes. A key produced twice keeps the last id enumerated.
                if (raw.StartsWith("Class Reincarnation: ")) key = ClassNames.Abbrev(raw[21..]);
                else if (raw.StartsWith("Race Reincarnation: ")) key = raw[20..];
                else if (raw == "Reincarnation: Completionist") key = "Completionist";
                else continue;
                // A name with no ability or description row still gets an entry, with empty text.
                result[key] = new(raw, abilities.GetValueOrDefault(id, ""), PassiveText(descs.GetValueOrDefault(id, "")));
            }
        }
        return result;
    }

    /// <summary>A passive's text as plain prose: line breaks, colour codes and #-placeholder figures removed, and "This passive ability (will) increase…" turned into "Increases…".</summary>
    public static string PassiveText(string raw)
    {
        var s = raw.Replace("<br>", " ");
        s = Regex.Replace(s, @"<c [^>]*>|</c>", "");
        // Order matters: "by #N" and "an additional #N points" go before the bare-figure pass,
        // which would leave a dangling "by" or "an additional".
        s = Regex.Replace(s, @"\s+by #\d+(%| units| points)?", "");
        s = Regex.Replace(s, @"\ban additional #\d+ points\b", "additional points");
        s = Regex.Replace(s, @"\s*#\d+(%| units| points)?", "");
        s = Regex.Replace(s, @"\s{2,}", " ").Trim();
        var m = Regex.Match(s, @"^This passive ability (will )?(\w)(\w*)");
        // "This passive ability will increase X" becomes "Increases X"; "This passive ability
        // grants X" becomes "Grants X".
        if (m.Success) s = char.ToUpperInvariant(m.Groups[2].Value[0]) + m.Groups[3].Value + (m.Groups[1].Success ? "s" : "") + s[m.Length..];
        return s;
    }

    /// <summary>Which classes can have each spell, from spells_us.txt: one bit per class, set where that class's level column is between 1 and 254; spell names have their rank stripped.</summary>
    public static Dictionary<string, int> LoadSpellClasses(string installDir)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(installDir, "spells_us.txt");
        if (!File.Exists(path)) return result;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs);
        while (sr.ReadLine() is { } line)
        {
            var f = line.Split('^');
            // The 16 class level columns run from 36 to 51, column 36+i setting bit i.
            if (f.Length < 52) continue;
            var bits = 0;
            for (int i = 0; i < 16; i++) if (int.TryParse(f[36 + i], out var lvl) && lvl is > 0 and < 255) bits |= 1 << i;
            // Ranks that strip to one name merge by OR, so bits 0b001 and 0b100 give 0b101.
            if (bits != 0) result[LineParser.StripRank(f[1])] = result.GetValueOrDefault(LineParser.StripRank(f[1])) | bits;
        }
        return result;
    }

    /// <summary>The game's install directory, given its logs folder: the folder's parent.</summary>
    public static string? InstallDirFromLogs(string logsDir)
        => Directory.GetParent(logsDir)?.FullName;
}
