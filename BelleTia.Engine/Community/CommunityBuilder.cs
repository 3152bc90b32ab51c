using System.Globalization;
using System.Linq;
using System.Text.Json;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Model;
using BelleTia.Engine.Sharing;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Community;

/// <summary>
/// The portable community file, rebuilt from the set of contributed raw per-player
/// summaries. Every filter that makes the community file trustworthy is applied here,
/// server-side, so a rule change takes effect on the next build with nothing to re-upload.
/// </summary>
public static class CommunityBuilder
{
    public const int Schema = 2;

    /// <summary>How much a fragment's T5 value counts against a mote's in the loot totals.</summary>
    public const double FragmentValue = 2.0;

    /// <summary>How long a gap in kills counts as idle: the client's own tracker default.</summary>
    public static readonly double IdleThresholdSeconds = new TrackerOptions().IdleThresholdSeconds;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true
    };

    /// <summary>Reads one community summary file.</summary>
    public static SharedCrawl? ReadCrawl(string json) =>
        JsonSerializer.Deserialize<SharedCrawl>(json, Json);

    /// <summary>
    /// One saved crawl as a route visit, or null when it is one the community file must not
    /// learn from: no valid day, mostly DDD before the nerf, a bonus-XP event, an impossible
    /// time or level rate, or impossible loot.
    /// </summary>
    public static LevelingSegment? Visit(SharedCrawl c) => Visit(c, out _);

    /// <summary>
    /// Same rules, and says which one rejected the crawl, so a build can tally which rule
    /// threw away how many plays.
    /// </summary>
    public static LevelingSegment? Visit(SharedCrawl c, out string? why)
    {
        // `why` is set before each check so a rejection reports the rule that failed, and it is
        // cleared only when the crawl is kept.
        why = "no day";
        if (!DateTime.TryParseExact(c.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day))
            return null;
        why = "mostly DDD before the nerf";
        // The comparison is inclusive, so a crawl on the patch day itself counts as before the
        // nerf.
        if (day <= RouteAnalysis.FarmPatch.Date && DddShare(c) >= .5) return null;
        why = "during a bonus-XP event";
        if (c.Bonus == true) return null;

        var (levels, killLevels, activeMinutes) = Recompute(c);
        why = "impossible time or levels";
        // Levels are capped at 49, matching the 49 level cells of the place tables.
        if (activeMinutes < 0 || activeMinutes > 600 || levels < 0 || levels > 49) return null;
        // Grind rate, not kill count: one boss legitimately banks half a level.
        if (activeMinutes >= 3 && levels / (activeMinutes / 60) > 60) return null;
        var loot = Parts(c.Loot);
        // Only tiers 1–10 count, and negative counts add nothing.
        int fragments = (c.Loot?.Fragments ?? new Dictionary<int, int>()).Where(x => x.Key is >= 1 and <= 10)
            .Sum(x => int.Max(0, x.Value));
        // Each fragment's T5 counts double. Motes worth 100 and fragments worth 30 give 160.
        double t5 = loot.MoteT5 + FragmentValue * loot.FragmentT5;
        why = "impossible loot";
        // This is capped at 2000 T5 an hour, again only from 3 minutes on.
        if (activeMinutes >= 3 && t5 / (activeMinutes / 60) > 2000) return null;
        why = null;
        // Total damage over the active time.
        double dps = c.ActiveSeconds > 0 ? c.Damage.Total / c.ActiveSeconds : 0;
        return new LevelingSegment(
            LevelingSegment.PlaceName(c.Zone, c.Difficulty),
            LevelingSegment.ZoneName(c.Zone),
            c.Difficulty,
            day.AddHours(12), // only the calendar day is shared
            c.LevelStart,
            activeMinutes,
            levels,
            t5,
            loot.MoteHighTierT5 + FragmentValue * loot.FragmentHighTierT5,
            fragments,
            c.Kills.Count,
            c.Deaths.Count,
            dps,
            c.Rank,
            c.Difficulty.HasValue ? "crawl" : "instance",
            PartyShare(c.Kills),
            c.Trio) { KillLevels = killLevels, Loot = loot };
    }

    /// <summary>Levels (kills plus rewards), kill levels and active minutes of a summary,
    /// recomputed: for an ended crawl the active time loses every idle stretch.</summary>
    public static (double Levels, double KillLevels, double ActiveMinutes) Recompute(SharedCrawl c)
    {
        double kills = 0;
        var times = new List<double>();
        foreach (var k in c.Kills)
        {
            // Field 0 of a kill row is its time and field 1 its value in hundredths of a level.
            // Values summing to 250 give 2.5 levels.
            var t = Num(k, 0);
            if (t is { } tv) times.Add(tv);
            kills += Num(k, 1) ?? 0;
        }

        double rewards = c.Rewards.Sum(r => Num(r, 1) ?? 0);
        double activeMinutes = c.Derived.ActiveMinutes;
        // Only an ended crawl has its active time recomputed; otherwise the summary's own figure
        // stands.
        if (c.End is int end)
        {
            times.Sort();
            // Pause entries shorter than two fields are dropped.
            var pauses = (c.Pauses ?? [])
                .Where(p => p.Length >= 2)
                .Select(p => (Off: (double)p[0], Resumed: (double)p[1]))
                .ToList();
            // Idle time is capped at the active seconds, and the result is floored at 0, so the
            // minutes are never negative.
            var idle = Math.Min(ActiveTime.IdleSeconds(times, end, pauses, IdleThresholdSeconds),
                c.ActiveSeconds);
            activeMinutes = Math.Max(0, c.ActiveSeconds - idle) / 60;
        }

        return ((kills + rewards) / 100, kills / 100, activeMinutes);
    }

    /// <summary>Minutes and levels of a stretch, from its first to its last kill; the
    /// stretch's own figures when no kill carries a time.</summary>
    public static (double Minutes, double Levels) Recompute(SharedStretch s)
    {
        var times = s.Kills.Select(k => Num(k, 0)).OfType<double>().ToList();
        if (times.Count == 0) return (s.Derived.Minutes, s.Derived.Levels);
        // The stretch runs from the first to the last kill plus one minute. Kills at 0 s and 600 s
        // give 11 minutes, and a single kill gives 1.
        return ((times.Max() - times.Min()) / 60 + 1, s.Kills.Sum(k => Num(k, 1) ?? 0) / 100);
    }

    /// <summary>The loot of a summary in T5 terms, split into motes and fragments, each with
    /// its high-tier share.</summary>
    public static LootParts Parts(SharedLoot? l)
    {
        l ??= new SharedLoot(new Dictionary<int, int>(), new Dictionary<int, int>(),
            new Dictionary<int, int>(), new Dictionary<int, int>());
        double mote = 0, moteHigh = 0, fragment = 0, fragmentHigh = 0;
        foreach (var (tier, n) in l.Motes) AddTier(tier, n, ref mote, ref moteHigh);
        foreach (var (tier, n) in l.Fragments) AddTier(tier, n, ref fragment, ref fragmentHigh);
        return new LootParts(mote, moteHigh, fragment, fragmentHigh);
    }

    internal static void AddTier(int tier, int n, ref double all, ref double high)
    {
        // Tiers outside 1–10 and non-positive counts are dropped before the cast to MoteTier.
        if (tier is < 1 or > 10 || n <= 0) return;
        double value = n * MoteTiers.T5Value((MoteTier)tier);
        all += value;
        if (MoteTiers.IsHighTier((MoteTier)tier)) high += value;
    }

    /// <summary>One field of one compact row, or null when it is not there, not a number,
    /// or the row is not valid JSON.</summary>
    private static double? Num(CompactRow row, int i)
    {
        try
        {
            // Each call parses the row anew. A missing field or a non-number gives null rather
            // than throwing.
            using var doc = JsonDocument.Parse(row.Json);
            var kill = doc.RootElement;
            return kill.ValueKind == JsonValueKind.Array && kill.GetArrayLength() > i
                   && kill[i].ValueKind == JsonValueKind.Number
                ? kill[i].GetDouble()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The share of a crawl's damage done by DDD abilities; 0 without a damage log.</summary>
    public static double DddShare(SharedCrawl c) =>
        c.Damage.Total > 0
            ? c.Damage.ByAbility.Where(kv => RouteAnalysis.IsDdd(kv.Key)).Sum(kv => kv.Value) /
              (double)c.Damage.Total
            : 0;

    /// <summary>The share of kills made in a party.</summary>
    public static double PartyShare(IReadOnlyList<CompactRow> kills) => kills.Count == 0
        ? 0
        : (double)kills.Count(k =>
        {
            try
            {
                using var doc = JsonDocument.Parse(k.Json);
                // Field 2 marks a party kill when it is true or any non-zero number.
                return doc.RootElement.ValueKind == JsonValueKind.Array
                       && doc.RootElement.GetArrayLength() > 2
                       && doc.RootElement[2] is { } p
                       && (p.ValueKind == JsonValueKind.True ||
                           p.ValueKind == JsonValueKind.Number && p.GetDouble() != 0);
            }
            catch (JsonException) { return false; }
        }) / kills.Count;

    /// <summary>Reads one shared open-world stretch.</summary>
    public static SharedStretch? ReadStretch(string json) =>
        JsonSerializer.Deserialize<SharedStretch>(json, Json);

    /// <summary>One stretch as an open-world route visit, or null when it is one this file
    /// must not learn from.</summary>
    public static LevelingSegment? Hunt(SharedStretch s, IReadOnlyList<SharedCrawl> playerCrawls) =>
        Hunt(s, playerCrawls, out _);

    public static LevelingSegment? Hunt(SharedStretch s, IReadOnlyList<SharedCrawl> playerCrawls,
        out string? why)
    {
        why = "no day";
        if (!DateTime.TryParseExact(s.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day))
            return null;
        why = "hunt with no zone";
        if (string.IsNullOrEmpty(s.Zone)) return null;
        why = "during a bonus-XP event";
        if (s.Bonus == true) return null;

        var (minutes, levels) = Recompute(s);
        why = "impossible time or levels";
        // Unlike a crawl, a stretch of 0 minutes is rejected.
        if (minutes <= 0 || minutes > 600 || levels < 0 || levels > 49) return null;
        // Grind rate, not kill count: one boss legitimately banks half a level.
        if (minutes >= 3 && levels / (minutes / 60) > 60) return null;
        // A stretch without a trio takes the trio and rank of the same day's nearest crawl.
        var crawl = s.Trio is null
            ? playerCrawls.Where(c => c.Day == s.Day).MinBy(c => int.Abs(c.Seq - s.Seq))
            : null;
        var trio = s.Trio ?? crawl?.Trio;
        int rank = s.Trio is null ? crawl?.Rank ?? 0 : s.Rank ?? 0;
        why = trio is null ? "hunt before the nerf, trio unknown" : "hunt before the nerf on a bard trio";
        // Before the nerf a hunt is dropped when its trio is unknown or includes BRD. The trio is
        // split on '/'.
        if (day <= RouteAnalysis.FarmPatch.Date && (trio is null || trio.Split('/').Contains("BRD")))
            return null;
        why = null;
        return new LevelingSegment(
            LevelingSegment.OpenPlace(s.Zone),
            LevelingSegment.ZoneName(s.Zone),
            null,
            day.AddHours(12),
            FirstLevel(s.Kills),
            minutes,
            levels,
            0,
            0,
            0,
            s.Kills.Count,
            0,
            0,
            rank,
            "open world",
            PartyShare(s.Kills),
            trio) { KillLevels = levels };
    }

    /// <summary>A stretch's first kill's level, read out of its raw row.</summary>
    private static int? FirstLevel(IReadOnlyList<CompactRow> kills)
    {
        foreach (var row in kills)
        {
            try
            {
                using var doc = JsonDocument.Parse(row.Json);
                if (doc.RootElement.ValueKind == JsonValueKind.Array
                    && doc.RootElement.GetArrayLength() > 4 &&
                    doc.RootElement[4] is { ValueKind: JsonValueKind.Number } n)
                    return n.GetInt32();
            }
            catch (JsonException) { }
        }

        return null;
    }

    /// <summary>
    /// Folds every contribution into the community file. Each player's share of a cell is
    /// capped, and a cell is published only with enough players and crawls.
    /// </summary>
    public static CommunityFile Build(IEnumerable<PlayerCrawl> crawls, CommunityRules rules,
        DateTime now) => Build(crawls, [], rules, now);

    /// <param name="stats">When given, the build's own numbers: why segments were declined
    /// and how many cells were played and published.</param>
    public static CommunityFile Build(IEnumerable<PlayerCrawl> crawls,
        IEnumerable<PlayerStretch> stretches, CommunityRules rules, DateTime now,
        CommunityStats? stats = null)
    {
        // Returns the segment, noting why in the stats when it declines.
        LevelingSegment? Tap(LevelingSegment? seg, string? why)
        {
            // A null segment with a null reason is never tallied.
            if (seg is null && why is not null) stats?.Count(why, 1);
            return seg;
        }

        CommunityTables Tables(List<PlayerAsk> players, CommunityStats? s = null) =>
            new(Places(players, rules, s), Bands(players, rules), Difficulties(players, rules));

        var perPlayer = new List<PlayerAsk>();
        var soloPerPlayer = new List<PlayerAsk>();
        var groupPerPlayer = new List<PlayerAsk>();
        int crawlsKept = 0, stretchesKept = 0, dropped = 0;
        var stretchesByPlayer = stretches.GroupBy(s => s.Player)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Stretch).ToList());
        var crawlsByPlayer = crawls.GroupBy(c => c.Player)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Crawl).ToList());
        // Players are visited in ordinal order so that the built file is the same for the same
        // input. A player with only stretches still gets an empty crawl list for the trio lookup.
        foreach (var player in crawlsByPlayer.Keys.Union(stretchesByPlayer.Keys)
                     .OrderBy(p => p, StringComparer.Ordinal))
        {
            var mine = crawlsByPlayer.GetValueOrDefault(player) ?? new List<SharedCrawl>();
            var crawlSegments = mine.Select(c => Tap(Visit(c, out var why), why)).ToList();
            var huntSegments = (stretchesByPlayer.GetValueOrDefault(player) ?? new List<SharedStretch>())
                .Select(s => Tap(Hunt(s, mine, out var why), why)).ToList();
            var keptCrawls = crawlSegments.OfType<LevelingSegment>().ToList();
            var keptHunts = huntSegments.OfType<LevelingSegment>().ToList();
            dropped += crawlSegments.Count - keptCrawls.Count + huntSegments.Count - keptHunts.Count;
            crawlsKept += keptCrawls.Count;
            stretchesKept += keptHunts.Count;
            var segments = keptCrawls.Concat(keptHunts).ToList();
            if (stats is not null)
            {
                // These two are only tallied; the segments stay in.
                stats.Count("under 3 active minutes", segments.Count(s => s.ActiveMinutes < 3));
                stats.Count("below a zone's gate", segments.Count(s =>
                    s.ActiveMinutes >= 3 && s.LevelStart is int level && !ZoneGates.Open(s.Place, level)));
            }

            perPlayer.Add(PlayerAsk.From(segments, now));
            soloPerPlayer.Add(PlayerAsk.From(LevelingSegment.Filter(segments, null, "solo"), now));
            // The solo and group tables are built from each player's own kept segments, filtered
            // by play style.
            groupPerPlayer.Add(PlayerAsk.From(LevelingSegment.Filter(segments, null, "group"), now));
        }

        // Only the main tables get the stats, so each cell is tallied once.
        var tables = Tables(perPlayer, stats);
        return new CommunityFile(Schema, now, perPlayer.Count, crawlsKept, dropped, rules, tables.Places,
            tables.Bands, tables.Difficulties, Tables(soloPerPlayer), Tables(groupPerPlayer), stretchesKept);
    }

    private static bool Enough(int players, int crawls, CommunityRules r) =>
        players >= r.MinPlayers && crawls >= r.MinCrawls;

    private static List<CommunityPlace> Places(List<PlayerAsk> perPlayer, CommunityRules r,
        CommunityStats? stats = null)
    {
        const int levels = 49;
        var places = new List<CommunityPlace>();
        foreach (var place in perPlayer.SelectMany(d => d.Ask.Places.Select(p => (
                         Own: p,
                         Mote: d.MotePlace(p.Place),
                         Fragment: d.FragmentPlace(p.Place))))
                     .GroupBy(x => x.Own.Place)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var parts = place.ToList();
            var moteT5 = new double[levels];
            var fragmentT5 = new double[levels];
            var moteHigh = new double[levels];
            var fragmentHigh = new double[levels];
            var minutes = new double?[levels];
            var t5 = new double[levels];
            var crawls = new int[levels];
            var players = new int[levels];
            var last = new DateTime?[levels];
            var hours = new double[levels];
            var highTier = new double[levels];
            var fragmentsPerHour = new double[levels];
            var deathsPerHour = new double[levels];
            var killsPerMinute = new double[levels];
            var dps = new double[levels];
            for (int i = 0; i < levels; i++)
            {
                // A cell counts as played by a player only when that player has minutes for that
                // level.
                var played = parts.Where(x => x.Own.Minutes[i].HasValue).ToList();
                var own = played.Select(x => x.Own).ToList();
                players[i] = own.Count;
                crawls[i] = own.Sum(p => p.Crawls[i]);
                last[i] = own.Max(p => (DateTime?)p.Last[i]);
                if (stats is not null && own.Count > 0)
                {
                    stats.CellsWithPlay++;
                    if (own.Count == 1) stats.CellsOnePlayer++;
                }

                // Unpublished cells keep their player and crawl counts, but their figures stay 0
                // and their minutes null.
                if (!Enough(players[i], crawls[i], r)) continue;
                if (stats is not null) stats.CellsPublished++;
                var w = CappedWeights([.. own.Select(p => (double)p.Crawls[i])], r.MaxShare);
                minutes[i] = Math.Round(Mean(own.Select(p => p.Minutes[i]!.Value), w), 1);
                t5[i] = Math.Round(Mean(own.Select(p => p.T5PerHour[i]), w), 1);
                // A player with no mote or fragment table for this place counts as 0 in those
                // means.
                moteT5[i] = Math.Round(Mean(played.Select(x => x.Mote?.T5PerHour[i] ?? 0), w), 2);
                fragmentT5[i] = Math.Round(Mean(played.Select(x => x.Fragment?.T5PerHour[i] ?? 0), w), 2);
                moteHigh[i] = Math.Round(Mean(played.Select(x => x.Mote?.Extras?.HighTierPerHour[i] ?? 0), w), 2);
                fragmentHigh[i] = Math.Round(Mean(played.Select(x => x.Fragment?.Extras?.HighTierPerHour[i] ?? 0), w), 2);
                // If any player lacks Extras, the Extras-based columns of this cell all stay 0.
                if (own.Any(p => p.Extras is null)) continue;
                // Hours are summed across players, not averaged.
                hours[i] = Math.Round(own.Sum(p => p.Extras!.Hours[i]), 2);
                highTier[i] = Math.Round(Mean(own.Select(p => p.Extras!.HighTierPerHour[i]), w), 2);
                fragmentsPerHour[i] = Math.Round(Mean(own.Select(p => p.Extras!.FragmentsPerHour[i]), w), 2);
                deathsPerHour[i] = Math.Round(Mean(own.Select(p => p.Extras!.DeathsPerHour[i]), w), 2);
                killsPerMinute[i] = Math.Round(Mean(own.Select(p => p.Extras!.KillsPerMinute[i]), w), 2);
                // Damage is averaged only over players who report any.
                var dpsWeights = own.Select((p, k) => p.Extras!.Dps[i] > 0 ? w[k] : 0).ToArray();
                dps[i] = Math.Round(Mean(own.Select(p => p.Extras!.Dps[i]), dpsWeights));
            }

            // A place is listed only when at least one of its level cells was published.
            if (minutes.Any(m => m.HasValue))
                places.Add(new CommunityPlace(place.Key, minutes, t5, crawls, players, last, hours, highTier,
                    fragmentsPerHour, deathsPerHour, killsPerMinute, dps, moteT5, fragmentT5, moteHigh, fragmentHigh));
        }

        return places;
    }

    internal static (string Band, string Place, bool SincePatch) BandKey(BandStat b) =>
        (b.Band, b.Place, b.SincePatch);

    /// <summary>
    /// Bands are keyed by band, place and since-patch. They are ordered by position in
    /// AskData.BandNames, and a band not in that list sorts first.
    /// </summary>
    private static List<CommunityBand> Bands(List<PlayerAsk> perPlayer, CommunityRules r) =>
        perPlayer.SelectMany(d => d.Ask.Bands.Select(b => (Band: b,
                M: d.Motes.Bands.FirstOrDefault(x => BandKey(x) == BandKey(b)),
                F: d.Fragments.Bands.FirstOrDefault(x => BandKey(x) == BandKey(b)))))
            .GroupBy(x => BandKey(x.Band))
            .Where(g => Enough(g.Count(), g.Sum(x => x.Band.Crawls), r))
            .Select(g =>
            {
                var parts = g.ToList();
                var bs = parts.Select(x => x.Band).ToList();
                var w1 = CappedWeights([.. bs.Select(b => (double)b.Crawls)], r.MaxShare);
                double M(Func<BandStat, double> f) => Math.Round(Mean(bs.Select(f), w1), 2);
                double Mm(Func<(BandStat Band, BandStat? M, BandStat? F), double> f) =>
                    Math.Round(Mean(parts.Select(f), w1), 2);
                // Damage is averaged only over players who report any.
                var du = bs.Select((b, i) => (Dps: b.Dps, Weight: w1[i])).Where(x => x.Dps > 0).ToList();
                return new CommunityBand(g.Key.Band, g.Key.Place, g.Key.SincePatch,
                    bs.Sum(b => b.Crawls), bs.Count, Math.Round(bs.Sum(b => b.Hours), 2),
                    M(b => b.LevelsPerHour), M(b => b.T5PerHour), M(b => b.HighTierPerHour),
                    M(b => b.FragmentsPerHour), M(b => b.DeathsPerHour), M(b => b.KillsPerMinute),
                    du.Count > 0 ? Math.Round(Mean(du.Select(x => x.Dps), [.. du.Select(x => x.Weight)])) : 0,
                    bs.Max(b => b.Last),
                    Mm(x => x.M?.T5PerHour ?? 0), Mm(x => x.F?.T5PerHour ?? 0),
                    Mm(x => x.M?.HighTierPerHour ?? 0), Mm(x => x.F?.HighTierPerHour ?? 0));
            }).OrderBy(b => Array.IndexOf(AskData.BandNames, b.Band))
            .ThenBy(b => b.Place, StringComparer.Ordinal).ThenBy(b => b.SincePatch).ToList();

    /// <summary>
    /// Comparisons are keyed by zone and starting difficulty, with To taken from the first player's
    /// comparison. Each difficulty column must pass Enough, and a comparison needs at least two
    /// columns to be kept.
    /// </summary>
    private static List<CommunityCompare> Difficulties(List<PlayerAsk> perPlayer, CommunityRules r) =>
        perPlayer.SelectMany(d => d.Ask.Difficulties.Select(c => (C: c, D: d))).GroupBy(x => (x.C.Zone, x.C.From))
            .Select(g => new CommunityCompare(g.Key.Zone, g.Key.From, g.First().C.To,
                g.SelectMany(d => d.C.Columns.Select(col =>
                        (Col: col, Mote: ColumnFor(d.D.Motes, d.C, col.Difficulty),
                        Fragment: ColumnFor(d.D.Fragments, d.C, col.Difficulty))))
                    .GroupBy(x => x.Col.Difficulty).Where(x => Enough(x.Count(), x.Sum(c => c.Col.Crawls), r))
                    .Select(x =>
                    {
                        var cs = x.Select(c => c.Col).ToList();
                        double[] w = CappedWeights(cs.Select(c => (double)c.Crawls).ToArray(), r.MaxShare);
                        double M(Func<DifficultyColumn, double> f) => Math.Round(Mean(cs.Select(f), w), 2);
                        return new CommunityColumn(x.Key, cs.Sum(c => c.Crawls), cs.Count, M(c => c.LevelsPerHour), M(c => c.T5PerHour), M(c => c.DeathsPerHour), M(c => c.KillsPerMinute),
                            cs.Max(c => c.Last), Math.Round(Mean(x.Select(p => p.Mote?.T5PerHour ?? 0), w), 2), Math.Round(Mean(x.Select(p => p.Fragment?.T5PerHour ?? 0), w), 2));
                    }).OrderBy(x => x.Difficulty).ToList()))
            .Where(c => c.Columns.Count >= 2).OrderBy(c => c.From)
            .ThenBy(c => c.Zone, StringComparer.Ordinal).ToList();

    /// <summary>A player's column for <paramref name="difficulty"/> in the comparison matching
    /// <paramref name="c"/>, or null where that player has none.</summary>
    internal static DifficultyColumn? ColumnFor(AskData d, DifficultyCompare c, int difficulty) =>
        d.Difficulties.FirstOrDefault(x => x.Zone == c.Zone && x.From == c.From)
            ?.Columns.FirstOrDefault(x => x.Difficulty == difficulty);

    // Weighted mean of per-player values; 0 when no weight.
    private static double Mean(IEnumerable<double> values, double[] w)
    {
        double sum = 0, total = 0;
        int i = 0;
        // The weights must line up with the values by position, with one weight per value.
        foreach (var v in values)
        {
            sum += v * w[i];
            total += w[i];
            i++;
        }

        return total > 0 ? sum / total : 0;
    }

    /// <summary>
    /// Each player's weight is their crawl count, capped at <paramref name="maxShare"/> of the
    /// total (never below 1/n), the excess redistributed through the rest.
    /// </summary>
    public static double[] CappedWeights(double[] crawls, double maxShare)
    {
        // [8, 1, 1] with maxShare 0.5 gives [2, 1, 1]. Eight is over half of 10 and is capped, the
        // other two then total 2 of a remaining half, and the capped weight is 0.5 × 4.
        int n = crawls.Length;
        if (n == 0) return [];
        // The cap is raised to 1/n so that it is always reachable: two players with maxShare 0.25
        // get 0.5 each at most.
        double cap = Math.Max(maxShare, 1.0 / n);
        var capped = new bool[n];
        while (true)
        {
            int cappedCount = capped.Count(c => c);
            double freeTotal = Enumerable.Range(0, n).Where(i => !capped[i]).Sum(i => crawls[i]);
            double capMass = 1 - cappedCount * cap;
            // When the caps leave nothing to share, every player weighs the same.
            if (cappedCount == n || capMass <= 1e-9 || freeTotal <= 0)
                return Enumerable.Repeat(1.0, n).ToArray();

            double total = freeTotal / capMass;
            var over = Enumerable.Range(0, n).Where(i => !capped[i] && crawls[i] > cap * total + 1e-9).ToList();
            if (over.Count == 0)
                return Enumerable.Range(0, n).Select(i => capped[i] ? cap * total : crawls[i]).ToArray();
            // Capping one player shrinks the total, which can push others over the cap, so the
            // loop repeats until none is over.
            foreach (int i in over) capped[i] = true;
        }
    }

    /// <summary>One player's tables: all loot, motes only, and fragments only.</summary>
    private sealed record PlayerAsk(AskData Ask, AskData Motes, AskData Fragments)
    {
        public static PlayerAsk From(IEnumerable<LevelingSegment> play, DateTime now)
        {
            AskData Run(IEnumerable<LevelingSegment> s) =>
                AskData.From(s.ToList(), RouteAnalysis.FarmPatch, now, AskData.HalfLifeDays, 1);

            var segments = play.ToList();
            // The mote view falls back to the segment's own T5 when it has no loot split, while
            // the fragment view falls back to 0.
            return new PlayerAsk(Run(segments),
                Run(segments.Select(s => s with
                {
                    T5 = s.Loot?.MoteT5 ?? s.T5, HighTierT5 = s.Loot?.MoteHighTierT5 ?? s.HighTierT5
                })),
                Run(segments.Select(s => s with
                {
                    T5 = s.Loot?.FragmentT5 ?? 0, HighTierT5 = s.Loot?.FragmentHighTierT5 ?? 0
                })));
        }

        public PlaceLevels? MotePlace(string place) => Motes.Places.FirstOrDefault(p => p.Place == place);

        public PlaceLevels? FragmentPlace(string place) => Fragments.Places.FirstOrDefault(p => p.Place == place);
    }
}
