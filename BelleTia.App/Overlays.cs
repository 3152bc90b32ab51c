using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BelleTia.App;

/// <summary>One overlay's remembered placement, colour, and the handful of views it chose — so a
/// meter set up as "DPS by spell" still is, and the crawl is still compact, after a
/// restart. Options are plain strings: a new view is a value here and a label at the menu, none of
/// it an edit to this file.</summary>
public sealed class OverlayPrefs
{
    public bool Visible { get; set; } = true;
    public double Left { get; set; } = 40;
    public double Top { get; set; } = 220;
    public double Opacity { get; set; } = 0.92;

    public bool Locked { get; set; }

    public Dictionary<string, string> Options { get; set; } = [];

    /// <summary>An option's value, or <paramref name="fallback"/> when this overlay hasn't been asked.</summary>
    public string Option(string key, string fallback)
        => Options.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : fallback;
}

/// <summary>
/// The overlays the app offers, each with its name, description, default height on screen and
/// default options.
/// </summary>
public static class OverlayKinds
{
    public const string Crawl = "crawl", Meter = "meter";

    /// <param name="About">Said under the name in settings, so a panel can be added there
    /// without anyone reading the code — the panel gets the whole row.</param>
    public sealed record Kind(string Id, string Name, string About, double Top, IReadOnlyDictionary<string, string> Options);

    public static readonly IReadOnlyList<Kind> All =
    [
        new(Crawl, "Crawl overlay", "This crawl's pace and loot against your usual, and where to go next.", 220,
            new Dictionary<string, string> { ["size"] = "Compact", ["mode"] = "Auto" }),
        new(Meter, "Fight meter", "Damage per second by fighter, spell, mob or fight, against your usual here. Pick the view on the meter itself.", 520,
            new Dictionary<string, string> { ["scope"] = "fight", ["by"] = "fighter", ["mode"] = "damage", ["clock"] = "active", ["fightEnd"] = "8" }),
    ];

    /// <summary>
    /// This throws on an unknown id. Defaults below tolerates one.
    /// </summary>
    public static Kind Get(string id) => All.First(k => k.Id == id);

    public static OverlayPrefs Defaults(string id)
    {
        var k = All.FirstOrDefault(x => x.Id == id);
        // An unknown id gets top 220 and no options. The defaults are copied, so editing one
        // overlay's options never changes the shared table.
        return new() { Top = k?.Top ?? 220, Options = new(k?.Options ?? new Dictionary<string, string>()) };
    }
}

/// <summary>
/// What every overlay has in common: where it remembers itself, how it's dragged and arranged, and
/// the menu it answers with — the arrange/colour/lock rows are identical on every window, so what
/// each adds is its own sections, not a second set of those.
/// </summary>
internal sealed class OverlayChrome
{
    private readonly Window _w;
    private readonly AppSettings _settings;
    private readonly Border _panel;
    private readonly System.Windows.Threading.DispatcherTimer _raise;
    private nint _hwnd;

    public OverlayChrome(Window w, AppSettings settings, string id, Border panel)
    {
        _w = w;
        _settings = settings;
        _panel = panel;
        Kind = OverlayKinds.Get(id);
        var pref = Prefs;
        var left = pref.Left;
        var top = pref.Top;
        // A saved spot off every monitor, or within 80 wide or 60 high of the virtual screen's
        // right or bottom edge, falls back to x 40 and the kind's default top, so a window is
        // never restored where it can't be grabbed.
        if (left < SystemParameters.VirtualScreenLeft
            || left > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80
            || top < SystemParameters.VirtualScreenTop
            || top > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 60)
        {
            left = 40;
            top = Kind.Top;
        }
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = left;
        w.Top = top;
        w.Title = "BelleTia " + Kind.Name.ToLowerInvariant();
        ApplyBackground();
        // The handle exists only from here on. Until then it's zero and ApplyLock does nothing, so
        // the saved lock is applied here.
        w.SourceInitialized += (_, _) =>
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            ApplyLock();
        };
        _raise = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Re-asserted every 5 seconds while visible, since another topmost window can cover the
        // overlay. The zero check covers ticks before the handle exists.
        _raise.Tick += (_, _) => { if (_hwnd != 0 && w.IsVisible) Native.Raise(_hwnd); };
        w.IsVisibleChanged += (_, _) =>
        {
            // The timer runs only while the overlay is shown.
            if (w.IsVisible) _raise.Start(); else _raise.Stop();
            // Opening into a run everyone is arranging: without this the new overlay sits where it
            // was left, locked and lettered, until something else happens to arrange the rest.
            if (w.IsVisible) w.Dispatcher.BeginInvoke(new Action(ApplyArranging), System.Windows.Threading.DispatcherPriority.Loaded);
        };
    }

    /// <summary>
    /// This is shared by every overlay, so one menu toggles arranging for all of them.
    /// </summary>
    public static bool Arranging { get; set; }

    public OverlayKinds.Kind Kind { get; }
    public string Id => Kind.Id;

    public OverlayPrefs Prefs => _settings.Overlay(Id);

    public void Drag()
    {
        try { _w.DragMove(); }
        catch (InvalidOperationException) { } // a synthesized or unbuttoned mouse-down isn't a drag
        // DragMove returns only when the button is released, so this saves where the drag ended.
        SavePosition();
    }

    public void SavePosition()
    {
        Prefs.Left = _w.Left;
        Prefs.Top = _w.Top;
        _settings.Save();
    }

    /// <summary>Lock = click-through, the way OBS and Discord overlays work. Arranging unlocks all
    /// of them for as long as it's on.</summary>
    public void ApplyLock() { if (_hwnd != 0) Native.SetExStyle(_hwnd, Prefs.Locked && !Arranging); }

    /// <summary>A dark veil (#0C1015 at the remembered alpha), never fainter than 30%.</summary>
    public void ApplyBackground()
    {
        // For example, 0.92 × 255 = 234.6, which gives alpha 235. A saved 0.1 is drawn at 0.3, or
        // 77.
        var a = (byte)Math.Round(Math.Clamp(Prefs.Opacity, 0.3, 1.0) * 255);
        _panel.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, 0x0C, 0x10, 0x15));
    }

    /// <summary>Arrange mode ON: every overlay clickable, with a gold dashed outline and its name
    /// above its content; turning it off removes the tag and restores the padding.</summary>
    public void ApplyArranging()
    {
        ApplyLock();
        var layer = AdornerLayer.GetAdornerLayer(_panel);
        // The layer is null until the panel is in a window's visual tree. The tag is only added
        // once, and the padding is remembered so turning arranging off restores it exactly.
        if (Arranging && _tag is null && layer is not null)
        {
            _padding = _panel.Padding;
            // 20 more on top leaves room for the name plate drawn at y 4.
            var t = _padding.Top + 20;
            _panel.Padding = new Thickness(_padding.Left, t, _padding.Right, _padding.Bottom);
            layer.Add(_tag = new NameTag(_panel, Kind.Name));
        }
        else if (!Arranging && _tag is not null)
        {
            layer?.Remove(_tag);
            _tag = null;
            _panel.Padding = _padding;
        }
    }

    private Thickness _padding;
    private NameTag? _tag;

    /// <summary>A dashed gold outline and a small gold plate with the overlay's name, drawn in its
    /// top-left corner while arranging.</summary>
    private sealed class NameTag(UIElement panel, string name) : Adorner(panel)
    {
        /// <summary>
        /// Frozen, these shared static brushes and the pen are immutable and usable from any
        /// thread.
        /// </summary>
        static readonly System.Windows.Media.Brush Gold = Frozen(System.Windows.Media.Color.FromRgb(240, 200, 96));
        static readonly System.Windows.Media.Brush Ink = Frozen(System.Windows.Media.Color.FromRgb(17, 22, 28));
        static readonly System.Windows.Media.Pen Outline = FrozenPen();

        protected override void OnRender(DrawingContext dc)
        {
            var s = AdornedElement.RenderSize;
            // Max(0) keeps the rectangle valid before layout, when the size can be zero.
            dc.DrawRoundedRectangle(null, Outline, new Rect(1, 1, Math.Max(0, s.Width - 2), Math.Max(0, s.Height - 2)), 10, 10);
            var text = new FormattedText(name, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 12, Ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawRoundedRectangle(Gold, null, new Rect(10, 4, text.Width + 16, text.Height + 4), 4, 4);
            dc.DrawText(text, new Point(18, 6));
        }

        private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static Pen FrozenPen()
        {
            var p = new Pen(Gold, 2) { DashStyle = DashStyles.Dash };
            p.Freeze();
            return p;
        }
    }

    public ContextMenu Menu(params MenuItem[] own)
    {
        var app = (App)Application.Current;
        // It leads with its own items: what this window is, then how it's arranged.
        var m = new ContextMenu();
        m.Items.Add(Item("Open BelleTia", () => app.OpenMain()));
        foreach (var item in own) m.Items.Add(item);
        var bg = new MenuItem { Header = "Background" };
        double[] steps = [1, 0.9, 0.8, 0.65, 0.5];
        foreach (var a in steps)
            bg.Items.Add(Item($"{a:P0}", () => app.SetOverlayOpacity(Id, a), Math.Abs(Prefs.Opacity - a) < 0.03));
        m.Items.Add(bg);
        m.Items.Add(new Separator());
        m.Items.Add(Item($"Lock the {Kind.Name.ToLowerInvariant()} (clicks pass through; unlock from the tray compass)",
            () => app.SetOverlayLocked(Id, !Prefs.Locked), Prefs.Locked));
        m.Items.Add(Arranging
            ? Item("Done arranging", () => app.SetArranging(false))
            : Item("Arrange overlays…", () => app.SetArranging(true)));
        m.Items.Add(Item($"Hide the {Kind.Name.ToLowerInvariant()}", () => app.SetOverlayVisible(Id, false)));
        return m;
    }

    public static MenuItem Item(string text, Action a, bool check = false)
        => new() { Header = text, IsChecked = check, Command = new Relay(a) };
}

internal sealed class Relay(Action a) : System.Windows.Input.ICommand
{
    /// <summary>
    /// CanExecute is always true, so the event never needs raising.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? p) => true;
    public void Execute(object? p) => a();
}

internal static class Native
{
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint h, int i);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint h, int i, int v);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    public static void SetExStyle(nint h, bool clickThrough)
    {
        var ex = GetWindowLong(h, -20); // GWL_EXSTYLE
        // These go on whatever the lock, so an overlay never takes focus from the game and stays
        // off the taskbar and Alt+Tab.
        ex |= 0x08000000 | 0x00000080; // NOACTIVATE | TOOLWINDOW
        // TRANSPARENT only lets clicks through on a LAYERED window, so locking sets both.
        // Unlocking clears TRANSPARENT alone and leaves LAYERED on.
        ex = clickThrough ? ex | 0x00080000 | 0x20 : ex & ~0x20; // LAYERED | TRANSPARENT
        _ = SetWindowLong(h, -20, ex);
    }

    /// <summary>Keep the overlay topmost without activating it.</summary>
    public static void Raise(nint h)
        => _ = SetWindowPos(h, new nint(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); // NOSIZE|NOMOVE|NOACTIVATE
}
