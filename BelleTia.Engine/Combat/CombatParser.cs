using System.Globalization;
using System.Text.RegularExpressions;

using BelleTia.Engine.Parsing;

namespace BelleTia.Engine.Combat;

// COMBAT line grammar, from the log's own language table (ParserRegex.txt):
//   swingdamage   "X slices Y for N points of damage. (...)"
//   spelldamage   "X hits Y for N points of magic damage by SPELL."
//   healdamage    "X healed Y [over time] for N (M) hit points by SPELL."
//   otherdamage   "Y has taken N damage from SPELL by X."
//   swingmiss     "X tries to BARD on Y, but MISS!"
//   swingblock    "X tries to BARD on Y, but Y BLOCKS!"  (etc.: dodges, ripostes, parries)
// Item click-cast attribution:  "SPELL hits Y ... by Item: ITEM." Same family.
//
// Combat lines are not entities; they are parsed into these records and grouped per fight,
// never related into a graph.

public static partial class CombatParser
{
    // Cheap substring rejects run before any regex.
    private const StringComparison O = StringComparison.Ordinal;

    public static LogEvent? Parse(in LogLine line)
    {
        string b = line.Body;

        // Cheap reject before any regex: bodies under 20 characters or containing ", '" never
        // reach a pattern.
        if (b.Length < 20 || b.Contains(", '", O)) return null;

        if (b.Contains(" points of ", O))
        {
            // A spell line puts a school word between "points of" and "damage", so it never
            // contains " points of damage" and only this branch takes it.
            if (b.Contains(" damage by ", O))
            {
                Match m = SpellRx().Match(b);
                if (!m.Success) return null;

                string actor = LineParser.NormalizeMob(m.Groups["a"].Value);
                string target = m.Groups["t"].Value;
                string school = LineParser.StripRank(m.Groups["s"].Value);

                // Only a lowercase or uppercase "you" routes to SpellHitYou. That record has no
                // crit flag, so tags on such lines are dropped.
                return target is "you" or "YOU"
                    ? new SpellHitYou(line.Time, actor, Int(m), school)
                    : new OtherDamage(line.Time, actor, LineParser.NormalizeMob(target), Int(m), school, Crit(m));
            }

            if (b.Contains(" points of damage", O))
            {
                Match m = MeleeRx().Match(b);
                if (!m.Success) return null;

                return new OtherDamage(
                    line.Time, LineParser.NormalizeMob(m.Groups["a"].Value), LineParser.NormalizeMob(m.Groups["t"].Value),
                    Int(m), LineParser.MeleeSkill(m.Groups["v"].Value), Crit(m)
                );
            }

            return null;
        }

        // SwingRx has no end anchor, so anything after the defence word is ignored.
        if (b.Contains(", but ", O))
        {
            Match m = SwingRx().Match(b);
            return m.Success
                ? new Swing(line.Time, LineParser.NormalizeMob(m.Groups["a"].Value), LineParser.NormalizeMob(m.Groups["t"].Value))
                : null;
        }

        // The defender's own resist: "X resisted your FLUTTERING HARM!" and "X resisted your Spell1!".
        // Nothing landed, so it is emitted as a Swing: an attempt by the caster on the defender.
        if (b.EndsWith('!') && b.Contains(" resist", O))
        {
            // Only "your" or a single capitalised word ending in 's is accepted as the caster.
            // Anything else falls through to YouResistRx.
            Match m = ResistedRx().Match(b);
            if (m.Success)
                return new Swing(line.Time, m.Groups["a"].Value == "your" ? "You" : m.Groups["a"].Value,
                                 LineParser.NormalizeMob(m.Groups["t"].Value));

            m = YouResistRx().Match(b);
            // The defender is written as "YOU", matching the uppercase form the spell branch also
            // routes.
            return m.Success ? new Swing(line.Time, LineParser.NormalizeMob(m.Groups["a"].Value), "YOU") : null;
        }

        if (b.Contains(" healed ", O))
        {
            Match m = HealRx().Match(b);
            if (!m.Success) return null;

            string actor = LineParser.NormalizeMob(m.Groups["a"].Value);
            string target = m.Groups["t"].Value;
            // Reflexive targets credit the healer, so a self-heal never creates a combatant named
            // "himself".
            if (target is "himself" or "herself" or "itself" or "yourself") target = actor;

            return new HealLanded(line.Time, actor, target, Int(m), LineParser.StripRank(m.Groups["s"].Value));
        }

        if (b.Contains(" has taken ", O))
        {
            // On a failed match this falls through to return null. The actor is not normalised and
            // must be one capitalised word.
            Match m = OtherDotRx().Match(b);
            if (m.Success)
                return new OtherDamage(
                    line.Time, m.Groups["a"].Value, LineParser.NormalizeMob(m.Groups["t"].Value),
                    Int(m), LineParser.StripRank(m.Groups["s"].Value), Crit(m)
                );
        }

        return null;
    }

    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// The pattern yields only digits, but a value above int.MaxValue still throws
    /// OverflowException.
    /// </summary>
    private static int Int(Match m) => int.Parse(m.Groups["n"].ValueSpan, NumberStyles.Integer, CI);
    /// <summary>
    /// Ordinal and case-sensitive: any tag containing "Critical" counts, e.g. "(Lucky Critical)".
    /// </summary>
    private static bool Crit(Match m) { foreach (Capture c in m.Groups["tag"].Captures) if (c.Value.Contains("Critical", O)) return true; return false; }

    // Melee hits: "{v}(s)" for the regular verbs, "backstabs" and "reaves" likewise ("X backstabs Y for
    // N points of damage"), and "frenzies" takes "on" before the target ("X frenzies on Y for N points
    // of damage"). Trailing "(...)" tags such as Critical are captured for Crit.
    [GeneratedRegex(@"^(?<a>.+?) (?<v>hits?|punch(?:es)?|bash(?:es)?|bites?|cleaves?|slash(?:es)?|kicks?|strikes?|claws?|crush(?:es)?|pierces?|slices?|backstabs?|frenzies(?= on)|reaves?|shoots?|smites?|smash(?:es)?|mauls?|gores?|stings?|slams?|rends?)(?:(?<=frenzies) on)? (?<t>.+?) for (?<n>\d+) points of damage\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex MeleeRx();
    [GeneratedRegex(@"^(?<a>.+?) hits? (?<t>.+?) for (?<n>\d+) points of [a-z]+ damage by (?<s>.+?)\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex SpellRx();
    /// <summary>
    /// The bracketed second number is matched and discarded: "for 500 (1200) hit points" gives 500.
    /// </summary>
    [GeneratedRegex(@"^(?<a>.+?) healed (?<t>.+?)(?: over time)? for (?<n>\d+)(?: \(\d+\))? hit points by (?<s>.+?)\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex HealRx();
    [GeneratedRegex(@"^(?<t>.+?) has taken (?<n>\d+) damage from (?<s>.+?) by (?<a>[A-Z][a-z]+)\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex OtherDotRx();
    // Misses and defences: "X tries to VERB [on] Y, but miss..." or "X tries to VERB [on] Y, but Y
    // dodges/parries/ripostes/blocks!". The swinger is the actor, the defender the target.
    [GeneratedRegex(@"^(?<a>.+?) tr(?:y|ies) to [a-z]+ (?:on )?(?<t>.+?), but (?:miss|.+ (?:dodges?|parr(?:y|ies)|ripostes?|blocks?)!)", RegexOptions.CultureInvariant)]
    private static partial Regex SwingRx();
    /// <summary>
    /// The two branches share the group name "a". The literal "your" is mapped to "You" by the
    /// caller.
    /// </summary>
    [GeneratedRegex(@"^(?<t>.+?) resisted (?:(?<a>your)|(?<a>[A-Z][a-z]+)'s) .+!$", RegexOptions.CultureInvariant)]
    private static partial Regex ResistedRx();
    [GeneratedRegex(@"^You resist (?<a>.+?)'s .+!$", RegexOptions.CultureInvariant)]
    private static partial Regex YouResistRx();
}
