using System.Windows;
using System.Windows.Media;

namespace BelleTia.App;

/// <summary>
/// Slim horizontal progress meter: a rounded track with a continuous fill (
/// 0..1) and an optional tick for a "confirmed floor" marker — the mockup's
/// threat meter. Rendered by hand (not a ProgressBar) so it matches the cream/
/// gold design rather than inheriting the default theme.
/// </summary>
public sealed class MeterBar : FrameworkElement
{
    /// <summary>
    /// Static and frozen, so every meter shares the same brushes and pen.
    /// </summary>
    private static readonly Brush Track = Frozen(Color.FromArgb(22, 255, 255, 255));
    private static readonly Brush TickBrush = Frozen(Color.FromRgb(236, 231, 218));
    private static readonly Pen   DashPen   = FrozenPen();

    /// <summary>
    /// Default height; MeasureOverride always asks for this height.
    /// </summary>
    public MeterBar() => Height = 9;

    /// <summary>Fill fraction 0..1, drawn continuously (press bays etc.).</summary>
    public double Fill { get; set; }
    /// <summary>Optional tick fraction 0..1 (the confirmed floor); NaN = none.</summary>
    public double Tick { get; set; } = double.NaN;
    /// <summary>Fill colour.</summary>
    public Brush FillBrush { get; set; } = Frozen(Color.FromRgb(240, 200, 96));
    /// <summary>Dashed placeholder outline (the "awaiting decoder" cap bar).</summary>
    public bool Dashed { get; set; }

    /// <summary>
    /// Only Set clamps and redraws. Assigning the properties directly does neither, since they are
    /// plain properties. A NaN fill becomes 0.
    /// </summary>
    public void Set(double fill, double tick, Brush brush)
    {
        Fill = Math.Clamp(double.IsNaN(fill) ? 0 : fill, 0, 1);
        Tick = double.IsNaN(tick) ? double.NaN : Math.Clamp(tick, 0, 1);
        FillBrush = brush;
        InvalidateVisual();
    }

    /// <summary>
    /// With unbounded width, a fixed 100 px is asked for.
    /// </summary>
    protected override Size MeasureOverride(Size available)
        => new(double.IsInfinity(available.Width) ? 100 : available.Width, Height);

    protected override void OnRender(DrawingContext dc)
    {
        // A radius of half the height gives fully rounded ends.
        double w = ActualWidth, h = ActualHeight, r = h / 2;
        if (w <= 0 || h <= 0) return;

        if (Dashed)
        {
            // Inset by half a pixel, so the 1 px stroke sits inside the bounds.
            dc.DrawRoundedRectangle(null, DashPen, new Rect(0.5, 0.5, w - 1, h - 1), r, r);
            return;
        }

        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, w, h), r, r);
        double fw = w * Fill;
        // Fills under half a pixel are skipped. Others are at least h wide so the rounded ends
        // keep their shape. For example, w=200, h=9 and Fill 0.02 gives fw 4, drawn 9 wide.
        if (fw > 0.5)
            dc.DrawRoundedRectangle(FillBrush, null, new Rect(0, 0, Math.Max(fw, h), h), r, r);

        if (!double.IsNaN(Tick))
        {
            // Keeps the 2 px mark inside the track. The Max avoids min > max, which makes Clamp
            // throw, when w < 2.
            double x = Math.Clamp(w * Tick, 1, Math.Max(1, w - 1));
            // The tick overhangs the track by 3 px above and below.
            dc.DrawRoundedRectangle(TickBrush, null, new Rect(x - 1, -3, 2, h + 6), 1, 1);
        }
    }

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen()
    {
        var p = new Pen(Frozen(Color.FromArgb(64, 255, 255, 255)), 1)
        {
            // Dash lengths are multiples of the 1 px pen width: 3 px on, 2 px off.
            DashStyle = new DashStyle(new double[] { 3, 2 }, 0),
        };
        p.Freeze();
        return p;
    }
}
