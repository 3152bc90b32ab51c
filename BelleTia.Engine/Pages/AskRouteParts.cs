namespace BelleTia.Engine.Pages;

/// <summary>One leg of a chained route: linger in <see cref="Place"/> to walk
/// <see cref="From"/> up to <see cref="To"/>. <see cref="Crawls"/> is how many parallel
/// characters could be crawling it — 1 for every leg but the open-world ones, where the route
/// *is* the roster. <see cref="T5PerHour"/> is the corpse rate at that width;
/// <see cref="Minutes"/> is the wall time of the leg, i.e. minutes at *this* crawl width.
/// Note <c>Minutes × Crawls</c> is what the crew collectively spends, and it is roughly
/// constant: a wider crew shortens the leg but does not lower the corpse rate.</summary>
public sealed record AskLeg(
    string Place, int From, int To, double Minutes, double PerLevel, int Crawls, double T5PerHour,
    string LastRun, bool BeforePatch, bool OpenWorld, double? Typical, int TypicalPlayers,
    double? Mine = null, double MineShare = 1);

/// <summary>A complete route — the thing the crew compares before sending a single body. The
/// default narrative front door at <c>/</c> reads this back to crews as a sentence; the page
/// itself is the numbers. <c>Minutes</c> is wall time, <c>T5</c> corpses/hour
/// at the route's blended rate (its <see cref="AskLeg.T5PerHour"/>s weighted by where the crews
/// are, so a wider side lifts it), <c>Places</c> just how many distinct spots the route visits.</summary>
public sealed record AskRouteSummary(double Minutes, double T5, IReadOnlyList<string> Places);

/// <summary>One party's crawl of one route: the route, what it costs and what it covers.
/// <c>Covered</c> is how many level bands its legs span, so two candidates for the same range
/// read side by side.</summary>
public sealed record AskSide(double Minutes, double T5, IReadOnlyList<string> Places, int Covered);

/// <summary>One place that could serve the range on its own, for the standing comparison:
/// its whole crawl in wall time, what it covers end to end, and — when the cost lies between
/// the spot's level band and the route's — the part of it the route pays for.</summary>
public sealed record AskAlternative(string Place, double Minutes, bool Whole, int From, int To);

/// <summary>The stepped plan as a whole: the shifts to run, in order, both crews moving in
/// lock-step (the datamining moves the group, solo or together). <c>Minutes</c> is
/// wall time, <c>T5</c> what the whole plan fills per hour,
/// <c>Covered</c> how many levels a side corpses at least once.</summary>
public sealed record AskPoolRoute(
    double Minutes, double T5, int Covered, IReadOnlyList<string> Places,
    IReadOnlyList<AskPoolLeg> Legs);
