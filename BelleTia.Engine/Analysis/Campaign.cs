using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// The reincarnation-campaign solver. A run reincarnates one race and three distinct classes,
/// raising each one rank, and is then relevelled at the experience multiplier of the highest
/// rank among the four. A plan's goals are a target rank per class (<see cref="CampaignPlan.Classes"/>)
/// and per race (<see cref="CampaignPlan.Races"/>); its rows say which runs are played. Races in
/// <see cref="CampaignPlan.Locked"/> are not open yet, so no generated run uses them; the first
/// generated run pays for the goals in <see cref="CampaignPlan.First"/>.
/// </summary>
public static class Campaign
{
    /// <summary>Reincarnation abilities gained this close together are one run.</summary>
    static readonly TimeSpan Together = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Every three-class set, in ClassNames.All order, built once. With 10 classes that is 120.
    /// </summary>
    static readonly List<string[]> Trios = AllTrios();

    public static IReadOnlyList<string> DefaultPrefer { get; } = [.. PlanPrefs.Roles.Select(r => r.Key)];

    /// <summary>The roles a plan can prefer.</summary>
    public static IReadOnlyList<PlanRole> Preferences => PlanPrefs.Roles;

    /// <summary>The race's canonical name, or null for no race.</summary>
    public static string? RaceName(string? text)
        => ClassNames.Races.FirstOrDefault(r => string.Equals(r, text?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>"class:ABBR" or "race:Name" for a class or race, named plainly or so keyed; null otherwise.</summary>
    public static string? GoalKey(string? text)
    {
        // Null reads as empty. A bare name is tried as a class first, so a name that is both a
        // class and a race keys the class. A class: prefix never falls back to a race.
        var t = text?.Trim() ?? "";
        bool race = t.StartsWith("race:", StringComparison.OrdinalIgnoreCase), cls = t.StartsWith("class:", StringComparison.OrdinalIgnoreCase);
        var name = race ? t[5..] : cls ? t[6..] : t;
        if (!race && ClassNames.Info(name) is { } c) return Roster.Key(false, c.Abbrev);
        return !cls && RaceName(name) is { } r ? Roster.Key(true, r) : null;
    }

    /// <summary>How well a trio fits the preferred roles, as the planner scores ideas.</summary>
    public static Func<IReadOnlyList<string>, double> Quality(IReadOnlyList<string> prefer)
    {
        // Each trio is scored once per TrioKey, so any order of the same classes shares a score.
        // The cache lives as long as the returned function. Scores are taken against an empty
        // engine state.
        var prefs = new PlanPrefs { Order = prefer.ToList() };
        var none = new EngineState();
        var scores = new Dictionary<string, double>();
        return trio =>
        {
            var key = ClassNames.TrioKey(trio);
            if (!scores.TryGetValue(key, out var score))
                scores[key] = score = Planner.Evaluate(trio, none, [], prefs).Score;
            return score;
        };
    }

    /// <summary>The runs the roster has seen: a race and the classes reincarnated with it, each at the
    /// time its last ability was gained.</summary>
    public static List<ReincarnationEvent> Events(Roster roster)
    {
        var seen = roster.Classes.Values.SelectMany(i => i.Seen.Select(t => (At: t, Race: false, Name: ClassNames.Abbrev(i.Name))))
            .Concat(roster.Races.Values.SelectMany(i => i.Seen.Select(t => (At: t, Race: true, i.Name))))
            .OrderBy(x => x.At).ToList();
        var events = new List<ReincarnationEvent>();
        DateTime start = default, last = default;
        string? race = null;
        var classes = new List<string>();
        foreach (var x in seen)
        {
            bool open = race is not null || classes.Count > 0;
            // A run closes when the next gain comes more than Together after the run's first gain
            // (not its last). It also closes when the gain would bring a second race, a fourth
            // class or a repeated class.
            if (open && (x.At - start > Together || (x.Race ? race is not null : classes.Count == 3 || classes.Contains(x.Name))))
            {
                // The run is stamped at its last gain, and a run with no race gets the empty name.
                // classes is copied because it is cleared next.
                events.Add(new(last, race ?? "", classes.ToList()));
                race = null; classes.Clear(); open = false;
            }
            if (!open) start = x.At;
            last = x.At;
            if (x.Race) race = x.Name; else classes.Add(x.Name);
        }
        // The run still open at the end is flushed here.
        if (race is not null || classes.Count > 0) events.Add(new(last, race ?? "", classes));
        return events;
    }

    /// <summary>The runs of each row already played: its marks, or the reincarnations since the plan
    /// began that match it, whichever is more; and those that match no row.</summary>
    public static (int[] Done, List<ReincarnationEvent> OffPlan) DoneCounts(CampaignPlan plan, IReadOnlyList<ReincarnationEvent> events)
    {
        var rows = plan.Loadouts;
        var matched = new int[rows.Count];
        var off = new List<ReincarnationEvent>();
        // Without Since no event counts, and only the marks decide.
        foreach (var e in plan.Since is { } since ? events.Where(e => e.At >= since) : [])
        {
            // Each event fills the first row with room left whose race and trio match, in any
            // class order. The index is -1 when none match.
            int row = Enumerable.Range(0, rows.Count).FirstOrDefault(i => matched[i] < rows[i].Times
                && rows[i].Race == e.Race && ClassNames.TrioKey(rows[i].Classes) == e.TrioKey, -1);
            if (row < 0) off.Add(e); else matched[row]++;
        }
        // The larger of marks and matches, capped at the row's Times. Times 3, Marked 1 and two
        // matches give 2.
        return (rows.Select((l, i) => Math.Min(l.Times, Math.Max(l.Marked, matched[i]))).ToArray(), off);
    }

    /// <summary>The plan played out from the ranks: every run with what it pays for, the goals at the
    /// end, and how far the plan is from the floor.</summary>
    public static CampaignView Evaluate(CampaignPlan plan, IReadOnlyDictionary<string, int> classes,
        IReadOnlyDictionary<string, int> races, IReadOnlyList<ReincarnationEvent> events,
        (string Race, string TrioKey)? open, IReadOnlyList<CampaignPreset> presets)
    {
        var (done, off) = DoneCounts(plan, events);
        var (runs, endClasses, endRaces, classesDoneAt) = Simulate(plan, classes, races, done);
        // The newest played run of the open journey is still being levelled.
        if (open is { } o && runs.FindLastIndex(r => r.State == "done" && r.Race == o.Race && ClassNames.TrioKey(r.Classes) == o.TrioKey) is var at and >= 0)
            runs[at] = runs[at] with { State = "leveling" };
        var left = runs.Where(r => r.State is "next" or "planned").ToList();
        var goals = plan.Classes.Select(kv => new CampaignGoal("class", kv.Key, kv.Value, classes.GetValueOrDefault(kv.Key), endClasses.GetValueOrDefault(kv.Key)))
            .Concat(plan.Races.Select(kv => new CampaignGoal("race", kv.Key, kv.Value, races.GetValueOrDefault(kv.Key), endRaces.GetValueOrDefault(kv.Key))))
            .ToList();
        // A row's Xp is the highest multiplier among its remaining runs, or 0 when none remain.
        var rows = plan.Loadouts.Select((l, i) => new CampaignLoadoutRow(i, l.Race, l.Classes, l.Times, done[i], l.Pinned,
            left.Where(r => r.Loadout == i).Select(r => r.Xp).DefaultIfEmpty(0).Max())).ToList();
        // Reincarnations before the plan began, or all of them when the plan has no start.
        var before = events.Where(e => plan.Since is not { } since || e.At < since)
            .Select(e => new CampaignPlayed(e.At, e.Race, e.TrioKey)).ToList();
        // The played count includes the run still levelling. Unseen is the number of race ranks
        // not explained by an event with a race, never below zero.
        return new CampaignView(plan, rows, runs, runs.Count - left.Count, left.Count,
            Math.Round(left.Sum(r => r.Xp), 2), left.Count > 0 ? left[^1].Xp : 0, goals,
            ClassNames.All.Min(c => classes.GetValueOrDefault(c.Abbrev)), ClassNames.All.Min(c => endClasses.GetValueOrDefault(c.Abbrev)),
            off.Select(e => new CampaignOffPlan(e.At, e.Race, e.TrioKey)).ToList(), presets,
            new Dictionary<string, int>(classes), new Dictionary<string, int>(races), Floor(plan, classes, races), classesDoneAt,
            Played: before, Unseen: Math.Max(0, races.Values.Sum() - events.Count(e => e.Race.Length > 0)));
    }

    /// <summary>Other plans that meet the goals: the unpinned rows rebuilt, then every row rebuilt.</summary>
    public static List<CampaignChange> Fixes(CampaignPlan plan, IReadOnlyDictionary<string, int> classes,
        IReadOnlyDictionary<string, int> races, IReadOnlyList<ReincarnationEvent> events, Func<IReadOnlyList<string>, double> quality)
    {
        var (done, _) = DoneCounts(plan, events);
        var unpinned = plan.Normalized();
        unpinned.Loadouts.ForEach(l => l.Pinned = false);
        var fixes = new List<CampaignChange>();
        // The first pass honours the plan's pins; the second ignores them.
        foreach (var (from, what) in new[] { (plan, "the unpinned rows"), (unpinned, "every row") })
        {
            var rows = Generate(from, classes, races, done, quality);
            // A rebuild equal to the plan or to an earlier suggestion is not offered.
            if (Same(rows, plan.Loadouts) || fixes.Any(f => Same(f.Loadouts, rows))) continue;
            fixes.Add(new CampaignChange($"Rebuild {what}: {rows.Sum(l => l.Times)} runs", new CampaignDelta(-1), rows));
        }
        return fixes;
    }

    /// <summary>What row <paramref name="index"/> can switch to: every race and, slot by slot, every
    /// class, marked by whether it still has a goal there, and the three best other trios for the
    /// row. A row already played is locked.</summary>
    public static CampaignOptions Options(CampaignPlan plan, IReadOnlyDictionary<string, int> classes,
        IReadOnlyDictionary<string, int> races, IReadOnlyList<ReincarnationEvent> events,
        Func<IReadOnlyList<string>, double> quality, int index)
    {
        var (done, _) = DoneCounts(plan, events);
        // An index out of range, or a row already fully played, offers nothing.
        if (index < 0 || index >= plan.Loadouts.Count || done[index] >= plan.Loadouts[index].Times)
            return new CampaignOptions(index, [], [], []);
        var row = plan.Loadouts[index];
        var c = new Dictionary<string, int>(classes);
        var r = new Dictionary<string, int>(races);
        // Only the unplayed runs of earlier rows advance the ranks. Played runs are taken to be in
        // the ranks already, as Simulate also assumes.
        for (int i = 0; i < index; i++) Play(plan.Loadouts[i], plan.Loadouts[i].Times - done[i], c, r);
        bool Short(string key, Dictionary<string, int> goals, Dictionary<string, int> ranks) => ranks.GetValueOrDefault(key) < goals.GetValueOrDefault(key);

        // Labels apply in priority order: current, then locked, then still short of its goal, else
        // spare.
        var raceChoices = ClassNames.Races.Select(x => new CampaignChoice(x,
            x == row.Race ? "current" : plan.Locked.Contains(x) ? "locked" : Short(x, plan.Races, r) ? "goal" : "spare",
            new CampaignDelta(index, x, row.Classes))).ToList();
        var classChoices = Enumerable.Range(0, 3).Select(slot => (IReadOnlyList<CampaignChoice>)ClassNames.All.Select(x => new CampaignChoice(x.Abbrev,
            x.Abbrev == row.Classes[slot] ? "current" : row.Classes.Contains(x.Abbrev) ? "taken" : Short(x.Abbrev, plan.Classes, c) ? "goal" : "spare",
            new CampaignDelta(index, row.Race, row.Classes.Select((y, k) => k == slot ? x.Abbrev : y).ToList()))).ToList()).ToList();
        var need = Shortfall(plan.Classes, c);
        // The row keeps its race, and the current trio is left out whatever its class order.
        var swaps = Best(need, row.Race, c, r, quality).Where(t => ClassNames.TrioKey(t) != ClassNames.TrioKey(row.Classes)).Take(3)
            .Select(t =>
            {
                var rows = plan.Loadouts.Select(l => l.Copy()).ToList();
                rows[index].Classes = [.. t];
                return new CampaignChange($"{row.Race} {string.Join("/", t)}", new CampaignDelta(index, row.Race, t), rows);
            }).ToList();
        return new CampaignOptions(index, swaps, raceChoices, classChoices);
    }

    /// <summary>Rows that meet the goals from the ranks: pinned rows stay whole and of the others only
    /// the played runs stay; then each new run takes the race furthest from its goal and the trio that
    /// covers the most classes short of theirs, at the lowest rank, that fits the preferences best.</summary>
    public static List<CampaignLoadout> Generate(CampaignPlan plan, IReadOnlyDictionary<string, int> classes,
        IReadOnlyDictionary<string, int> races, int[] done, Func<IReadOnlyList<string>, double> quality)
    {
        var c = new Dictionary<string, int>(classes);
        var r = new Dictionary<string, int>(races);
        var rows = new List<CampaignLoadout>();
        for (int i = 0; i < plan.Loadouts.Count; i++)
        {
            var l = plan.Loadouts[i].Copy();
            int played = i < done.Length ? done[i] : 0;
            // Pinned rows stay whole, and their unplayed runs count into the ranks. Unpinned rows
            // shrink to their played runs, which are marked, and unpinned rows with nothing played
            // are dropped.
            if (l.Pinned) Play(l, l.Times - played, c, r);
            else if (played > 0) { l.Times = played; l.Marked = played; }
            else continue;
            rows.Add(l);
        }
        // rows.Count equals kept until the first generated run is added, which is how First
        // applies to that run only.
        int kept = rows.Count;
        // Entries of First that cannot be keyed are dropped.
        var first = plan.First.Select(GoalKey).OfType<string>().ToList();
        // Total runs never exceed three per row times the most rows allowed.
        while (rows.Sum(l => l.Times) < 3 * CampaignPlan.MaxLoadouts)
        {
            var need = Shortfall(plan.Classes, c);
            var raceNeed = plan.Races.Where(kv => r.GetValueOrDefault(kv.Key) < kv.Value && !plan.Locked.Contains(kv.Key)).ToList();
            // Race goals held only by locked races do not keep the loop going.
            if (need.Count == 0 && raceNeed.Count == 0) break;
            var wanted = rows.Count == kept ? first : [];
            // The race is the first run's forced race if it is open. Otherwise it is the race
            // furthest from its goal, then the lowest rank, then by name. Failing that, the
            // lowest-ranked open race, and finally the first race even if it is locked.
            var race = wanted.Where(k => k.StartsWith("race:")).Select(k => k[5..]).FirstOrDefault(x => !plan.Locked.Contains(x))
                ?? raceNeed.OrderByDescending(kv => kv.Value - r.GetValueOrDefault(kv.Key)).ThenBy(kv => r.GetValueOrDefault(kv.Key))
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key).FirstOrDefault()
                ?? ClassNames.Races.Where(x => !plan.Locked.Contains(x)).OrderBy(x => r.GetValueOrDefault(x)).FirstOrDefault()
                ?? ClassNames.Races[0];
            var forced = wanted.Where(k => k.StartsWith("class:")).Select(k => k[6..]).Take(3).ToList();
            // The best-ranked trio that holds every forced class.
            var trio = Best(need, race, c, r, quality).First(t => forced.All(t.Contains));
            var run = new CampaignLoadout { Race = race, Classes = [.. trio], Times = 1 };
            Play(run, 1, c, r);
            // A run joins the previous generated row only with the same race and the same trio in
            // order, and only while that row has under three runs; kept rows are never extended.
            // When the rows are full, the run is not recorded and the loop stops.
            if (rows.Count > kept && rows[^1] is { Times: < 3 } last && last.Race == race && last.Classes.SequenceEqual(trio)) last.Times++;
            else if (rows.Count < CampaignPlan.MaxLoadouts) rows.Add(run);
            else break;
        }
        return rows;
    }

    /// <summary>The ready-made campaigns, each solved against the roster.</summary>
    public static List<CampaignPreset> Presets(IReadOnlyDictionary<string, int> classes, IReadOnlyDictionary<string, int> races,
        Func<IReadOnlyList<string>, double> quality)
        => Names.Select(n =>
        {
            var plan = Preset(n.Name);
            // Presets are solved as if nothing has been played.
            plan.Loadouts = Generate(plan, classes, races, [], quality);
            var (runs, _, _, _) = Simulate(plan, classes, races, new int[plan.Loadouts.Count]);
            return new CampaignPreset(n.Name, n.Label, plan, runs.Count);
        }).ToList();

    static readonly (string Name, string Label)[] Names =
    [
        ("all", "Every class and race to rank 3"),
        ("classes", "Every class to rank 3"),
        ("completionist", "Every class once, for Completionist"),
    ];

    /// <summary>A ready-made campaign's goals, with no rows yet; an unknown name has no goals.</summary>
    public static CampaignPlan Preset(string name)
    {
        var plan = new CampaignPlan();
        // An unknown name gets rank 0, so the plan has no goals.
        int classRank = name switch { "all" or "classes" => ClassNames.MaxPassiveRank, "completionist" => 1, _ => 0 };
        if (classRank > 0) foreach (var c in ClassNames.All) plan.Classes[c.Abbrev] = classRank;
        if (name == "all") foreach (var race in ClassNames.Races) plan.Races[race] = ClassNames.MaxPassiveRank;
        return plan;
    }

    /// <summary>The fewest runs that can meet the goals from these ranks.</summary>
    static CampaignFloor Floor(CampaignPlan plan, IReadOnlyDictionary<string, int> classes, IReadOnlyDictionary<string, int> races)
    {
        // Each run raises one race by one, so race runs are at least the summed race shortfall.
        int raceRuns = plan.Races.Sum(kv => Math.Max(0, kv.Value - races.GetValueOrDefault(kv.Key)));
        var missing = plan.Classes.Select(kv => Math.Max(0, kv.Value - classes.GetValueOrDefault(kv.Key))).ToList();
        // Each run raises three distinct classes by one. So class runs are at least the largest
        // shortfall and at least the summed shortfall over three, rounded up: shortfalls 3, 1, 1,
        // 1 give max(3, 2) = 3.
        int classRuns = Math.Max(missing.DefaultIfEmpty(0).Max(), (missing.Sum() + 2) / 3);
        return new CampaignFloor(Math.Max(raceRuns, classRuns));
    }

    /// <summary>Every run of the plan in order, the played ones as they stand and the others played
    /// out from the ranks; the ranks at the end; and the run after which every class goal is met.</summary>
    static (List<CampaignRun> Runs, Dictionary<string, int> Classes, Dictionary<string, int> Races, int? ClassesDoneAt) Simulate(
        CampaignPlan plan, IReadOnlyDictionary<string, int> classes, IReadOnlyDictionary<string, int> races, int[] done)
    {
        var c = new Dictionary<string, int>(classes);
        var r = new Dictionary<string, int>(races);
        bool ClassesMet() => plan.Classes.All(kv => c.GetValueOrDefault(kv.Key) >= kv.Value);
        // 0 when the class goals are already met before any run.
        int? classesDoneAt = ClassesMet() ? 0 : null;
        var runs = new List<CampaignRun>();
        for (int i = 0; i < plan.Loadouts.Count; i++)
        {
            var l = plan.Loadouts[i];
            for (int k = 0; k < l.Times; k++)
            {
                int n = runs.Count + 1;
                // Played runs leave the ranks alone and carry no multiplier.
                if (k < done[i]) { runs.Add(new(n, i, l.Race, l.Classes, "done", 0, 0, [], [])); continue; }
                Play(l, 1, c, r);
                var gains = new List<CampaignGain>();
                var past = new List<string>();
                // The race is checked first, then the classes. A rank at or below its goal is a
                // gain; one past it lands in past.
                foreach (var (kind, key, rank, goals) in l.Classes.Select(x => ("class", x, c[x], plan.Classes)).Prepend(("race", l.Race, r[l.Race], plan.Races)))
                    if (rank <= goals.GetValueOrDefault(key)) gains.Add(new(kind, key, rank));
                    else past.Add(Roster.Key(kind == "race", key));
                // The multiplier follows the highest rank among the four after this run.
                int after = l.Classes.Select(x => c[x]).Append(r[l.Race]).Max();
                // The first unplayed run is next; every later one is planned.
                runs.Add(new(n, i, l.Race, l.Classes, runs.Any(x => x.State is "next" or "planned") ? "planned" : "next",
                    after, Planner.XpMultiplier(after), gains, past));
                classesDoneAt ??= ClassesMet() ? n : null;
            }
        }
        return (runs, c, r, classesDoneAt);
    }

    /// <summary>How far each goal still is from its rank, for the goals not met.</summary>
    static Dictionary<string, int> Shortfall(Dictionary<string, int> goals, Dictionary<string, int> ranks)
        => goals.Where(kv => ranks.GetValueOrDefault(kv.Key) < kv.Value).ToDictionary(kv => kv.Key, kv => kv.Value - ranks.GetValueOrDefault(kv.Key));

    /// <summary>Counts <paramref name="times"/> runs of a row into the ranks.</summary>
    static void Play(CampaignLoadout l, int times, Dictionary<string, int> classes, Dictionary<string, int> races)
    {
        // Zero or negative times count nothing.
        if (times <= 0) return;
        races[l.Race] = races.GetValueOrDefault(l.Race) + times;
        foreach (var x in l.Classes) classes[x] = classes.GetValueOrDefault(x) + times;
    }

    /// <summary>Trios for a run on a race, best first: the most classes short of their goals, the
    /// largest shortfall, the lowest rank after the run, then the preferences.</summary>
    static IEnumerable<string[]> Best(Dictionary<string, int> need, string race, Dictionary<string, int> classes,
        Dictionary<string, int> races, Func<IReadOnlyList<string>, double> quality)
        => Trios.OrderByDescending(t => t.Count(need.ContainsKey))
            .ThenByDescending(t => t.Sum(x => need.GetValueOrDefault(x)))
            .ThenBy(t => Math.Max(races.GetValueOrDefault(race), t.Max(x => classes.GetValueOrDefault(x))))
            .ThenByDescending(t => quality(t))
            .ThenBy(t => string.Join("/", t), StringComparer.Ordinal);

    /// <summary>
    /// Classes compare in order here, unlike TrioKey.
    /// </summary>
    static bool Same(IReadOnlyList<CampaignLoadout> a, IReadOnlyList<CampaignLoadout> b)
        => a.Count == b.Count && a.Zip(b).All(x => x.First.Race == x.Second.Race && x.First.Times == x.Second.Times
            && x.First.Classes.SequenceEqual(x.Second.Classes));

    static List<string[]> AllTrios()
    {
        var all = ClassNames.All.Select(c => c.Abbrev).ToArray();
        var trios = new List<string[]>();
        for (int a = 0; a < all.Length; a++)
            for (int b = a + 1; b < all.Length; b++)
                for (int d = b + 1; d < all.Length; d++)
                    trios.Add([all[a], all[b], all[d]]);
        return trios;
    }
}
