/*
 * Drives FightMeterService over a log installed through TrackerServiceTests. The service imports
 * the fights into a SQLite file kept by FightStore and exposes the latest frame. MeterViews.Build
 * then slices that frame by scope, grouping, mode and fighter. The file is then reopened directly
 * for LookBack, and a second service checks that the import checkpoint survived.
 */
using System.Globalization;
using BelleTia.Engine.Combat;

namespace BelleTia.Engine.Tests;

public class MeterTests
{
    static readonly DateTime T = new(2026, 12, 4, 20, 0, 0);

    /// <summary>Two fights in a crawl: a lost soul with Grimsby helping and healing, then a
    /// rotting corpse alone.</summary>
    static IEnumerable<string> Fights() => Logs.At(T,
        (0, "[30 NEC/MAG/ENC] Kestrel (Froglok) <The Guild>"),
        (5, "Player Kestrel creating instance Harvest 7 (Challenging) 1."),
        (10, "You have entered Harvest 7 (Challenging)."),
        (20, "You hit a lost soul for 500 points of fire damage by Burst of Flame III."),
        (22, "Grimsby hits a lost soul for 200 points of damage."),
        (24, "A lost soul hits YOU for 57 points of damage."),
        (25, "Grimsby healed you for 300 hit points by Light Healing."),
        (26, "You hit a lost soul for 400 points of fire damage by Burst of Flame III. (Critical)"),
        (28, "You have slain a lost soul!"),
        (60, "You slash a rotting corpse for 120 points of damage."),
        (62, "You hit a rotting corpse for 300 points of fire damage by Burst of Flame III."),
        (65, "You have slain a rotting corpse!"));

    [Fact]
    public void The_meter_stores_each_fight_and_shows_it_by_fighter_spell_mob_and_fight_for_every_mode()
    {
        // Times are written with dots, so any import or storage step that formats times with the
        // current culture would show up here.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.TimeSeparator = ".";   // a machine that writes times with dots
        CultureInfo.CurrentCulture = culture;
        var logs = TrackerServiceTests.Install(Fights());
        var db = Path.Combine(Logs.Folder(), "fights.db");
        using (var meter = new FightMeterService(logs, db))
        {
            Assert.True(meter.NeedsImport);
            meter.Import();
            var frame = meter.Frame!;
            // "Harvest 7 (Challenging)" shows as Harvest D7; the fights are the lost soul ending
            // at 28s and the rotting corpse ending at 65s.
            Assert.Equal(("Harvest D7", "NEC/MAG/ENC", 2), (frame.Place, frame.Trio, frame.Fights.Count));
            Assert.Equal(2, meter.Store.Count(logs.Key));

            MeterView View(string scope, string by, string mode = "damage", string? fighter = null) =>
                MeterViews.Build(frame, new MeterQuery(scope, by, mode, fighter));
            Dictionary<string, long> Rows(MeterView v) => v.Rows.ToDictionary(r => r.Label, r => r.Amount);

            // Kestrel does 500 + 400 + 120 + 300 = 1320, and Grimsby does 200.
            Assert.Equal(new Dictionary<string, long> { ["Kestrel"] = 1320, ["Grimsby"] = 200 }, Rows(View("place", "fighter")));
            // Burst of Flame III adds up as Burst of Flame, 500 + 400 + 300 = 1200, while the
            // slash counts as Melee.
            Assert.Equal(new Dictionary<string, long> { ["Burst of Flame"] = 1200, ["Melee"] = 120 }, Rows(View("place", "spell")));   // ranks cut off
            Assert.Equal(["a lost soul", "a rotting corpse"], View("place", "mob").Rows.Select(r => r.Label).Order());
            Assert.Equal(2, View("session", "fight").Rows.Count);
            // Fight scope is the last fight, the corpse: 120 + 300 = 420.
            Assert.Equal(new Dictionary<string, long> { ["Kestrel"] = 420 }, Rows(View("fight", "fighter")));   // the last fight
            // Naming a fighter splits that fighter's total by spell even though the grouping is
            // "fighter".
            Assert.Equal(new Dictionary<string, long> { ["Burst of Flame"] = 300, ["Melee"] = 120 }, Rows(View("fight", "fighter", fighter: "Kestrel")));
            Assert.Equal(new Dictionary<string, long> { ["Grimsby"] = 300 }, Rows(View("place", "fighter", "healing")));
            // Taken mode credits the attacker: the lost soul's single 57-point hit.
            Assert.Equal(new Dictionary<string, long> { ["a lost soul"] = 57 }, Rows(View("place", "fighter", "taken")));
            Assert.Equal("No healing in this fight", View("fight", "fighter", "healing").Footer);
        }

        using (var store = new FightStore(db))
        {
            // At 40s only the lost soul fight, which ended at 28s, lies behind; a day earlier
            // nothing does, so LookBack gives null.
            var back = MeterViews.LookBack(store, logs.Key, "Kestrel", T.AddSeconds(40))!;
            Assert.Equal("a lost soul", Assert.Single(back.Fights).Mob);
            Assert.Null(MeterViews.LookBack(store, logs.Key, "Kestrel", T.AddDays(-1)));
        }
        using var reopened = new FightMeterService(logs, db);
        Assert.False(reopened.NeedsImport);   // the import's checkpoint is kept
    }
}
