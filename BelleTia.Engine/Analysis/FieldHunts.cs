using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// A FIELD HUNT stretch: consecutive kills outside any crawl in one zone with
/// no quiet gap longer than the gap threshold (four minutes by default), below
/// the level cap.
/// </summary>
public sealed record FieldStretch(
    DateTime Start,
    DateTime End,
    double Minutes,
    double Levels,
    int Kills,
    int PartyKills,
    string Zone,
    int? Level,
    int? LevelEnd = null);

public static class FieldHunts
{
    public static List<FieldStretch> From(
        IEnumerable<KillRecord> kills, int levelCap, double gapMinutes = 4)
    {
        var result = new List<FieldStretch>();
        var cur = new List<KillRecord>();
        void Flush()
        {
            if (cur.Count == 0) return;
            result.Add(new FieldStretch(
                cur[0].Time, cur[^1].Time,
                (cur[^1].Time - cur[0].Time).TotalMinutes + 1,
                cur.Sum(k => k.Percent) / 100,   // Δlevel = 0.01 × kill %
                cur.Count, cur.Count(k => k.Party),
                cur[0].Zone,
                cur[0].Level,
                cur[^1].Level));
            cur = new List<KillRecord>();
        }
        // Only kills outside any crawl with a known level below the cap count; sorted so gaps are
        // measured in time order.
        foreach (var k in kills.Where(k => k.VisitId == null && k.Level is { } l && l < levelCap)
                               .OrderBy(k => k.Time))
        {
            // A gap of exactly gapMinutes keeps the stretch; only a longer gap or a zone change
            // splits it.
            if (cur.Count > 0 &&
                ((k.Time - cur[^1].Time).TotalMinutes > gapMinutes || k.Zone != cur[^1].Zone))
                Flush();
            cur.Add(k);
        }
        // Emits the last open stretch; no qualifying kills gives an empty list.
        Flush();
        return result;
    }
}
