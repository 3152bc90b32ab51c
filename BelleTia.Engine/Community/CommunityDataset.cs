using System.Text.Json;
using System.Text.Json.Serialization;
using BelleTia.Engine.Sharing;

namespace BelleTia.Engine.Community;

/// <summary>A published crawl tagged with who shared it.</summary>
public sealed record PlayerCrawl(string Player, SharedCrawl Crawl);

/// <summary>A published stretch tagged with who shared it.</summary>
public sealed record PlayerStretch(string Player, SharedStretch Stretch);
