using BelleTia.Engine.Model;

namespace BelleTia.Engine.Upgrades;

/// <summary>
/// The held mote bank. Offering converts motes or fragments of one tier into half as many of the
/// next tier; a tier-10 offer has nowhere to go and yields nothing.
/// </summary>
public sealed class MoteBank
{
    /// <summary>Tiers 1..10 as index 1..10 (0 unused).</summary>
    public int[]? Motes { get; set; } = new int[11];

    public int[]? Fragments { get; set; } = new int[11];

    /// <summary>How many virtual slots the character has.</summary>
    public int Vtps { get; set; }

    /// <summary>When the bank counts were entered — events up to then are already in them.</summary>
    public DateTime? EnteredAt { get; set; }

    /// <summary>The bank now: entered counts, plus what's been looted and offered since entry.</summary>
    public (int[] Motes, int[] Fragments, Since Acquired) Current(IEnumerable<BankEvent> events)
    {
        var m = Pad(Motes); var f = Pad(Fragments);
        var lm = new int[11]; var lf = new int[11]; var offM = new int[11]; var offF = new int[11];
        var madeM = new int[11]; var madeF = new int[11];
        // Without EnteredAt the events are ignored and the counts are returned as entered.
        if (EnteredAt is { } at)
            foreach (var e in events.Where(e => e.Time > at).OrderBy(e => e.Time))
            {
                // Events with a tier outside 1..10 are skipped.
                var t = (int)e.Tier; if (t is < 1 or > 10) continue;
                if (e.Offered)
                {
                    int[] bank; int[] offered; int[] made;
                    if (e.Kind == LootKind.Mote) { bank = m; offered = offM; made = madeM; } else { bank = f; offered = offF; made = madeF; }
                    // Offering more than the bank holds floors the count at zero instead of going
                    // negative.
                    bank[t] = Math.Max(0, bank[t] - e.Count);
                    offered[t] += e.Count;
                    // Odd counts round down: offering 5 gives 2 of the next tier. A tier-10 offer
                    // adds nothing.
                    if (t < 10) { bank[t + 1] += e.Count / 2; made[t + 1] += e.Count / 2; }
                }
                else if (e.Kind == LootKind.Mote) { m[t] += e.Count; lm[t] += e.Count; }
                else { f[t] += e.Count; lf[t] += e.Count; }
            }
        return (m, f, new Since(lm, lf, offM, madeM, offF, madeF));
    }

    /// <summary>What's been looted, offered and made by offering since <see cref="EnteredAt"/>.</summary>
    public sealed record Since(int[] MotesLooted, int[] FragmentsLooted, int[] MotesOffered, int[] MotesMade, int[] FragmentsOffered, int[] FragmentsMade);

    /// <summary>
    /// Always returns a fresh 11-slot copy, so results never alias Motes or Fragments. Short or
    /// null arrays are zero-padded and extra entries ignored.
    /// </summary>
    private static int[] Pad(int[]? a)
    {
        var p = new int[11];
        if (a is not null) Array.Copy(a, p, Math.Min(a.Length, 11));
        return p;
    }
}
