/*
 * Tests the reincarnation campaign planner through static Campaign methods. Events turns a
 * Roster's sighting times into race-and-trio runs, and DoneCounts matches those runs to plan rows.
 * Evaluate projects ranks and goals over the planned rows, while Generate builds rows and Fixes
 * checks them. Plans are built in memory with Row, and one Quality function built from
 * DefaultPrefer is shared by every Generate and Fixes call.
 */
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Tests;

public class CampaignTests
{
    /// <summary>
    /// Every sighting is an offset from this time, so seconds apart group into one run and an hour
    /// apart do not.
    /// </summary>
    static readonly DateTime T = new(2026, 12, 1, 12, 0, 0);
    static readonly Func<IReadOnlyList<string>, double> Quality = Campaign.Quality(Campaign.DefaultPrefer);

    static CampaignLoadout Row(string race, int times, params string[] classes) => new() { Race = race, Classes = [.. classes], Times = times };

    [Fact]
    public void Events_join_a_race_to_the_classes_gained_with_it_and_match_the_plan_rows()
    {
        // Froglok at T and three classes two seconds later form one run; Kerran a minute later
        // forms a run with no classes; WAR an hour later forms a run with an empty race.
        var roster = new Roster();
        roster.Race("Froglok").Seen.Add(T);
        foreach (var c in new[] { "NEC", "MAG", "ENC" }) roster.Class(c).Seen.Add(T.AddSeconds(2));
        roster.Race("Kerran").Seen.Add(T.AddMinutes(1));         // a second race: a second run
        roster.Class("WAR").Seen.Add(T.AddHours(1));             // far from any race: a run of its own

        var events = Campaign.Events(roster);
        // TrioKey is the class codes sorted and joined with "/"; a run with no classes keys as an
        // empty string.
        Assert.Equal([("Froglok", "ENC/MAG/NEC"), ("Kerran", ""), ("", "WAR")], events.Select(e => (e.Race, e.TrioKey)));
        Assert.Equal(T.AddSeconds(2), events[0].At);   // a run is dated by its last ability, so ranks read at it include the run

        // Since is one second before T, so all three runs fall after it; the Froglok run fills the
        // first row, and the Human row counts one through Marked alone.
        var plan = new CampaignPlan { Since = T.AddSeconds(-1), Loadouts = [Row("Froglok", 2, "MAG", "NEC", "ENC"), Row("Human", 1, "WAR", "CLR", "WIZ")] };
        plan.Loadouts[1].Marked = 1;
        var (done, off) = Campaign.DoneCounts(plan, events);
        Assert.Equal([1, 1], done);
        // Three runs, one matched to a row, leave two in off.
        Assert.Equal(2, off.Count);
        // With no Since set and nothing marked, not even the Froglok run counts.
        Assert.Equal([0, 0], Campaign.DoneCounts(new CampaignPlan { Loadouts = [Row("Froglok", 2, "MAG", "NEC", "ENC"), Row("Human", 1, "WAR", "CLR", "WIZ")] }, events).Done);
    }

    [Fact]
    public void Runs_count_toward_goals_until_met_and_the_floor_bounds_the_runs()
    {
        // NEC starts at rank 1 against a goal of 3; both planned rows include NEC, so it reaches 3
        // after the second run.
        var classes = new Dictionary<string, int> { ["NEC"] = 1 };
        var races = new Dictionary<string, int>();
        var plan = new CampaignPlan
        {
            Classes = { ["NEC"] = 3, ["MAG"] = 1, ["ENC"] = 1, ["WAR"] = 1 },
            Races = { ["Human"] = 1 },
            Loadouts = [Row("Human", 1, "NEC", "MAG", "ENC"), Row("Human", 1, "NEC", "WAR", "CLR")],
        };
        var view = Campaign.Evaluate(plan, classes, races, [], null, []);

        Assert.Equal(new CampaignFloor(2), view.Floor);   // NEC is two short and a run raises it once
        Assert.Equal(["next", "planned"], view.Runs.Select(r => r.State));
        // Past names what the second run adds toward no goal: Human was met by run one and CLR has
        // no goal; NEC and WAR still count.
        Assert.Equal(["race:Human", "class:CLR"], view.Runs[1].Past);   // Human met by the first run, CLR no goal
        Assert.Equal(3, view.Runs[1].RankAfter);
        Assert.Equal(1.3, view.LastXp, 3);
        Assert.All(view.Goals, g => Assert.True(g.AtEnd >= g.Target));
        // All class goals are met only after the second run.
        Assert.Equal(2, view.ClassesDoneAt);
        Assert.Equal((0, 0), (view.CompletionistNow, view.CompletionistAtEnd));

        // With one row left, NEC ends at 2 of 3, so ClassesDoneAt becomes null.
        plan.Loadouts.RemoveAt(1);
        var shortOne = Campaign.Evaluate(plan, classes, races, [], null, []);
        Assert.Null(shortOne.ClassesDoneAt);
        Assert.Contains(shortOne.Goals, g => g is { Key: "NEC", Target: 3, Now: 1, AtEnd: 2 });
    }

    [Fact]
    public void Generate_keeps_pinned_rows_pays_the_first_goals_first_and_leaves_locked_races_out()
    {
        // The pinned Human row pays NEC, MAG and ENC; what remains is CLR, WAR, WIZ, Kerran and
        // Troll, and First puts class:WAR and Kerran ahead.
        var plan = new CampaignPlan
        {
            Classes = { ["NEC"] = 1, ["MAG"] = 1, ["ENC"] = 1, ["WAR"] = 1, ["CLR"] = 1, ["WIZ"] = 1 },
            Races = { ["Kerran"] = 1, ["Troll"] = 1 },
            Locked = ["Troll"],
            First = ["class:WAR", "Kerran"],
            Loadouts = [Row("Human", 1, "NEC", "MAG", "ENC")],
        };
        plan.Loadouts[0].Pinned = true;

        var rows = Campaign.Generate(plan, new Dictionary<string, int>(), new Dictionary<string, int>(), [0], Quality);
        // Troll is locked, so no row is made for it even though it has a goal.
        Assert.Equal(["Human", "Kerran"], rows.Select(r => r.Race));
        Assert.Equal(["CLR", "WAR", "WIZ"], rows[1].Classes.Order());
        Assert.Equal(1, rows[1].Times);

        plan.Loadouts[0].Pinned = false;   // unpinned and unplayed: rebuilt, the first goals first
        Assert.Equal("Kerran", Campaign.Generate(plan, new Dictionary<string, int>(), new Dictionary<string, int>(), [0], Quality)[0].Race);
    }

    [Fact]
    public void Fixes_leave_a_tight_plan_alone()
    {
        // One empty map serves as both class and race ranks, since everything starts at zero.
        var ranks = new Dictionary<string, int>();
        var plan = new CampaignPlan { Classes = { ["NEC"] = 1, ["MAG"] = 1, ["ENC"] = 1 } };
        // A plan generated from its own goals should need no fixes.
        plan.Loadouts = Campaign.Generate(plan, ranks, ranks, [], Quality);
        Assert.Empty(Campaign.Fixes(plan, ranks, ranks, [], Quality));
    }
}
