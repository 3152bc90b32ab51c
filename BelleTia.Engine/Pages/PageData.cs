using BelleTia.Engine.Analysis;
using BelleTia.Engine.Live;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Pages;

// The whole /api/page payload: the state snapshot, the session ledgers and the settings
// in one GET.
public static class PageData {
    /// <summary>
    /// The payload is an anonymous type, so its member names become the JSON keys the page reads.
    /// Renaming one changes the payload.
    /// </summary>
    public static object Build(TrackerService s, LiveSnapshot snapshot, CampaignPlan campaign, PageSettings settings) => new {
        character = s.Logs.Name,
        server = s.Logs.Server,

        // the tracker's own fragment value
        fragmentValue = s.FragmentValue,
        now = DateTime.Now,
        state = snapshot,

        // The recent visits and the notable drops (up to 5000 each), the loot ledger,
        // and the reincarnation data for the campaign.
        history = s.History(5000),
        notableDrops = s.NotableDrops(5000),
        loot = s.LootLedger(),
        reincarnate = s.ReincarnationData(campaign),

        settings = settings,
    };
}
