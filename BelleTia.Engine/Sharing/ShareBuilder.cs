/*
 * Turns locally tracked visits, open-world kills, class and race changes, and relevel journeys
 * into one payload for sharing. Identifiers are replaced by salted HMAC hashes. Build first limits
 * each source to the optional since window, then gives visits, field hunts and class/race
 * sightings one shared chronological sequence. Finally it emits crawl, stretch, reincarnation and
 * relevel records. Row values are written as bracketed arrays in the order set by Columns, with
 * numbers formatted in the invariant culture so the text does not vary by locale.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Sharing;

/// <summary>
/// Columns are declared once per file and rows are bare arrays, so identical
/// rows are not spelled out again and again. The strings are parsed
/// verbatim on the receiving end, so the declaration IS the contract - reorder
/// here and the loader must move in the same commit. Dropping a column is a
/// deliberate payload change and bumps <see cref="Schema"/>.
/// </summary>
public static class ShareBuilder
{
    public const int Schema = 4;

    /// <summary>
    /// The three declarations are, in order, the kill row layout written by KillRow (its xp slot
    /// carries the kill's Percent), the reward row layout and the ding row layout.
    /// </summary>
    public static readonly ShareColumns Columns = new(
        new CompactRow("[\"t\",\"xp\",\"party\",\"secs\",\"level\"]"),
        new CompactRow("[\"t\",\"share\",\"sizing\",\"estimated\",\"unknown\"]"),
        new CompactRow("[\"t\",\"level\"]"));

    /// <summary>
    /// Everything since <paramref name="since"/> leaves the machine in one
    /// payload, so visits are selected exactly as the local books select kills:
    /// by START. Opening a window at the horizon and filtering every query to
    /// times inside it would quietly omit whatever was still running at that
    /// instant, yet still mark the result shareable - counting the visit as
    /// included while contributing none of its time.
    /// </summary>
    public static SharePayload Build(string appVersion, string gameServer,
        string characterKey, byte[] salt,
        IReadOnlyList<Visit> visits, IReadOnlyList<Journey> journeys,
        IReadOnlyList<KillRecord> kills, IReadOnlyList<LevelRecord> events,
        EngineState s, TrackerOptions o, DateTime? since = null, PlayFacts? facts = null)
    {
        // Precomputed facts take priority; otherwise they are derived from the same visits and
        // state.
        var play = facts ?? PlayFacts.From(visits, s);

        // A null since admits everything, and the bound is inclusive.
        bool InWindow(DateTime t) => since == null || t >= since;
        bool OutOfBand(KillRecord k) => k.VisitId == null && InWindow(k.Time);

        // Prefixing the character key means the same visit id under two characters yields
        // different hashes.
        string Salted(string what) => Hash(salt, characterKey + "|" + what);
        // Yields true or null, never false, so a record outside a bonus carries null.
        bool? InBonus(DateTime from, DateTime to) => play.DuringBonus(from, to) ? true : null;

        // Each visit's kills are time-sorted here, so the kill rows built later come out in
        // chronological order.
        Dictionary<string, List<KillRecord>> killsByVisit = kills
            .Where(k => k.VisitId != null)
            .GroupBy(k => k.VisitId!)
            .ToDictionary(g => g.Key, g => g.OrderBy(k => k.Time).ToList());

        // The field hunts look at one dictionary's ABSOLUTE times, so the
        // window must be applied before it - filtering its output instead would
        // report the dates inside them, and minutes measured from an arbitrary
        // element.
        var hunts = FieldHunts.From(kills.Where(OutOfBand), o.LevelCap);

        // Unlike the hunts, this list is not windowed; each stretch later filters it by its own
        // hunt's bounds.
        var otherKills = kills.Where(k => k.VisitId == null).OrderBy(k => k.Time).ToList();

        var sharedVisits = visits
            .Where(v => v.Closed && (v.Difficulty != null || v.Kills > 0) && InWindow(v.Start))
            .OrderBy(v => v.Start).ToList();

        var incarnations = s.Roster.Classes.Values.SelectMany(
                i => i.Seen.Select(t => (Start: t, Role: "class", Name: i.Name)))
            .Concat(s.Roster.Races.Values.SelectMany(
                i => i.Seen.Select(t => (Start: t, Role: "race", Name: i.Name))))
            .Where(r => InWindow(r.Start))
            .ToList();

        var crawls = new List<SharedCrawl>();
        // Ties on start are broken by ordinal key, so at the same instant an "f:" hunt precedes an
        // "r:" change, which precedes a "v:" visit. DistinctBy keeps ToDictionary from meeting
        // duplicate keys. Numbers start at 1 and are assigned before visits are skipped below, so
        // a skipped visit leaves a gap in Seq.
        var order = sharedVisits.Select(v => (Start: v.Start, Key: "v:" + v.Id))
            .Concat(hunts.Select(f => (Start: f.Start, Key: $"f:{f.Start:O}")))
            .Concat(incarnations.Select(r => (Start: r.Start, Key: $"r:{r.Role}:{r.Name}:{r.Start:O}")))
            .OrderBy(x => x.Start).ThenBy(x => x.Key, StringComparer.Ordinal)
            .DistinctBy(x => x.Key)
            .Select((x, i) => (x.Key, Seq: i + 1)).ToDictionary(x => x.Key, x => x.Seq);
        foreach (Visit v in sharedVisits)
        {
            VisitStats stats = VisitStats.From(v, v.EndTime, o);

            // Empty bookkeeping: a visit that killed nothing and was active for
            // less than a minute would enter XP/hr and activity as exactly zero
            // while contributing no sample, so it is not submitted.
            if (v.Kills == 0 && stats.ActiveMinutes < 1) { continue; }

            var who = play.Trio(v.Id);
            string trioKey = who.Trio!;
            // The rank is taken as of the visit's start, not its end.
            int rank = play.RankAt(trioKey, v.Start);

            // Level events up to five seconds after the visit ends still count toward it.
            DateTime end = v.EndTime.AddSeconds(5);
            // Seconds from visit start, rounded and floored at zero. A kill 2.6 s before the start
            // becomes 0, and one at 90.4 s becomes 90.
            int T(DateTime t) => (int)Math.Max(0, Math.Round((t - v.Start).TotalSeconds));

            CompactRow K(KillRecord k) => KillRow(k, T(k.Time));

            // A visit with no recorded kills gets an empty list rather than null.
            List<CompactRow> killRows = (killsByVisit.GetValueOrDefault(v.Id)?.Select(K).ToList()) ?? new();

            List<CompactRow> rewards = v.Rewards.OrderBy(r => r.Time)
                .Select(r => Row(T(r.Time), N(r.Share), B(r.Sizing), B(r.Estimated), B(r.Unknown))).ToList();

            List<LevelRecord> levels = events
                .Where(e => e.Time >= v.Start && e.Time <= end).ToList();

            List<CompactRow> dings = levels.Where(e => e.Kind == "ding")
                .Select(e => Row(T(e.Time), N(e.Level))).ToList();

            List<int> deaths = levels.Where(e => e.Kind == "death")
                .Select(e => T(e.Time)).ToList();

            DamageTally dmg = v.Damage;

            // Every shared visit received an order key above, so the Seq lookup finds its entry.
            crawls.Add(new SharedCrawl(
                Id: Salted(v.Id),
                Day: Day(v.Start),
                Seq: order[$"v:{v.Id}"],
                // Difficulty is the discriminator.
                Kind: v.Difficulty != null ? "crawl" : "instance",
                Zone: v.BaseZone,
                Difficulty: v.Difficulty,
                Trio: trioKey,
                TrioConfirmed: v.TrioConfirmed,
                TrioSource: who.Source,
                Race: who.Race,
                Rank: rank,
                LevelStart: v.LevelStart,
                LevelEnd: v.LevelEnd,
                ActiveSeconds: Math.Round(v.ActiveSeconds),
                Completed: v.Completed,
                Refunded: v.Refunded,
                ResetMinutes: v.ResetMinutes is { } reset ? R2(reset) : null,
                Kills: killRows,
                Rewards: rewards,
                Dings: dings,
                Deaths: deaths,
                Damage: new(dmg.Total, Math.Round(dmg.FightSeconds), dmg.Taken,
                    new SortedDictionary<string, long>(dmg.BySource, StringComparer.Ordinal),
                    new SortedDictionary<string, long>(dmg.ByAbility, StringComparer.Ordinal)),
                Casts: new SortedDictionary<string, int>(v.Casts, StringComparer.Ordinal),
                Loot: new(Tiers(v.Loot.Motes), Tiers(v.Loot.Fragments),
                    Tiers(v.Loot.ChestMotes), Tiers(v.Loot.ChestFragments)),
                Derived: new(R3(stats.LevelsGained), R3(stats.KillLevels),
                    R3(stats.RewardLevels), R2(stats.ActiveMinutes), R2(stats.IdleMinutes)),
                Pauses: v.Pauses.Select(p => new[] { T(p.From), T(p.To) }).ToList(),
                End: T(v.IdleEnd(v.EndTime)),
                Bonus: InBonus(v.Start, v.EndTime)));
        }

        var stretches = new List<SharedStretch>();
        foreach (var f in hunts)
        {
            // Offsets here are relative to the hunt start and, unlike T, are not clamped. Kills at
            // or above the level cap are left out.
            var inWindow = otherKills.Where(k => k.Time >= f.Start && k.Time <= f.End
                                                 && k.Zone == f.Zone && k.Level < o.LevelCap);
            // No trio may be found near the hunt, in which case Rank is also null.
            string? trioKey = play.TrioNear(f.Start);
            stretches.Add(new SharedStretch(
                Id: Salted($"stretch|{f.Start:O}"),
                Day: Day(f.Start),
                Seq: order[$"f:{f.Start:O}"],
                Zone: f.Zone,
                Kills: inWindow.Select(k => KillRow(k, (int)Math.Round((k.Time - f.Start).TotalSeconds))).ToList(),
                Derived: new(R2(f.Minutes), R3(f.Levels)),
                Trio: trioKey,
                Rank: trioKey == null ? null : play.RankAt(trioKey, f.Start),
                Bonus: InBonus(f.Start, f.End)));
        }

        // Rebuilds the incarnation tuples. Identical role, name and time entries share one order
        // key, so DistinctBy on Seq keeps one of them.
        var reincarnations = s.Roster.Classes.Values.SelectMany(
                i => i.Seen.Select(t => (Start: t, Role: "class", Name: i.Name)))
            .Concat(s.Roster.Races.Values.SelectMany(
                i => i.Seen.Select(t => (Start: t, Role: "race", Name: i.Name))))
            .Where(r => InWindow(r.Start))
            .Select(r => new SharedReincarnation(
                Id: Salted($"reincarnation|{r.Role}|{r.Name}|{r.Start:O}"),
                Day: Day(r.Start), Seq: order[$"r:{r.Role}:{r.Name}:{r.Start:O}"],
                Kind: r.Role, Name: r.Name))
            .DistinctBy(r => r.Seq).OrderBy(r => r.Seq).ToList();

        // The window is checked against the reincarnation time with one minute of slack, while
        // ordering uses the journey start.
        var relevels = (from j in journeys
                        where since == null || j.Reincarnated >= since.Value.AddMinutes(-1)
                        orderby j.Start
                        select new SharedRelevel(
                        Id: Salted($"relevel|{j.TrioKey}|{j.Reincarnated:O}"),
                        Started: Day(j.Reincarnated),
                        Trio: j.TrioKey,
                        Race: j.Race,
                        Rank: j.Rank,
                        LevelFrom: j.LevelFrom,
                        LevelTo: j.LevelNow,
                        Finished: j.Done,
                        Hours: R2(j.ActiveHours),
                        OpenWorldHours: R2(j.FieldHours),
                        Deaths: j.Deaths))
            .ToList();

        // Character hashes the bare key without a "|" suffix and keeps 12 hex characters, shorter
        // than the 20 used for record ids.
        return new SharePayload(
            Schema: Schema,
            AppVersion: appVersion,
            Engine: EngineState.CurrentVersion,
            GameServer: gameServer,
            Character: Hash(salt, characterKey)[..12],
            Since: since == null ? null : Day(since.Value),
            Columns: Columns,
            Crawls: crawls,
            Stretches: stretches,
            Reincarnations: reincarnations,
            Relevels: relevels);
    }

    /// <summary>
    /// Hashes are deterministic per salt, so ids stay stable between payloads only while the same
    /// salt is used.
    /// </summary>
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(16);

    /// <summary>
    /// HMAC-SHA256 keyed by the salt, as lowercase hex cut to 20 characters, which is 80 bits.
    /// </summary>
    private static string Hash(byte[] salt, string text)
        => Convert.ToHexString(HMACSHA256.HashData(salt,
            Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..20];

    /// <summary>
    /// Missing kill seconds become the literal null, and present ones are rounded to one decimal.
    /// </summary>
    private static CompactRow KillRow(KillRecord k, int t)
        => Row(t, N(k.Percent), B(k.Party), k.KillSeconds is { } s ? N(Math.Round(s, 1)) : "null", N(k.Level));

    /// <summary>
    /// Ints are formatted here; every other part is expected to be preformatted text. Row(5, "1",
    /// "0") gives "[5,1,0]".
    /// </summary>
    private static CompactRow Row(params object?[] parts)
        => new("[" + string.Join(",", parts.Select(p => p is int i
            ? i.ToString(CultureInfo.InvariantCulture) : p?.ToString())) + "]");

    /// <summary>
    /// Rounds to three places and drops trailing zeros: 2.5 becomes "2.5" and 3.0 becomes "3".
    /// </summary>
    private static string N(double v) => Math.Round(v, 3)
        .ToString("0.###", CultureInfo.InvariantCulture);

    private static string N(int? v) => v is { } n ? n.ToString(CultureInfo.InvariantCulture) : "null";

    private static string B(bool b) => b ? "1" : "0";

    /// <summary>
    /// Index 0 is skipped and zero counts are dropped, so [4, 0, 2] becomes {2: 2}.
    /// </summary>
    private static Dictionary<int, int> Tiers(int[] counts)
    {
        var d = new Dictionary<int, int>();
        for (int i = 1; i < counts.Length; i++)
        {
            if (counts[i] > 0) { d[i] = counts[i]; }
        }
        return d;
    }

    /// <summary>
    /// Only the calendar date is kept, so a day-level record carries no time of day.
    /// </summary>
    private static string Day(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Math.Round defaults to banker's rounding, so 0.125 rounds to 0.12.
    /// </summary>
    private static double R2(double x) => Math.Round(x, 2);
    private static double R3(double x) => Math.Round(x, 3);
}
