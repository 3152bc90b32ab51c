using BelleTia.Engine.Analysis;

namespace BelleTia.Engine.Community;

/// <summary>What the community has played, the same three shapes Ask holds.</summary>
public sealed class CommunityView
{
    /// <summary>
    /// The answer the player sees, built from the community tables, or from a previous view with
    /// one player's rows taken out.
    /// </summary>
    public AskData                   Ask       { get; }
    /// <summary>
    /// Filled only by Without, with each place it dropped listed once in ordinal order. A view
    /// built from the tables leaves this empty.
    /// </summary>
    public IReadOnlyCollection<string> YouAndOne { get; private init; } = [];
    /// <summary>
    /// True only on a view that Without returned.
    /// </summary>
    public bool LeftYouOut { get; private init; }

    // Lookups built once per view, so PlayersAt and PlayersFor need not scan the lists.
    private readonly Dictionary<string, int[]>                         _placePlayers;
    /// <summary>
    /// Keyed by band, place and the since-patch flag, the same key PlayersFor(BandStat) looks up.
    /// </summary>
    private readonly Dictionary<(string, string, bool), int>           _bandPlayers;
    /// <summary>
    /// Keyed by zone, the comparison's From level and the column's difficulty.
    /// </summary>
    private readonly Dictionary<(string, int, int), int>               _diffPlayers;

    /// <summary>
    /// The default fragmentValue of 2 counts each fragment find as two T5 toward the combined rate.
    /// </summary>
    internal CommunityView(CommunityTables t, int visits, double fragmentValue = 2)
    {
        // T5 per hour folds fragment finds in at fragmentValue each where both the mote and
        // the fragment rates are known; otherwise the combined rate stands.
        double Combine(double? motes, double? frags, double combined) =>
            motes is { } m && frags is { } f
                ? Math.Round(m + fragmentValue * f, 2)
                : combined;

        // The mote and fragment arrays are folded in only when both have the same length as the
        // combined array. Otherwise the whole combined array is kept. For example, 10 motes/h and
        // 3 fragments/h at value 2 give 16.
        double[] CombineRate(double[]? motes, double[]? frags, double[] combined) =>
            motes?.Length == combined.Length && frags?.Length == combined.Length
                ? combined.Select((c, i) => Combine(motes[i], frags[i], c)).ToArray()
                : combined;

        Ask = new AskData
        {
            Published = true,
            Visits    = visits,
            Places    = t.Places.Select(p =>
            {
                // The T5 rate is rebuilt here, so it follows fragmentValue and not the rate stored
                // in the tables.
                var h = new PlaceLevels(p.Place, p.Minutes, CombineRate(p.MoteT5PerHour, p.FragmentT5PerHour, p.T5PerHour), p.Crawls, p.Last);
                // The vitals travel together or not at all.
                h.Extras = p is { Hours: not null, HighTierPerHour: not null, FragmentsPerHour: not null,
                                  DeathsPerHour: not null, KillsPerMinute: not null, Dps: not null }
                    ? new LevelExtras(p.Hours,
                        CombineRate(p.MoteHighTierPerHour, p.FragmentHighTierPerHour, p.HighTierPerHour),
                        p.FragmentsPerHour, p.DeathsPerHour, p.KillsPerMinute, p.Dps)
                    : null;
                return h;
            }).ToList(),
            Bands = t.Bands.Select(b => new BandStat(b.Band, b.Place, b.SincePatch,
                b.Crawls, b.Hours, b.LevelsPerHour,
                Combine(b.MoteT5PerHour, b.FragmentT5PerHour, b.T5PerHour),
                Combine(b.MoteHighTierPerHour, b.FragmentHighTierPerHour, b.HighTierPerHour),
                b.FragmentsPerHour, b.DeathsPerHour, b.KillsPerMinute, b.Dps, b.Last)).ToList(),
            Difficulties = t.Difficulties.Select(c => new DifficultyCompare(c.Zone, c.From, c.To,
                c.Columns.Select(x => new DifficultyColumn(x.Difficulty, x.Crawls, x.LevelsPerHour,
                    Combine(x.MoteT5PerHour, x.FragmentT5PerHour, x.T5PerHour), x.DeathsPerHour, x.KillsPerMinute, x.Last)).ToList())).ToList(),
        };

        // First, not last: a key that appears twice keeps its first row.
        _placePlayers = t.Places.GroupBy(p => p.Place).ToDictionary(g => g.Key, g => g.First().Players);
        // A band is told apart by its place and its since-patch flag as well as its name.
        _bandPlayers  = t.Bands .GroupBy(b => (b.Band, b.Place, b.SincePatch)).ToDictionary(g => g.Key, g => g.First().Players);
        // Each column becomes its own key, so one comparison gives as many keys as it has columns.
        _diffPlayers  = t.Difficulties.SelectMany(c => c.Columns.Select(x =>
                        ((c.Zone, c.From, x.Difficulty), x.Players))).GroupBy(x => x.Item1)
                        .ToDictionary(g => g.Key, g => g.First().Players);
    }

    /// <summary>
    /// Used only by Without. The dictionaries are taken as they are and not copied.
    /// </summary>
    private CommunityView(AskData ask, Dictionary<string, int[]> places,
                          Dictionary<(string, string, bool), int> bands, Dictionary<(string, int, int), int> diffs)
    {
        Ask           = ask;
        _placePlayers = places;
        _bandPlayers  = bands;
        _diffPlayers  = diffs;
    }

    /// <summary>Characters on a place in the worst window the guarantee counts.</summary>
    public int PlayersAt(string place, int from, int to) =>
        _placePlayers.TryGetValue(place, out var a) && to > from
            ? Enumerable.Range(from, to - from).Min(l => l is >= 1 and <= 49 ? a[l - 1] : 0)
            : 0;

    /// <summary>
    /// Returns 0 when the band is not in the lookup.
    /// </summary>
    public int PlayersFor(BandStat b)                     => _bandPlayers.GetValueOrDefault((b.Band, b.Place, b.SincePatch));
    /// <summary>
    /// Counts are held for levels 1 to 49 at index level-1. A level of 51 or above leaves the loop
    /// empty and gives 0.
    /// </summary>
    public int PlayersNear(string place, int level)
    {
        if (!_placePlayers.TryGetValue(place, out var a)) return 0;
        // An open band at level n is earned anywhere in n-1..n+1, so characters one level
        // out still walk it. A closed level stays exact.
        var players = 0;
        // Level 1 checks 1 and 2, level 49 checks 48 and 49, and level 50 checks only 49. The
        // result is the highest count in that window.
        for (int l = Math.Max(1, level - 1); l <= Math.Min(49, level + 1); l++) players = Math.Max(players, a[l - 1]);
        return players;
    }
    /// <summary>
    /// From level 50 the band's own player count is used. Below 50 the count comes from the place
    /// near that level.
    /// </summary>
    public int PlayersFor(BandStat b, int level)          => level >= 50 ? PlayersFor(b) : PlayersNear(b.Place, level);
    public int PlayersFor(DifficultyCompare c, int difficulty) => _diffPlayers.GetValueOrDefault((c.Zone, c.From, difficulty));

    /// <summary>Minutes for the levels from <paramref name="from"/> up to <paramref name="to"/> at a place,
    /// scaled by the xp multiplier, or null where the community has not raced every one of them.</summary>
    public double? MinutesAt(string place, int from, int to, double xpMultiplier = 1)
    {
        // When a place is listed twice, the first entry wins.
        var p = Ask.Places.FirstOrDefault(x => x.Place == place);
        // An empty or reversed range has no minutes to add up.
        if (p == null || to <= from) return null;
        double sum = 0;
        for (int l = from; l < to; l++)
        {
            // One level the community has not raced makes the whole range unknown, not a partial
            // sum.
            if (p.At(l) is not { } t) return null;
            sum += t;
        }
        // The multiplier scales the total. Levels of 10 and 12 minutes at 0.5 give 11.
        return sum * xpMultiplier;
    }

    /// <summary>
    /// A copy of the data with one player's own rows taken out: a level, a band or a difficulty
    /// column drops out where what is left no longer clears the rules, and the places that
    /// dropped are listed in YouAndOne.
    /// </summary>
    internal CommunityView Without(AskData mine, CommunityRules r)
    {
        // My weight in a pool: an even share where the pool is small, else my share of its
        // crawls, capped at MaxShare.
        double Weight(int players, int myCrawls, int crawls) =>
            players * r.MaxShare > 1 ? Math.Min(r.MaxShare, crawls > 0 ? (double)myCrawls / crawls : 0) : 1.0 / players;

        // The pool with my share w taken out. A share of 1 means I was the whole pool.
        static double Out(double pool, double me, double w) => w >= 1 ? 0 : (pool - w * me) / (1 - w);
        // Rates are rounded to 2 places and floored at 0, so taking out a high reading of mine
        // never leaves a negative rate.
        static double Rate(double pool, double me, double w) => Math.Max(0, Math.Round(Out(pool, me, w), 2));

        // Both thresholds are checked on what is left without me.
        bool Enough(int players, int crawls) => players >= r.MinPlayers && crawls >= r.MinCrawls;

        // A place that loses several levels or bands is still named only once.
        var dropped = new SortedSet<string>(StringComparer.Ordinal);
        var myP  = mine.Places.GroupBy(p => p.Place).ToDictionary(g => g.Key, g => g.First());

        // Each community place, with my levels taken out where I raced it.
        var placePlayers = new Dictionary<string, int[]>();
        var places = new List<PlaceLevels>();
        foreach (var p in Ask.Places)
        {
            // The counts are cloned so this view's own arrays stay as they were. A place with no
            // counts starts at 49 zeros.
            var players = (int[])(_placePlayers.GetValueOrDefault(p.Place) ?? new int[49]).Clone();
            // Every community place gets counts here, even when it later drops out of places.
            placePlayers[p.Place] = players;
            if (!myP.TryGetValue(p.Place, out var mp)) { places.Add(p); continue; }

            // Cloned so the writes below don't reach this view's PlaceLevels.
            var minutes = (double?[])p.Minutes.Clone();
            var t5   = (double [])p.T5PerHour.Clone();
            var crw  = (int    [])p.Crawls.Clone();

            // The vitals are taken out only where both the room's place and mine carry them.
            var pe = p.Extras;
            var me = mp.Extras;
            // ToArray copies each vital, so a level left untouched keeps the room's value.
            var xH = pe?.Hours.ToArray();
            var xT = pe?.HighTierPerHour.ToArray();
            var xF = pe?.FragmentsPerHour.ToArray();
            var xD = pe?.DeathsPerHour.ToArray();
            var xK = pe?.KillsPerMinute.ToArray();
            var xP = pe?.Dps.ToArray();

            // Index l stands for level l+1, across the 49 counted levels.
            for (int l = 0; l < 49; l++)
            {
                if (mp.Minutes[l] is not { } myMinutes) continue;          // not my level here
                if (players[l] < 1) continue;                           // counted nowhere, nothing to take out
                // When my crawls are more than the room's, the crawl count floors at 0 and does
                // not go negative.
                int left = players[l] - 1, crawls = Math.Max(0, p.Crawls[l] - mp.Crawls[l]);
                // The player and crawl counts drop even when this level's minutes are cleared or
                // skipped below.
                players[l] = left; crw[l] = crawls;

                if (p.Minutes[l] is not { } sum) continue;              // they meet it nowhere, taking mine off leaves nothing
                double w  = Weight(players[l] + 1, mp.Crawls[l], p.Crawls[l]);
                double rest = Out(sum, myMinutes, w);
                // Clearing one level names the whole place as dropped, even when other levels of
                // it survive.
                if (!Enough(left, crawls) || rest <= 0) { minutes[l] = null; dropped.Add(p.Place); continue; }

                // Minutes are kept to one decimal place, and the rates to two.
                minutes[l] = Math.Round(rest, 1);
                t5[l]   = Rate(p.T5PerHour[l], mp.T5PerHour[l], w);
                if (pe is not null && me is not null)
                {
                    // My hours come straight off the room's.
                    xH![l] = Math.Max(0, Math.Round(pe.Hours[l] - me.Hours[l], 3));
                    xT![l] = Rate(pe.HighTierPerHour   [l], me.HighTierPerHour   [l], w);
                    xF![l] = Rate(pe.FragmentsPerHour  [l], me.FragmentsPerHour  [l], w);
                    xD![l] = Rate(pe.DeathsPerHour     [l], me.DeathsPerHour     [l], w);
                    xK![l] = Rate(pe.KillsPerMinute    [l], me.KillsPerMinute    [l], w);
                    // A pool with no reading leaves nothing to take my reading out of.
                    if (pe.Dps[l] > 0 && me.Dps[l] > 0)
                        xP![l] = Math.Max(0, Math.Round(Out(pe.Dps[l], me.Dps[l], w)));
                }
            }
            // A place with no level left is not listed, though its counts stay in placePlayers.
            if (minutes.Any(v => v.HasValue))
                places.Add(new PlaceLevels(p.Place, minutes, t5, crw, p.Last)
                {
                    Extras = pe is null ? null : new LevelExtras(xH!, xT!, xF!, xD!, xK!, xP!),
                });
        }

        var myB = mine.Bands.GroupBy(b => (b.Band, b.Place, b.SincePatch)).ToDictionary(g => g.Key, g => g.First());
        var bPlayers = new Dictionary<(string, string, bool), int>();
        var bands = new List<BandStat>();
        foreach (var b in Ask.Bands)
        {
            var key = (b.Band, b.Place, b.SincePatch);
            int players = _bandPlayers.GetValueOrDefault(key);
            if (!myB.TryGetValue(key, out var mb) || players < 1) { bands.Add(b); bPlayers[key] = players; continue; }

            int crawls = Math.Max(0, b.Crawls - mb.Crawls);
            double w = Weight(players, mb.Crawls, b.Crawls);
            // A dropped band gets no bPlayers entry, so PlayersFor returns 0 for it on the new
            // view.
            if (!Enough(players - 1, crawls) || Out(b.LevelsPerHour, mb.LevelsPerHour, w) <= 0)
            { dropped.Add(b.Place); continue; }

            bPlayers[key] = players - 1;
            bands.Add(b with
            {
                Crawls          = crawls,
                Hours           = Math.Max(0, Math.Round(b.Hours - mb.Hours, 2)),
                LevelsPerHour   = Rate(b.LevelsPerHour,   mb.LevelsPerHour,   w),
                T5PerHour       = Rate(b.T5PerHour,       mb.T5PerHour,       w),
                HighTierPerHour = Rate(b.HighTierPerHour, mb.HighTierPerHour, w),
                FragmentsPerHour= Rate(b.FragmentsPerHour,mb.FragmentsPerHour,w),
                DeathsPerHour   = Rate(b.DeathsPerHour,   mb.DeathsPerHour,   w),
                KillsPerMinute  = Rate(b.KillsPerMinute,  mb.KillsPerMinute,  w),
                Dps             = b.Dps > 0 && mb.Dps > 0 ? Math.Max(0, Math.Round(Out(b.Dps, mb.Dps, w))) : b.Dps,
            });
        }

        // Mine are matched by zone and From, and the first comparison wins when one repeats.
        var myD = mine.Difficulties.GroupBy(c => (c.Zone, c.From)).ToDictionary(g => g.Key, g => g.First());
        var dPlayers = new Dictionary<(string, int, int), int>();
        var diffs = new List<DifficultyCompare>();
        foreach (var c in Ask.Difficulties)
        {
            var mc = myD.GetValueOrDefault((c.Zone, c.From));
            var cols = new List<DifficultyColumn>();
            foreach (var x in c.Columns)
            {
                var key = (c.Zone, c.From, x.Difficulty);
                int players = _diffPlayers.GetValueOrDefault(key);
                // The first of my columns at the same difficulty is the one taken out.
                var mx = mc?.Columns.FirstOrDefault(y => y.Difficulty == x.Difficulty);
                if (mx is null || players < 1) { cols.Add(x); dPlayers[key] = players; continue; }

                int crawls = Math.Max(0, x.Crawls - mx.Crawls);
                double w = Weight(players, mx.Crawls, x.Crawls);
                // A dropped column is named by the place its zone and difficulty make, not by the
                // zone alone.
                if (!Enough(players - 1, crawls) || Out(x.LevelsPerHour, mx.LevelsPerHour, w) <= 0)
                { dropped.Add(LevelingSegment.PlaceName(c.Zone, x.Difficulty)); continue; }

                dPlayers[key] = players - 1;
                cols.Add(x with
                {
                    Crawls          = crawls,
                    LevelsPerHour   = Rate(x.LevelsPerHour,   mx.LevelsPerHour,   w),
                    T5PerHour       = Rate(x.T5PerHour,       mx.T5PerHour,       w),
                    DeathsPerHour   = Rate(x.DeathsPerHour,   mx.DeathsPerHour,   w),
                    KillsPerMinute  = Rate(x.KillsPerMinute,  mx.KillsPerMinute,  w),
                });
            }
            // A comparison needs at least two columns. With fewer left it is left out, though the
            // counts of its surviving column stay in dPlayers.
            if (cols.Count >= 2) diffs.Add(c with { Columns = cols });
        }

        // Visits carries over unchanged. Only the data without me changes.
        var ask = new AskData { Places = places, Bands = bands, Difficulties = diffs, Published = true, Visits = Ask.Visits };
        return new CommunityView(ask, placePlayers, bPlayers, dPlayers) { LeftYouOut = true, YouAndOne = dropped };
    }
}
