using System.Text.Json.Serialization;
using BelleTia.Engine.Parsing;
using BelleTia.Engine.Session;
namespace BelleTia.Engine.Combat;

/// <summary>
/// One fight: its timing, where and when it happened, and what every fighter did in it.
/// </summary>
public sealed class Fight
{
    /// <summary>
    /// JsonIgnore members are never written, so a deserialized Fight holds defaults for them.
    /// </summary>
    [JsonIgnore] public DateTime Start { get; set; }
    [JsonPropertyName("e")] public DateTime End { get; set; }
    [JsonIgnore] public string Mob { get; set; } = "";
    [JsonIgnore] public string? Zone { get; set; }
    [JsonIgnore] public int? Difficulty { get; set; }
    [JsonIgnore] public string? Trio { get; set; }
    [JsonIgnore] public DateTime Session { get; set; }
    [JsonIgnore] public DateTime Stint { get; set; }
    [JsonPropertyName("s")] public bool Slain { get; set; }
    [JsonPropertyName("tk")] public long Taken { get; set; }
    /// <summary>
    /// Who hit you. A mob can change targets mid-fight, and the fight belongs to
    /// none of them outright.
    /// </summary>
    [JsonPropertyName("tb")]
    public Dictionary<string, long> TakenBy { get; set; } =
        new(StringComparer.Ordinal);
    [JsonPropertyName("k")] public int Kills { get; set; }

    /// <summary>
    /// Lines up to 10 seconds apart fall into the same burst.
    /// </summary>
    public const int ActiveGapSeconds = 10;
    /// <summary>
    /// Each burst is [first, last] whole seconds from Start, both inclusive.
    /// </summary>
    [JsonPropertyName("b")] public List<int[]> Bursts { get; set; } = [];
    /// <summary>
    /// Bursts [0,4] and [20,22] give 5 + 3 = 8 active seconds. Seconds is at least 1, so either
    /// clock is safe to divide by.
    /// </summary>
    [JsonIgnore]
    public double ActiveSeconds =>
        Bursts.Count == 0
            ? Seconds
            : Bursts.Sum(b => b[1] - b[0] + 1);
    /// <summary>
    /// Only "kill" uses the whole span; any other value uses active time.
    /// </summary>
    public double SecondsBy(string clock) => clock == "kill" ? Seconds : ActiveSeconds;

    [JsonIgnore] public DateTime? SlainAt { get; set; }

    /// <summary>Folds one line into the fight's timing and its burst map.</summary>
    public void Touch(DateTime t)
    {
        // End only moves forward.
        if (t > End) End = t;
        int s = (int)(t - Start).TotalSeconds;
        s = Math.Max(0, s);                            // a clock that stepped back
        // A line at or before the last burst's end plus 10 stays in it. [0,5] then 12 gives
        // [0,12]; then 25 opens [25,25]. A line earlier than the burst leaves it unchanged.
        if (Bursts.Count > 0 &&
            s - Bursts[^1][1] <= ActiveGapSeconds)
        {
            if (s > Bursts[^1][1])
                Bursts[^1][1] = s;
        }
        else
            Bursts.Add([s, s]);
    }
    /// <summary>
    /// The span the log lets us see, first line to last.
    /// </summary>
    [JsonIgnore] public double Seconds => Math.Max(1, (End - Start).TotalSeconds + 1);
    /// <summary>
    /// Derived on each read from Fighters, never stored.
    /// </summary>
    [JsonIgnore] public long Damage => Fighters.Values.Sum(f => f.Total.Damage);
    [JsonIgnore] public long MyDamage => Fighters.Values.Where(f => f.Mine).Sum(f => f.Total.Damage);
    [JsonIgnore] public long Healing => Fighters.Values.Sum(f => f.Healing);
    [JsonPropertyName("f")] public Dictionary<string, FighterStat> Fighters { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The first call's kind sticks; later calls with another kind do not change it.
    /// </summary>
    public FighterStat Fighter(string name, string kind)
    {
        if (!Fighters.TryGetValue(name, out var f))
            Fighters[name] = f = new FighterStat { Kind = kind };
        return f;
    }

    /// <summary>
    /// A copy per snapshot, so the tracker can keep folding into its own book
    /// while the UI reads another.
    /// </summary>
    public Fight Clone() => new()
    {
        Start = Start, End = End, Mob = Mob, Zone = Zone, Difficulty = Difficulty, Trio = Trio,
        Session = Session, Stint = Stint, Slain = Slain, Taken = Taken, TakenBy = new(TakenBy, StringComparer.Ordinal), Kills = Kills, SlainAt = SlainAt, Bursts = Bursts.Select(b => new[] { b[0], b[1] }).ToList(),
        Fighters = Fighters.ToDictionary(kv => kv.Key, kv => new FighterStat
        {
            Kind = kv.Value.Kind,
            Healing = kv.Value.Healing,
            Heals = new(kv.Value.Heals, StringComparer.Ordinal),
            Total = Copy(kv.Value.Total),
            Abilities = kv.Value.Abilities.ToDictionary(
                a => a.Key, a => Copy(a.Value), StringComparer.Ordinal),
        }, StringComparer.Ordinal),
    };

    /// <summary>
    /// Copied field by field: a field added to AbilityStat must be added here too, or snapshots
    /// lose it.
    /// </summary>
    static AbilityStat Copy(AbilityStat a) =>
        new() { Damage = a.Damage, Hits = a.Hits, Crits = a.Crits, Max = a.Max };
}
