using System;

namespace BelleTia.Engine.Analysis;

/// <summary>
/// A character's farm rate for one patch, with the best zone and the
/// current-vs-pre-patch comparison. Double-valued fields are null where no
/// rate is available.
/// </summary>
/// <param name="Patch">The patch the rate is computed for.</param>
/// <param name="Crawls">How many crawls the rate drew on.</param>
/// <param name="Usual">The usual-spot kills/minute, or null.</param>
/// <param name="Best">The best-case kills/minute, or null.</param>
/// <param name="BestZone">The zone attaining <see cref="Best"/>.</param>
/// <param name="BestCrawls">How many crawls the best was computed across.</param>
/// <param name="PreCrawls">Current-vs-pre reference: pre-patch crawls.</param>
/// <param name="PreUsual">Current-vs-pre reference: pre-patch usual-spot
/// kills/minute.</param>
/// <param name="PreBest">Current-vs-pre reference: pre-patch best kills/minute.</param>
/// <param name="PreBestZone">Current-vs-pre reference: the zone attaining
/// <see cref="PreBest"/>.</param>
public sealed record FarmRateInfo(
    DateTime Patch,
    int Crawls,
    double? Usual,
    double? Best,
    string? BestZone,
    int BestCrawls,
    int PreCrawls,
    double? PreUsual,
    double? PreBest,
    string? PreBestZone);
