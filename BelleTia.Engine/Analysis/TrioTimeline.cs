namespace BelleTia.Engine.Analysis;

/// A trio through time: a step function built from verified points, for
/// attributing casts that were never /who'd. Each trio reads true from its
/// first point until the next change; before the first point there is none.
public sealed class TrioTimeline
{
    readonly DateTime[] _from;
    readonly string[] _trio;

    public TrioTimeline(IEnumerable<(DateTime At, string Trio)> points)
    {
        var from = new List<DateTime>(); var trio = new List<string>();
        // Sorting lets At binary-search; a point repeating the previous trio is dropped, so each
        // entry marks a change.
        foreach (var (t, tr) in points.OrderBy(p => p.At))
            if (trio.Count == 0 || trio[^1] != tr) { from.Add(t); trio.Add(tr); }
        _from = from.ToArray(); _trio = trio.ToArray();
    }

    public int Count => _from.Length;

    /// The trio in effect at (or nearest before) this moment;
    /// null before the first point.
    public (DateTime From, string Trio)? At(DateTime time)
    {
        int i = Array.BinarySearch(_from, time);
        // A miss returns ~insertion index; one less is the prior change, e.g. 10:03 in [10:00,
        // 10:05] gives 0.
        if (i < 0) i = ~i - 1;
        return i >= 0 ? (_from[i], _trio[i]) : null;
    }

    /// Each span a trio reads true.
    public IEnumerable<(DateTime From, DateTime To, string Trio)> Spans() =>
        _from.Select((f, i) => (f, i + 1 < _from.Length ? _from[i + 1] : DateTime.MaxValue, _trio[i]));
}
