/*
 * Answers a leveling question by turning the query into concrete settings, with defaults taken
 * from the tracker options and the player's level, and running the player's own segments through
 * the Ask planners. When a community pool exists, the same planners also run on the pooled data,
 * so each section can set the player's figures beside the group's. The local functions at the end
 * capture xp, pool and at from Build, so every rate they emit is already divided by the rank
 * multiplier. Per-level place tables are built only when the question is "places".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Community;
using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Pages;

/// <summary>The engine answering a question.</summary>
public static class AskPage
{
    public static AskAnswer Build(AskQuery query, AskInputs input)
    {
        var all = input.Segments;
        TrackerOptions o = input.Options;
        var level = input.Level;
        // Values outside the accepted sets fall back to a default, so a query of "foo" is answered
        // as "level", a missing Where as "all" and a missing With as "either".
        var question = query.Q is "level" or "farm" or "diff" or "dmg" or "places" ? query.Q : "level";
        var where = query.Where is "instances" or "open" ? query.Where : "all";
        var with = query.With is "solo" or "group" ? query.With : "either";
        // With no goal in the query, an options goal of "speed" means "fast" and any other means
        // "motes"; any query goal other than "motes" also turns wantMotes off.
        var wantMotes = (query.Goal ?? (o.Goal == "speed" ? "fast" : "motes")) == "motes";
        var from = Math.Clamp(query.From ?? (level < o.LevelCap ? level : 1), 1, 49);
        // Example: level 12 under a cap of 50 gives from 12 and to 22; at the cap, from falls to 1
        // and to is the cap. The lower clamp of from + 1 keeps the span at least one level wide.
        var to = Math.Clamp(query.To ?? (level < o.LevelCap ? Math.Min(o.LevelCap, from + 10) : o.LevelCap), from + 1, 50);
        var at = Math.Clamp(query.At ?? level, 1, 50);
        // Patch-only is the default: a null Scope also counts, and only the exact value "all"
        // widens to all time.
        var patch = query.Scope != "all";

        var picked = LevelingSegment.Filter(all, where, with).ToList();
        var mine = AskData.From(picked, RouteAnalysis.FarmPatch, input.Now);
        var rank = input.Rank;
        var xp = Planner.XpMultiplier(rank);
        // The pool is null both without community data and when the community has nothing for this
        // where/with pair, so later code checks pool rather than Community.
        var pool = input.Community?.For(where, with, o.FragmentValue);
        var file = pool is null ? null : input.Community.File;

        // Rebuilds the data with the solo or group filter forced in place of the requested one, so
        // both sides of the solo/group comparison are always shown.
        Ask.Route SideRoute(string w) => Ask.Chain(
            AskData.From(LevelingSegment.Filter(all, where, w), RouteAnalysis.FarmPatch, input.Now),
            from, to, wantMotes, o.FarmRate, xp, input.Community?.For(where, w, o.FragmentValue)?.Ask);

        // Who you share each leg with — read per (place, level) off the span's grid, not the place total.
        int PlayersOf(string place, int a, int b) =>
            pool is not null ? Enumerable.Range(a, b - a).Select(L => pool.PlayersNear(place, L)).DefaultIfEmpty(0).Min() : 0;
        // A leg with no LastRun is not flagged stale, because the lifted comparison with null is
        // false; players are counted only for legs the community also covers.
        List<AskLeg> AskLegs(Ask.Route r) => r.Legs.Select(l =>
            new AskLeg(l.Place, l.From, l.To, l.Minutes, Math.Round(l.Minutes / l.Levels, 1),
                l.MaxCrawls, l.T5PerHour, l.LastRun?.ToString("yyyy-MM-dd"), l.LastRun < RouteAnalysis.FarmPatch,
                l.Place.EndsWith(LevelingSegment.OpenWorldSuffix), l.Theirs, l.Theirs is null ? 0 : PlayersOf(l.Place, l.From, l.To),
                l.Mine, l.MineShare)).ToList();
        // The level count excludes gaps: with from 12, to 22 and two gaps, the side covers 8
        // levels.
        AskSide Side(Ask.Route r) => r.Legs.Count == 0 ? null
            : new AskSide(r.Minutes, r.T5, r.Legs.Select(l => l.Place).ToList(), to - from - r.Gaps.Count);
        static AskRouteSummary Summary(Ask.Route r) => new(r.Minutes, r.T5, r.Legs.Select(l => l.Place).ToList());

        // Both goals are always chained so that each can be summarised, and legs then takes the
        // chain whose motes flag matches wantMotes.
        var ownLevel = Ask.Chain(mine, from, to, false, o.FarmRate, xp, pool?.Ask);
        var ownFast = Ask.Chain(mine, from, to, true, o.FarmRate, xp, pool?.Ask);
        var legs = wantMotes ? ownFast : ownLevel;
        // The community's own path is chained from pool data alone, with no pool passed in as the
        // comparison source.
        var ownPath = pool is not null ? Ask.Chain(pool.Ask, from, to, wantMotes, o.FarmRate, xp, null) : null;
        // Takes segments that start up to five levels below the span; with from 12 and to 22,
        // starts from 7 through 21 count.
        var around = picked.Where(x => x.LevelStart is { } L && L < to && L >= from - 5).ToList();
        var farms = Ask.Farms(mine, at, patch);
        // When the patch-only view finds no farms, the best all-time farm is offered as a
        // fallback.
        var farmFallback = patch && farms.Count == 0 ? Ask.Farms(mine, at, false).FirstOrDefault() : null;
        var key = query.Diff;
        var diff = (key is not null ? mine.Difficulties.FirstOrDefault(x => x.Key == key) : null)
            ?? Ask.NearestDifficulty(mine, at);
        var comFarm = pool is not null ? Ask.Farms(pool.Ask, at, patch) : null;
        DifficultyCompare commCompare = null;
        if (pool is not null)
        {
            // Lines up the community bracket with the player's: first the requested key, then the
            // key picked for the player, and only then the pool's nearest bracket.
            commCompare = (key is not null ? pool.Ask.Difficulties.FirstOrDefault(x => x.Key == key) : null)
                ?? (diff is not null ? pool.Ask.Difficulties.FirstOrDefault(x => x.Key == diff.Key) : null)
                ?? Ask.NearestDifficulty(pool.Ask, at);
        }

        // Below 50 a level window is used, and at 50 the band.
        string windowKey = at < 50 ? AskData.WindowOf(at) : AskData.BandOf(at);
        // If any pooled place carries Extras, HitOf reads the per-level table instead of the
        // bands.
        bool poolPerLevel = pool is not null && pool.Ask.Places.Any(p => p.Extras != null);
        var poolLegs = ownPath is null || ownPath.Legs.Count == 0 ? null
            : new AskPoolRoute(ownPath.Minutes, ownPath.T5, to - from - ownPath.Gaps.Count, ownPath.Legs.Select(l => l.Place).ToList(),
                ownPath.Legs.Select(l => new AskPoolLeg(l.Place, l.From, l.To, l.Minutes,
                    Math.Round(l.Minutes / l.Levels, 1), l.T5PerHour, PlayersOf(l.Place, l.From, l.To))).ToList());
        var duels = pool is null ? new List<AskVersus>() : Ask.Against(mine, pool.Ask, from, to, xp)
            .Select(v => new AskVersus(v.Place, v.From, v.To, v.Levels, v.Mine, v.Theirs, v.Visits,
                PlayersOf(v.Place, v.From, v.To), v.KillsMine, v.KillsTheirs)).ToList();

        // The xp bonus is shown as a percentage: a multiplier of 1.15 becomes 15. The flag and the
        // text further down report a community that exists but has no pool for this filter.
        return new AskAnswer("ask", question, where, with, level, o.LevelCap, mine.Visits,
            input.LeftOut, input.OpenLeftOut, Math.Round(o.FarmRate), rank, input.Trio, (int)Math.Round((xp - 1) * 100), AskData.HalfLifeDays,
            new AskSources(picked.Count(x => x.Type != "open world"), picked.Count(x => x.Type == "open world"),
                picked.Count(x => x.Grouped), around.Count(x => x.Grouped), around.Count),
            new AskRoute(from, to, wantMotes ? "motes" : "fast", legs.Minutes, legs.T5,
                AskLegs(legs), legs.Gaps, Summary(ownLevel), Summary(ownFast), Side(SideRoute("solo")), Side(SideRoute("group")),
                Ask.Alternatives(mine, from, to, legs, 3, xp).Select(a => new AskAlternative(a.Place, a.Minutes, a.Whole, a.From, a.To)).ToList(),
                mine.Places.Count(p => Enumerable.Range(from, to - from).Any(L => p.At(L).HasValue)), Ask.SwitchMinutes, poolLegs, duels),
            new AskFarm(at, windowKey, patch ? "patch" : "all",
                farms.Take(8).Select(Band).ToList(),
                farmFallback is null ? null : Band(farmFallback),
                comFarm?.Take(8).Select(PoolRow).ToList(),
                pool is not null && patch && comFarm.Count == 0 ? Ask.Farms(pool.Ask, at, false).Take(8).Select(PoolRow).ToList() : null,
                Ask.FarmCrawls(mine, at, patch), Ask.MinCrawls, Ask.MinHours),
            new AskDamage(at, windowKey,
                Ask.Damage(mine, at).Take(8).Select(Damage).ToList()),
            new AskDifficulty(diff is null ? null : Pick(diff, false), commCompare is null ? null : Pick(commCompare, true),
                mine.Difficulties.Concat(pool?.Ask.Difficulties ?? Array.Empty<DifficultyCompare>()).DistinctBy(x => x.Key)
                    .Select(x => new AskDiffOption(x.Key, $"{x.Zone} {x.From}–{x.To}")).ToList()),
            file is null ? null : new AskPool(file.Players, file.Crawls, file.Generated, file.Places.Count,
                file.Rules.MinPlayers, file.Rules.MinCrawls, file.Rules.MaxShare, file.Stretches,
                input.Community.HasSoloGroup, pool.LeftYouOut, pool.YouAndOne.ToList()),
            input.Community is not null && pool is null && where == "open",
            question == "places" ? Places(mine, picked, patch, o.LevelCap, xp) : null,
            input.Community is not null && pool is null
                ? (where == "open" ? "the open world" : "solo and grouped play apart") : null,
            mine.Drift?.PerMonthPercent, input.BonusLeftOut);

        // Dividing by xp removes the rank bonus so rates can be compared across ranks, so 3.0
        // levels per hour at 1.2 shows as 2.5. Player counts are filled only for the community
        // side.
        AskDiffPick Pick(DifficultyCompare p, bool shared) => new(p.Key, p.Zone, p.From, p.To,
            p.Columns.Select(x => new AskDiffColumn(x.Difficulty, x.Crawls,
                Math.Round(x.LevelsPerHour / xp, 2), x.T5PerHour, x.DeathsPerHour, x.KillsPerMinute,
                shared ? pool.PlayersFor(p, x.Difficulty) : 0)).ToList());
        AskBand Band(BandStat b) => new(b.Place, b.Crawls, b.Hours,
            Math.Round(b.LevelsPerHour / xp, 2), b.T5PerHour, b.HighTierPerHour,
            b.FragmentsPerHour, b.DeathsPerHour, b.Dps);
        // Same as Band, plus the number of pooled players behind the row at the asked level.
        AskPoolBand PoolRow(BandStat b) => new(b.Place, b.Crawls, b.Hours,
            Math.Round(b.LevelsPerHour / xp, 2), b.T5PerHour, b.HighTierPerHour,
            b.FragmentsPerHour, b.DeathsPerHour, b.Dps, pool.PlayersFor(b, at));
        // Killing power and the size of the group that stands on it — off the per-level table when
        // the community has one, else the band.
        (double Dps, int Players)? HitOf(string place) => pool is null ? null
            : (at < 50 && poolPerLevel ? pool.Ask.Near(at, false).FirstOrDefault(x => x.Place == place && x.Dps > 0)
                : pool.Ask.Bands.FirstOrDefault(x => x.Place == place && x.Band == AskData.BandOf(at) && !x.SincePatch && x.Dps > 0)) is { } h
            ? (h.Dps, at < 50 && poolPerLevel ? pool.PlayersNear(place, at) : pool.PlayersFor(h))
            : null;
        // With no pool, or no pooled row with positive Dps for the place, the community damage
        // stays null and the player count is 0.
        AskDamageRow Damage(BandStat b)
        {
            var hit = HitOf(b.Place);
            return new(b.Place, b.Crawls, b.Dps, hit?.Dps, hit?.Players ?? 0);
        }
    }

    /// <summary>
    /// Builds one row per level, from 1 to the lower of 49 and cap minus one, so a cap of 30 gives
    /// levels 1 to 29, plus a bar for each qualifying segment in start order.
    /// </summary>
    private static AskPlaces Places(AskData d, IReadOnlyList<LevelingSegment> picked, bool patch, int cap, double xp)
    {
        var rows = Enumerable.Range(1, Math.Min(49, cap - 1)).Select(L => new AskPlaceLevel(L, AskData.WindowOf(L),
            d.Near(L, patch).Select(b => new AskPlaceRow(b.Place, b.Crawls, b.Hours,
                Math.Round(b.LevelsPerHour / xp, 2), b.T5PerHour, b.HighTierPerHour,
                b.FragmentsPerHour, b.DeathsPerHour, b.KillsPerMinute,
                Ask.Enough(d, b), b.Last.ToString("yyyy-MM-dd"), b.Exact,
                PlaceCheck.At(d, b.Place, L, xp, ZoneGates.Open)?.Kind == "fading")).ToList())
        ).ToList();
        // Keeps segments that start below the cap and gained levels, and in patch mode only those
        // started since FarmPatch. The per-hour and per-minute rates fall to 0 when no time was
        // logged, and the last figure is KillLevels per 100 kills.
        var map = picked.Where(s => s.LevelStart is { } L && L < cap && s.Levels > 0
                && (!patch || s.Start >= RouteAnalysis.FarmPatch))
            .OrderBy(s => s.Start).Select(s => new AskMapBar(s.Place, (int)s.LevelStart!, Math.Round(s.Levels, 2),
                s.ActiveMinutes > 0 ? Math.Round(s.Levels * 60 / s.ActiveMinutes, 2) : 0,
                s.ActiveMinutes > 0 ? Math.Round(s.T5 * 60 / s.ActiveMinutes, 1) : 0,
                s.Trio, s.Start, s.Type, Math.Round(s.PlayedMinutes, 1),
                s.PlayedMinutes > 0 ? Math.Round(s.Kills / s.PlayedMinutes, 2) : 0,
                s.Kills > 0 ? Math.Round(100 * s.KillLevels / s.Kills, 3) : 0, s.Rank)).ToList();
        return new AskPlaces(patch ? "patch" : "all", rows, map);
    }
}
