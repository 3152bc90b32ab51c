namespace BelleTia.Engine.Model;

/// <summary>Zone level gates: the lowest level a zone opens at, matched by name prefix with a leading "The " ignored; zones not listed are open from level 1.</summary>
public static class ZoneGates
{
    public static int MinLevel(string zoneOrPlace)
    {
        // Only an exact "The " is stripped, though the prefix match ignores case: "The plane of
        // hate" gives 46.
        var z = zoneOrPlace.StartsWith("The ", StringComparison.Ordinal) ? zoneOrPlace[4..] : zoneOrPlace;
        // The first matching prefix wins.
        foreach (var (prefix, level) in Gates)
            if (z.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return level;
        return 1;
    }

    private static readonly (string, int)[] Gates =
        [("Plane of Hate", 46), ("Plane of Fear", 46), ("Plane of Sky", 46)];

    public static bool Open(string zoneOrPlace, int level) => level >= MinLevel(zoneOrPlace);
}
