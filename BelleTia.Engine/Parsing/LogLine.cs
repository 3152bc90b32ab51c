/*
 * Splits log lines into a timestamp and a body, and declares event records that carry that
 * timestamp. TryParse hands the bracketed prefix to TryParseTime, which reads the month by name
 * and each numeric field as two digits at fixed offsets, then takes the body from BodyStart.
 * Malformed prefixes make both methods return false rather than throw.
 */
namespace BelleTia.Engine.Parsing;

public sealed record VoidTouchedReceived(DateTime Time) : LogEvent(Time);

public sealed record PetIdentified(DateTime Time, string Pet, bool Charmed = false) : LogEvent(Time);

public sealed record DamageDealt(DateTime Time, DamageSource Source, string Target, int Amount,
    string Ability, bool Critical) : LogEvent(Time);

public sealed record DamageTaken(DateTime Time, string From, int Amount, string Ability) : LogEvent(Time);

/// <summary>
/// One log line: the universal "[Day Mon dd hh:mm:ss yyyy] body" prefix, with the
/// time parsed WITHOUT DateTime.ParseExact — 26 fixed characters at fixed offsets.
/// </summary>
public readonly record struct LogLine(DateTime Time, string Body)
{
    /// <summary>
    /// The 26-character bracketed prefix plus one separating space; a line of 27 or fewer
    /// characters gets an empty body.
    /// </summary>
    public const int BodyStart = 27;

    public static bool TryParse(string line, out LogLine result)
    {
        result = default;
        if (!TryParseTime(line.AsSpan(), out var time)) return false;
        result = new LogLine(time,
            line.Length > BodyStart ? line[BodyStart..] : string.Empty);
        return true;
    }

    private static readonly string[] Months =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>"[Sun Feb 15 10:10:00 2026]" → DateTime.</summary>
    public static bool TryParseTime(ReadOnlySpan<char> line, out DateTime time)
    {
        time = default;
        // The length check must come first, since every later read indexes fixed positions up to
        // 25; the weekday name at 1 to 3 is never checked.
        if (line.Length < 26 || line[0] != '[' || line[25] != ']') return false;
        var month = MonthIndex(line.Slice(5, 3));
        if (month == 0) return false;
        if (!TwoDigits(line, 9, out var day) || !TwoDigits(line, 12, out var hour) ||
            !TwoDigits(line, 15, out var minute) || !TwoDigits(line, 18, out var second))
            return false;
        // The four-digit year is read as two pairs, so "2026" gives hi 20 and lo 26, and year
        // becomes 2026.
        if (!TwoDigits(line, 21, out var hi) || !TwoDigits(line, 23, out var lo)) return false;
        var year = (hi * 100) + lo;
        // Only the per-field ranges are checked here; an impossible date such as Feb 30 makes the
        // constructor throw, which is caught and turned into false.
        if (day is < 1 or > 31 || hour > 23 || minute > 59 || second > 59) return false;
        try { time = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified); }
        catch (ArgumentOutOfRangeException) { return false; }
        return true;
    }

    private static int MonthIndex(ReadOnlySpan<char> m)
    {
        for (var i = 0; i < Months.Length; i++)
            if (m.SequenceEqual(Months[i].AsSpan())) return i + 1;
        return 0;
    }

    private static bool TwoDigits(ReadOnlySpan<char> s, int at, out int value)
    {
        var a = s[at];
        var b = s[at + 1];
        if (a == ' ') a = '0'; // EQ day-of-month is space-padded: "Jul  9"
        if (a < '0' || a > '9' || b < '0' || b > '9') { value = 0; return false; }
        value = ((a - '0') * 10) + (b - '0');
        return true;
    }
}
