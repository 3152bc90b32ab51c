using BelleTia.Engine.Analysis;
using BelleTia.Engine.Parsing;
using BelleTia.Engine.Session;

namespace BelleTia.Engine.Combat;

/// Lifts the combat lines out of raw :EventType: records into Fights. Keeps state across
/// Apply calls while one log is playing; state is per-log, start to finish.
public sealed class FightTracker(string me, FightContext context, Action<Fight> closed)
{
    public const double GapSeconds = 10;

    /// The longest a fight that isn't slain sits with no hits, in game time, before it
    /// closes on its own.
    public const double DefaultLingerSeconds = 8;
    public const double MinLingerSeconds = 3;
    public const double MaxLingerSeconds = 30;

    public const double SameNameSeconds = 6;

    /// A gap this long between lines starts a new session: whatever is still open belongs
    /// to the one before and is closed when the next line arrives.
    public const double SessionGapMinutes = 30;

    /// How soon a return to the zone just left still counts as the same stint.
    public const double ResumeMinutes = 10;

    /// How far back buffered damage on a mob is adopted when its fight opens.
    private const double BufferSeconds = 12;

    /// <summary>
    /// Keyed by mob name: at most one open fight per name, and a same-named mob arriving while it
    /// is open folds into it.
    /// </summary>
    private readonly Dictionary<string, Fight> _open = new(StringComparer.Ordinal);
    private readonly List<OtherDamage> _buffer = [];
    private readonly HashSet<string> _friends = new(StringComparer.Ordinal);
    /// <summary>
    /// IsMob also counts any name that neither reads as a player's nor has fought alongside us,
    /// such as "a rat".
    /// </summary>
    private readonly HashSet<string> _mobs = new(StringComparer.Ordinal); // true by evidence

    public double LingerSeconds { get; set; } = DefaultLingerSeconds;
    public FightContext Context { get; } = context;

    /// A name is a mob if it's been seen acting as one, or if it neither reads like a
    /// player's name nor has fought alongside: player and pet names are capitalised, so a
    /// lowercase name is always a mob unless it's been seen on our side.
    private bool IsMob(string name) => _mobs.Contains(name)
        || (!IsPlayerName(name) && !_friends.Contains(name));

    /// Fights still open.
    public IReadOnlyCollection<Fight> Open => _open.Values;

    public void OnLine(DateTime t)
    {
        // The first line, or one after a long quiet gap, starts a new session: close out
        // whatever belonged to the one before.
        if (Context.LastLine is not { } last || (t - last).TotalMinutes >= SessionGapMinutes)
        {
            // Closed before Session moves, so those fights keep the stamps of the session they
            // belonged to.
            CloseAll();
            Context.Session = t;
            Context.Stint = t;
        }
        Context.LastLine = t;
        // Idle fights are judged against line time here and against wall time in Tick.
        if (_open.Count > 0) CloseIdle(t);
    }

    /// Close whatever has gone too long without a hit.
    public void Tick(DateTime now) { if (_open.Count > 0) CloseIdle(now); }

    public void Apply(LogEvent e)
    {
        switch (e)
        {
            case DamageDealt dealt when dealt.Target.Length > 0 && dealt.Target != "yourself"
                && !_friends.Contains(dealt.Target):
                // My own damage proves its target a mob; pet damage only counts on
                // something that already reads as one.
                if (dealt.Source != DamageSource.Pet) _mobs.Add(dealt.Target);
                else if (!IsMob(dealt.Target)) break;
                var fight = Engage(dealt.Target, dealt.Time);
                Hit(fight.Fighter(dealt.Source == DamageSource.Pet ? Context.Pet ?? "Pet" : me,
                                  dealt.Source == DamageSource.Pet ? "pet" : "me"),
                    dealt.Ability, dealt.Amount, dealt.Critical);
                break;

            case DamageTaken taken when taken.From.Length > 0 && taken.From != "yourself"
                && !_friends.Contains(taken.From):
                Took(taken.From, taken.Time, taken.Amount, taken.Ability);
                break;

            case SpellHitYou you when !_friends.Contains(you.From):
                Took(you.From, you.Time, you.Amount, you.Ability);
                break;

            case OtherDamage o:
                OnOther(o);
                break;

            case HealLanded h:
                OnHeal(h);
                break;

            // Only an open fight takes the kill; repeated kills of the same name while it stays
            // open add up in Kills.
            case MobSlain s when _open.TryGetValue(s.Mob, out var f):
                f.Touch(s.Time);
                f.Slain = true;
                f.Kills++;
                f.SlainAt = s.Time;
                break;

            case Swing w:
                OnSwing(w);
                break;

            case PetIdentified p:
                Context.Pet = p.Pet;
                // A charmed pet becomes the current Pet but isn't added to the set of owned pets.
                if (!p.Charmed) Context.Pets.Add(p.Pet);
                // Whoever was filed as a stranger under this name on an open fight is the pet.
                foreach (var open in _open.Values)
                    if (open.Fighters.TryGetValue(p.Pet, out var stat) && stat.Kind == "other")
                        stat.Kind = "pet";
                break;

            case WhoSelf w:
                Context.Trio = string.Join('/', w.Classes);
                Context.WhoAt = w.Time;
                break;

            // Instance bookkeeping.
            case InstanceCreated c:
                Context.Instance.Created(c.Time, c.Zone);
                break;

            case InstanceInvite i:
                Context.Instance.Invited(i.Time, i.Zone);
                break;

            case ZoneEntered z:
                OnZone(z);
                break;
        }
    }

    public void CloseAll()
    {
        // Oldest first, so the closed callback sees fights in start order.
        foreach (var f in _open.Values.OrderBy(f => f.Start).ToList()) Finish(f);
        _open.Clear();
        _buffer.Clear();
    }

    private void OnZone(ZoneEntered z)
    {
        CloseAll();
        // Evidence of who is a friend or a mob lasts one zone.
        _friends.Clear();
        _mobs.Clear();
        var ctx = Context;
        var resolved = ctx.Instance.Resolve(z);
        // A plain zone entered soon after leaving that same zone at difficulty 0 is that
        // instance again.
        if (resolved.Difficulty is null && !ctx.InInstance
            && ctx.LeftDifficulty == 0 && ctx.LeftZone == z.Zone
            && ctx.LeftAt is { } left && (z.Time - left).TotalMinutes <= ResumeMinutes)
            resolved = InstanceWatch.AsD0(z, z.Zone, null);
        // Example of the resume rule: leaving a difficulty 0 instance at minute 0 and entering the
        // plain zone at minute 7 counts as that instance; entering at minute 11 does not.
        z = resolved;

        // Leaving an instance: remember where, when and in which stint, so a quick return
        // carries on.
        if (ctx.InInstance && ctx.FullZone is not null)
        {
            // Recorded before lingering is worked out, so leaving one instance straight into the
            // same one still resumes its stint.
            ctx.LeftZone = ctx.FullZone;
            // The new zone's entry time is the moment the old one was left.
            ctx.LeftAt = z.Time;
            ctx.LeftStint = ctx.Stint;
            ctx.LeftDifficulty = ctx.Difficulty;
        }
        var lingering = z.IsInstance && ctx.LeftZone == z.Zone // back in the instance just left
            && ctx.LeftAt is { } backAt && (z.Time - backAt).TotalMinutes <= ResumeMinutes;
        ctx.Stint = lingering ? ctx.LeftStint : z.Time; // a quick return stays in the same stint
        ctx.Zone = z.BaseZone;
        ctx.Difficulty = z.Difficulty;
        ctx.InInstance = z.IsInstance;
        ctx.FullZone = z.Zone;
    }

    private Fight Engage(string mob, DateTime t)
    {
        // A hit after the kill reopens the fight, so a respawn of the same name keeps counting in
        // it and in Kills.
        if (_open.TryGetValue(mob, out var f))
        {
            // Any new hit on a mob whose fight is still open carries that fight on.
            f.SlainAt = null;
            f.Touch(t);
            return f;
        }
        var ctx = Context;
        // Damage others did to this mob just before its fight opened was buffered: it opens
        // the fight, and its actors are on our side.
        var adopted = IsMob(mob)
            ? _buffer.Where(o => o.Target == mob && (t - o.Time).TotalSeconds <= BufferSeconds && !_mobs.Contains(o.Actor))
                     .OrderBy(o => o.Time).ToList()
            : [];
        // Only hits within 12 s before t, by actors never proven mobs, are adopted. Example: first
        // own hit at 0:20, buffered hits at 0:05 and 0:10; only 0:10 is adopted and the fight
        // starts there.
        var start = adopted.Count > 0 && adopted[0].Time < t ? adopted[0].Time : t;
        f = new Fight { Start = start, End = start, Mob = mob, Zone = ctx.Zone,
                           Difficulty = ctx.Difficulty, Trio = ctx.TrioAt(t), Session = ctx.Session,
                           Stint = ctx.Stint };
        _open[mob] = f;
        foreach (var o in adopted)
        {
            f.Touch(o.Time);
            _friends.Add(o.Actor);
            Hit(f.Fighter(o.Actor, "other"), o.Ability, o.Amount, o.Critical);
        }
        // Whatever was buffered on this mob is spent now.
        _buffer.RemoveAll(o => o.Target == mob);
        f.Touch(t);
        return f;
    }

    private void Took(string from, DateTime t, int amount, string? ability)
    {
        // Anything that damages me is a mob by evidence, even if its name reads like a player's.
        _mobs.Add(from);
        var f = Engage(from, t); // a mob hitting me does count
        f.Taken += amount;
        var key = ability ?? "Melee";
        f.TakenBy[key] = f.TakenBy.GetValueOrDefault(key) + amount;
    }

    /// Damage between two other parties: a player helping on an open fight, a mob busy
    /// elsewhere, or a possible opener for the next fight.
    private void OnOther(OtherDamage o)
    {
        // Damage an actor does to itself opens and feeds nothing.
        if (o.Actor == o.Target) return;
        // Whatever hits one of the pets is a mob, unless it has fought alongside.
        if (Context.Pets.Contains(o.Target) && !_friends.Contains(o.Actor)) _mobs.Add(o.Actor);
        if (_open.TryGetValue(o.Target, out var f))
        {
            // Only a player-shaped name that has never acted as a mob joins an open fight,
            // and only against a mob.
            if (IsPlayerName(o.Actor) && !_mobs.Contains(o.Actor) && IsMob(o.Target))
            {
                f.SlainAt = null;
                f.Touch(o.Time);
                _friends.Add(o.Actor);
                Hit(f.Fighter(o.Actor, "other"), o.Ability, o.Amount, o.Critical);
            }
            return;
        }
        // A mob with an open fight dealing damage elsewhere keeps that fight going.
        if (_open.TryGetValue(o.Actor, out var current)) { current.SlainAt = null; current.Touch(o.Time); return; }
        // Only player-shaped actors not proven mobs are buffered as possible openers.
        if (!IsPlayerName(o.Actor) || _mobs.Contains(o.Actor)) return;
        _buffer.Add(o); // may open the next fight on this target
        // Pruned only past 400 entries, and then against the newest hit's time.
        if (_buffer.Count > 400) _buffer.RemoveAll(x => (o.Time - x.Time).TotalSeconds > BufferSeconds);
    }

    private void OnSwing(Swing w)
    {
        // Me and my pet swing at whatever fight is going; other parties' swings are
        // invisible — their damage carries their own actor name.
        if (w.Actor == "You")
        {
            // "You" as actor and "YOU" as target are the log's own spellings.
            if (w.Target != "YOU" && !_friends.Contains(w.Target)) // I only swing at mobs
            {
                _mobs.Add(w.Target);
                Engage(w.Target, w.Time);
            }
            return;
        }
        if (Context.Pets.Contains(w.Actor))
        {
            if (w.Target != "YOU" && IsMob(w.Target)) Engage(w.Target, w.Time);
            return;
        }
        // A mob's melee is as good an aggro as anything it casts.
        if (w.Target == "YOU")
        {
            if (!_friends.Contains(w.Actor))
            {
                _mobs.Add(w.Actor);
                Engage(w.Actor, w.Time);
            }
            return;
        }
        if (_open.TryGetValue(w.Target, out var f))
        {
            if (IsPlayerName(w.Actor) && !_mobs.Contains(w.Actor)) // someone else landing melee
            {
                f.SlainAt = null;
                f.Touch(w.Time);
            }
            return;
        }
        if (!_open.TryGetValue(w.Actor, out f)) return; // somebody's rhythm — noise, not a fight
        f.SlainAt = null;
        f.Touch(w.Time);
    }

    private void OnHeal(HealLanded h)
    {
        if (_open.Count == 0) return;
        var self = h.Actor == "You";
        var pet = Context.Pet == h.Actor || Context.Pets.Contains(h.Actor);
        // Only heals from me, my pets, or a player-shaped name that isn't itself an open mob are
        // counted.
        if (!self && !pet && !(IsPlayerName(h.Actor) && !_open.ContainsKey(h.Actor))) return;
        // A heal goes to the most recently touched fight, if it's still warm.
        var f = _open.Values.MaxBy(x => x.End)!;
        // A heal more than 10 s after that fight's last touch is dropped.
        if ((h.Time - f.End).TotalSeconds > 10) return;
        var fs = f.Fighter(self ? me : h.Actor, self ? "me" : pet ? "pet" : "other");
        fs.Healing += h.Amount;
        fs.Heals[h.Ability] = fs.Heals.GetValueOrDefault(h.Ability) + h.Amount;
    }

    private static void Hit(FighterStat f, string ability, int amount, bool crit)
    {
        // The damage shield and plain melee each get one bucket.
        var a = ability switch { "damage shield" => "Damage shield", null => "Melee", _ => ability };
        f.Total.Add(amount, crit);
        if (!f.Abilities.TryGetValue(a, out var stat)) f.Abilities[a] = stat = new();
        stat.Add(amount, crit);
    }

    /// A capitalised name of three or more characters, letters only, reads as a player's;
    /// a mob's name carries spaces or starts lowercase.
    public static bool IsPlayerName(string name)
    {
        // "Goraug" passes; "Bo", "a rat", "Sir Bob" and names with apostrophes or digits fail.
        if (name.Length < 3 || !char.IsUpper(name[0])) return false;
        for (var i = 1; i < name.Length; i++)
            if (!char.IsLetter(name[i])) return false;
        return true;
    }

    /// Close anything that's gone too long without a hit. A slain mob's fight closes 6s
    /// after the kill; any other after LingerSeconds of quiet.
    private void CloseIdle(DateTime t)
    {
        // Comparisons are strict: with an 8 s linger, a fight last touched at 0:00 is still open
        // at 0:08 and closes after that.
        List<string>? stale = null;
        foreach (var (name, f) in _open)
            if (f.SlainAt is { } slainAt ? (t - slainAt).TotalSeconds > 6 : (t - f.End).TotalSeconds > LingerSeconds)
                (stale ??= []).Add(name);
        if (stale is null) return;
        foreach (var name in stale)
        {
            _open.Remove(name, out var f);
            Finish(f!);
        }
    }

    private void Finish(Fight f)
    {
        // A fight with zero Damage is dropped without being reported.
        if (f.Damage > 0) closed(f);
    }
}
