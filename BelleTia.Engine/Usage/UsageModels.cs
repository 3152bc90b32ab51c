/*
 * Immutable records for usage reporting: a context of four identifying strings, and a payload that
 * repeats them and adds counts, stats, state and errors.
 */
namespace BelleTia.Engine.Usage;

public sealed record UsageContext(
    string Id,
    string Channel,
    string Os,
    string FirstSeen);

/// <summary>
/// Record equality compares the dictionary and list members by reference, so two payloads with
/// equal contents but separate collections are not equal.
/// </summary>
public sealed record UsagePayload(
    int V,
    string Id,
    string Day,
    string App,
    string Channel,
    string Os,
    string FirstSeen,
    string UpdatedFrom,
    IReadOnlyDictionary<string, long> Counts,
    IReadOnlyDictionary<string, UsageStat> Stats,
    IReadOnlyDictionary<string, string> State,
    IReadOnlyList<UsageError> Errors);
