using System.Text;

namespace BelleTia.Engine.IO;

/// <summary>
/// Shared-read access to an actively-written log. The client appends constantly while a
/// session is running, so the file is opened sharing read, write and delete with the
/// writer. Every log reader must come through here.
/// </summary>
public static class LogReader
{
    private const int BlockSize = 4 * 1024 * 1024;

    public static FileStream OpenShared(string path) => new(
        path, FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);

    /// <summary>
    /// Reads newline-terminated (LF or CRLF) lines at offset, returning the offset after
    /// the last complete line. The trailing partial line - the client mid-write - stays
    /// unread for the next pass. Lines are split on raw bytes, so UTF-8 stays intact
    /// across block boundaries; empty lines are skipped.
    /// </summary>
    public static long ReadFrom(string path, long offset, Action<string> onLine, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        using var fs = OpenShared(path);
        // An offset past the end means the file shrank since the last pass, so reading restarts
        // from the top.
        if (offset > fs.Length) offset = 0;
        fs.Position = offset;

        var buf = new byte[BlockSize];
        var carry = 0;                  // leftover partial line at the buffer's front
        var complete = offset;
        var enc = Encoding.UTF8;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var read = fs.Read(buf, carry, buf.Length - carry);
            if (read <= 0) break;

            var end = carry + read;
            var start = 0;
            while (true)
            {
                var nl = Array.IndexOf(buf, (byte)'\n', start, end - start);
                if (nl < 0) break;
                var len = nl - start;
                if (len > 0 && buf[start + len - 1] == (byte)'\r') len--;
                if (len > 0) onLine(enc.GetString(buf, start, len));
                start = nl + 1;
            }

            // Only bytes through the last newline count as consumed, so a carried partial line is
            // read again on the next pass.
            complete += start;
            carry = end - start;
            if (carry > 0)
            {
                // A full buffer with no newline holds one unfinished line; doubling leaves room
                // for the next read, which would otherwise ask for zero bytes and end the loop.
                if (carry == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                Buffer.BlockCopy(buf, start, buf, 0, carry);
            }
            progress?.Report(complete);
        }
        return complete;
    }

    /// <summary>The timestamp of the file's first line, or null if it doesn't open with one.</summary>
    public static DateTime? FirstTime(string path) => TimeAt(path, 0);

    /// <summary>
    /// The timestamp of the first timestamped line starting at or after position, which
    /// may fall mid-line; null if none is found in the block read there.
    /// </summary>
    public static DateTime? TimeAt(string path, long position)
    {
        using var fs = OpenShared(path);
        return TimeAt(fs, position);
    }

    private static DateTime? TimeAt(FileStream fs, long position)
    {
        if (position >= fs.Length) return null;
        fs.Position = position;
        var buf = new byte[16 * 1024];
        var read = fs.Read(buf, 0, buf.Length);
        if (read <= 0) return null;
        var text = Encoding.UTF8.GetString(buf, 0, read);

        for (var i = 0; i < text.Length; i++)
        {
            // Past the file's start the block may begin mid-line, and after a failed parse the
            // scan moves on, so both resume just after the next newline that precedes '['.
            if (position > 0 || i > 0)
            {
                var nl = text.IndexOf("\n[", i, StringComparison.Ordinal);
                if (nl < 0) return null;
                i = nl + 1;
            }
            if (text.Length - i >= 26 && Parsing.LogLine.TryParseTime(text.AsSpan(i, 26), out var t))
                return t;
        }
        return null;
    }

    /// <summary>
    /// The byte offset of a line boundary shortly before target, or 0 if target precedes
    /// the file or the file doesn't open with a timestamp. Assumes log lines ascend in
    /// time, which lets it binary-search.
    /// </summary>
    public static long FindOffset(string path, DateTime target)
    {
        using var fs = OpenShared(path);
        var lo = 0L;
        var hi = fs.Length;
        if (TimeAt(fs, 0) is not { } first || first >= target) return 0;

        // The search stops within 256 KiB, so the result can lie up to that far before target.
        while (hi - lo > 256 * 1024)
        {
            var mid = lo + (hi - lo) / 2;
            // A midpoint with no timestamp in its block is treated as not before target, which
            // moves hi down.
            if (TimeAt(fs, mid) is { } t && t < target) lo = mid; else hi = mid;
        }
        if (lo == 0) return 0;
        fs.Position = lo;
        var buf = new byte[64 * 1024];
        var read = fs.Read(buf, 0, buf.Length);
        // lo may fall mid-line, so it moves past the next newline; with none in 64 KiB, lo is
        // returned as is.
        var nl = Array.IndexOf(buf, (byte)'\n', 0, read);
        return nl < 0 ? lo : lo + nl + 1;
    }
}
