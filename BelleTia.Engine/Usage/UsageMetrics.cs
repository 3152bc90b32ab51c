using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using BelleTia.Engine.Pages;

namespace BelleTia.Engine.Usage;

/// <summary>
/// Instruments for what people do, uploaded anonymously so the product can be shaped by evidence.
/// </summary>
public sealed class UsageMetrics
{
    /// <summary>
    /// Listeners pick up these instruments by this meter name; Default creates its meter under it
    /// with version "1".
    /// </summary>
    public const string MeterName = "BelleTia";

    private readonly Counter<long>       _pages;
    private readonly Counter<long>       _asks;
    private readonly Counter<long>       _features;
    private readonly Counter<long>       _lifecycle;
    private readonly Counter<long>       _minutes;
    private readonly Counter<long>       _errors;
    private readonly Histogram<double>   _importSeconds;
    private readonly Histogram<double>   _importMegabytes;

    /// <summary>
    /// One shared instance for the process, made on first use of the class.
    /// </summary>
    public static UsageMetrics Default { get; } = new(new Meter(MeterName, "1"));

    public Meter Meter { get; }

    /// <summary>
    /// The instrument names here are the keys UsageKeys.Map looks up. An instrument not listed
    /// there, such as pathfinder.errors, gets null from UsageKeys.For.
    /// </summary>
    public UsageMetrics(Meter meter)
    {
        Meter      = meter;
        _pages     = meter.CreateCounter<long>("pathfinder.pages", null, "Pages opened in the main window");
        _asks      = meter.CreateCounter<long>("pathfinder.ask", null, "Ask questions, and whether the shared numbers could answer");
        _features  = meter.CreateCounter<long>("pathfinder.features", null, "Features used");
        _lifecycle = meter.CreateCounter<long>("pathfinder.lifecycle", null, "Starts, first runs and updates");
        _minutes   = meter.CreateCounter<long>("pathfinder.minutes", "min", "Minutes running, with and without the game");
        _errors    = meter.CreateCounter<long>("pathfinder.errors", null, "Errors: what Pathfinder was doing, the exception type, where in Pathfinder");
        _importSeconds   = meter.CreateHistogram<double>("pathfinder.import.duration", "s", "Reading a character's history");
        _importMegabytes = meter.CreateHistogram<double>("pathfinder.import.size", "MB", "Log size read");
    }

    /// <summary>A main-window page opened</summary>
    public void Page(string page) => _pages.Add(1, Tag("page", page));

    /// <summary>An Ask ran and we recorded whether the shared numbers could answer.</summary>
    public void Ask(string question, bool? pool)
        => _asks.Add(1, Tag("q", question), Tag("pool", pool is { } p ? (p ? "pool" : "nopool") : "na"));

    public void Feature(string name) => _features.Add(1, Tag("feature", name));

    /// <summary>start / first-run / update / game-start / game-seen</summary>
    public void Life(string evt) => _lifecycle.Add(1, Tag("event", evt));
    /// <summary>A minute of running; gameRunning says whether it was alongside the game.</summary>
    public void Minute(bool gameRunning) => _minutes.Add(1, Tag("game", gameRunning ? "game" : "nogame"));

    /// <summary>
    /// Unlike the other methods, these tag values do not go through UsageKeys.Word.
    /// </summary>
    public void Error(string what, Exception ex)
    {
        _errors.Add(1,
            new("kind", ErrorScrub.Kind(what)),
            new("type", ErrorScrub.Type(ex)),
            new("at",   ErrorScrub.Where(ex)));
    }
    /// <summary>
    /// Both are recorded without tags, so UsageKeys.For turns them into the bare keys
    /// "import.seconds" and "import.mb".
    /// </summary>
    public void Import(double seconds, double megabytes)
    {
        _importSeconds.Record(seconds);
        _importMegabytes.Record(megabytes);
    }

    /// <summary>
    /// Every value is reduced to a word before it is counted. For example, "Main Page!" is recorded
    /// as "mainpage".
    /// </summary>
    private static KeyValuePair<string, object> Tag(string key, string value) => new(key, UsageKeys.Word(value));

    /// <summary>
    /// Whether each Ask question had something to answer with. Derived from the finished answer rather than
    /// threaded back out of PageAsk, which keeps the page free of telemetry concerns.
    /// </summary>
    public static bool? PoolAnswered(AskAnswer a) => a.Q switch
    {
        "level" => a.Route.Community != null,
        "farm"  => (a.Farm.Community is { Count: > 0 }) || (a.Farm.CommunityAllTime is { Count: > 0 }),
        "diff"  => a.Difficulty.Community != null,
        "dmg"   => a.Damage.Rows.Any(r => r.Typical != null),
        _       => null,
    };
}

/// <summary>
/// Turns a measurement into the flat key it is counted under: the instrument's short name followed by
/// its tag values, each reduced to a safe word.
/// </summary>
public static class UsageKeys
{
    /// <summary>
    /// Tag parts follow the order in Map, not the order the caller passed them in. For example,
    /// pool "pool" and q "level" give "ask.level.pool", and an ask with no pool tag gives
    /// "ask.level.none".
    /// </summary>
    public static string For(string instrument, ReadOnlySpan<KeyValuePair<string, object>> tags)
    {
        if (!Map.TryGetValue(instrument, out var entry)) return null;

        var parts = new List<string>(entry.Tags.Length + 1) { entry.Key };
        foreach (var name in entry.Tags)
        {
            string value = null;
            foreach (var tag in tags)
            {
                if (tag.Key == name)
                {
                    // Only string values count. A number, or any other object, becomes "none", and
                    // the first tag with the name wins.
                    value = tag.Value as string;
                    break;
                }
            }
            parts.Add(Word(value));
        }
        return string.Join('.', parts);
    }

    /// <summary>Lower-case letters, digits, '_' and '-' only, at most 32 of them; "none" when nothing is left.</summary>
    public static string Word(string s)
    {
        if (string.IsNullOrEmpty(s)) return "none";
        // Characters are filtered first and then capped, so up to 32 allowed characters survive.
        // Letters outside a–z after lower-casing are dropped.
        var word = new string(s.ToLowerInvariant()
            .Where(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-')
            .Take(32)
            .ToArray());
        return word.Length > 0 ? word : "none";
    }

    /// <summary>
    /// Dots in a key come only from these prefixes, because Word strips dots from tag values.
    /// </summary>
    private static readonly Dictionary<string, (string Key, string[] Tags)> Map = new()
    {
        ["pathfinder.pages"]           = ("page",           new[] { "page" }),
        ["pathfinder.ask"]             = ("ask",            new[] { "q", "pool" }),
        ["pathfinder.features"]        = ("feature",        new[] { "feature" }),
        ["pathfinder.lifecycle"]       = ("life",           new[] { "event" }),
        ["pathfinder.minutes"]         = ("minutes",        new[] { "game" }),
        ["pathfinder.import.duration"] = ("import.seconds", Array.Empty<string>()),
        ["pathfinder.import.size"]     = ("import.mb",      Array.Empty<string>()),
    };
}
