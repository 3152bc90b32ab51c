/*
 * Draws a fight meter from a MeterFrame and a MeterQuery, throwing away and rebuilding every child
 * element on each Render call. New data arrives through Update or Show. Clicks on the span pills,
 * the pickers, rows, the back arrow and the footer each build an altered copy of the query and
 * pass it to Set, which saves scope, grouping and mode in the overlay options and then redraws.
 * Render asks MeterViews.Build for a view and lays out, in order, a header, a controls line,
 * optional column heads, at most eight rows and a footer. Each row's Layout string picks its
 * drawing method, and one threshold helper colors every comparison with the usual.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BelleTia.Engine.Combat;

namespace BelleTia.App;

/// <summary>
/// The fight meter overlay. Shows damage ("by fighter", "by spell", "by mob", "by fight"),
/// healing or damage taken over three spans: this fight, the current place and the session.
/// Click a fighter to drill into their spells, a mob for its fights, a fight to open it.
/// In damage mode, click the footer to switch the big number between kill time and active time.
/// </summary>
public sealed class MeterWindow : Window
{
    /// <summary>
    /// Rows past this count are not drawn. A "+N more" line stands in for them, so 11 rows show 8
    /// rows and "+3 more".
    /// </summary>
    private const int MaxRows = 8;
    private readonly AppSettings _settings;
    private readonly Border _root;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Stays null until the first Update or Show call, and Render shows a placeholder until then.
    /// </summary>
    private MeterFrame? _frame;
    /// <summary>
    /// Every navigation step replaces this with a `with` copy, so fields the step does not name
    /// carry over from the previous query.
    /// </summary>
    private MeterQuery _query;

    // The palette: gold is you, a darker gold your pet, blue other fighters, and
    // green/amber/red for how near your usual a number is.
    private static readonly Brush Text = B("#ECE7DA"), Soft = B("#D8DDE2"), Muted = B("#A9B1BA"), Dim = B("#8D959E");
    private static readonly Brush Gold = B("#F0C860"), Good = B("#8FD18F"), Amber = B("#E8B04E"), Warn = B("#E8907E");
    private static readonly Brush Track = B("#1B222C"), Seg = B("#252E39"), Rail = B("#0D1116"), Line = B("#29323D");
    private static readonly Brush MeFill = B("#5C4C22"), PetFill = B("#3F3720"), OtherFill = B("#22406A"), PlainFill = B("#2E3A46");

    public MeterWindow(AppSettings settings)
    {
        _settings = settings;
        var prefs = settings.Overlay(OverlayKinds.Meter);
        // Scope, grouping and mode start from the saved overlay options and fall back to fight,
        // fighter and damage.
        _query = new MeterQuery(prefs.Option("scope", "fight"), prefs.Option("by", "fighter"), prefs.Option("mode", "damage"), null, null, null, null, "active");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // With ShowActivated false, showing the overlay does not take focus from whichever window
        // is active.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        // Height follows the content, so the window grows and shrinks with the row count while the
        // width stays at 328.
        SizeToContent = SizeToContent.Height;
        Width = 328;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 12;
        Foreground = Text;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        _root = new Border { CornerRadius = new CornerRadius(10), BorderBrush = B("#18FFFFFF"), BorderThickness = new Thickness(1), Padding = new Thickness(12, 9, 12, 10), Child = _body };
        // So TextElement defaults — runs without their own brush — follow the panel.
        TextElement.SetForeground(_root, Text);
        Content = _root;
        // Chrome must be assigned before Render runs, because Render reads Chrome.Prefs for the
        // clock option.
        Chrome = new OverlayChrome(this, settings, OverlayKinds.Meter, _root);

        MouseLeftButtonDown += (_, e) =>
        {
            // Pills, links, rows and the footer mark their presses handled, so clicking one of
            // them does not start a window drag.
            if (e.Handled) return;
            Chrome.Drag();
        };
        // The right-click menu is the chrome's own menu with no meter-specific items added.
        MouseRightButtonUp += (_, _) => Chrome.Menu([]).IsOpen = true;

        // _frame is still null here, so the first render shows the "Starting…" placeholder.
        Render();
    }

    internal OverlayChrome Chrome { get; }

    /// <summary>New meter data: redraw.</summary>
    public void Update(MeterFrame frame)
    {
        // The query is left as it is, so a drill-down into a fighter, mob or fight survives
        // incoming data.
        _frame = frame;
        Render();
    }

    /// <summary>Shows the given frame with the given query.</summary>
    internal void Show(MeterFrame frame, MeterQuery query)
    {
        _frame = frame;
        _query = query;
        Render();
    }

    /// <summary>
    /// Every query change made from inside the window comes through here, and each one redraws.
    /// </summary>
    private void Set(MeterQuery q)
    {
        _query = q;
        var prefs = Chrome.Prefs.Options;
        // Disk is written only when scope, grouping or mode differ from the stored values.
        // Drill-down fields are never stored. A missing key reads as null, which differs from any
        // string, so the first change always saves.
        if (prefs.GetValueOrDefault("scope") != q.Scope || prefs.GetValueOrDefault("by") != q.By || prefs.GetValueOrDefault("mode") != q.Mode)
        {
            prefs["scope"] = q.Scope;
            prefs["by"] = q.By;
            prefs["mode"] = q.Mode;
            _settings.Save();
        }
        Render();
    }

    private void Render()
    {
        // There is no diffing: every call clears the panel and rebuilds all of it.
        _body.Children.Clear();

        // Nothing to show yet, or past fights are still being read.
        if (_frame is null || _frame.ImportPercent is not null)
        {
            _body.Children.Add(new TextBlock { Text = "Fight meter", FontSize = 13, FontWeight = FontWeights.SemiBold });
            // The import percentage is shown with no decimals, so 42.6 appears as "Reading your
            // past fights… 43%".
            _body.Children.Add(new TextBlock { Text = _frame?.ImportPercent is { } p ? $"Reading your past fights… {p:0}%" : "Starting…", Foreground = Muted, Margin = new Thickness(0, 4, 0, 0) });
            return;
        }

        // The clock comes from the overlay options on every render rather than from _query. The
        // footer click sets that option through the app, and the new clock takes effect on the
        // redraw.
        var v = MeterViews.Build(_frame, _query with { Clock = Chrome.Prefs.Option("clock", "active") });
        _body.Children.Add(Header(v));
        _body.Children.Add(Controls(v));

        if (v.Rows.Count == 0)
        {
            // The message depends on the mode, and in damage mode also on whether the scope is a
            // single fight.
            _body.Children.Add(new TextBlock { Text = EmptyText(v), Foreground = Dim, Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            // Table and ability rows get column heads.
            if (v.Rows[0].Layout is "table" or "ability")
                _body.Children.Add(ColumnHeads(v.Rows[0].Layout, v.By));

            // Column heads come from the first row's layout only, so the rows are expected to
            // share one layout.
            foreach (var r in v.Rows.Take(MaxRows))
                _body.Children.Add(Row(r, v));
            if (v.Rows.Count > MaxRows)
                _body.Children.Add(new TextBlock { Text = $"+{v.Rows.Count - MaxRows} more", Foreground = Dim, FontSize = 11, Margin = new Thickness(0, 3, 0, 0) });
        }

        // In damage mode the footer switches the big number between kill time and active time.
        var footer = new TextBlock { Text = v.Footer, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 8, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, Background = Brushes.Transparent };
        // The clock toggle is offered only in damage mode and only when the view supplies footer
        // text.
        if (v.Footer.Length > 0 && _query.Mode == "damage")
        {
            footer.Cursor = Cursors.Hand;
            // The tooltip names the clock currently leading and offers the other one.
            footer.ToolTip = v.Clock == "kill"
                ? "The big number is kill time: first swing to the death, pauses included. Click to lead with active time."
                : "The big number is active time: the seconds you were fighting, pauses left out. Click to lead with kill time.";
            footer.MouseLeftButtonDown += (_, e) =>
            {
                // Marking the press handled keeps the window's drag handler from firing.
                e.Handled = true;
                ((App)Application.Current).SetOverlayOption(OverlayKinds.Meter, "clock", v.Clock == "kill" ? "active" : "kill");
                // Render reads the clock option again, so the footer and its tooltip flip to the
                // other clock.
                Render();
            };
        }
        _body.Children.Add(footer);
    }

    /// <summary>
    /// Damage mode in place or session scope, for example, gives "No fights here yet."
    /// </summary>
    private string EmptyText(MeterView v) => _query.Mode switch
    {
        "healing" => "No healing here yet.",
        "taken" => "Nothing has hit you here yet.",
        _ => _query.Scope == "fight" ? "Waiting for a fight." : "No fights here yet.",
    };

    // Title and duration on the left, the rate and how it compares to usual on the right.
    private UIElement Header(MeterView v)
    {
        // The right-docked numbers are added first so they keep their full width. The title is
        // added last, fills what is left and is trimmed with an ellipsis.
        var row = new DockPanel();

        var nums = new TextBlock { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 0) };
        nums.Inlines.Add(new Run($"{v.PerSecond:N0}") { FontSize = 16, FontWeight = FontWeights.Bold });
        nums.Inlines.Add(new Run($" {v.Unit}") { Foreground = Muted });
        // UsualPct is a fraction shown as a percent, so 0.87 appears as "87%" in amber.
        if (v.UsualPct is { } pct)
            nums.Inlines.Add(new Run($"  {pct:P0}") { Foreground = PctBrush(pct), FontWeight = FontWeights.SemiBold });
        DockPanel.SetDock(nums, Dock.Right);
        row.Children.Add(nums);

        // Up a level, when there is one.
        if (v.CanBack)
        {
            // The back link appears only when the view reports a level to return to, and it is
            // docked before the title.
            var back = Link("‹ ", OnBack);
            back.FontSize = 15;
            back.ToolTip = "Back";
            DockPanel.SetDock(back, Dock.Left);
            row.Children.Add(back);
        }

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Bottom };
        title.Inlines.Add(new Run(v.Title) { FontSize = 13.5, FontWeight = FontWeights.SemiBold });
        // The duration goes through Clock, so 95 seconds shows as "1:35".
        title.Inlines.Add(new Run("  " + Clock(v.Seconds)) { Foreground = Muted });
        row.Children.Add(title);
        return row;
    }

    // The span pills on the left, the grouping and mode pickers on the right.
    private UIElement Controls(MeterView v)
    {
        // The pickers are docked right before the span rail is added, so the rail takes the
        // remaining space on the left.
        var line = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };

        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        // The grouping picker is shown only in damage mode and only when no single fighter is
        // open.
        if (_query.Mode == "damage" && _query.Fighter is null)
        {
            // "by mob" and "by fight" are offered only when the scope spans more than one fight
            // and no fight is open. Otherwise the only choices are fighter and spell.
            var pick = _query.Scope != "fight" && _query.FightStart is null
                ? new[] { ("fighter", "by fighter"), ("spell", "by spell"), ("mob", "by mob"), ("fight", "by fight") }
                : [("fighter", "by fighter"), ("spell", "by spell")];
            // A new grouping clears any open mob or fighter, because those keys belonged to the
            // old grouping.
            tabs.Children.Add(Pick("by " + v.By, pick, _query.By, by => Set(_query with { By = by, Mob = null, Fighter = null })));
        }
        // Switching mode clears the open fighter but keeps the scope, the mob and any open fight.
        tabs.Children.Add(Pick(_query.Mode switch { "healing" => "Healing", "taken" => "Taken", _ => "Damage" }, [("damage", "Damage"), ("healing", "Healing"), ("taken", "Damage taken")], _query.Mode, mode => Set(_query with { Mode = mode, Fighter = null })));
        DockPanel.SetDock(tabs, Dock.Right);
        line.Children.Add(tabs);

        var seg = new StackPanel { Orientation = Orientation.Horizontal };
        (string, string)[] spans = [("fight", "Fight"), ("place", v.PlaceLabel), ("session", "Session")];
        foreach (var (key, label) in spans)
        {
            // While a fight is open, no pill shows as chosen, because that fight overrides the
            // span.
            var chosen = _query.Scope == key && _query.FightStart is null;
            var pill = new Border { CornerRadius = new CornerRadius(6), Background = chosen ? Seg : Brushes.Transparent, Padding = new Thickness(7, 2, 7, 3), Cursor = Cursors.Hand, Child = new TextBlock { Text = label, FontSize = 11, Foreground = chosen ? Text : Muted } };
            pill.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                // Clicking a pill, even the current one, clears all drill-down and returns to the
                // top level of that span.
                Set(_query with { Scope = key, Fighter = null, Mob = null, FightStart = null, FightMob = null });
            };
            seg.Children.Add(pill);
        }
        line.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = Rail, BorderBrush = Line, BorderThickness = new Thickness(1), Padding = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, Child = seg });
        return line;
    }

    // A word you click to open a list of choices.
    private static UIElement Pick(string label, (string Key, string Text)[] options, string current, Action<string> choose)
    {
        // The label shows the current choice with a down arrow. The choices themselves appear only
        // in the menu.
        var t = new TextBlock { Text = label + " ▾", FontSize = 11, Foreground = Muted, Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        t.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            // A new menu is built on each click, with the current key checked.
            var menu = new ContextMenu { PlacementTarget = t };
            foreach (var (key, text) in options)
                menu.Items.Add(new MenuItem { Header = text, IsChecked = key == current, Command = new Relay(() => choose(key)) });
            menu.IsOpen = true;
        };
        return t;
    }

    // A clickable word.
    private static TextBlock Link(string text, Action click)
    {
        var t = new TextBlock { Text = text, Foreground = Muted, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Bottom };
        // The press is marked handled before the action runs, so it does not also drag the window.
        t.MouseLeftButtonDown += (_, e) => { e.Handled = true; click(); };
        return t;
    }

    // One level up: drop the fighter first, then the fight, then the mob.
    private void OnBack()
    {
        // Drill-down unwinds one step per click. A fighter inside an opened fight inside a mob
        // needs three clicks: the first drops the fighter, the second the fight and the third the
        // mob.
        var q = _query;
        if (q.Fighter is not null) _query = q with { Fighter = null };
        else if (q.FightStart is not null) _query = q with { FightStart = null, FightMob = null };
        else _query = q with { Mob = null };
        // _query already holds the new value, and Set stores it again, saves it if needed and
        // redraws.
        Set(_query);
    }

    private static UIElement ColumnHeads(string layout, string by)
    {
        var grid = Columns(layout);
        // Table heads name their first column "Fight" when grouped by fight and "Mob" otherwise.
        // Ability rows get five heads, matching the five columns from Columns.
        var heads = layout == "table" ? new[] { by == "fight" ? "Fight" : "Mob", "Time", "DPS", "Usual" } : ["Spell or ability", "Hits", "Crit", "Max", "DPS"];
        for (var i = 0; i < heads.Length; i++)
            Cell(grid, i, new TextBlock { Text = heads[i], Foreground = Dim, FontSize = 11, HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right });
        return new Border { BorderBrush = B("#252E38"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 3), Child = grid };
    }

    /// <summary>
    /// A star column for the name takes whatever width the fixed number columns leave: three of
    /// them for table layout, four for ability layout.
    /// </summary>
    private static Grid Columns(string layout)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var width in layout == "table" ? new double[] { 40, 44, 44 } : new double[] { 34, 36, 40, 40 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        return grid;
    }

    private static void Cell(Grid g, int col, UIElement e)
    {
        Grid.SetColumn(e, col);
        g.Children.Add(e);
    }

    private UIElement Row(MeterRow r, MeterView v)
    {
        // Any layout other than bar, usual or table is drawn as an ability row.
        var body = r.Layout switch
        {
            "bar" => BarRow(r, v),
            "usual" => UsualRow(r),
            "table" => TableRow(r),
            _ => AbilityRow(r),
        };

        // Only rows that name something to open get a hand cursor, a tooltip and a click.
        if (r.Open is not null)
        {
            body.Cursor = Cursors.Hand;
            // A fighter opens its spells, a mob its fights, anything else opens that fight.
            body.ToolTip = r.Open switch { "fighter" => "Click for spells", "mob" => "Click for its fights", _ => "Click to open this fight" };
            body.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                // A fighter key becomes Fighter, and a mob key becomes Mob. Anything else opens a
                // single fight from its start and key and clears the fighter.
                var q = r.Open switch
                {
                    "fighter" => _query with { Fighter = r.Key },
                    "mob" => _query with { Mob = r.Key },
                    _ => _query with { FightStart = r.FightStart, FightMob = r.Key, Fighter = null },
                };
                Set(q);
            };
        }
        return body;
    }

    private static FrameworkElement BarRow(MeterRow r, MeterView v)
    {
        var track = new Grid();
        // Two star columns split the track by r.Bar, and the fill sits in the first one. A Bar of
        // 0.25 gives 0.25* and 0.75*, filling a quarter of the width. The 0.001 floor keeps the
        // first column positive when Bar is 0.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, r.Bar), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - r.Bar), GridUnitType.Star) });
        track.Children.Add(new Border
        {
            Background = r.Kind == "me" ? MeFill
                : r.Kind == "pet" ? PetFill
                : r.Kind == "other" && v.Unit == "DPS" && r.Open == "fighter" ? OtherFill
                : PlainFill
        });

        var left = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        left.Inlines.Add(new Run(r.Label) { FontWeight = r.Kind == "me" ? FontWeights.SemiBold : FontWeights.Normal });
        if (r.Sub is not null)
            left.Inlines.Add(new Run(" · " + r.Sub) { Foreground = Muted });

        var right = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = Soft };
        // The right side reads amount, rate and share, for example "12,345 · 410 · 35%", with the
        // rate in bold.
        right.Inlines.Add(new Run($"{r.Amount:N0} · "));
        right.Inlines.Add(new Run($"{r.PerSecond:N0}") { Foreground = Text, FontWeight = FontWeights.Bold });
        right.Inlines.Add(new Run($" · {r.Share:P0}"));

        var content = new DockPanel { Margin = new Thickness(8, 0, 8, 0) };
        DockPanel.SetDock(right, Dock.Right);
        content.Children.Add(right);
        content.Children.Add(left);

        // Track, tick and text share one grid cell and are drawn in that order, so the text sits
        // on top of the bar.
        var stack = new Grid { Height = 24 };
        stack.Children.Add(track);
        // A tick at your usual, colored by how near it you are.
        if (r.Tick is { } axis)
        {
            // The tick uses the same two-column split at the usual's position. A 2-pixel border
            // aligned right in the first column puts the line at that fraction.
            var t = new Grid();
            t.ToolTip = r.UsualPct is { } up ? $"The line is your usual here. You're at {up:P0} of it." : "The line is your usual here.";
            t.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, axis), GridUnitType.Star) });
            t.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - axis), GridUnitType.Star) });
            t.Children.Add(new Border { Width = 2, HorizontalAlignment = HorizontalAlignment.Right, Background = r.UsualPct is { } up2 ? PctBrush(up2) : Text });
            stack.Children.Add(t);
        }
        stack.Children.Add(content);
        // ClipToBounds keeps the fill and tick inside the row's 24-pixel box.
        return new Border { CornerRadius = new CornerRadius(5), Background = Track, ClipToBounds = true, Margin = new Thickness(0, 0, 0, 4), Child = stack };
    }

    private static FrameworkElement UsualRow(MeterRow r)
    {
        var head = new DockPanel();
        var right = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
        right.Inlines.Add(new Run($"{r.PerSecond:N0}") { FontWeight = FontWeights.Bold });
        if (r.UsualPct is { } pct)
            right.Inlines.Add(new Run($"  {pct:P0}") { Foreground = PctBrush(pct) });
        DockPanel.SetDock(right, Dock.Right);
        head.Children.Add(right);
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Inlines.Add(new Run(r.Label));
        if (r.Sub is not null)
            name.Inlines.Add(new Run(" · " + r.Sub) { Foreground = Muted });
        head.Children.Add(name);

        var bar = new MeterBar { Height = 6, Margin = new Thickness(0, 3, 0, 0) };
        // The MeterBar gets 0.8 when a usual exists and NaN otherwise, and it is colored by
        // nearness when known and gold when not.
        bar.Set(r.Bar, r.UsualPct is not null ? 0.8 : double.NaN, r.UsualPct is { } p ? PctBrush(p) : Gold);
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 7), Background = Brushes.Transparent };
        stack.Children.Add(head);
        stack.Children.Add(bar);
        return stack;
    }

    private static FrameworkElement TableRow(MeterRow r)
    {
        var g = Columns("table");
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        // Live rows stand out in gold semibold type.
        name.Inlines.Add(new Run(r.Label) { Foreground = r.Live ? Gold : Text, FontWeight = r.Live ? FontWeights.SemiBold : FontWeights.Normal });
        // The ×count suffix appears only when the count is above zero.
        if (r.Count > 0)
            name.Inlines.Add(new Run($" ×{r.Count}") { Foreground = Dim });
        Cell(g, 0, name);
        Cell(g, 1, Num(Clock(r.Seconds), Text));
        Cell(g, 2, Num($"{r.PerSecond:N0}", Text, bold: true));
        // With no usual known, the last cell is left empty.
        Cell(g, 3, Num(r.UsualPct is { } p ? p.ToString("P0") : "", r.UsualPct is { } u ? PctBrush(u) : Dim));
        return new Border { Padding = new Thickness(0, 3, 0, 3), Background = Brushes.Transparent, Child = g };
    }

    private static FrameworkElement AbilityRow(MeterRow r)
    {
        var g = Columns("ability");
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Inlines.Add(new Run(r.Label));
        name.Inlines.Add(new Run($" {r.Share:P0}") { Foreground = Dim });
        Cell(g, 0, name);
        // Hits, crit rate and max are shown only when there are hits, which also keeps the crit
        // division away from zero. For example, 12 crits in 48 hits shows 25%. Without hits, the
        // plain amount takes the Max column.
        if (r.Hits > 0)
        {
            Cell(g, 1, Num($"{r.Hits:N0}", Text));
            Cell(g, 2, Num(((double)r.Crits / r.Hits).ToString("P0"), Text));
            Cell(g, 3, Num($"{r.Max:N0}", Text));
        }
        else
        {
            Cell(g, 3, Num($"{r.Amount:N0}", Soft));
        }
        // The rate, colored by how near your usual of it it is.
        Cell(g, 4, Num($"{r.PerSecond:N0}", r.UsualPct is { } up ? PctBrush(up) : Text, bold: true));
        // A thin bottom rule separates ability rows.
        return new Border { Padding = new Thickness(0, 3, 0, 3), BorderBrush = B("#1F2731"), BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
    }

    /// <summary>
    /// Number cells are right-aligned to sit under their right-aligned heads.
    /// </summary>
    private static TextBlock Num(string text, Brush brush, bool bold = false)
        => new() { Text = text, Foreground = brush, HorizontalAlignment = HorizontalAlignment.Right, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };

    // Green from 90%, amber from 75%, red below.
    private static Brush PctBrush(double p) => p >= 0.9 ? Good : p >= 0.75 ? Amber : Warn;

    /// <summary>
    /// The seconds are rounded to whole seconds, and hours appear only from one hour up. So 75.6
    /// becomes "1:16" and 3725 becomes "1:02:05".
    /// </summary>
    private static string Clock(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Round(seconds));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    private static Brush B(string hex)
    {
        // Accepts both RGB and ARGB hex, such as the translucent "#18FFFFFF" used for the root
        // border.
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // Freezing makes the brush immutable, which lets one static brush be shared by every row
        // and window.
        b.Freeze();
        return b;
    }
}
