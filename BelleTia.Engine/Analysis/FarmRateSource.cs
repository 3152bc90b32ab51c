using System.Linq;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// One kill-rate source: where a farm rate's number came from, and whether
/// it is a fallback.
/// </summary>
/// <param name="Kind">The source kind.</param>
/// <param name="Rate">The kill rate (kills/minute) from that source.</param>
/// <param name="Zone">The zone the rate is for.</param>
/// <param name="Crawls">How many crawls back the rate.</param>
/// <param name="Fallback">True when this is a fallback source.</param>
public sealed record FarmRateSource(
    string Kind,
    double Rate,
    string? Zone,
    int Crawls,
    bool Fallback);
