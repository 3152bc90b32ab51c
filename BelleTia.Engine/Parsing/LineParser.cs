using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BelleTia.Engine.Model;

namespace BelleTia.Engine.Parsing;

/// <summary>
/// Turns one body line into zero or one event. Keeps the player's name, the
/// pet-name set, the shared charm state, and a tally of loot lines that look
/// like something but no pattern matched.
/// </summary>
public sealed partial class LineParser
{
    private const StringComparison O = StringComparison.Ordinal;
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    private readonly string _me;
    private readonly ISet<string> _pets;
    // Melee-discipline damage names, so they can be told apart from spell nukes.
    public static readonly IReadOnlySet<string> MeleeSkills = new HashSet<string>(StringComparer.Ordinal)
    {
        "Backstab", "Kick", "Bash", "Frenzy", "Strike", "Cleave", "Smite", "Reave", "Archery",
    };

    public static string? MeleeSkill(string verb) => verb switch
    {
        "backstab" or "backstabs" => "Backstab",
        "kick" or "kicks" => "Kick",
        "bash" or "bashes" => "Bash",
        "frenzies" or "frenzy" => "Frenzy",
        "strike" or "strikes" => "Strike",
        "cleave" or "cleaves" => "Cleave",
        "smite" or "smites" => "Smite",
        "reave" or "reaves" => "Reave",
        "shoot" or "shoots" => "Archery",
        _ => null,
    };
    // Charm spells: known base names, plus ones learned from the player's own casts.
    static readonly HashSet<string> CharmSpells = new(StringComparer.OrdinalIgnoreCase)
    {
        "Charm", "Beguile", "Cajoling Whispers", "Allure",
        "Boltran's Agacerie", "Dictate", "Solon's Bewitching Bravura", "Solon's Song of the Sirens",
        "Befriend Animal", "Charm Animals", "Beguile Animals", "Allure of the Wild",
        "Call of Karana", "Tunare's Request", "Beguile Plants",
        "Dominate Undead", "Beguile Undead", "Cajole Undead", "Thrall of Bones", "Enslave Death",
    };

    // Rank suffixes: the rank is part of the spell name itself, so it is cut off.
    public static string StripRank(string spell) => RankRx().Match(spell) is { Success: true, Index: var i } ? spell[..i] : spell;

    // A pet name is one capitalized word (or the player's own `s pet); anything else
    // is taken for a mob.
    public static bool IsMobName(string pet, string me)
    {
        // "<me>`s ..." is the player's own named pet, whatever its spelling.
        if (pet.StartsWith(me + "`s ", StringComparison.Ordinal)) return false;   // a named pet
        if (pet.Length == 0 || !char.IsUpper(pet[0])) return true;               // lowercase can't be a pet
        // Any non-letter after the first character, such as a space, marks a mob: "Gobaner" can be
        // a pet, "Fire beetle" cannot.
        for (int i = 1; i < pet.Length; i++) if (!char.IsLetter(pet[i])) return true;
        return false;
    }

    public Dictionary<string, int> UnknownShapes { get; } = new();
    // Seconds of silence before a charm is considered broken.
    public const double CharmQuietSeconds = 120;
    // A charmed pet's damage counts only on mobs fought within this window.
    public const double TargetSeconds = 180;
    private readonly CharmState _c;

    /// <summary>
    /// The given pets set is modified in place, both here and by later parsing. A charm state
    /// passed in is shared with other parsers.
    /// </summary>
    public LineParser(string characterName, ISet<string> pets, CharmState? charm = null)
    {
        _me = characterName;
        _pets = pets;
        _c = charm ?? new();
        // names that look like mobs can't be pets
        foreach (var p in pets.Where(p => IsMobName(p, _me)).ToList()) pets.Remove(p);
    }

    public long CharmDamageKept { get; private set; }
    public long CharmDamageDropped { get; private set; }
    public string? CharmedPet => _c.Pet;

    private bool IsCharmSpell(string spell) => CharmSpells.Contains(spell) || _c.Learned.Contains(spell);

    // A pet counts as charmed if its name looks like a mob, it has turned on us, or
    // a charm landed on that name within 30s.
    private bool IsCharmed(string pet, DateTime t) =>
        IsMobName(pet, _me) || _c.Hostile.Contains(pet) ||
        (_c.Landed is not null && SameName(_c.Landed, pet) && (t - _c.LandedAt).TotalSeconds <= 30);

    // Records when each mob was last fought, so a charmed pet's damage can be checked against it.
    private void Engaged(string mob, DateTime t)
    {
        if (mob.Length == 0) return;
        // Pruning runs only past 300 entries and drops only those older than TargetSeconds. A map
        // full of recent targets can stay above 300.
        if (_c.Targets.Count > 300)                     // keep it bounded over day-long logs
            foreach (var k in _c.Targets.Where(kv => (t - kv.Value).TotalSeconds > TargetSeconds).Select(kv => kv.Key).ToList())
                _c.Targets.Remove(k);
        _c.Targets[mob] = t;
    }
    private bool IsPetTarget(string mob, DateTime t) =>
        _c.Targets.TryGetValue(mob, out var at) && (t - at).TotalSeconds <= TargetSeconds;

    static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // The line starts with the charmed pet's name, followed by a space or an apostrophe.
    private bool StartsWithCharm(string b) =>
        _c.Pet is { } pet && b.Length > pet.Length + 1 && b[pet.Length] is ' ' or '\'' &&
        string.Compare(b, 0, pet, 0, pet.Length, StringComparison.OrdinalIgnoreCase) == 0;

    // A spell cast shortly before a new pet appears is learned as a charm spell.
    private void StartCharm(string name, DateTime t)
    {
        // Only a change of pet name can teach a spell. Repeated starts on the same pet just
        // refresh Seen.
        if (_c.Pet is null || !SameName(_c.Pet, name))
        {
            // A cast within 20 s is learned as a charm spell, unless the new pet is the one that
            // just broke.
            if (_c.Cast is not null && (t - _c.CastAt).TotalSeconds <= 20 && !SameName(name, _c.Last ?? ""))
                _c.Learned.Add(_c.Cast);
            _c.Pet = name;
        }
        _c.Seen = t;
    }
    /// <summary>
    /// The broken pet and its end time are kept so a quick re-charm can revive it.
    /// </summary>
    private void EndCharm(DateTime t) { if (_c.Pet is null) return; _c.Last = _c.Pet; _c.LastEnded = t; _c.Pet = null; }

    // Wraps the per-line parser, recording every mob you hit or that hit you as an engaged target.
    public LogEvent? Parse(in LogLine line)
    {
        var r = ParseLine(in line);
        // Pet damage is left out, so a charmed pet's hits never mark their own target as engaged.
        if (r is DamageDealt h and { Source: not DamageSource.Pet }) Engaged(h.Target, h.Time);
        else if (r is DamageTaken { From.Length: > 0 } dt) Engaged(dt.From, dt.Time);
        return r;
    }

    LogEvent? ParseLine(in LogLine line)
    {
        var b = line.Body;
        var t = line.Time;
        // Short bodies are dropped. This also keeps b[0] and the fixed slices below in range.
        if (b.Length < 6) return null;

        // A charm that stops making noise has broken.
        if (_c.Pet is not null)
        {
            // Checked before dispatch, so any line, even an ignored one, can end a quiet charm.
            if ((t - _c.Seen).TotalSeconds > CharmQuietSeconds) EndCharm(t);
        }

        if (b.StartsWith("You ", O)) return ParseYou(t, b);
        if (b.StartsWith("--You have looted ", O)) return ParseLoot(t, b);
        if (b[0] == '[') return ParseWho(t, b);
        if (b.StartsWith("YOU are ", O)) return ParseThorns(t, b);
        if (b.StartsWith("Player ", O)) return ParseInstanceCreated(t, b);
        // Lines containing ", '" are speech and never reach the damage parsers below, even if they
        // quote damage text.
        if (b.Contains(", '", O))
        {
            // a pet's "<Pet> told you, 'Attacking <Mob> Master.'" names its target
            if (b.EndsWith(" Master.'", O) && b.IndexOf(" told you, 'Attacking ", O) is > 0 and var tp)
            {
                var who = b[..tp];
                // 22 is the length of " told you, 'Attacking " and 9 of " Master.'". "Gobaner told
                // you, 'Attacking a bat Master.'" gives "Gobaner" and "a bat".
                var target = b[(tp + 22)..^9];
                Engaged(NormalizeMob(target), t);
                var isPet = IsCharmed(who, t);
                // Any other pet announcing its attack means the charm is over.
                if (isPet) { StartCharm(who, t); _pets.Remove(who); }   // a charmed mob is never a pet
                else EndCharm(t);
                return new PetIdentified(t, who, isPet);
            }
            return null;
        }
        if (b.StartsWith("Your ", O))
        {
            // a charm spell wearing off the current pet ends the charm
            if (_c.Pet is not null && b.EndsWith('.') &&
                b.IndexOf(" spell has worn off of ", O) is > 5 and var wi &&
                SameName(b[(wi + 23)..^1], _c.Pet) && IsCharmSpell(StripRank(b[5..wi])))
                EndCharm(t);
            return null;
        }

        // Order matters: a line is parsed only by the first check it passes.
        if (b.Contains(" has been slain by ", O)) return ParseSlainBy(t, b);
        if (b.Contains(" damage from your ", O)) return ParseDot(t, b);
        if (b.Contains(" by YOUR ", O)) return ParseDamageShield(t, b);
        if (b.Contains(" YOU for ", O)) return ParseHitsYou(t, b);
        // Lines from the charmed pet: its damage counts only on a current target.
        if (_c.Pet is not null && StartsWithCharm(b))
        {
            // Any " YOU" in the pet's line is taken as the pet turning on the player.
            if (b.Contains(" YOU", O)) { EndCharm(t); return null; }   // the pet turned on you
            _c.Seen = t;
            if (ParsePetDamage(t, b, _c.Pet) is not DamageDealt pd) return null;
            // Damage on mobs not engaged within TargetSeconds is dropped but tallied.
            if (!IsPetTarget(pd.Target, t)) { CharmDamageDropped += pd.Amount; return null; }
            CharmDamageKept += pd.Amount;
            return pd;
        }

        // A landed charm names its target; re-charming the last pet soon after it broke revives it.
        if (b.EndsWith(" has been charmed.", O) || b.EndsWith("'s eyes glaze over.", O))
        {
            // The charmed name is everything before whichever suffix ended the line.
            var who = b[..b.LastIndexOf(b.EndsWith("charmed.", O) ? " has been charmed." : "'s eyes glaze over.", O)];
            _c.Landed = who; _c.LandedAt = t;
            if (_c.Pet is null && _c.Last is not null)
            {
                // Revival needs the pet to have broken within CharmQuietSeconds and the charm to
                // land on that same name.
                var quiet = (t - _c.LastEnded).TotalSeconds <= CharmQuietSeconds;
                if (quiet && SameName(who, _c.Last))
                    StartCharm(_c.Last, t);
            }
            return null;
        }

        // someone asking you into their instance
        if (b.Contains(" has asked you to join the instance: ", O))
            return ParseInvite(t, b);

        // A configured pet's own damage lines.
        if (_pets.Count > 0)
            foreach (var pet in _pets)
                if (b.Length > pet.Length + 1 && b.StartsWith(pet, O) && b[pet.Length] == ' ')
                    return ParsePetDamage(t, b, pet);

        return null;
    }

    LogEvent? ParseYou(DateTime t, string b)
    {
        if (b.StartsWith("You gain ", O))
            return XpRx().Match(b) is { Success: true } x &&
                double.TryParse(x.Groups["p"].ValueSpan, NumberStyles.Float, CI, out var pct)
                ? new ExperienceGained(t, pct, x.Groups["party"].Success, x.Groups["bonus"].Success)
                : null;

        if (b.StartsWith("You hit ", O) && SpellHitRx().Match(b) is { Success: true } sh)
        {
            // Spells on yourself produce no event.
            if (sh.Groups["t"].Value == "yourself") return null;   // self-cast heal / non-damaging
            return new DamageDealt(t, DamageSource.Spell, NormalizeMob(sh.Groups["t"].Value),
                                   Int(sh, "n"), StripRank(sh.Groups["s"].Value), IsCrit(sh));
        }

        if (b.StartsWith("You looted ", O)) return ParseLoot(t, b);
        // Both "You begin casting " and "You begin singing " are 18 characters. Songs are
        // remembered for charm learning but raise no event.
        if (b.StartsWith("You begin casting ", O) && b.EndsWith('.')) { _c.Cast = StripRank(b[18..^1]); _c.CastAt = t; return new SpellCast(t, _c.Cast); }
        if (b.StartsWith("You begin singing ", O) && b.EndsWith('.')) { _c.Cast = StripRank(b[18..^1]); _c.CastAt = t; return null; }
        if (b.StartsWith("You do not have a pet", O)) { EndCharm(t); return null; }
        if (b.StartsWith("You have ", O)) return ParseYouHave(t, b);
        if (b.StartsWith("You gained reward experience", O))
            return new RewardExperience(t);
        if (b.StartsWith("You offered ", O))
            return ParseOffered(t, b);
        if (b.StartsWith("You earned a refund of your instance charge", O)) return new InstanceRefunded(t);

        if (b.StartsWith("You died", O)) { EndCharm(t); return new YouDied(t, null); }    // killer unknown

        // Checked before the damage match so chat that quotes "points of damage." is not counted.
        if (b.StartsWith("You tell", O) || b.StartsWith("You say", O) || b.StartsWith("You shout", O)) return null;   // dialog, not combat

        if (b.EndsWith(" points of damage.", O) || b.Contains(" points of damage. (", O))
            if (MeleeRx().Match(b) is { Success: true } m)
                return new DamageDealt(t, DamageSource.Melee, NormalizeMob(m.Groups["t"].Value),
                                       Int(m, "n"), MeleeSkill(m.Groups["verb"].Value), IsCrit(m));
        return null;
    }

    LogEvent? ParseYouHave(DateTime t, string b)
    {
        if (b.StartsWith("You have entered ", O))
        {
            // 17 is the length of "You have entered ".
            var rest = b[17..].TrimEnd();
            if (rest.EndsWith('.')) rest = rest[0..^1];
            if (rest.Length == 0 || !char.IsUpper(rest[0])) return null;   // some dialog phrasings sound just like this line
            // The zone change clears hostiles and targets before the zone event is built.
            EndCharm(t); _c.Hostile.Clear(); _c.Targets.Clear();   // a zone change ends the charm and forgets hostiles and targets
            return ParseZone(t, rest);
        }
        if (b.StartsWith("You have slain ", O))
        {
            // 15 is the length of "You have slain ".
            var rest = b[15..].TrimEnd('!', '.', ' ');
            return new MobSlain(t, NormalizeMob(rest), _me, true);
        }
        if (b.StartsWith("You have completed the Dungeon Crawl", O)) return new CrawlCompleted(t);
        if (b.StartsWith("You have gained a level", O))
        {
            var m = LevelRx().Match(b);
            if (!m.Success) return null;   // not a real level-up line
            return new LevelGained(t, Int(m, "l"));
        }
        if (b.StartsWith("You have gained the ability \"", O) && ReincRx().Match(b) is { Success: true } rq)
            return new Reincarnated(t, rq.Groups["k"].Value == "Race" ? ReincarnationKind.Race : ReincarnationKind.Class, rq.Groups["n"].Value, null);
        // "You have improved Race Reincarnation: <name> 2 at a cost of ..."
        if (b.StartsWith("You have improved ", O) && ReincImprovedRx().Match(b) is { Success: true } ri)
            return new Reincarnated(t, ri.Groups["k"].Value == "Race" ? ReincarnationKind.Race : ReincarnationKind.Class, ri.Groups["n"].Value, Int(ri, "r"));
        // the killer is named after "You have been slain by "
        if (b.StartsWith("You have been slain by ", O))
        {
            EndCharm(t);
            // 23 is the length of "You have been slain by ".
            return new YouDied(t, b.Substring(23).TrimEnd('!', '.', ' '));
        }
        // With no " by ..." part the source is empty, and Parse then records no engaged target.
        if (b.StartsWith("You have taken ", O) && TakenSpellRx().Match(b) is { Success: true } ts)
            return new DamageTaken(t, ts.Groups["f"].Success ? NormalizeMob(ts.Groups["f"].Value) : "", Int(ts, "n"), StripRank(ts.Groups["s"].Value));
        if (b.StartsWith("You have been given: Void-Touched Potential", O)) return new VoidTouchedReceived(t);
        return null;
    }

    // ParseZone derives the instance from the zone-display string.
    static LogEvent ParseZone(DateTime t, string z)
    {
        // Only the "Base D (Label)" shape gets a difficulty. Other names are instances only when
        // they end in " - Solo" or " - Group", and their difficulty stays null.
        var m = InstanceRx().Match(z);
        return m.Success
            ? new ZoneEntered(t, z, m.Groups["base"].Value, Int(m, "d"), m.Groups["label"].Value, true)
            : new ZoneEntered(t, z, z, null, null, z.EndsWith(" - Solo", O) || z.EndsWith(" - Group", O));
    }

    LogEvent? ParseLoot(DateTime t, string b)
    {
        // cheap gate first: most loot lines aren't mote/fragment lines at all
        if (!b.Contains(" of ", O) || !b.Contains("Potential", O)) return null;
        var m = LootRx().Match(b);
        if (!m.Success)
        {
            // Unmatched lines mentioning Mote or Fragment are tallied by shape.
            if (b.Contains("Mote", O) || b.Contains("Fragment", O)) Unknown("loot: " + Shape(b));
            return null;
        }
        if (!MoteTiers.TryParse(m.Groups["tier"].Success ? m.Groups["tier"].Value : null, out var tier))
        {
            Unknown("loot tier: " + m.Groups["tier"].Value);
            return null;
        }
        // "a"/"an" or no count means one.
        var count = m.Groups["n"].Success ? Int(m, "n") : 1;
        var kind = m.Groups["kind"].Value == "Fragment" ? LootKind.Fragment : LootKind.Mote;
        var src = m.Groups["src"].Value;
        bool cache = src.StartsWith("Reward Chest", O);
        // 9 is the length of "'s corpse".
        if (src.EndsWith("'s corpse", O)) src = NormalizeMob(src[..^9]);
        return new MoteLooted(t, kind, tier, count, src, cache);
    }

    LogEvent? ParseOffered(DateTime t, string b)
    {
        var m = OfferedRx().Match(b);
        if (!m.Success) return null;
        if (!MoteTiers.TryParse(m.Groups["tier"].Success ? m.Groups["tier"].Value : null, out var tier)) return null;
        var count = m.Groups["n"].Success ? Int(m, "n") : 1;
        var kind = m.Groups["kind"].Value == "Fragment" ? LootKind.Fragment : LootKind.Mote;
        return new MoteOffered(t, kind, tier, count);
    }

    // A character's own /who line. Only ones naming *us* count.
    LogEvent? ParseWho(DateTime t, string b)
    {
        if (WhoRx().Match(b) is not { Success: true } m || m.Groups["name"].Value != _me) return null;
        // Multiclass shows as "WAR/CLR" and splits into two entries.
        var cls = m.Groups["cls"].Value.Split('/');
        return new WhoSelf(t, Int(m, "lvl"), cls, m.Groups["race"].Value);
    }

    // Ours only — "Player <other> creating instance ..." is someone else's instance.
    LogEvent? ParseInstanceCreated(DateTime t, string b)
    {
        var prefix = "Player " + _me + " creating instance ";
        if (!b.StartsWith(prefix, O)) return null;
        // The code is the rest of the line, with trailing dots and spaces removed.
        var code = b[prefix.Length..].TrimEnd('.', ' ');
        return new InstanceCreated(t, code);
    }

    static LogEvent? ParseInvite(DateTime t, string b)
    {
        var m = InviteRx().Match(b);
        return m.Success ? new InstanceInvite(t, m.Groups["who"].Value, m.Groups["z"].Value) : null;
    }

    LogEvent? ParseSlainBy(DateTime t, string b)
    {
        if (SlainByRx().Match(b) is not { Success: true } m) return null;
        var killer = m.Groups["k"].Value;
        // The kill is credited to us for the player, a configured pet, the player's named pet, or
        // the current charmed pet.
        var isPet = killer == _me || _pets.Contains(killer) || killer.StartsWith(_me + "`s ", O) || (_c.Pet is not null && SameName(killer, _c.Pet));
        if (_c.Pet is not null && SameName(m.Groups["m"].Value, _c.Pet)) EndCharm(t);   // the charmed pet itself died
        return new MobSlain(t, NormalizeMob(m.Groups["m"].Value), killer, isPet);
    }

    static LogEvent? ParseDot(DateTime t, string b)
    {
        if (DotRx().Match(b) is not { Success: true } m) return null;
        return new DamageDealt(t, DamageSource.DoT, NormalizeMob(m.Groups["t"].Value), Int(m, "n"), StripRank(m.Groups["s"].Value), IsCrit(m));
    }

    static LogEvent? ParseDamageShield(DateTime t, string b)
    {
        if (DamageShieldRx().Match(b) is not { Success: true } m) return null;
        return new DamageDealt(t, DamageSource.DamageShield, NormalizeMob(m.Groups["t"].Value),
                               Int(m, "n"), "damage shield", false);
    }

    LogEvent? ParseHitsYou(DateTime t, string b)
    {
        // The charmed pet hitting the player ends the charm, whether or not the line parses.
        if (StartsWithCharm(b)) EndCharm(t);
        var m = HitsYouRx().Match(b);
        if (m.Success)
        {
            var from = m.Groups["f"].Value;
            // A configured pet that hits the player stops being a pet. A pet-shaped stranger is
            // marked hostile too, so a later attack announcement from it reads as a charm.
            if (_pets.Remove(from))                   // a pet that hits you
                _c.Hostile.Add(from);                 // is hostile from now on
            else if (!IsMobName(from, _me))           // a pet-like name that isn't ours
                _c.Hostile.Add(from);
        }
        if (!m.Success) return null;
        return new DamageTaken(t, NormalizeMob(m.Groups["f"].Value), Int(m, "n"), null);
    }

    static LogEvent? ParseThorns(DateTime t, string b)
    {
        if (ThornsRx().Match(b) is not { Success: true } m) return null;
        return new DamageTaken(t, NormalizeMob(m.Groups["f"].Value), Int(m, "n"), "damage shield");
    }


    /// <summary>Parses a pet's spell or melee damage line into DamageDealt(Pet, ...).</summary>
    static LogEvent? ParsePetDamage(DateTime t, string b, string pet)
    {
        // The rest of the line starts after the pet's name and its space.
        var rest = b[(pet.Length + 1)..];
        if (PetSpellRx().Match(rest) is { Success: true } sp)
            return new DamageDealt(t, DamageSource.Pet, NormalizeMob(sp.Groups["t"].Value), Int(sp, "n"),
                                   StripRank(sp.Groups["s"].Value), IsCrit(sp));
        if (PetMeleeRx().Match(rest) is { Success: true } m)
            return new DamageDealt(t, DamageSource.Pet, NormalizeMob(m.Groups["t"].Value), Int(m, "n"),
                                   null, IsCrit(m));
        return null;
    }

    /// <summary>
    /// Only the leading "A "/"An " is lowered, so a sentence-start name keys the same as its
    /// mid-sentence form.
    /// </summary>
    public static string NormalizeMob(string name) =>
        name.StartsWith("A ", O) || name.StartsWith("An ", O)
        ? char.ToLowerInvariant(name[0]) + name[1..] : name;   // "A lost soul" → "a lost soul"

    /// <summary>
    /// The groups hold only digits, but values beyond int range make int.Parse throw.
    /// </summary>
    static int Int(Match m, string group) => int.Parse(m.Groups[group].ValueSpan, NumberStyles.Integer, CI);

    static bool IsCrit(Match m)
    {
        var tag = m.Groups["tag"];
        if (!tag.Success) return false;
        // A line can carry several "(...)" tags; any one naming Critical counts.
        foreach (Capture c in tag.Captures)
            if (c.Value.Contains("Critical", O)) return true;
        return false;
    }

    void Unknown(string shape)
    {
        // Past 500 distinct shapes, new ones are dropped while known ones keep counting.
        if (UnknownShapes.Count > 500 && !UnknownShapes.ContainsKey(shape)) return;   // keep the tally bounded
        UnknownShapes[shape] = UnknownShapes.GetValueOrDefault(shape) + 1;
    }

    /// <summary>
    /// Cut to 80 characters with digit runs turned into N, so lines differing only in numbers share
    /// one tally.
    /// </summary>
    static string Shape(string b) => DigitsRx().Replace(b.Length > 80 ? b[..80] : b, "N");

    [GeneratedRegex(@"^You gain (?<party>party )?experience(?<bonus> \(with a bonus\))?! \((?<p>[\d.]+)%\)", RegexOptions.CultureInvariant)]
    private static partial Regex XpRx();
    [GeneratedRegex(@"Welcome to level (?<l>\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex LevelRx();
    [GeneratedRegex(@"^You have gained the ability ""(?<k>Race|Class) Reincarnation: (?<n>[^""]+)""", RegexOptions.CultureInvariant)]
    private static partial Regex ReincRx();
    [GeneratedRegex(@"^You have improved (?<k>Race|Class) Reincarnation: (?<n>.+?) (?<r>\d+) at a cost", RegexOptions.CultureInvariant)]
    private static partial Regex ReincImprovedRx();
    // "Base D (Label)" on the zone-display line: the instance suffix, with its label.
    [GeneratedRegex(@"^(?<base>.+?) (?<d>\d+) \((?<label>[A-Za-z]+)\)$", RegexOptions.CultureInvariant)]
    private static partial Regex InstanceRx();
    /// <summary>
    /// Covers both "--You have looted ... .--" and "You looted ..." forms. A missing tier word
    /// leaves the tier group unmatched.
    /// </summary>
    [GeneratedRegex(@"^(?:--)?You (?:have )?looted (?:(?<n>\d+) |an? )?(?<kind>Mote|Fragment)s? of (?:(?<tier>[A-Za-z]+) )?Potential from (?<src>.+?)(?: and stored.*|\.--|\.)?$", RegexOptions.CultureInvariant)]
    private static partial Regex LootRx();
    // Same tier grammar as LootRx.
    [GeneratedRegex(@"^You offered (?:(?<n>\d+) |an? )?(?<kind>Mote|Fragment)s? of (?:(?<tier>[A-Za-z]+) )?Potential to ", RegexOptions.CultureInvariant)]
    private static partial Regex OfferedRx();
    [GeneratedRegex(@"^You hit (?<t>.+?) for (?<n>\d+) points of (?<type>[a-z]+) damage by (?<s>.+?)\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex SpellHitRx();
    /// <summary>
    /// The lookbehind accepts the extra "on" only after "frenzy": "You frenzy on X for N points of
    /// damage."
    /// </summary>
    [GeneratedRegex(@"^You (?<verb>[a-z]+)(?:(?<=frenzy) on)? (?<t>.+?) for (?<n>\d+) points of damage\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex MeleeRx();
    [GeneratedRegex(@"^(?<t>.+?) has taken (?<n>\d+) damage from your (?<s>.+?)\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex DotRx();
    [GeneratedRegex(@"^(?<t>.+?) is [a-z]+ by YOUR [a-z]+ for (?<n>\d+) points of non-melee damage", RegexOptions.CultureInvariant)]
    private static partial Regex DamageShieldRx();
    /// <summary>
    /// The verb is lowercase only, so "YOU are ..." thorns lines never match here.
    /// </summary>
    [GeneratedRegex(@"^(?<f>.+?) [a-z]+ YOU for (?<n>\d+) points of damage", RegexOptions.CultureInvariant)]
    private static partial Regex HitsYouRx();
    [GeneratedRegex(@"^YOU are [a-z]+ by (?<f>.+?)'s [a-z]+ for (?<n>\d+) points of non-melee damage", RegexOptions.CultureInvariant)]
    private static partial Regex ThornsRx();
    // "You have taken N damage from SPELL." / "You have taken N damage from SPELL by Killer."
    [GeneratedRegex(@"^You have taken (?<n>\d+) damage from (?<s>.+?)(?: by (?<f>.+?))?\.$", RegexOptions.CultureInvariant)]
    private static partial Regex TakenSpellRx();
    [GeneratedRegex(@"^(?<m>.+?) has been slain by (?<k>.+?)!$", RegexOptions.CultureInvariant)]
    private static partial Regex SlainByRx();
    /// <summary>
    /// "[lvl CLS] Name (Race)", with classes as three capitals joined by '/'.
    /// </summary>
    [GeneratedRegex(@"^\[(?<lvl>\d+) (?<cls>[A-Z]{3}(?:/[A-Z]{3})*)\] (?<name>\S+) \((?<race>[^)]+)\)", RegexOptions.CultureInvariant)]
    private static partial Regex WhoRx();
    [GeneratedRegex(@"^(?<who>.+?) has asked you to join the instance: (?<z>.+?)\.(?:\s|$)", RegexOptions.CultureInvariant)]
    private static partial Regex InviteRx();
    [GeneratedRegex(@"^(?<verb>[a-z]+) (?<t>.+?) for (?<n>\d+) points of damage\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex PetMeleeRx();
    [GeneratedRegex(@"^hits? (?<t>.+?) for (?<n>\d+) points of (?<type>[a-z]+) damage by (?<s>.+?)\.(?: \((?<tag>[^)]+)\))*$", RegexOptions.CultureInvariant)]
    private static partial Regex PetSpellRx();
    /// <summary>
    /// Only I–XV after a space at the very end count as a rank; "Beguile III" strips to "Beguile".
    /// </summary>
    [GeneratedRegex(@" (?:I|II|III|IV|V|VI|VII|VIII|IX|X|XI|XII|XIII|XIV|XV)$", RegexOptions.CultureInvariant)]
    private static partial Regex RankRx();
    // digit collapse for the unknown-shape tally
    [GeneratedRegex(@"\d+", RegexOptions.CultureInvariant)]
    private static partial Regex DigitsRx();
}
