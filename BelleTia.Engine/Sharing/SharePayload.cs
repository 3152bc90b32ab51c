using System.Text.Json.Serialization;

namespace BelleTia.Engine.Sharing;

/// <summary>
/// Kills, rewards and dings each travel as one CompactRow, carried inside SharePayload so every
/// player's columns go with their own contribution.
/// </summary>
public sealed record ShareColumns(
    CompactRow Kills,
    CompactRow Rewards,
    CompactRow Dings);

/// <summary>
/// A registered player's whole fellowship contribution (Schema.md §POST /v1/summaries).
/// Columns travel here, per player: sharing more later just grows what's sent.
/// </summary>
public sealed record SharePayload(
    int Schema,
    string AppVersion,
    int Engine,
    string GameServer,
    string Character,
    string Since,
    ShareColumns Columns,
    IReadOnlyList<SharedCrawl> Crawls,
    IReadOnlyList<SharedStretch> Stretches,
    IReadOnlyList<SharedReincarnation> Reincarnations,
    IReadOnlyList<SharedRelevel> Relevels);
