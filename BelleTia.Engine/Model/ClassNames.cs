/*
 * Holds the fixed class table and race list, and when the type first loads it builds a
 * case-insensitive map from class names and abbreviations to abbreviations. Abbrev, Info and both
 * TrioKey overloads resolve through that map, so "Cleric", "clr" and " CLR " all give "CLR". Race
 * checks use a separate case-insensitive set built from Races plus "Vah Shir".
 */
namespace BelleTia.Engine.Model;

/// <summary>A playable class: its abbreviation, full name, roles and a short note.</summary>
public sealed record ClassInfo(string Abbrev, string Name, ClassTrait Traits, string Note);

/// <summary>Class and race names: the classes with their abbreviations, the races, and lookups between names and abbreviations.</summary>
public static class ClassNames
{
    /// <summary>
    /// The static constructor maps each entry's Name and Abbrev into ToAbbrev, so a class added
    /// here can be looked up by either.
    /// </summary>
    public static readonly IReadOnlyList<ClassInfo> All =
    [
        new("WAR", "Warrior", ClassTrait.Tank | ClassTrait.Melee, "Tank; no ranged, pet or charm carry."),
        new("CLR", "Cleric", ClassTrait.Heal | ClassTrait.Nuke, "Best heals; undead nukes."),
        new("PAL", "Paladin", ClassTrait.Tank | ClassTrait.Melee | ClassTrait.Heal, "Tank with heals; undead nukes."),
        new("RNG", "Ranger", ClassTrait.Melee | ClassTrait.Ranged, "Bow carry (Ranged stance)."),
        new("SHD", "Shadow Knight", ClassTrait.Tank | ClassTrait.Melee | ClassTrait.Pet | ClassTrait.Lifetap, "Tank with lifetaps."),
        new("DRU", "Druid", ClassTrait.Charm | ClassTrait.Heal | ClassTrait.Nuke, "Heals, nukes, DoTs."),
        new("MNK", "Monk", ClassTrait.Melee, "Melee DPS; feign death."),
        new("BRD", "Bard", ClassTrait.Charm | ClassTrait.Songs, "Songs; DDD from 43 (nerfed 11-10)."),
        new("ROG", "Rogue", ClassTrait.Melee, "Backstab DPS."),
        new("SHM", "Shaman", ClassTrait.Heal | ClassTrait.Slow, "Heals, slow, buffs, canni."),
        new("NEC", "Necromancer", ClassTrait.Pet | ClassTrait.Charm | ClassTrait.Lifetap, "Pet, DoTs, lifetaps."),
        new("WIZ", "Wizard", ClassTrait.Nuke, "Burst nukes."),
        new("MAG", "Magician", ClassTrait.Pet | ClassTrait.Nuke, "Strong pet and nukes."),
        new("ENC", "Enchanter", ClassTrait.Charm, "Charm carry, mez, haste."),
        new("BST", "Beastlord", ClassTrait.Melee | ClassTrait.Pet | ClassTrait.Slow, "Pet (warder) and melee."),
        new("BER", "Berserker", ClassTrait.Melee, "Melee DPS."),
    ];

    public static readonly IReadOnlyList<string> Races =
    [
        "Human", "Barbarian", "Erudite", "Wood Elf", "High Elf", "Dark Elf", "Half Elf", "Dwarf",
        "Troll", "Ogre", "Halfling", "Gnome", "Iksar", "Kerran", "Froglok", "Half Dark Elf",
    ];

    public const int MaxPassiveRank = 3;

    /// <summary>
    /// Seeded with an extra spelling only; field initializers run in textual order before the
    /// static constructor body, so this map and All both exist when the constructor's loop runs.
    /// </summary>
    private static readonly Dictionary<string, string> ToAbbrev = new(StringComparer.OrdinalIgnoreCase) { ["Shadowknight"] = "SHD" };

    /// <summary>The classes whose carry is a pet, bow or charm, and how it reads.</summary>
    public static readonly IReadOnlyDictionary<string, string> Carries = new Dictionary<string, string>
    {
        ["MAG"] = "MAG pet",
        ["NEC"] = "NEC pet",
        ["BST"] = "BST warder",
        ["RNG"] = "RNG bow",
        ["ENC"] = "ENC charm",
    };

    /// <summary>
    /// Races is declared above, so it is already set when this initializer runs.
    /// </summary>
    private static readonly HashSet<string> PlayableRaces = new(Races.Append("Vah Shir"), StringComparer.OrdinalIgnoreCase);

    static ClassNames()
    {
        foreach (var c in All)
        {
            // Name keys come from All, so "shadow knight" resolves through the ignore-case
            // comparer just like the seeded "Shadowknight".
            ToAbbrev[c.Name] = c.Abbrev;
            // Mapping each abbreviation to itself makes "shd" come back as the canonical "SHD"
            // rather than passing through the fallback.
            ToAbbrev[c.Abbrev] = c.Abbrev;
        }
    }

    /// <summary>
    /// Matches exactly and case-sensitively, so pass an abbreviation already resolved by Abbrev;
    /// "clr" gives false.
    /// </summary>
    public static bool IsHealer(string abbrev) => abbrev is "CLR" or "DRU" or "SHM" or "PAL";

    /// <summary>A class's abbreviation from its name or abbreviation; unknown names come back trimmed and upper-cased.</summary>
    public static string Abbrev(string name) => ToAbbrev.GetValueOrDefault(name.Trim(), name.Trim().ToUpperInvariant());

    /// <summary>
    /// Unknown input resolves to its own upper-cased text, which matches no Abbrev, so the result
    /// is null; for example, "bard" resolves to "BRD" and returns the Bard entry.
    /// </summary>
    public static ClassInfo? Info(string abbrevOrName) => All.FirstOrDefault(c => c.Abbrev == Abbrev(abbrevOrName));

    /// <summary>
    /// Trims, then matches ignoring case.
    /// </summary>
    public static bool IsPlayableRace(string race) => PlayableRaces.Contains(race.Trim());

    /// <summary>A group's classes as one key: abbreviations, sorted, joined by '/'.</summary>
    public static string TrioKey(IEnumerable<string> classes) => string.Join("/", classes.Select(Abbrev).Order(StringComparer.Ordinal));

    /// <summary>
    /// Empty pieces are dropped before resolving, so "enc//Cleric/war" becomes CLR, ENC and WAR,
    /// which sort to "CLR/ENC/WAR".
    /// </summary>
    public static string TrioKey(string trio) => TrioKey(trio.Split('/', StringSplitOptions.RemoveEmptyEntries));
}
