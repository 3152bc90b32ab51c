using BelleTia.Engine.Model;
using BelleTia.Engine.Parsing;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// Damage split between a trio's members (<see cref="DamageSplit"/>) — the
/// "who did what" counterpart to <see cref="ClassSpells"/> (which attributes
/// the buffs/debuffs other classes cast ON you).
///
/// Inside your OWN kill group (crawl or field hunt) every chant/spell you
/// dealt damage with is one a member of your trio cast, so <c>damage_from:</c>
/// attribution (<c>spellClasses</c>) names who. Pet melee and melee (including
/// melee skills) are kept in their own bands; damage no trio member can cast
/// goes to Other.
/// </summary>
public static class ClassDamage
{
    public static DamageSplit Of(
        IEnumerable<Visit> crawls, IReadOnlyList<string> trio,
        IReadOnlyDictionary<string, int> spellClasses)
    {
        // Every trio member starts at zero so a member with no damage still appears in the split;
        // a repeated abbreviation in the trio throws here.
        var spells = trio.ToDictionary(c => c, _ => 0.0);
        long pet = 0, melee = 0, other = 0, total = 0;
        foreach (var c in crawls)
        {
            // Total comes from each crawl's own total, not from adding the bands below, so the
            // bands need not sum to it.
            total += c.Damage.Total;
            foreach (var (ability, dmg) in c.Damage.ByAbility)
            {
                // Checked before the melee test so pet melee never lands in the melee band.
                if (ability == "pet melee") { pet += dmg; continue; }
                if (ability == "melee" || LineParser.MeleeSkills.Contains(ability))
                { melee += dmg; continue; }
                // "from others" with the caster's class: the trio members
                // whose class can cast this chant share it (exact when one
                // does); unknown spell → not anyone's.
                var casters = spellClasses != null
                    && spellClasses.TryGetValue(ability, out var mask)
                    ? trio.Where(c =>
                        {
                            var i = Index(c);
                            // Bit i of the mask stands for the class at index i of ClassNames.All;
                            // an abbreviation not in that list gets -1 and matches no bit.
                            return i >= 0 && (mask & (1 << i)) != 0;
                        }).ToList()
                    : new List<string>();
                if (casters.Count == 0) { other += dmg; continue; }
                // Split evenly between eligible members: 300 damage with two possible casters
                // gives 150 each, so shares can be fractional.
                foreach (var member in casters) spells[member] += (double)dmg / casters.Count;
            }
        }
        return new DamageSplit(spells, pet, melee, other, total);
    }

    private static int Index(string abbrev)
    {
        for (var i = 0; i < ClassNames.All.Count; i++)
            if (ClassNames.All[i].Abbrev == abbrev) return i;
        return -1;
    }
}
