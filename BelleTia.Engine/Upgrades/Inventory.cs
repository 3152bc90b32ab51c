using System.Text.RegularExpressions;

namespace BelleTia.Engine.Upgrades;

/// <summary>One item from the inventory export: its name, tier, place and how many
/// identical rows named it there.</summary>
public sealed record GearItem(string Name, int Tier, string Place, int Count);

public static partial class InventoryExport
{
    public static string PathFor(string logsDir, string name, string server)
    {
        // the export sits beside the logs folder as "{character}_{server}-Inventory.txt".
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(logsDir)) ?? logsDir;
        return Path.Combine(parent, $"{name}_{server}-Inventory.txt");
    }

    public static List<GearItem> ReadGear(string path) => ParseGear(File.ReadLines(path));

    /// <summary>Counts identical rows per name, tier and place; the same item in two places stays
    /// two entries. Rows without a tier are kept only when equipped.</summary>
    public static List<GearItem> ParseGear(IEnumerable<string> lines)
    {
        // header line, then location TAB name TAB ...
        var counts = new Dictionary<(string, int, string), int>();
        foreach (var line in lines.Skip(1))
        {
            var cols = line.Split('\t');
            if (cols.Length < 2 || cols[1].Length == 0) continue;
            var where = cols[0].Trim();
            // Augmentation and Personal-Depot rows are never counted.
            if (where is "Augmentation" or "Personal-Depot") continue;
            string name;
            int tier;
            var tiered = TierRx().Match(cols[1]);
            // A name ending in " +N" with one or two digits is tiered, so "Sword +12" gives name
            // "Sword" and tier 12. Untiered rows count only when equipped, with tier 0.
            if (tiered.Success) { name = tiered.Groups["name"].Value; tier = int.Parse(tiered.Groups["tier"].Value); }
            else if (where == "Equipment") { name = cols[1].Trim(); tier = 0; }
            else continue;
            // The key uses the place label, so every location that maps to the same label adds to
            // one count.
            var k = (name, tier, Place(where));
            counts[k] = counts.GetValueOrDefault(k) + 1;
        }
        return counts.Select(kv => new GearItem(kv.Key.Item1, kv.Key.Item2, kv.Key.Item3, kv.Value))
                     .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenByDescending(x => x.Tier).ToList();
    }

    /// <summary>Maps an export location to one label per place.</summary>
    public static string Place(string location)
    {
        if (location.StartsWith("General", StringComparison.Ordinal)) return "Bags";
        if (location.StartsWith("Bank", StringComparison.Ordinal)) return "Bank";
        if (location.StartsWith("Hoard", StringComparison.Ordinal)) return "Hoard";
        return location is "Equipment" or "Activated" ? location : "Worn";
    }

    [GeneratedRegex(@"^(?<name>.+?) \+(?<tier>\d{1,2})$", RegexOptions.CultureInvariant)]
    private static partial Regex TierRx();
}
