using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelleTia.Engine.Usage;

/// <summary>
/// How an exception is described when it is counted anonymously: what Pathfinder was doing,
/// the exception type, and where in Pathfinder it happened.
/// </summary>
public static partial class ErrorScrub
{
    private const int Max      = 40;
    private const int MaxType  = 100;
    private const int MaxWhere = 160;

    /// <summary>
    /// What Pathfinder was doing - a short fixed word, never the text of the exception. Exception
    /// messages can carry paths, character names, whatever a log holds, so the message is
    /// not recorded at all.
    /// </summary>
    public static string Kind(string what)
    {
        if (string.IsNullOrWhiteSpace(what)) return "other";
        var s = what.ToLowerInvariant();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if ((c >= 'a' && c <= 'z') || c == '-' || c == ' ' || c == '\'') i++;
            else break;
        }
        s = i > 0 ? s[..i] : "";
        s = Spaces().Replace(s, " ").Trim();
        // cutting at a drive letter or a URL leaves a lone letter or "http"/"https" behind; drop it
        s = Leftover().Replace(s, "").Trim();
        if (s.Length > Max) s = s[..Max].TrimEnd();
        return s.Length > 0 ? s : "other";
    }

    /// <summary>
    /// The exception type - a CLR name, never a message. The innermost (base) exception is used,
    /// since a wrapper says little about what actually went wrong.
    /// </summary>
    public static string Type(Exception ex)
    {
        var name = ex.GetBaseException().GetType();
        var s = name.FullName ?? name.Name;
        return s.Length > MaxType ? s[..MaxType] : s;
    }

    /// <summary>
    /// The nearest Pathfinder frame of the throw. Frames are read without file information, so
    /// this cannot leak a file name or a drive letter.
    ///
    /// Compiler-generated names are noise, so closure and iterator types are unwrapped to the
    /// method that wrote them.
    /// </summary>
    public static string Where(Exception ex)
    {
        // the inner exception has the real origin when one was wrapped around it
        var trace = new StackTrace(ex.GetBaseException(), false);
        var frames = trace.GetFrames() ?? [];
        if (frames.Length == 0) frames = new StackTrace(ex, false).GetFrames() ?? [];

        var all = frames.Select(f => f.GetMethod()).Where(m => m != null).Select(m => Name(m!)).ToList();
        var s = all.FirstOrDefault(n => n.StartsWith("App.", StringComparison.Ordinal)
                                     || n.StartsWith("Engine.",  StringComparison.Ordinal))
             ?? all.FirstOrDefault() ?? "unknown";
        return s.Length > MaxWhere ? s[..MaxWhere] : s;
    }

    private static string Name(System.Reflection.MethodBase m)
    {
        var type = m.DeclaringType;
        var method = m.Name;

        while (type != null && type.Name.StartsWith('<') && type.DeclaringType != null)
        {
            var gm = Inner().Match(type.Name);
            if (gm.Success && gm.Groups[1].Value.Length > 0) method = gm.Groups[1].Value;
            type = type.DeclaringType;
        }
        var inner = Inner().Match(method);
        if (inner.Success && inner.Groups[1].Value.Length > 0) method = inner.Groups[1].Value + "+lambda";

        var ns = type?.FullName ?? "?";
        if (ns.StartsWith("BelleTia.", StringComparison.Ordinal)) ns = ns["BelleTia.".Length..];
        ns = ns.Replace('+', '.');
        return ns + "." + method;
    }

    [GeneratedRegex(@"\s+")]            private static partial Regex Spaces();
    [GeneratedRegex(@"(?:^|\s+)(?:[a-z]|https?)$")]    private static partial Regex Leftover();
    [GeneratedRegex(@"^<([^>]*)>")]      private static partial Regex Inner();
}

/// <summary>
/// The day's counts as they sit in their file; this is what gets sent, batched.
/// </summary>
public sealed class UsageDay
{
    public string Day { get; set; } = "";
    public Dictionary<string, long>      Counts { get; set; } = new();
    public Dictionary<string, UsageStat> Stats  { get; set; } = new();
    public List<UsageError>              Errors { get; set; } = new();
    public Dictionary<string, string>    State  { get; set; } = new();

    public string App         { get; set; }
    public string UpdatedFrom { get; set; }
    public string SentHash    { get; set; }
}

/// <summary>One measure in one day: how many readings, their sum and the worst. A mean is sum / n.</summary>
public sealed class UsageStat { public long N { get; set; } public double Sum { get; set; } public double Max { get; set; } }

/// <summary>One error count - see <see cref="ErrorScrub"/> for why these are all there is.</summary>
public sealed class UsageError
{
    public string Kind { get; set; } = "";
    public string Type { get; set; } = "";
    public string At   { get; set; } = "";
    public long   N    { get; set; }
}
