using BelleTia.Engine.Model;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Analysis;

/// <summary>The facts a slice of play is being compared on, worked out from the record: which trio
/// ran each leveling, what its party looked like, when bonus XP was on, and what a run's hunting
/// amounted to. Built once per analysis; every measure after asks it instead of re-deriving the
/// same conclusion (see <see cref="TrioInference.Attribute(IReadOnlyList{Visit}, IReadOnlyDictionary{string, int})"/>).</summary>
public sealed class PlayFacts
{
    /// <summary>No trio, no race, nothing committed.</summary>
    private static readonly TrioCall NoTrio = new(null, null, "none", []);

    private readonly Roster _roster;
    private readonly IReadOnlyDictionary<string, (int Kills, int Party)> _party;
    // Built on first use.
    private List<(DateTime Start, string? Trio)>? _timeline;
    private readonly List<(DateTime Start, DateTime End)> _bonus;

    private PlayFacts(IReadOnlyList<Visit> visits, Roster roster,
        IReadOnlyDictionary<string, int>? spellClasses,
        IReadOnlyDictionary<string, (int Kills, int Party)> party,
        IEnumerable<BonusXpSpan>? bonus = null)
    {
        // Visits are sorted by start once, and the trio calls, the timeline and Segments all read
        // this order.
        Visits = visits.OrderBy(v => v.Start).ToList();
        // Null bonus data means no bonus periods, so DuringBonus is always false.
        _bonus = (bonus ?? []).Select(b => (b.Start, b.End)).ToList();
        _roster = roster;
        SpellClasses = spellClasses;
        _party = party;
        // Trio attribution runs once here, and every later measure reads the same Calls.
        Calls = TrioInference.Attribute(Visits, spellClasses);
        // The call's own trio name and race.
        Pairs = Calls.ToDictionary(x => x.Key, x => (Trio: x.Value.Trio, Race: x.Value.Race));
    }

    /// <summary>Build from the records of a slice, with the trio as one decision shared by every
    /// measure.</summary>
    public static PlayFacts From(IReadOnlyList<Visit> visits, EngineState state,
        IReadOnlyDictionary<string, int>? spellClasses = null,
        IReadOnlyDictionary<string, (int Kills, int Party)>? party = null)
        => new(visits, state.Roster, spellClasses,
            party ?? new Dictionary<string, (int, int)>(), state.BonusXp);

    /// <summary>Whether the span overlaps any bonus-XP period.</summary>
    public bool DuringBonus(DateTime start, DateTime end)
        => _bonus.Any(b => start <= b.End && end >= b.Start);

    public IReadOnlyList<Visit> Visits { get; }
    public IReadOnlyDictionary<string, int>? SpellClasses { get; }

    /// <summary>One settled answer per visit, keyed by visit id.</summary>
    public IReadOnlyDictionary<string, TrioCall> Calls { get; }

    /// <summary>The same answer as (<c>Trio</c>, <c>Race</c>), reshaped for callers that only need
    /// the classes.</summary>
    public IReadOnlyDictionary<string, (string? Trio, string? Race)> Pairs { get; }

    /// <summary>The decided trio, or an empty call where none was worked out.</summary>
    public TrioCall Trio(string visitId) => Calls.GetValueOrDefault(visitId) ?? NoTrio;

    /// <summary>The visit's kills and party kills; zeros for a visit with no party data.</summary>
    public (int Kills, int Party) Party(string visitId) => _party.GetValueOrDefault(visitId);

    /// <summary>The share of the visit's kills made in a party, 0 when it has no party data.</summary>
    public double PartyShare(string visitId)
    {
        var (kills, party) = Party(visitId);
        // No kills gives 0 rather than dividing by zero.
        return kills <= 0 ? 0 : (double)party / kills;
    }

    /// <summary>A leveling that <see cref="RouteAnalysis.PreNerfDdd"/> marks is left out.</summary>
    public static bool LeftOutForDdd(Visit v) => RouteAnalysis.PreNerfDdd(v);

    /// <summary>The joint rank of a trio at a moment: the highest rank among its members.</summary>
    public int RankAt(string? trio, DateTime time)
        => (trio?.Split('/') ?? [])
            .Select(c => _roster.Classes.GetValueOrDefault(c) is { } inc
                ? Journeys.RankAt(inc, time) : 0)
            .DefaultIfEmpty(0).Max();

    /// <summary>The trio of the closed visit starting nearest to the given moment, if it is within
    /// the given span.</summary>
    public string? TrioNear(DateTime time, double hours = 6)
    {
        // Built lazily and kept. It holds only closed visits with a decided trio, in start order,
        // which the searches below depend on.
        if (_timeline == null)
            _timeline = Visits.Where(v => v.Closed)
                .Select(v => (v.Start, Trio: Trio(v.Id).Trio)).Where(x => x.Trio != null)
                .Select(x => (x.Start, x.Trio!)).ToList();
        // With no match on a side, the tuple is default: a default DateTime and a null trio.
        var (before, beforeTrio) = _timeline.LastOrDefault(x => x.Start <= time);
        var (after, afterTrio) = _timeline.FirstOrDefault(x => x.Start > time);
        // A tie goes to the earlier visit. Two hours before and two hours after picks the one
        // before.
        var (best, bestTrio) = beforeTrio != null && (afterTrio == null || time - before <= after! - time) ? (before, beforeTrio) : (after, afterTrio);
        // Beyond the span, six hours by default, no trio is given.
        return bestTrio != null && Math.Abs((best - time).TotalHours) <= hours ? bestTrio : null;
    }

    /// <summary>Every closed leveling and open-world hunt in a slice as a row, with its trio on it.
    /// Levelings marked by <see cref="LeftOutForDdd"/>, early hunts without a usable trio or with a
    /// bard in it, and anything during bonus XP are counted instead of listed.</summary>
    public (List<LevelingSegment> Rows, int LeftOutForDdd, int OpenWorldInFarm, int InBonus) Segments(
        IReadOnlyList<KillRecord> openKills, IReadOnlyList<PathfinderStore.LootRow> openLoot,
        IReadOnlyList<LevelRecord> deaths, TrackerOptions o)
    {
        var done = Visits.Where(v => v.Closed).ToList();
        var rows = new List<LevelingSegment>();
        var left = 0;
        var inBonus = 0;
        foreach (var v in done)
        {
            // The DDD check runs before the bonus check, so a visit that is both is counted only
            // as left out.
            if (LeftOutForDdd(v)) { left++; continue; }
            if (DuringBonus(v.Start, v.EndTime)) { inBonus++; continue; }
            var trio = Trio(v.Id).Trio;
            rows.Add(LevelingSegment.From(VisitStats.From(v, v.EndTime, o), RankAt(trio, v.Start), PartyShare(v.Id))
                with { Trio = trio });
        }
        var fragmentValue = o.FragmentValue;
        double Value(PathfinderStore.LootRow l)
            => l.Count * MoteTiers.T5Value(l.Tier) * (l.Kind == LootKind.Fragment ? fragmentValue : 1);
        var inFarm = 0;
        foreach (var f in FieldHunts.From(openKills, o.LevelCap))
        {
            var trio = TrioNear(f.Start);
            // Before FarmPatch, a hunt with no nearby trio or with a BRD is counted and skipped.
            // This runs before the bonus check, so each hunt is counted once.
            if (f.Start < RouteAnalysis.FarmPatch && (trio == null || trio.Split('/').Contains("BRD"))) { inFarm++; continue; }
            if (DuringBonus(f.Start, f.End)) { inBonus++; continue; }
            // Loot and deaths are taken up to one minute past the hunt's end, inclusive at both
            // ends.
            var join = f.End.AddMinutes(1);
            var farmLoot = openLoot.Where(l => l.Time >= f.Start && l.Time <= join).ToList();
            rows.Add(LevelingSegment.OpenWorld(f, RankAt(trio, f.Start), trio,
                farmLoot.Sum(Value),
                farmLoot.Where(l => MoteTiers.IsHighTier(l.Tier)).Sum(Value),
                farmLoot.Where(l => l.Kind == LootKind.Fragment).Sum(l => l.Count),
                deaths.Count(e => e.Kind == "death" && e.Time >= f.Start && e.Time <= join)));
        }
        return (rows, left, inFarm, inBonus);
    }
}
