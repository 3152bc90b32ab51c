using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// The relevels: each reincarnation starts a journey from level one for its trio, which runs
/// until the next reincarnation. A journey gathers the crawls its trio played in that time and
/// the open-world hunts, and, while unfinished, estimates the hours left from the finished ones.
/// </summary>
public static class Journeys
{
    /// <summary>One journey per trio per reincarnation, oldest first.</summary>
    public static List<Journey> Build(PlayFacts facts, EngineState s, TrackerOptions o, List<FieldStretch> hunts)
    {
        var cap = o.LevelCap;
        var events = Campaign.Events(s.Roster);
        var journeys = new List<Journey>();
        for (int i = 0; i < events.Count; i++)
        {
            var e = events[i];
            // Each journey runs until the next reincarnation, and the last one runs open-ended. A
            // crawl starting exactly at a reincarnation belongs to the new journey.
            var until = i + 1 < events.Count ? events[i + 1].At : DateTime.MaxValue;
            var visits = facts.Visits.Where(v => v.Start >= e.At && v.Start < until).ToList();
            var field = hunts.Where(h => h.Start >= e.At && h.Start < until).ToList();
            // The event's classes, else the trio its crawls were played with.
            var trio = e.Classes.Count == 3 ? string.Join("/", e.Classes)
                : visits.Select(v => facts.Trio(v.Id).Trio).FirstOrDefault(t => t is not null);
            // A journey with neither three classes nor a crawl trio is dropped, and its hunts go
            // with it.
            if (trio is null) continue;
            var key = ClassNames.TrioKey(trio);
            var race = e.Race.Length > 0 ? e.Race
                : visits.Select(v => facts.Trio(v.Id).Race).FirstOrDefault(r => r is not null) ?? "";
            // Crawls with an unknown trio are kept; only crawls known to be another trio's are
            // dropped.
            var mine = visits.Where(v => facts.Trio(v.Id).Trio is not { } t || ClassNames.TrioKey(t) == key).ToList();
            // Only the latest journey gets the live state, so only it can take the live level and
            // stay open-ended.
            journeys.Add(One(trio, key, race, e.At, mine, field, i == events.Count - 1 ? s : null, facts, o));
        }

        // The unfinished ones are estimated from the finished.
        var done = journeys.Where(j => j.Done && j.Levels > 0).ToList();
        // This gives the median hours per level, taken from LevelFrom to the cap and divided by
        // the rank multiplier. For example, 20 h over levels 1→50 at multiplier 2 gives 20/49/2 ≈
        // 0.204.
        double? perLevel = done.Count > 0
            ? RouteAnalysis.Median(done.Select(j => j.ActiveHours / (cap - j.LevelFrom) / Planner.XpMultiplier(j.Rank)))
            : null;
        return journeys.Select(j =>
        {
            // Journeys are left as they are when none has finished or the median is not positive.
            if (j.Done || perLevel is not { } h || h <= 0) return j;
            // For example, 0.2 h per level at multiplier 1, at level 30 with a cap of 50, gives
            // 0.2·20 = 4.0 h.
            var eta = Math.Round(h * Planner.XpMultiplier(j.Rank) * (cap - j.LevelNow), 1);
            var mineLevels = j.LevelNow - j.LevelFrom;
            // Pace stays null without levels or hours, which avoids dividing by zero.
            double? pace = mineLevels > 0 && j.ActiveHours > 0
                ? Math.Round(h * Planner.XpMultiplier(j.Rank) * mineLevels / j.ActiveHours, 2) : null;
            return j with
            {
                EtaHours = eta, Pace = pace,
                EtaNote = $"from {done.Count} finished relevel{(done.Count == 1 ? "" : "s")}",
                Projection = [new(j.ActiveHours, j.LevelNow), new(j.ActiveHours + eta, cap)],
            };
        }).ToList();
    }

    static Journey One(string trio, string key, string race, DateTime at, List<Visit> visits,
        List<FieldStretch> field, EngineState? live, PlayFacts facts, TrackerOptions o)
    {
        var stats = visits.Select(v => (V: v, S: VisitStats.From(v, v.EndTime, o))).ToList();
        // The route: consecutive crawls in one place make a leg, as do consecutive hunts in one zone.
        var steps = stats.Select(x => (x.V.Start, Zone: x.V.BaseZone, x.V.Difficulty, Kind: x.V.Difficulty is null ? "instance" : "crawl",
                From: x.V.LevelStart, To: x.V.LevelEnd, x.S.ActiveMinutes, Levels: x.S.LevelsGained, x.S.T5))
            .Concat(field.Select(f => (f.Start, f.Zone, Difficulty: (int?)null, Kind: "open world",
                From: f.Level, To: f.LevelEnd, ActiveMinutes: f.Minutes, f.Levels, T5: 0.0)))
            .OrderBy(x => x.Start).ToList();
        var route = new List<JourneyLeg>();
        var curve = new List<CurvePoint> { new(0, 1) };
        double hours = 0;
        foreach (var x in steps)
        {
            hours += x.ActiveMinutes / 60;
            // The curve starts at (0 h, level 1) and gains a point only where the reached level is
            // known.
            if (x.To is { } reached) curve.Add(new(Math.Round(hours, 2), reached));
            // A step merges only with the leg just before it, so a zone revisited after another
            // place starts a new leg.
            if (route.Count > 0 && route[^1] is var last && last.BaseZone == x.Zone && last.Difficulty == x.Difficulty && last.Kind == x.Kind)
                route[^1] = last with
                {
                    LevelTo = x.To ?? last.LevelTo, Crawls = last.Crawls + 1, ActiveMinutes = last.ActiveMinutes + x.ActiveMinutes,
                    Levels = last.Levels + x.Levels, T5 = last.T5 + x.T5,
                };
            else route.Add(new(x.Zone, x.Difficulty, x.From, x.To, 1, x.ActiveMinutes, x.Levels, x.T5, x.Kind));
        }

        int highest = steps.Select(x => x.To ?? x.From ?? 1).DefaultIfEmpty(1).Max();
        // The live level counts only when the live trio is this journey's. Otherwise the highest
        // level seen is used, or 1 with no steps.
        int now = live is not null && live.Trio is { } t && ClassNames.TrioKey(t) == key && live.Level is { } l ? l : highest;
        var end = steps.Count > 0 ? stats.Select(x => x.V.EndTime).Concat(field.Select(f => f.End)).Max() : at;
        double instanceHours = stats.Sum(x => x.S.ActiveMinutes) / 60, fieldHours = field.Sum(f => f.Minutes) / 60;
        double instanceLevels = stats.Sum(x => x.S.LevelsGained), fieldLevels = field.Sum(f => f.Levels);
        // A live journey's end is DateTime.MaxValue. The journey is done once its level reaches
        // the cap.
        return new Journey(trio, key, race, at, at, live is not null ? DateTime.MaxValue : end, 1, now, now >= o.LevelCap,
            Math.Round(instanceHours + fieldHours, 2), Math.Round((end - at).TotalHours, 2),
            visits.Count(v => v.Difficulty is not null), visits.Sum(v => v.Kills) + field.Sum(f => f.Kills),
            visits.Sum(v => v.Deaths), Math.Round(stats.Sum(x => x.S.T5), 1),
            Math.Round(instanceLevels + fieldLevels, 2),
            facts.RankAt(key, at), route, null, null, "", curve,
            FieldHours: Math.Round(fieldHours, 2), FieldLevels: Math.Round(fieldLevels, 2),
            InstanceHours: Math.Round(instanceHours, 2), InstanceLevels: Math.Round(instanceLevels, 2));
    }

    /// <summary>The rank an incarnation had at a moment: its rank now, less the reincarnations after it.</summary>
    public static int RankAt(Incarnation inc, DateTime time)
        => Math.Max(0, inc.Rank - inc.Seen.Count(t => t > time));

    /// <summary>Active hours per level, indexed by level (0..cap): each crawl's active hours are
    /// spread over the levels it covered, a level at a time with the fraction of it gained;
    /// NaN where no crawl covered any of a level.</summary>
    public static double[] HoursPerLevel(IEnumerable<Visit> crawls, TrackerOptions o)
    {
        // Both arrays are sized cap+1 so they can be indexed by level directly.
        var hours = new double[o.LevelCap + 1];
        var levels = new double[o.LevelCap + 1];
        foreach (var v in crawls)
            if (v.LevelStart is int l && l >= 0 && l <= o.LevelCap && v.LevelsGained > 0)
            {
                double perLevel = VisitStats.From(v, v.EndTime, o).ActiveMinutes / 60 / v.LevelsGained;
                // For example, starting at 10 and gaining 2.5 credits levels 10 and 11 in full and
                // level 12 with 0.5. Nothing past the cap is credited, and the 1e-9 bound skips
                // float leftovers.
                for (double left = v.LevelsGained; left > 1e-9 && l <= o.LevelCap; left -= 1, l++)
                {
                    double f = Math.Min(1, left);
                    hours[l] += f * perLevel;
                    levels[l] += f;
                }
            }
        return hours.Select((h, l) => levels[l] > 0 ? h / levels[l] : double.NaN).ToArray();
    }

    /// <summary>The trio and race each visit was played with: its own where it knows them, else
    /// those of the next visit that does, as long as the level has not dropped in between (the
    /// same life, /who'd later).</summary>
    public static Dictionary<string, (string? Trio, string? Race)> Attribute(IReadOnlyList<Visit> visits)
    {
        var result = new Dictionary<string, (string? Trio, string? Race)>();
        (string? Trio, string? Race, int? Level) next = (null, null, null);
        // Visits are walked newest first, so a visit without a trio inherits from the nearest
        // later visit that has one.
        foreach (var v in visits.OrderByDescending(v => v.Start))
        {
            if (v.Trio is not null) next = (v.Trio, v.Race, v.LevelStart);
            else if (next.Level is { } nl && v.LevelEnd is { } le && le > nl) next = (null, null, null);
            result[v.Id] = v.Trio is not null ? (v.Trio, v.Race) : (next.Trio, next.Race);
            // This keeps the comparison against the nearest later visit that knows its start
            // level.
            if (v.LevelStart is { } ls) next.Level = ls;
        }
        return result;
    }
}
