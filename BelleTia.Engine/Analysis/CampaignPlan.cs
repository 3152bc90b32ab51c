using System.Text.Json;
using System.Text.Json.Serialization;
using BelleTia.Engine.Model;

namespace BelleTia.Engine.Analysis;

// The plan of record, persisted and edited in the UI.
//
// A campaign has two halves:
//
//   WHAT is expected — Classes/Races: the classes and races still in the
//     campaign, each with a count of 1..3.
//
//   HOW it is played — Locked/First/Loadouts/Prefer: race goals, the first
//     life (≤3), the reincarnation rows and the preferred roles.
public sealed class CampaignPlan
{
    // The first life covers at most three goals.
    public const int MaxFirst = 3;
    // At most this many loadout rows are kept.
    public const int MaxLoadouts = 64;
    // Counts are clamped to 0..3 and useless entries dropped by Normalized().
    public Dictionary<string, int> Classes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Races { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // "How to play" — abbrevs and race names from the UI are resolved to
    // canonical keys by Normalized().
    public List<string> Locked { get; set; } = new();
    public List<string> First { get; set; } = new();
    public List<CampaignLoadout> Loadouts { get; set; } = new();

    // Kept only while there are loadout rows.
    public DateTime? Since { get; set; }

    public List<string> Prefer { get; set; } = Campaign.DefaultPrefer.ToList();

    // A cleaned copy: unknown names dropped, counts clamped, duplicates removed.
    public CampaignPlan Normalized()
    {
        // Counts are clamped to 0..3; a count of 0 drops the entry.
        int T(int v) => Math.Clamp(v, 0, 3);
        var classes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (text, n) in Classes ?? new())
            if (ClassNames.Info(text) is { } c && T(n) > 0) classes[c.Abbrev] = T(n);
        var races = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (text, n) in Races ?? new())
            if (Campaign.RaceName(text) is { } r && T(n) > 0) races[r] = T(n);
        var rows = new List<CampaignLoadout>();
        foreach (var row in Loadouts ?? new())
        {
            if (row is not { Race: { } race } || Campaign.RaceName(race) is not { } r) continue;
            // Names resolve to abbrevs before Distinct, so two spellings of one class count once;
            // an unknown name simply vanishes, which then fails the count check.
            var cs = (row.Classes ?? []).Select(c => ClassNames.Info(c)?.Abbrev).OfType<string>().Distinct().ToList();
            if (cs.Count != 3) continue; // a row is three distinct classes
            var times = Math.Clamp(row.Times, 1, 3);
            rows.Add(new CampaignLoadout
            {
                Race = r, Classes = cs, Times = times, Pinned = row.Pinned,
                Marked = Math.Clamp(row.Marked, 0, times),
            });
            // Checked after adding, so only valid rows count toward the cap; later rows are
            // discarded even if valid.
            if (rows.Count == MaxLoadouts) break;
        }
        return new CampaignPlan
        {
            Classes = classes, Races = races,
            Locked = (Locked ?? []).Select(Campaign.RaceName).OfType<string>().Distinct().ToList(),
            First = (First ?? []).Select(Campaign.GoalKey).OfType<string>().Distinct().Take(MaxFirst).ToList(),
            Loadouts = rows,
            Since = rows.Count > 0 ? Since : null,
            Prefer = (Prefer ?? Campaign.DefaultPrefer.ToList())
                .Where(p => Campaign.Preferences.Any(x => x.Key == p)).Distinct().ToList(),
        };
    }
}

// One row of a reincarnation plan: a race and three distinct classes, played
// Times (1..3) times; Marked counts how many of those are done.
public sealed class CampaignLoadout
{
    /// <summary>
    /// Classes is copied into a new list, so editing the copy's classes leaves this row unchanged.
    /// </summary>
    public CampaignLoadout Copy() => new()
    {
        Race = Race, Classes = Classes.ToList(),
        Times = Times, Pinned = Pinned, Marked = Marked
    };

    public string Race { get; set; } = "";
    public List<string> Classes { get; set; } = new();
    public int Times { get; set; } = 3;
    public bool Pinned { get; set; }
    public int Marked { get; set; }
}

// One event in the character's history: who rolled, and into which trio.
public sealed record ReincarnationEvent(DateTime At, string Race, IReadOnlyList<string> Classes)
{
    public string TrioKey => ClassNames.TrioKey(Classes);
}

// One gain a run paid for: its kind, its key and the rank reached.
public sealed record CampaignGain(string Kind, string Key, int Rank);

public sealed record CampaignRun(
    int N, int Loadout, string Race, IReadOnlyList<string> Classes,
    string State, int RankAfter, double Xp,
    IReadOnlyList<CampaignGain> Gains, IReadOnlyList<string> Past);

public sealed record CampaignGoal(
    string Kind, string Key, int Target, int Now, int AtEnd);
