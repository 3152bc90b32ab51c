using BelleTia.Engine.Analysis;
using BelleTia.Engine.Parsing;
using System.Text.Json.Serialization;

namespace BelleTia.Engine.Combat;

/// <summary>Where the observer stood in the story: the fights it is built up free of outsiders'
/// swings, the instanced place a mob died in, the character's own summoned pets, and the charm
/// whose strikes are that character's alone. Shared by the whole day and the live tail.</summary>
public sealed class FightContext
{
    public DateTime? LastLine { get; set; }
    public DateTime Session { get; set; }
    public string? Zone { get; set; }
    public string? FullZone { get; set; }
    public int? Difficulty { get; set; }
    public bool InInstance { get; set; }
    public DateTime Stint { get; set; }

    public string? LeftZone { get; set; }
    public DateTime? LeftAt { get; set; }
    public DateTime LeftStint { get; set; }
    public int? LeftDifficulty { get; set; }

    /// <summary>Who was here when the observer arrived or changed rooms; <see cref="Timeline"/>
    /// corrects it as soon as the player says who fought a fight that has ended.</summary>
    public string? Trio { get; set; }

    /// <summary>The last moment the timeline made things certain. "We think we were alone" is
    /// only worth trusting for the present, because someone may have arrived unremarked — but
    /// once the timeline has corrected us, what it says about a moment we no longer stand in
    /// holds. Without this, every fight read after the correction would carry the old question.</summary>
    public DateTime? WhoAt { get; set; }

    public string? Pet { get; set; }

    /// <summary>
    /// Not written to the checkpoint; the meter service reattaches its current timeline whenever it
    /// builds a tracker on this context.
    /// </summary>
    [JsonIgnore] public TrioTimeline? Timeline { get; set; }

    /// <summary>Who the player was with at a moment — the timeline's if it has an opinion,
    /// the read-ahead estimate otherwise, and once the timeline has spoken, "we were alone"
    /// only for the moment it was alone.</summary>
    public string? TrioAt(DateTime time)
    {
        var told = Timeline?.At(time);
        // The timeline's answer wins unless the player's own report landed inside that span, after
        // it began and no later than the asked moment; then the report is newer and Trio stands.
        if (told is { } t && (WhoAt is not { } known || known <= t.From || known > time))
        {
            return t.Trio;
        }

        // With no timeline span at the moment, the last reported trio is used, even for times
        // before it was reported.
        return Trio;
    }

    public InstanceWatch Instance { get; set; } = new();

    /// <summary>
    /// Pet names compare ordinally, so case matters.
    /// </summary>
    public HashSet<string> Pets { get; set; } = new(StringComparer.Ordinal);
    public CharmState Charm { get; set; } = new();
}
