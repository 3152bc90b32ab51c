using System;
using System.Collections.Generic;
using System.Linq;
using BelleTia.Engine.Model;
using BelleTia.Engine.Parsing;

namespace BelleTia.Engine.Tracking;

public sealed class Tracker(EngineState state, TrackerOptions options, ITrackerSink sink)
{
    private int _rewardSeq;

    public EngineState State { get; } = state;
    public TrackerOptions Options { get; } = options;
    /// <summary>The visit the character is currently in, or null while it's between them.</summary>
    public Visit? Inside =>
        State.Current is { } v && v.Zone == State.Zone && (v.SegmentStart is not null || v.Completed)
            ? v
            : null;

    /// <summary>
    /// The kill line and the experience line of one death arrive together, but which is appended
    /// first depends on which the game flushes first — and a loader that only polls the tail
    /// sometimes sees one, sometimes the other. A kill half-committed stays pending: the companion
    /// line takes it (a kill) or expires it (not one — a rank break, a quest).
    /// </summary>
    public void OnLine(DateTime t)
    {
        // A pending kill gets one second for its companion. A line more than a second later means
        // none is coming, so the kill is committed before this line is handled.
        if (State.Pending is { } pk && (t - pk.Time).TotalSeconds > 1) FlushPendingKill();

        // Silence is judged before LastTime moves on, so the visit closes at the last line before
        // the gap, not at this one. With SilentLogMinutes at 30, a line at 10:45 after one at
        // 10:00 ends the visit at 10:00.
        if (State.LastTime is { } last && (t - last).TotalMinutes > Options.SilentLogMinutes)
            EndForSilence(last);
        State.FirstTime ??= t;
        State.LastTime = t;
        // This runs after LastTime is updated, so a paused visit is measured against the newest
        // line's time.
        CheckTimeouts(t);
    }

    /// <summary>Commit a kill with no companion to come — a rank break between them, idle lines.</summary>
    public void Flush() => FlushPendingKill();

    /// <summary>Close a visit silence has already ended; called from the loader's idle poll.</summary>
    public void Tick(DateTime wallNow)
    {
        if (State.LastTime is not { } last) return;
        if ((wallNow - last).TotalMinutes > Options.SilentLogMinutes)
        {
            EndForSilence(last);
            return;
        }
        // Wall time is capped at five minutes past the last line. The idle poll can close a paused
        // visit only up to that point; longer gaps are left to the silence check above. With the
        // last line at 10:00 and wall time 10:20, the check runs as of 10:05.
        CheckTimeouts(wallNow < last.AddMinutes(5) ? wallNow : last.AddMinutes(5));
    }

    public void Apply(LogEvent e)
    {
        switch (e)
        {
            case ExperienceGained x:     OnExperience(x); break;
            case DamageDealt d:          OnDamage(d); break;
            case DamageTaken d:          Inside?.Damage.Taken += d.Amount; break;
            case MobSlain k:             OnSlain(k); break;
            // Casts are counted only inside a visit; others are ignored.
            case SpellCast s when Inside is { } v: v.Casts[s.Spell] = v.Casts.GetValueOrDefault(s.Spell) + 1; break;
            case MoteLooted l:           OnLoot(l); break;
            case ZoneEntered z:          OnZone(z); break;
            case RewardExperience r:     OnReward(r); break;
            case LevelGained l:          OnLevel(l); break;
            case CrawlCompleted c:       OnCompleted(c); break;
            case InstanceRefunded:
                if (State.Current is { } cur) cur.Refunded = true;
                break;
            case InstanceCreated c:
                State.NewInstanceSinceEntry = true;
                State.Instance.Created(c.Time, c.Zone);
                break;
            case InstanceInvite c:
                State.NewInstanceSinceEntry = true;
                State.Instance.Invited(c.Time, c.Zone);
                break;
            case PetIdentified p when !p.Charmed:                             State.Pets.Add(p.Pet); break;
            case WhoSelf w:              OnWho(w); break;
            case Reincarnated r:         OnReincarnated(r); break;
            case YouDied d:              OnDied(d); break;
            case MoteOffered o:
                State.Offered.Add(o.Kind, o.Tier, o.Count, false);
                // The game says it arrived in the offered bin — as loot, under its own name so it
                // can be told apart.
                sink.OnLoot(new LootRecord(o.Time, null, State.Zone, o.Kind, o.Tier, o.Count,
                    "Constructed Potential", false, true));
                break;
            case VoidTouchedReceived:    State.VoidTouchedReceived++; break;
        }
    }

    /// <summary>
    /// Name the event an entry creates for what entry it actually is. The log says only "entering
    /// instance", which is the same line the game prints re-entering a loose instance mid-crawl and
    /// going back to camp after the fact as for beginning one. What separates them is where the
    /// character is, and when it was there — so an entry into the zone it has only just left, within
    /// that window, and with nothing declared since, is that instance again rather than a fresh one,
    /// and the visit is continued rather than started anew. An entry into anywhere else is its own.
    /// </summary>
    private ZoneEntered AsInstance(ZoneEntered z)
    {
        // A later declaration before it supersedes anything remembered — including one of ours.
        var named = State.Instance.Resolve(z);
        // A difficulty the instance watch resolved wins over any guess from the paused visit.
        if (named.Difficulty is not null) return named;

        // A line that must be re-entering the instance just flagged loose, rather than claim to
        // create one.
        if (State.Current is { Difficulty: 0, Completed: false } j && j.PausedAt is { } jp
            && string.Equals(z.Zone, j.Zone, StringComparison.Ordinal)
            && (z.Time - jp).TotalMinutes < Options.ResumeMinutes
            && !State.NewInstanceSinceEntry)
            return InstanceWatch.AsD0(z, j.BaseZone, j.DifficultyLabel);

        return named;
    }

    private void OnZone(ZoneEntered rawZone)
    {
        var z = AsInstance(rawZone);
        var t = z.Time;
        var v = State.Current;
        State.Zone = z.Zone;

        if (v is not null)
        {
            if (v.SegmentStart is { } ss)
            {
                // The crawl stops here — frozen until we're back in the same instance again.
                if (!v.Completed) v.ActiveSeconds += Math.Max(0, (t - ss).TotalSeconds);
                v.SegmentStart = null;
                v.PausedAt = t;
                v.ExitedAt = t;   // tentative; if we come straight back, the pause swallows it
            }
            else if (v.Completed && v.ExitedAt is null)
                v.ExitedAt = t;

            // Coming back inside the resume window makes it the same visit, not a new one — but only
            // when the visit already has kills or loot to show for it.
            bool reopenable = v.Kills > 0 || v.Loot.MoteCount + v.Loot.FragmentCount > 0;
            // The visit resumes only if every condition holds: the entry is back into the same
            // instance zone, the visit isn't completed, no instance was created or invited since,
            // it came back within ResumeMinutes, and there are kills or loot. Otherwise the visit
            // is closed when it is completed, when another instance is entered, or when it has
            // nothing to show. A visit with kills that steps out to a non-instance zone stays open
            // and paused, and CheckTimeouts closes it later.
            if (z.IsInstance && z.Zone == v.Zone && !v.Completed && !State.NewInstanceSinceEntry &&
                v.PausedAt is { } gone && (t - gone).TotalMinutes < Options.ResumeMinutes && reopenable)
            {
                // The time spent away is kept as a pause span, and ExitedAt is cleared. A quick
                // return therefore leaves no exit behind.
                if (v.PausedAt is { } p) v.Pauses.Add(new PauseSpan(p, t));
                v.SegmentStart = t;
                v.PausedAt = null;
                v.ExitedAt = null;
                return;
            }
            else if (v.Completed || z.IsInstance || !reopenable)
                Close(v);
        }

        if (z.IsInstance)
            StartVisit(z);
    }

    private void StartVisit(ZoneEntered z)
    {
        var v = new Visit
        {
            Id = "v-" + z.Time.ToString("yyyyMMddHHmmss"),
            Zone = z.Zone, BaseZone = z.BaseZone, Difficulty = z.Difficulty,
            DifficultyLabel = z.DifficultyLabel,
            Start = z.Time, SegmentStart = z.Time, LastActivity = z.Time,
            Trio = State.Trio, Race = State.Race, LevelStart = State.Level,
        };
        if (State.LastVisitExit is { } prev)
        {
            double min = (z.Time - prev).TotalMinutes;
            // The reset gap is kept only if it is non-negative and within ResetCapMinutes. An
            // entry 4 minutes after the last kept exit records 4; an entry before that exit, or
            // beyond the cap, records nothing.
            if (min >= 0 && min <= Options.ResetCapMinutes) v.ResetMinutes = min;
        }
        State.Current = v;
        State.NewInstanceSinceEntry = false;
    }

    /// <summary>
    /// A visit with no kills, no loot and no completion is kept only after 120 active seconds.
    /// Shorter ones are dropped without reaching the sink.
    /// </summary>
    private static bool WorthKeeping(Visit v) =>
        v.Kills > 0 || v.Loot.MoteCount + v.Loot.FragmentCount > 0 || v.Completed || v.ActiveSeconds >= 120;

    private void Close(Visit c)
    {
        c.Closed = true;
        c.SegmentStart = null;
        // The exit time falls back in order: the pause, then completion, then the last log line.
        c.ExitedAt ??= c.PausedAt ?? c.CompletedAt ?? State.LastTime;
        c.LevelEnd = State.Level;
        // Current is cleared even for a visit that isn't kept, so a dropped visit can't linger as
        // the current one.
        if (State.Current == c) State.Current = null;
        if (!WorthKeeping(c)) return;

        // Only kept visits move LastVisitExit. The next visit's reset time therefore ignores
        // dropped ones.
        State.LastVisitExit = c.ExitedAt;
        // While it still has a reward being sized, the closed visit stays findable by id through
        // AwaitingReward.
        if (c.RewardSizing) State.AwaitingReward[c.Id] = c;
        sink.OnVisitClosed(c);
    }

    private void OnCompleted(CrawlCompleted e)
    {
        var v = State.Current;
        // A completion line counts only for an open, uncompleted visit in the zone the character
        // is in.
        if (v is null || v.Completed || State.Zone != v.Zone) return;
        if (v.SegmentStart is { } ss)
            v.ActiveSeconds += Math.Max(0, (e.Time - ss).TotalSeconds);
        v.SegmentStart = null;
        v.Completed = true;
        v.CompletedAt = e.Time;
        v.LastActivity = e.Time;
    }

    private void EndForSilence(DateTime last)
    {
        var v = State.Current;
        if (v is null) return;
        if (v.SegmentStart is { } ss && !v.Completed)
            v.ActiveSeconds += Math.Max(0, (last - ss).TotalSeconds);
        // The segment is only folded into ActiveSeconds if the visit isn't completed. A completed
        // visit's time was already settled at completion or by later kills.
        v.SegmentStart = null;
        v.PausedAt ??= last;
        v.ExitedAt ??= last;
        Close(v);
    }

    /// <summary>
    /// Close runs only on a visit that is uncompleted, paused and not running a segment. Any other
    /// visit is left alone.
    /// </summary>
    private void CheckTimeouts(DateTime now)
    {
        // A paused crawl not resumed within the resume window is over.
        if (State.Current is { Completed: false, SegmentStart: null, PausedAt: { } p } v
            && (now - p).TotalMinutes > Options.ResumeMinutes)
            Close(v);
    }

    private void OnExperience(ExperienceGained x)
    {
        var t = x.Time;
        FlushPendingKill();   // a death gets both lines eventually; the reverse order means there isn't one
        if (x.Bonus) State.NoteBonusXp(t);
        State.KillPercentInLevel += x.Percent;
        State.LastReward = null;
        State.LastRewardTime = null;

        var v = Inside;
        if (v is not null)
        {
            if (v.Completed && v.CompletedAt is { } fin)
            {
                // After completion, each kill extends active time from the previous kill, or from
                // completion for the first one. With completion at 10:00, kills at 10:02 and 10:03
                // add 120 s and then 60 s.
                var from = v.ActiveUntil ?? fin;
                v.ActiveSeconds += Math.Max(0, (t - from).TotalSeconds);
                v.ActiveUntil = t;
            }
            v.Kills++;
            v.KillPercent += x.Percent;
            v.KillTimes.Add(t);
            v.LastActivity = t;
        }
        // The kill keeps its visit id, zone, difficulty and level as of now. It may be emitted
        // after the character has moved on.
        var pk = new PendingKill
        {
            Time = t, Percent = x.Percent, Party = x.Party,
            VisitId = v?.Id, Zone = State.Zone, Difficulty = v?.Difficulty, Level = State.Level,
        };
        // A kill belongs with a slain line just before it; without one it waits for its companion.
        if (State.LastSlainTime is { } st && (t - st).TotalSeconds <= 1)
        {
            EmitKill(pk, State.LastSlainMob, State.LastSlainSeconds);
            ClearLastSlain();
        }
        else State.Pending = pk;
    }

    private void EmitKill(PendingKill pk, string? mob, double? secs)
    {
        if (secs is { } s && pk.VisitId is not null && FindVisit(pk.VisitId) is { } v)
            v.KillSeconds.Add(s);
        sink.OnKill(new KillRecord(pk.Time, pk.VisitId, pk.Zone, pk.Difficulty, pk.Level,
            mob, pk.Percent, pk.Party, secs));
    }

    /// <summary>Commit a kill with no companion to come — nobody else around, or a rank break.</summary>
    private void FlushPendingKill()
    {
        if (State.Pending is not { } pk) return;
        State.Pending = null;
        EmitKill(pk, null, null);
    }

    private void ClearLastSlain()
    {
        State.LastSlainMob = null;
        State.LastSlainTime = null;
        State.LastSlainSeconds = null;
    }

    private void OnReward(RewardExperience e)
    {
        var v = Inside ?? State.Current;     // the grant line follows the kill, maybe already in camp
        // The sequence number keeps ids distinct when two grants share a second.
        var r = new VisitReward { Id = $"r-{e.Time:yyyyMMddHHmmss}-{++_rewardSeq}", Time = e.Time };
        // With no visit, the id is empty. FindVisit treats that as no visit, so such a reward is
        // tracked but never sized or refiled.
        var rf = new RewardRef(v?.Id ?? "", r.Id);
        v?.Rewards.Add(r);
        State.OpenLevelRewards.Add(rf);
        State.LastReward = rf;
        State.LastRewardTime = e.Time;
    }

    private void OnLevel(LevelGained l)
    {
        var t = l.Time;
        // The shortfall is split evenly. At 70% from kills with two open rewards, each gets 15 and
        // is marked estimated; a single reward gets all 30, unmarked.
        if (State.OpenLevelRewards.Count > 0)
        {
            // What the kills of this level didn't cover is split among the open rewards.
            double remainder = Math.Max(0, 100 - State.KillPercentInLevel);
            foreach (var rf in State.OpenLevelRewards)
            {
                if (FindReward(rf) is not { } r) continue;
                // Known only when the position within the level is known; otherwise say nothing.
                if (State.LevelPositionKnown)
                {
                    r.Share += remainder / State.OpenLevelRewards.Count;
                    if (State.OpenLevelRewards.Count > 1) r.Estimated = true;
                }
                else r.Unknown = true;
            }
        }

        // A 999 usually follows its grant a moment later, so the newest reward isn't closed yet: it
        // gets one more line to grow, or the next kill takes its own place. Anything older resolved
        // then.
        bool wait = State.LastReward is not null && State.LastRewardTime is { } lrt && (t - lrt).TotalSeconds <= 1.5;
        // Only the newest reward, granted within 1.5 seconds of this level, survives into the next
        // list. Every other reward is finished here.
        var next = new List<RewardRef>();
        foreach (var rf in State.OpenLevelRewards)
        {
            if (wait && rf == State.LastReward) next.Add(rf);
            else FinishReward(rf);
        }
        State.OpenLevelRewards = next;

        // A level that isn't one step up (or the same) breaks the climb: the loadout behind it is
        // no longer known, and the visit's start level is taken from the new level.
        if (State.Level is { } prev && l.Level != prev + 1 && l.Level != prev)
        {
            // A jump of more than one level, or a drop, means levels were missed. The visit's
            // start is then rebased to just below the new level.
            ForgetLoadout();   // the spec behind the kills predates this; levelling won't prove it
            if (State.Current is { } cur)
                cur.LevelStart = l.Level - 1;
        }
        State.Level = l.Level;
        TouchRoster(l.Level, t);
        State.KillPercentInLevel = 0;
        State.LevelPositionKnown = true;

        // This LevelStart only fills a gap; the rebase above overwrote it on purpose.
        if (State.Current is { } v)
        {
            // Best known only: a visit spanning a log gap must not pretend it started at the level
            // reported after the gap.
            v.LevelStart ??= l.Level - 1;
        }
        if (Inside is { } v2) v2.LastActivity = t;   // levelling in the dark is still playing
        sink.OnLevel(new LevelRecord(t, "ding", l.Level, State.Trio));
    }

    private VisitReward? FindReward(RewardRef rf) =>
        FindVisit(rf.VisitId)?.Rewards.Find(x => x.Id == rf.RewardId);

    private Visit? FindVisit(string id) =>
        id.Length == 0 ? null
        : State.Current?.Id == id ? State.Current : State.AwaitingReward.GetValueOrDefault(id);

    private void FinishReward(RewardRef rf)
    {
        var v = FindVisit(rf.VisitId);
        var r = v?.Rewards.Find(x => x.Id == rf.RewardId);
        if (v is null || r is null) return;
        r.Sizing = false;
        // A visit already filed is refiled. It leaves AwaitingReward once no reward of it is still
        // sizing.
        if (v.Closed)
        {
            // The visit is already filed; have it refiled with the reward's final number.
            if (!v.RewardSizing) State.AwaitingReward.Remove(v.Id);
            sink.OnVisitUpdated(v);
        }
    }

    /// <summary>
    /// The open rewards can no longer be sized against a known level: they are marked unknown and
    /// finished. An unknown contribution beats a wrong share.
    /// </summary>
    private void ForgetLevelPosition()
    {
        foreach (var rf in State.OpenLevelRewards)
        {
            if (FindReward(rf) is { } r) r.Unknown = true;
            FinishReward(rf);
        }
        State.OpenLevelRewards = [];
        State.LastReward = null;
        State.KillPercentInLevel = 0;
    }

    private void OnWho(WhoSelf w)
    {
        State.Classes = w.Classes.ToList();
        if (ClassNames.IsPlayableRace(w.Race)) State.Race = w.Race;
        // A different level reported by who means kill percentages no longer map onto this level.
        // Open rewards become unknown, and position within the level is unknown until the next
        // ding.
        if (State.Level != w.Level)
        {
            ForgetLevelPosition();
            State.Level = w.Level;
            State.LevelPositionKnown = false;
        }
        TouchRoster(w.Level, w.Time);

        if (State.Current is { } v)
        {
            if (!v.TrioConfirmed)
            {
                v.Trio = State.Trio;
                v.Race = State.Race ?? v.Race;
                v.TrioConfirmed = true;
            }
            v.LevelStart ??= w.Level;
        }
    }

    // ------------------------------------------------------- roster

    /// <summary>
    /// Fold what this sighting establishes into the entry for each class and the race: a level
    /// already known is never displaced by a smaller one, and the time the cap was reached is kept.
    /// </summary>
    private void TouchRoster(int level, DateTime t)
    {
        if (State.Classes is not { Count: > 0 } live) return;

        foreach (var cls in live) Touch(State.Roster.Class(ClassNames.Abbrev(cls)), level, t);
        if (State.Race is { } race) Touch(State.Roster.Race(race), level, t);
    }

    private void Touch(Incarnation i, int level, DateTime t)
    {
        // A level is never lowered here. Only reincarnation resets it.
        if (i.Level is null || level > i.Level) i.Level = level;
        i.LastActive = t;
        // The cap time is the first sighting at or above the cap; later sightings don't move it.
        if (i.Level >= Options.LevelCap) i.ReachedCap ??= t;
    }

    // ------------------------------------------------------- incarnations

    /// <summary>
    /// Nothing on the log says who the character is after a break — so what was believed about
    /// the classes and race is dropped, and an unconfirmed visit loses it too.
    /// </summary>
    private void ForgetLoadout()
    {
        State.Classes = null;
        State.Race = null;
        if (State.Current is { TrioConfirmed: false } cur)
        {
            cur.Trio = null;
            cur.Race = null;
        }
    }

    private void OnReincarnated(Reincarnated r)
    {
        var rec = r.Kind == ReincarnationKind.Race ? Roster.Key(true, r.Name) : Roster.Key(false, ClassNames.Abbrev(r.Name));
        var inc = r.Kind == ReincarnationKind.Race ? State.Roster.Race(r.Name) : State.Roster.Class(ClassNames.Abbrev(r.Name));
        inc.Seen.Add(r.Time);
        if (r.Rank is { } rank) { inc.LoggedRank = rank; inc.LoggedAt = r.Time; }
        // The effective rank combines the logged rank with the count entered in the options for
        // this key.
        inc.Rank = Roster.Effective(inc, Options.EnteredCounts.GetValueOrDefault(rec));
        inc.Reincarnated = r.Time;
        inc.Level = 1;
        inc.ReachedCap = null;

        if (r.Kind == ReincarnationKind.Race) State.Reincarnations++;

        // A race reincarnation, or one of a class in the current loadout (or with none known),
        // starts the character over at level one.
        if (r.Kind == ReincarnationKind.Race || State.Classes is null
            || State.Classes.Contains(ClassNames.Abbrev(r.Name)))
        {
            // Only a race change, or a change to a class the character is believed to have (or
            // when no classes are known), resets the level to 1. Another class's reincarnation
            // leaves the level alone.
            ForgetLevelPosition();   // a new life has no kills on a level yet
            State.Level = 1;
            State.LevelPositionKnown = true;
        }
        // The loadout is dropped for every reincarnation, including one that kept the level.
        ForgetLoadout();
        sink.OnLevel(new LevelRecord(r.Time, r.Kind == ReincarnationKind.Race ? "reincarnate-race" : "reincarnate-class", 1, r.Name));
    }

    /// <summary>
    /// A death counts toward the visit while a segment runs, or while the character is in the
    /// visit's zone.
    /// </summary>
    private void OnDied(YouDied d)
    {
        if (State.Current is { } v && (v.SegmentStart is not null || v.Zone == State.Zone))
            v.Deaths++;
        sink.OnLevel(new LevelRecord(d.Time, "death", State.Level, d.Killer));
    }

    /// <summary>
    /// The fight's length runs from the first damage dealt to the mob; the slain line pairs with a
    /// pending kill just before it, or waits for the experience line that follows.
    /// </summary>
    private void OnSlain(MobSlain s)
    {
        // A fight always lasts at least one second. A mob never damaged has no length.
        double? secs = State.Engaged.Remove(s.Mob, out var since)
            ? Math.Max(1, (s.Time - since).TotalSeconds) : null;
        if (Inside is { } v) v.LastActivity = s.Time;

        // A pending kill from within a second takes this slain line. Otherwise the slain line
        // waits for the experience line.
        if (State.Pending is { } pk && (s.Time - pk.Time).TotalSeconds <= 1)
        {
            State.Pending = null;
            EmitKill(pk, s.Mob, secs);
            return;
        }
        State.LastSlainMob = s.Mob;
        State.LastSlainTime = s.Time;
        State.LastSlainSeconds = secs;
    }

    private void OnDamage(DamageDealt d)
    {
        // Remembered whether or not the fight is kept — the record arrives with no companion, and
        // by then the character has often passed back through the zone it was fought in.
        if (!State.Engaged.ContainsKey(d.Target))
        {
            // Pruning starts only past 300 tracked targets and drops those first hit over 10
            // minutes before this hit. The new target is added either way.
            if (State.Engaged.Count > 300)   // targets never reported slain
            {
                var stale = d.Time.AddMinutes(-10);
                foreach (var k in State.Engaged.Where(kv => kv.Value < stale).Select(kv => kv.Key).ToList())
                    State.Engaged.Remove(k);
            }
            State.Engaged[d.Target] = d.Time;
        }
        if (Inside is not { } v) return;
        var dm = v.Damage;
        dm.Total += d.Amount;
        dm.Hits++;
        if (d.Critical) dm.Crits++;
        string src = d.Source.ToString();
        dm.BySource[src] = dm.BySource.GetValueOrDefault(src) + d.Amount;
        string ab = d.Ability ?? (d.Source == DamageSource.Pet ? "pet melee" : "melee");
        dm.ByAbility[ab] = dm.ByAbility.GetValueOrDefault(ab) + d.Amount;

        // Fight time: accumulate gaps up to the threshold, so an hour-long crawl into one mob
        // doesn't become an hour of "fighting".
        if (dm.LastAt is { } last && (d.Time - last).TotalSeconds <= Options.FightGapSeconds)
            dm.FightSeconds += Math.Max(0, (d.Time - last).TotalSeconds);
        else
            dm.FightSeconds += 1;   // a hit after a break is a start
        // With FightGapSeconds at 10, hits at 0 s, 4 s and 30 s add 1 + 4 + 1 = 6 seconds.
        dm.LastAt = d.Time;
        v.LastActivity = d.Time;
    }

    private void OnLoot(MoteLooted l)
    {
        State.Looted.Add(l.Kind, l.Tier, l.Count, l.FromChest);
        // Loot follows the zone, not Inside: a paused visit whose zone the character is back in
        // still collects it.
        var v = State.Current is { Zone: var z } cur && z == State.Zone ? cur : null;
        v?.Loot.Add(l.Kind, l.Tier, l.Count, l.FromChest);
        if (v is not null) v.LastActivity = l.Time;
        sink.OnLoot(new LootRecord(l.Time, v?.Id, State.Zone, l.Kind, l.Tier, l.Count, l.Source, l.FromChest, false));

        if (MoteTiers.IsHighTier(l.Tier))
        {
            var h = new HighTierDrop
            {
                Time = l.Time, Kind = l.Kind, Tier = l.Tier, Count = l.Count,
                Source = l.Source, FromChest = l.FromChest, VisitId = v?.Id, Zone = State.Zone,
            };
            v?.HighTier.Add(h);
            sink.OnHighTier(h);
        }
    }
}
