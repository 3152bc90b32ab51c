/*
 * Turns a meter frame and a query into one MeterView. The frame's closed and open fights are first
 * narrowed to a pinned encounter, the current encounter, the current stint or the whole session,
 * and optionally to a single mob. Then one of three modes (healing, damage taken, or damage done)
 * builds the rows. Encounters, EncounterLabel and CombatSeconds are shared by every branch: they
 * merge fights that run close together so that both time and labels treat them as one fight.
 * LookBack rebuilds a past frame from the store, so the same Build can show history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelleTia.Engine.Session;

namespace BelleTia.Engine.Combat;

// The meter's presentation layer: builds the view of one character's fights for a query (see
// MeterQuery for the branch points).
public static class MeterViews
{
    // When combining separate fights, one starting inside this many seconds of the previous
    // one's end counts as the same encounter.
    public const double EncounterGapSeconds = 2;

    public static MeterView Build(MeterFrame f, MeterQuery q)
    {
        // The instance-or-zone word is used as the fallback title and is also passed on to every
        // view.
        string where = f.InInstance ? "Crawl" : "Zone";

        // Mode decides the whole view: healing meter, damage taken, or the damage-done one below.
        var all = f.Fights.Concat(f.Open).ToList();
        // `by` can be rewritten below. Single-encounter views turn a "mob" or "fight" grouping
        // into "fighter", because that list would have only one entry.
        string title; string by = q.By; bool combined = false;
        bool oneEncounter = false;
        var encounters = Encounters(all);
        List<Fight> fights;
        // A pinned fight is found by its start time plus its mob. It is looked up in `all`, which
        // also feeds `encounters`, so the First call below always finds the encounter that
        // contains it.
        if (all.FirstOrDefault(x => x.Start == q.FightStart && x.Mob == q.FightMob) is { } pinned)
        {
            fights = encounters.First(e => e.Contains(pinned));
            title = EncounterLabel(fights);
            combined = true;
            oneEncounter = true;
            if (by is "mob" or "fight") by = "fighter";
        }
        else if (q.Scope == "fight")
        {
            // The current fight is the open fight that ended latest. With no open fights it is the
            // last closed one, or none at all before the first fight.
            Fight? cur = f.Open.Count > 0 ? f.Open.MaxBy(x => x.End)
                       : f.Fights.Count > 0 ? f.Fights[^1] : null;
            fights = cur is null ? [] : encounters.First(e => e.Contains(cur));
            title = cur is null ? "No fight yet" : EncounterLabel(fights);
            oneEncounter = true;
            if (by is "mob" or "fight") by = "fighter";
        }
        else
        {
            // The "place" scope keeps only fights from the frame's current stint. Any other scope
            // keeps every fight in the session.
            fights = q.Scope == "place" ? all.Where(x => x.Stint == f.Stint).ToList() : all;
            title = q.Scope == "place" ? (f.Place.Length > 0 ? f.Place : where) : $"Since {f.Session:HH:mm}";
            if (q.Mob is not null)
            {
                fights = fights.Where(x => x.Mob == q.Mob).ToList();
                title = q.Mob;
                by = "fight";
                combined = true;
            }
        }

        // Any clock value other than "kill" is treated as "active". The opposite clock is also
        // computed so the view can show both.
        string clock = q.Clock == "kill" ? "kill" : "active";
        string other = clock == "kill" ? "active" : "kill";
        // CombatSeconds returns 1 for an empty list, so the rate divisions below give 0 rather
        // than dividing by zero when there are no fights.
        double seconds = CombatSeconds(fights, clock);
        double otherSeconds = CombatSeconds(fights, other);
        long mine = fights.Sum(x => x.MyDamage);
        var usual = f.Usual?.For(clock);

        // Your DPS as a multiple of your usual.
        double? usualPct = usual is { Dps: > 0 } && mine > 0
            ? mine / seconds / usual.Dps
            : null;

        // This is a set of the still-running fights, so rows can be flagged Live with a membership
        // test.
        var open = new HashSet<Fight>(f.Open);
        long total;

        // Healing mode: healing by fighter, or one fighter's healing by ability when a fighter is chosen.
        if (q.Mode == "healing")
        {
            long healed = fights.Sum(x => x.Healing);
            // With a fighter chosen, that fighter's heal amounts are merged by ability name across
            // fights. Otherwise each fighter's healing total becomes one bar, and its kind comes
            // from the first matching fighter entry.
            var hRows = q.Fighter is not null
                ? Amounts(fights.SelectMany(x => x.Fighters).Where(kv => kv.Key == q.Fighter)
                    .SelectMany(kv => kv.Value.Heals), seconds, "ability")
                : Amounts(fights.SelectMany(x => x.Fighters).Where(kv => kv.Value.Healing > 0)
                    .Select(kv => new KeyValuePair<string, long>(kv.Key, kv.Value.Healing)), seconds, "bar", "fighter",
                    kind: name => KindOf(fights, name));
            return new MeterView(q.Fighter ?? title, seconds, healed / seconds, "HPS", null,
                "fighter", combined || q.Fighter is not null, hRows,
                hRows.Count == 0 ? $"No healing in this {(q.Scope == "fight" ? "fight" : "stretch")}"
                    : $"{healed:N0} healed", where, clock, otherSeconds, healed / otherSeconds);
        }
        if (q.Mode == "taken")
        {
            long takenTotal = fights.Sum(x => x.Taken);
            // One fight: by ability; several: by the mob that did it.
            var tRows = fights.Count == 1
                ? Amounts(fights[0].TakenBy, seconds, "ability")
                : Amounts(fights.GroupBy(x => x.Mob).Select(g => new KeyValuePair<string, long>(g.Key, g.Sum(x => x.Taken)))
                    .Where(kv => kv.Value > 0), seconds, "bar");
            return new MeterView(title, seconds, takenTotal / seconds, "DTPS", null,
                "fighter", combined, tRows,
                tRows.Count == 0 ? "Nothing hit you" : $"{takenTotal:N0} taken", where, clock,
                otherSeconds, takenTotal / otherSeconds);
        }

        // `total` sums each fight's Damage. It is the team figure behind the headline DPS and the
        // per-fighter shares.
        total = fights.Sum(x => x.Damage);
        double teamDps = total / seconds;
        // The other clock's time and DPS.
        string elapsed = fights.Count > 0
            ? $"{(other == "kill" ? "Kill time" : "Active")} {Clock(otherSeconds)} · {total / otherSeconds:N0} DPS"
            : "";
        // Every fight counts as at least one mob, even when it records no kills.
        int mobs = fights.Sum(x => Math.Max(1, x.Kills));
        if (oneEncounter)
        {
            if (mobs > 1) elapsed = $"{mobs:N0} mobs · " + elapsed;
        }
        else if (fights.Count > 0)
        {
            // Here `fights` is regrouped into encounters to count fights. For example, three
            // fights forming two encounters with kills 1, 2 and 1 give mobs = 4 > 2, which reads
            // "4 kills in 2 fights".
            int groups = Encounters(fights).Count;
            if (groups > 1 || mobs > 1)
            {
                elapsed = (mobs > groups ? $"{mobs:N0} kills in {groups:N0} fights · " : $"{groups:N0} fights · ")
                    + elapsed;
            }
        }
        if (usual is null && fights.Count > 0)
            elapsed += " · no usual here yet";

        if (q.Fighter is not null)
        {
            // One fighter's output by ability, from the fights' FighterStat roll-ups (Fight.Fighters).
            var byAbility = new Dictionary<string, AbilityStat>(StringComparer.Ordinal);
            // The chosen fighter's per-ability stats are merged across fights with
            // AbilityStat.Add, keyed by ordinal ability name.
            foreach (var (name, stat) in fights.SelectMany(x => x.Fighters).Where(kv => kv.Key == q.Fighter))
                foreach (var (ability, st) in stat.Abilities)
                {
                    if (!byAbility.TryGetValue(ability, out var agg)) byAbility[ability] = agg = new();
                    agg.Add(st);
                }

            // The fighter counts as you either by name or by the kind recorded for them. Only then
            // are pets and usual comparisons added.
            bool me = q.Fighter == f.Me || KindOf(fights, q.Fighter) == "me";
            // Your pets join your breakdown as rows of their own.
            var pets = me ? PetTotals(fights) : [];
            // The total is floored at 1 so the share fractions below never divide by zero. Pet
            // damage is part of the total, so ability and pet shares add up together.
            long fighterTotal = Math.Max(1, byAbility.Values.Sum(a => a.Damage) + pets.Sum(p => p.Stat.Damage));
            // A single pet is compared against the pet's usual.
            double? petUsual = pets.Count == 1 && usual?.ByAbility.GetValueOrDefault(Usual.PetKey) is { } pb && pb > 0 ? pb : null;
            var rows = byAbility.Select(kv => new MeterRow("ability", kv.Key, null, kv.Value.Damage, kv.Value.Damage / seconds,
                (double)kv.Value.Damage / fighterTotal, (double)kv.Value.Damage / fighterTotal,
                me && usual?.ByAbility.GetValueOrDefault(kv.Key) is > 0 and var spellUsual
                    ? kv.Value.Damage / seconds / spellUsual : null,
                Kind: "other", Hits: kv.Value.Hits, Crits: kv.Value.Crits, Max: kv.Value.Max))
                .Concat(pets.Select(p => new MeterRow("ability", $"{p.Name} (pet)", "pet", p.Stat.Damage, p.Stat.Damage / seconds,
                    (double)p.Stat.Damage / fighterTotal, (double)p.Stat.Damage / fighterTotal, petUsual is { } pu ? p.Stat.Damage / seconds / pu : null,
                    Kind: "pet", Open: "fighter", Key: p.Name, Hits: p.Stat.Hits, Crits: p.Stat.Crits, Max: p.Stat.Max)))
                .OrderByDescending(r => r.Amount).ToList();
            return new MeterView(q.Fighter, seconds, fighterTotal / seconds, "DPS", me ? usualPct : null,
                "spell", true, rows, elapsed, where, clock, otherSeconds, fighterTotal / otherSeconds);
        }

        List<MeterRow> items;
        switch (by)
        {
            case "spell":
            {
                // Your damage by ability, your pets' under the pet's name.
                var abilities = new Dictionary<string, long>(StringComparer.Ordinal);
                string petName = "Pet";
                foreach (var x in fights)
                {
                    // MyAbilities yields your damage per ability for a fight. Pet damage arrives
                    // under Usual.PetKey and is later shown under the pet's name. That name is the
                    // pet fighter found in the latest fight that has one, or "Pet" if none is
                    // found.
                    foreach (var (ability, damage) in Usual.MyAbilities(x))
                        abilities[ability] = abilities.GetValueOrDefault(ability) + damage;
                    if (x.Fighters.FirstOrDefault(kv => kv.Value.Kind == "pet").Key is { } pet) petName = pet;
                }
                // This is the largest ability amount, floored at 1. It scales the bars of
                // abilities that have no usual to compare with.
                long max = Math.Max(1, abilities.Count > 0 ? abilities.Values.Max() : 1);
                items = abilities.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value)
                    .Select(kv =>
                    {
                        bool isPet = kv.Key == Usual.PetKey;
                        double rate = kv.Value / seconds;
                        // With a usual, the bar puts the usual at 0.8 of the width. For example,
                        // 300 DPS against a usual of 250 gives rel 1.2 and a bar of 0.96, while
                        // 400 DPS would be capped at 1. Without a usual, the bar is the amount
                        // relative to the top ability, scaled to 0.8.
                        double? rel = usual?.ByAbility.GetValueOrDefault(kv.Key) is > 0 and var u ? rate / u : null;
                        return new MeterRow("usual", isPet ? petName : kv.Key, isPet ? "pet" : null, kv.Value, rate,
                            mine > 0 ? (double)kv.Value / mine : 0,
                            rel is { } r ? Math.Min(1, r * 0.8) : (double)kv.Value / max * 0.8,
                            rel, isPet ? "pet" : "me", isPet ? "fighter" : null, isPet ? petName : null,
                            null, 0, 0, 0, 0, 0, false, rel.HasValue ? 0.8 : null);
                    }).ToList();
                break;
            }
            case "mob":
                items = fights.GroupBy(x => x.Mob)
                    .Select(g =>
                    {
                        // Per mob, time and your damage are summed across its fights, and kills
                        // are counted with a floor of 1. Seconds is then the average time per
                        // kill, and the row is compared against the usual per-fight DPS.
                        double s = g.Sum(x => x.SecondsBy(clock));
                        long d = g.Sum(x => x.MyDamage);
                        int k = g.Sum(x => Math.Max(1, x.Kills));
                        return new MeterRow("table", g.Key, null, d, d / s, 0, 0,
                            usual is { FightDps: > 0 } ? d / s / usual.FightDps : null, "other", "mob", g.Key,
                            Seconds: s / k, Count: k, Live: g.Any(open.Contains));
                    })
                    .OrderByDescending(r => r.Count).ThenBy(r => r.Label, StringComparer.Ordinal).ToList();
                break;
            case "fight" when q.Mob is not null:
                // With a mob filter, each fight is its own row, newest first. Count is shown only
                // for fights with more than one kill.
                items = fights.OrderByDescending(x => x.Start)
                    .Select(x => new MeterRow("table", x.Mob, null, x.MyDamage, x.MyDamage / x.SecondsBy(clock), 0, 0,
                        usual is { FightDps: > 0 } ? x.MyDamage / x.SecondsBy(clock) / usual.FightDps : null, "other", "fight", x.Mob,
                        FightStart: x.Start, Seconds: x.SecondsBy(clock), Count: x.Kills > 1 ? x.Kills : 0, Live: open.Contains(x))).ToList();
                break;
            case "fight":
                // Without a mob filter, rows are whole encounters, newest first. Each is timed by
                // the union of its fights, and its first fight's start and mob identify it for
                // pinning.
                items = Encounters(fights).OrderByDescending(e => e[0].Start)
                    .Select(e =>
                    {
                        var s = CombatSeconds(e, clock);
                        long d = e.Sum(x => x.MyDamage);
                        return new MeterRow("table", EncounterLabel(e), null, d, d / s, 0, 0,
                            usual is { Dps: > 0 } ? d / s / usual.Dps : null, "other", "fight", e[0].Mob,
                            FightStart: e[0].Start, Seconds: s, Live: e.Any(open.Contains));
                    }).ToList();
                break;
            default:
            {
                // By fighter: pet damage joins under your name - one bar for what one person did.
                by = "fighter";
                var byFighter = new Dictionary<string, (long Damage, string Kind, long Pet)>(StringComparer.Ordinal);
                var myPets = PetNames(fights);
                foreach (var (name, st) in fights.SelectMany(x => x.Fighters))
                {
                    // An entry counts as a pet if it is marked "pet", or if it is marked "other"
                    // but the same name is marked "pet" in some fight. Its damage is then credited
                    // to f.Me.
                    bool isPet = st.Kind == "pet" || st.Kind == "other" && myPets.Contains(name);
                    string key = isPet ? f.Me : name;
                    var prev = byFighter.GetValueOrDefault(key);
                    // The kind becomes "me" as soon as any entry merged under that key is yours or
                    // your pet. Pet damage is also tracked separately for the "incl. pet" note.
                    byFighter[key] = (prev.Damage + st.Total.Damage,
                        isPet || st.Kind == "me" || prev.Kind == "me" ? "me" : st.Kind,
                        prev.Pet + (isPet ? st.Total.Damage : 0));
                }
                long max = Math.Max(1, byFighter.Count > 0 ? byFighter.Values.Max(v => v.Damage) : 1);
                // The bar scale is widened to fit your usual damage for this time span. For
                // example, a usual of 1,200 DPS over 60 s is 72,000; if the top fighter did
                // 60,000, max becomes 72,000, your bar reads 0.83 and the usual marker sits at 1.
                if (usual is { Dps: > 0 } && byFighter.Values.Any(v => v.Kind == "me"))
                    max = Math.Max(max, (long)Math.Ceiling(usual.Dps * seconds));
                items = byFighter.Where(kv => kv.Value.Damage > 0).OrderByDescending(kv => kv.Value.Damage)
                    .Select(kv => new MeterRow("bar", kv.Key,
                        kv.Value.Pet > 0 ? $"incl. pet {(double)kv.Value.Pet / kv.Value.Damage:P0}" : null,
                        kv.Value.Damage, kv.Value.Damage / seconds, total > 0 ? (double)kv.Value.Damage / total : 0,
                        (double)kv.Value.Damage / max, kv.Value.Kind == "me" ? usualPct : null, kv.Value.Kind, "fighter", kv.Key,
                        null, 0, 0, 0, 0, 0, false,
                        kv.Value.Kind == "me" && usual is { Dps: > 0 } ? Math.Min(1, usual.Dps * seconds / max) : null)).ToList();
                break;
            }
        }

        return new MeterView(title, seconds, teamDps, "DPS", usualPct, by, combined, items, elapsed, where, clock, otherSeconds, total / otherSeconds);
    }

    // Separate fights grouped into encounters, in start order.
    public static List<List<Fight>> Encounters(IEnumerable<Fight> fights)
    {
        // Fights are grouped into encounters. Each encounter is a new list holding the same Fight
        // objects, so Build can find a fight's encounter with Contains.
        var encounters = new List<List<Fight>>();
        DateTime reach = DateTime.MinValue;
        foreach (var x in fights.OrderBy(x => x.Start).ThenBy(x => x.End))
        {
            // `reach` is the latest end seen in the current encounter. A fight that starts at most
            // EncounterGapSeconds after it joins, and so does any fight that starts before it (the
            // difference is negative). For example, with reach at 10:00:30, a fight starting at
            // 10:00:31 joins, but one starting at 10:00:33 opens a new encounter.
            if (encounters.Count > 0 && (x.Start - reach).TotalSeconds <= EncounterGapSeconds)
            {
                encounters[^1].Add(x);
                if (x.End > reach) reach = x.End;
                continue;
            }
            encounters.Add([x]);
            reach = x.End;
        }
        return encounters;
    }

    // The headline's mob part: the mob of the encounter with the most damage (earliest first) with
    // the count.
    public static string EncounterLabel(IReadOnlyList<Fight> e)
    {
        if (e.Count == 0) return "";
        // Kills are counted with a floor of 1 per fight, the same way the headline counts mobs.
        int kills = e.Sum(x => Math.Max(1, x.Kills));
        // The top mob is the one with the most damage across its fights. Ties go to the mob seen
        // first. For example, two Wolf kills and one Bear kill, with the wolves doing more damage,
        // read "Wolf +2"; three Wolf kills read "Wolf ×3".
        string top = e.GroupBy(x => x.Mob).OrderByDescending(g => g.Sum(x => x.Damage)).ThenBy(g => g.Min(x => x.Start)).First().Key;
        return kills <= 1 ? top
            : e.All(x => x.Mob == top) ? $"{top} ×{kills}"
            : $"{top} +{kills - 1}"; // several mobs: the suffix counts the rest
    }

    // Your pets' damage per pet, from the FighterStat roll-ups (Fight.Fighters).
    private static List<(string Name, AbilityStat Stat)> PetTotals(List<Fight> fights)
    {
        var by = new Dictionary<string, AbilityStat>(StringComparer.Ordinal);
        var myPets = PetNames(fights);
        foreach (var (name, stat) in fights.SelectMany(x => x.Fighters).Where(kv => myPets.Contains(kv.Key)))
        {
            if (!by.TryGetValue(name, out var agg)) by[name] = agg = new();
            // Each pet's whole Total stats are merged across fights, and pets that did no damage
            // are dropped afterwards.
            agg.Add(stat.Total);
        }
        return by.Where(kv => kv.Value.Damage > 0).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// A pet is any fighter name marked "pet" in at least one of the fights.
    /// </summary>
    private static HashSet<string> PetNames(List<Fight> fights) =>
        fights.SelectMany(x => x.Fighters).Where(kv => kv.Value.Kind == "pet").Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The kind comes from the first entry with that name in fight order, and is "other" when the
    /// name never appears.
    /// </summary>
    private static string KindOf(List<Fight> fights, string name) =>
        fights.SelectMany(x => x.Fighters).FirstOrDefault(kv => kv.Key == name).Value?.Kind ?? "other";

    private static List<MeterRow> Amounts(IEnumerable<KeyValuePair<string, long>> items, double seconds, string layout, string? opens = null, Func<string, string>? kind = null)
    {
        var byName = new Dictionary<string, long>(StringComparer.Ordinal);
        // Repeated names are summed into one row. The total and the maximum are floored at 1, so
        // share and bar fractions never divide by zero. Rows with no positive amount are dropped.
        foreach (var (n, v) in items) byName[n] = byName.GetValueOrDefault(n) + v;
        long total = Math.Max(1, byName.Values.Sum()), max = Math.Max(1, byName.Count > 0 ? byName.Values.Max() : 1);
        return byName.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value)
            .Select(kv => new MeterRow(layout, kv.Key, null, kv.Value, kv.Value / seconds, (double)kv.Value / total, (double)kv.Value / max, null,
                Kind: kind?.Invoke(kv.Key) ?? "other", Open: opens, Key: kv.Key)).ToList();
    }

    // The frame as it stood at moment `at`: the session in play then, with only the fights started
    // by then. null when no stored session reaches back that far.
    public static MeterFrame? LookBack(FightStore store, string character, string me, DateTime at)
    {
        // This finds the stored session in play at `at` and keeps only the fights that started by
        // then. With no such session, or no fights yet, there is nothing to show.
        if (store.SessionBefore(character, at) is not { } id) return null;
        var all = store.Session(character, id);
        var fights = all.Where(f => f.Start <= at).ToList(); // no peeking at later fights
        if (fights.Count == 0) return null;
        var last = fights[^1];
        // The last kept fight supplies the zone, difficulty, trio and stint. A difficulty implies
        // an instance. The frame has no open fights, and its usual is computed from the store as
        // of that fight's end.
        return new MeterFrame(me, last.Zone, last.Difficulty, last.Difficulty is not null, last.Trio, id, last.Stint, fights, [],
            Usual.From(store.InPlace(character, last.Zone, last.Difficulty, last.Trio, 600), last.End), null);
    }

    private static string Clock(double s)
    {
        // The time is rounded to whole seconds. Under an hour it reads "m:ss" (95 s is "1:35");
        // otherwise "h:mm:ss" (3725 s is "1:02:05").
        var t = TimeSpan.FromSeconds(Math.Round(s));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss}" : $"{t:m\\:ss}";
    }

    // Seconds of combat in the fights: a single fight by its own clock; several on the active clock
    // as the union of their bursts, on the kill clock as the union of their spans, each end padded
    // by a second.
    public static double CombatSeconds(IReadOnlyList<Fight> fights, string clock = "kill")
    {
        // An empty list counts as 1 second, never 0, so callers can divide by the result.
        if (fights.Count == 0) return 1;
        if (fights.Count == 1) return fights[0].SecondsBy(clock);
        if (clock != "kill")
        {
            var spans = new List<(DateTime, DateTime)>();
            foreach (var x in fights)
                if (x.Bursts.Count == 0) spans.Add((x.Start, x.End.AddSeconds(1)));
                else foreach (int[] burst in x.Bursts) spans.Add((x.Start.AddSeconds(burst[0]), x.Start.AddSeconds(burst[1] + 1)));
            spans.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            double sum = 0; var (cs, ce) = spans[0];
            // Spans sorted by start are merged while they overlap. For example, bursts [0,4] and
            // [3,9] become 0–5 and 3–10, which merge into 10 seconds.
            foreach (var (s, e) in spans.Skip(1))
                if (s <= ce) { if (e > ce) ce = e; }
                else { sum += (ce - cs).TotalSeconds; (cs, ce) = (s, e); }
            return Math.Max(1, sum + (ce - cs).TotalSeconds);
        }
        double seconds = 0; DateTime? start = null, stop = null;
        foreach (var x in fights.OrderBy(x => x.Start))
        {
            var end = x.End.AddSeconds(1);
            if (start is null) { start = x.Start; stop = end; continue; }
            // The kill clock merges whole fight spans. For example, fights 0–10, 5–20 and 30–40
            // give padded spans [0,11], [5,21] and [30,41], which total 21 + 11 = 32 seconds.
            if (x.Start <= stop) { if (end > stop) stop = end; }
            else { seconds += (stop!.Value - start.Value).TotalSeconds; start = x.Start; stop = end; }
        }
        seconds += (stop!.Value - start!.Value).TotalSeconds;
        return Math.Max(1, seconds);
    }
}
