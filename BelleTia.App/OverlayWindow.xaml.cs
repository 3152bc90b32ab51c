/*
 * Turns live snapshots into a small stats overlay and shows a separate banner for high-tier drops.
 * Update is the single drawing entry point: it keeps the snapshot so ApplySize can redraw it,
 * resets the shared header, rows, note and footer, and then picks one view (a message, a crawl in
 * progress, or a finished crawl with next options). Metric rows go Row → AddRow → MakeRow, which
 * builds a three-column grid around a MeterBar. ShowDrop runs on its own, collecting drops in
 * _drops while the banner is visible, and a one-shot timer hides the banner. Size and mode live in
 * Chrome.Prefs and are changed through App.SetOverlayOption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Globalization;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Live;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Model;

namespace BelleTia.App;

/// <summary>
/// The live crawl overlay: the zone and the clock, your rates in the current crawl against your
/// usual, a summary and the next destinations once a crawl is done, the level footer, and a
/// banner for drops above T5. Three sizes: Compact, Standard and Detailed, which adds the session
/// and the last crawls. Double-click cycles the size, right-click opens the menu.
/// </summary>
public partial class OverlayWindow
{
    /// <summary>
    /// Invariant culture, so rates always print with a '.' decimal point whatever the user's
    /// locale.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    // The palette is fixed, so the brushes are made and frozen once.
    private static readonly Brush Text = Frozen("#ECE7DA"), Muted = Frozen("#A9B1BA"), Dim = Frozen("#8D959E");
    private static readonly Brush Gold = Frozen("#F0C860"), GoldSoft = Frozen("#8CF0C860");
    private static readonly Brush Good = Frozen("#CC8FD18F"), GoodText = Frozen("#8FD18F");
    private static readonly Brush Amber = Frozen("#D9B86A"), Warn = Frozen("#E8907E"), WarnText = Frozen("#E8A596");
    private static readonly Brush Neutral = Frozen("#7D8894"), XpBlue = Frozen("#A9C4E8");

    /// <summary>One drop, named, for the banner.</summary>
    internal static string DropName(HighTierDrop x) => (x.Kind == LootKind.Fragment ? "Fragment" : "Mote") + " of " + x.Tier + " Potential" + (x.Count > 1 ? " ×" + x.Count : "");

    /// <summary>A wrapped line of text.</summary>
    internal static TextBlock Line(string text, Brush brush, double size = 11) =>
        new() { Text = text, FontSize = size, Foreground = brush, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };

    /// <summary>A rate to one decimal, 0.0 when it isn't there.</summary>
    internal static string Rate(double? x) => x.GetValueOrDefault().ToString("0.0", CI);
    /// <summary>
    /// Read for Goal, which picks the metrics in a crawl and the unit for the next options.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Hides the drop banner; ShowDrop restarts it, and its Tick stops it, so it fires once per
    /// banner.
    /// </summary>
    private readonly DispatcherTimer _bannerTimer;
    /// <summary>
    /// The last snapshot drawn, so a size change can redraw without new data; null until the first
    /// Update.
    /// </summary>
    private LiveSnapshot? _last;
    /// <summary>
    /// When true, and no import is running, Update shows the log-off message instead of any crawl
    /// view.
    /// </summary>
    public bool LogOff { get; set; }

    /// <summary>
    /// Drops in the banner now showing, each with its T5-equivalent value, kept in arrival order.
    /// </summary>
    private readonly List<(HighTierDrop Drop, double Value)> _drops = [];

    /// <summary>
    /// InitializeComponent must run first: OverlayChrome needs Root, and ApplySize touches
    /// DetailedPanel.
    /// </summary>
    public OverlayWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        Chrome = new OverlayChrome(this, settings, OverlayKinds.Crawl, Root);
        ApplySize();
        MouseLeftButtonDown += (_, e) =>
        {
            // The first click of a double-click has ClickCount 1, so it has already started a drag
            // before the second click cycles the size.
            if (e.ClickCount == 2) CycleSize();
            else Chrome.Drag();
        };
        // The menu is rebuilt on every right-click, so its check marks follow the current prefs.
        MouseRightButtonUp += (_, _) => BuildMenu().IsOpen = true;

        // Created stopped; only ShowDrop starts it.
        _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
        _bannerTimer.Tick += (_, _) => { DropBanner.Visibility = Visibility.Collapsed; _bannerTimer.Stop(); };
    }

    internal OverlayChrome Chrome { get; }
    /// <summary>
    /// Compact when no size has been saved.
    /// </summary>
    private string Size => Chrome.Prefs.Option("size", "Compact");

    /// <summary>
    /// Toggles only Compact and Standard; from Detailed any double-click goes to Compact, so
    /// Detailed is reached only through the menu.
    /// </summary>
    private void CycleSize() =>
        ((App)System.Windows.Application.Current).SetOverlayOption(OverlayKinds.Crawl, "size", Size == "Compact" ? "Standard" : "Compact");

    /// <summary>
    /// Shows the detailed panel for the Detailed size and redraws the last snapshot.
    /// </summary>
    internal void ApplySize()
    {
        DetailedPanel.Visibility = Size == "Detailed" ? Visibility.Visible : Visibility.Collapsed;
        // Visibility is set first because Update draws the detailed panel only when it is visible.
        if (_last is not null) Update(_last);
    }

    /// <summary>
    /// The right-click menu: size and mode.
    /// </summary>
    private ContextMenu BuildMenu()
    {
        var app = (App)System.Windows.Application.Current;

        var size = new MenuItem { Header = "Size" };
        // Each lambda captures its own s, since a foreach variable is fresh on every iteration.
        foreach (var s in new[] { "Compact", "Standard", "Detailed" })
            size.Items.Add(OverlayChrome.Item(s, () => app.SetOverlayOption(OverlayKinds.Crawl, "size", s), Size == s));

        var mode = new MenuItem { Header = "Mode" };
        // Auto when no mode has been saved.
        var current = Chrome.Prefs.Option("mode", "Auto");
        foreach (var (value, name) in new (string, string)[]
        { ("Auto", "Auto (leveling below the cap, farming at it)"), ("Leveling", "Leveling"), ("Farming", "Farming") })
            mode.Items.Add(OverlayChrome.Item(name, () => app.SetOverlayOption(OverlayKinds.Crawl, "mode", value), current == value));

        return Chrome.Menu(size, mode);
    }

    /// <summary>A drop above T5: the banner holds for 25 seconds and stacks the drops that
    /// come while it is showing, the most valuable first.</summary>
    public void ShowDrop(HighTierDrop d, double fragValue)
    {
        // A drop that arrives after the banner is hidden starts a new list; while the banner is
        // visible, drops stack.
        if (DropBanner.Visibility != Visibility.Visible) _drops.Clear();
        // Fragments are worth BaseT5 times fragValue and motes BaseT5 itself: a fragment with
        // BaseT5 3 at fragValue 0.5 scores 1.5.
        _drops.Add((d, d.BaseT5 * (d.Kind == LootKind.Fragment ? fragValue : 1)));
        // A sorted copy for display; _drops itself stays in arrival order.
        var drops = _drops.OrderByDescending(x => x.Value).ToList();

        if (drops.Count == 1)
        {
            // With one entry, d is the only drop, so drops[0] holds its value.
            DropTitle.Text = "★ " + DropName(d);
            DropDetail.Text = drops[0].Value.ToString("0.#", CI) + " T5-eq · " + d.Source;
        }
        else
        {
            // The title gives the count and the summed value; the detail lists one line per drop,
            // the highest value first.
            DropTitle.Text = $"★ {drops.Count} drops above T5 · {drops.Sum(x => x.Value).ToString("0.#", CI)} T5-eq";
            DropDetail.Text = string.Join("\n", drops.Select(x => $"{DropName(x.Drop)} · {x.Value.ToString("0.#", CI)} T5-eq · {x.Drop.Source}"));
        }

        DropBanner.Visibility = Visibility.Visible;
        _bannerTimer.Stop();
        // Stopping before starting resets the countdown, so the banner stays up 25 seconds after
        // the latest drop.
        _bannerTimer.Start();
    }

    // The views: what the strip shows for each state. The last snapshot is drawn again when
    // the size changes.

    public void Update(LiveSnapshot s)
    {
        // Stored before drawing so ApplySize can redraw the same state.
        _last = s;
        var farming = s.Mode == "farming";
        var compact = Size == "Compact";
        // Every shared element is reset here because each view sets only what it uses; the log-off
        // view hides the footer, the others leave it visible unless they hide it.
        Rows.Children.Clear();
        Note.Text = "";
        Note.Foreground = Dim;
        Footer.Visibility = Visibility.Visible;
        FootBar.Visibility = Visibility.Visible;

        var cur = s.Current;
        // Branch order sets priority: log off (unless importing), import progress, a live crawl, a
        // finished crawl with a next step, a finished crawl without one, then waiting.
        if (LogOff && !s.Importing)
        {
            DrawMessage("Your log is off", "", "", s, farming, compact);
            Note.Text = "In EverQuest, type /log on. It stays on, and Pathfinder picks it up right away.";
            Note.Foreground = WarnText;
            Footer.Visibility = Visibility.Collapsed;
            FootBar.Visibility = Visibility.Collapsed;
        }
        else if (s.Importing)
        {
            DrawMessage("Reading your logs", $"{s.ImportPercent:0}%",
                "Pathfinder reads your history once, then follows the log live.", s, farming, compact);
        }
        else if (cur is not null && cur.State != "finished")
        {
            DrawCrawl(s, cur, farming, compact);
        }
        else if (s.Next is { Last: not null } next)
        {
            // Matches only when Next exists and has a Last crawl, which DrawDone relies on.
            DrawDone(s, next, farming, compact);
        }
        else if (cur is not null)
        {
            DrawCrawl(s, cur, farming, compact);   // finished, but no next step to show
        }
        else
        {
            DrawMessage(s.Zone ?? "Waiting for your first zone line", LogStatus(s),
                "Measuring starts when you zone into a crawl.", s, farming, compact);
        }
        // An empty note is collapsed; RunNote's inline runs also count toward Note.Text.
        Note.Visibility = Note.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Drawn after the main view, and only when ApplySize has made the panel visible.
        if (DetailedPanel.Visibility == Visibility.Visible) DrawDetailed(s, farming);
    }

    /// <summary>The log is off, or there is nothing to say yet: one line, level footer under it.</summary>
    private void DrawMessage(string head, string right, string note, LiveSnapshot s, bool farming, bool compact)
    {
        HeadZone.Text = head;
        // Right drops empty parts, so an empty string leaves the right side blank.
        Right((right, Muted));
        Note.Text = compact ? "" : note;
        // No level footer while farming or before the level is known.
        if (farming || s.Level is null) { Footer.Visibility = Visibility.Collapsed; return; }
        LevelFooter(s, compact);
    }

    /// <summary>A crawl in progress: the zone, the clock and a verdict in the header, then the
    /// metrics for your goal against your usual.</summary>
    private void DrawCrawl(LiveSnapshot s, VisitStats c, bool farming, bool compact)
    {
        // Setting Text also clears the inlines left by an earlier draw before the boost run is
        // added.
        HeadZone.Text = Zone(c.BaseZone, c.Difficulty);

        // The run's XP multiplier joins the header when it is above 1. Not while farming.
        var boost = farming ? null : s.Pace?.Run;
        // 1.001 keeps a multiplier that is 1 within rounding out of the header; 1.25 shows as
        // "+25% XP to level". Hidden in Compact.
        if (boost is not null && boost.XpMultiplier > 1.001 && !compact)
            HeadZone.Inlines.Add(new Run($"  +{(boost.XpMultiplier - 1) * 100:0}% XP to level")
            { Foreground = XpBlue, FontSize = 11, FontWeight = FontWeights.Normal });

        var pace = s.Pace;
        // With a run pace only its verdict decides; without one, the crawl is fresh under 6 active
        // minutes, under 8 kills when levelling, with no pace, or with a pace verdict of early or
        // none.
        var fresh = boost is { Verdict: "early" or "none" }
            || (boost is null && (c.ActiveMinutes < 6 || (!farming && c.Kills < 8) || pace is null
                || pace.Verdict is "early" or "none"));

        // XP per kill in percent of a level: 0.4 levels over 20 kills gives 2.0.
        var xpPerKill = c.Kills > 0 ? c.KillLevels * 100 / c.Kills : 0.0;
        // Above-T5 value per active hour: 3 T5-eq in 30 active minutes gives 6.
        var valuePerHour = c.ActiveMinutes > 0 ? c.HighTierT5 * 60 / c.ActiveMinutes : 0.0;

        // The last argument is the band for the bar colour; with a run pace the usual is the run's
        // expected rate.
        var levels = new Metric("Levels/h", c.LevelsPerHour, boost is not null ? boost.ExpectedLevelsPerHour : pace?.UsualLevelsPerHour, "0.0", null, 0.15);
        var value = new Metric("T5-eq/h", c.T5PerHour, pace?.UsualT5PerHour, "0", Gold, 0.10);
        var above = new Metric("Above T5/h", valuePerHour, pace?.UsualHighTierPerHour, "0.0", Gold, 0.10);
        // With a run pace, kill speed takes its usual and its band from the run instead of the
        // place.
        var speed = boost is not null ? new Metric("Kill speed", c.KillsPerMinute, boost.UsualKillsPerMinute, "0.0", null, boost.Band)
            : new Metric("Kills/min", c.KillsPerMinute, pace?.UsualKillsPerMinute, "0.0", null, 0.10);
        var xp = boost is not null ? new Metric("XP per kill", xpPerKill, boost.ExpectedXpPerKill, "0.00'%'", null, 0.15)
            : new Metric("XP/kill", xpPerKill, pace?.UsualPercentPerKill, "0.00'%'", null, 0.10);

        var goal = _settings.Goal;
        // The first metric in each list is the main one and drives the header verdict; farming
        // shows no levels or XP metric.
        Metric[] shown = farming
            ? goal switch { "rare" => [above, value, speed], _ => [value, speed] }
            : goal switch { "motes" => [value, levels, speed, xp], "rare" => [above, levels, value, speed], _ => [levels, value, speed, xp] };
        var main = shown[0];

        // Zero when there is no usual, which the verdict below never uses.
        var ratio = main.Usual is > 0 ? main.Now / main.Usual.Value : 0;
        // The verdict order is: paused, then the run pace's verdict, then fresh, then the main
        // metric against its usual. Levels read as ahead or slow: a ratio of 0.8 gives "20% slow"
        // in amber; other main metrics show "×0.80". A run verdict of slow with KillSpeed 0.8 also
        // gives "20% slow".
        var mark = c.State == "paused" ? ("outside · can resume", Warn)
            : boost is not null ? boost.Verdict switch
            {
                "pace" => ("on pace", GoodText),
                "slow" => ($"{(1 - boost.KillSpeed!.Value) * 100:0}% slow", Warn),
                "fast" => ($"{(boost.KillSpeed!.Value - 1) * 100:0}% fast", GoodText),
                "early" => ("warming up", Dim),
                _ => ("no usual yet", Dim),
            }
            : fresh ? (pace?.Samples >= 2 ? ("warming up", Dim) : ("first here", Dim))
            : main.Usual is > 0
                ? (ReferenceEquals(main, levels) ? (ratio >= 1.1 ? "ahead" : ratio >= 0.9 ? "on pace" : $"{(1 - ratio) * 100:0}% slow") : $"×{ratio:0.00}",
                    ratio >= 0.9 ? GoodText : ratio >= 0.75 ? Amber : Warn)
                : ("", Dim);

        // The clock, then the verdict; an empty verdict is dropped.
        Right((Dur(c.Minutes), Muted), mark);

        // Compact shows only the main metric; otherwise the main one plus any metric with a value
        // or a usual. A row is grey while fresh, unless the run has no usual but the row does, and
        // is dashed when the run has no usual and neither does the row.
        foreach (var (label, now, usual, fmt, vbrush, band) in compact
             ? shown.Take(1) : shown.Where((m, i) => i == 0 || m.Now > 0 || m.Usual is > 0))
            Row(label, now, usual, fmt, fresh && !(boost?.Verdict == "none" && usual is > 0), vbrush, band, dashed: boost?.Verdict == "none" && usual is not > 0);

        // The footer: farming lists what dropped above T5 in this crawl, otherwise the level.
        if (farming)
        {
            // Only drops since this crawl started.
            var high = s.SessionHighTier.Where(d => d.Time >= c.Start).ToList();
            FootBar.Visibility = Visibility.Collapsed;
            FootLeft.Inlines.Clear();
            if (high.Count > 0)
            {
                // The star counts stacked drops; the list names at most three.
                FootLeft.Inlines.Add(new Run($"★ {high.Sum(d => d.Count)} ") { Foreground = Gold });
                FootLeft.Inlines.Add(new Run("above T5: " + string.Join(", ", high.Take(3).Select(d => (d.Kind == LootKind.Fragment ? "Fragment of " : "") + d.Tier)))
                    { Foreground = Muted, FontWeight = FontWeights.Normal });
            }
            else FootLeft.Inlines.Add(new Run("nothing above T5 yet") { Foreground = Dim, FontWeight = FontWeights.Normal });
            // The chest value, shown only when above zero.
            FootRight.Text = c.ChestT5 > 0 ? $"chest {c.ChestT5:0.#}" : "";
        }
        else LevelFooter(s, compact);

        // The note: the run against its own usual when there is one, else the warming-up
        // text, else what looks slower than usual.
        if (boost is not null) RunNote(boost, pace!.Place, c, s.Level, compact);
        else if (fresh) Note.Text = compact ? "" : pace?.Samples >= 2 ? "Rates settle after a few minutes." : "No crawls here at this level yet: this one sets your usual.";
        else if (pace.Verdict is "ok" or "slow")
        {
            // Reached only with a pace, since a missing pace makes the crawl fresh. Flags are
            // added only for what is below 85% of usual.
            var flags = new List<string>();
            // With a usual of 2.0 kills a minute, 1.6 is below 1.7 and is flagged.
            if (pace.UsualKillsPerMinute is > 0 && c.KillsPerMinute < pace.UsualKillsPerMinute * 0.85) flags.Add("fewer kills");
            if (!farming && pace.UsualPercentPerKill is > 0 && xpPerKill < pace.UsualPercentPerKill * 0.85)
                flags.Add("smaller ones: mobs may be conning low");
            // Idle time is flagged from three minutes on.
            if (c.IdleMinutes >= 3) flags.Add($"{c.IdleMinutes:0} min idle");
            Note.Text = flags.Count > 0 ? string.Join(", ", flags) : compact ? "" : "slower than your usual here";
            Note.Foreground = WarnText;
        }
        else if (!compact) Note.Text = $"tick = your usual here, from {pace.Samples} crawls";
    }

    /// <summary>Finished, walking to the next zone: the summary of the crawl, how it compared
    /// with your usual, then where to go next.</summary>
    private void DrawDone(LiveSnapshot s, NextStep next, bool farming, bool compact)
    {
        // Update calls this only when Next.Last is set.
        var done = next.Last!;
        // No pace comparison while farming, so the pace lines and the kill split are skipped.
        var pace = farming ? null : next.LastPace;

        // The header is built from runs: a green check, then the zone.
        HeadZone.Inlines.Clear();
        HeadZone.Inlines.Add(new Run("✓ ") { Foreground = GoodText });
        HeadZone.Inlines.Add(new Run(Zone(done.BaseZone, done.Difficulty) + " done"));
        // Farming shows the T5 value; levelling shows the levels gained, with active minutes when
        // there is a pace.
        Right(farming ? (done.T5.ToString("0.#") + " T5-eq", Gold)
            : ("+" + done.LevelsGained.ToString("0.00") + " levels" + (pace is null ? "" : $" · {done.ActiveMinutes:0} min"), Text));
        // The starting level, when known, is added to several lines below.
        var start = done.LevelStart is int l ? $" at {l}" : "";

        if (!compact)
        {
            var totalRate = farming ? done.T5PerHour : done.LevelsPerHour;
            // The split needs kills and levels, or the per-kill figure would divide by zero or
            // show nothing.
            if (pace is not null && done.Kills > 0 && done.LevelsGained > 0)
            {
                // Levels per hour split into kill speed and XP per kill.
                var xpPerKill = done.LevelsGained * 100 / done.Kills;
                // XP per kill as a percent of a level: 0.5 levels over 50 kills is 1.00% a kill.
                Rows.Children.Add(Line($"{totalRate:0.0} levels/h = {done.KillsPerMinute:0.0} kills/min × {xpPerKill:0.00}% a kill", Text, 12.5));
                if (done.RewardLevels > 0) Rows.Children.Add(Line("XP per kill here includes the crawl's completion XP", Dim, 10.5));
            }
            else
            {
                // Without a pace the tick is the last usual; with a pace but no kills or levels
                // there is no tick. Never drawn as fresh.
                Row(farming ? "T5-eq/h" : "Levels/h", totalRate, pace is null ? next.LastUsual : null, farming ? "0" : "0.0", false, farming ? Gold : null);
            }

            if (pace is not null)
            {
                // Slow and fast give a percent from KillSpeed; on pace can add the XP-per-kill
                // reading; anything else gives the runs so far and other players' rates when there
                // are some.
                var (line, brush) = pace.Verdict switch
                {
                    "slow" => ($"{(1 - pace.KillSpeed!.Value) * 100:0}% slow: {Rate(done.KillsPerMinute)} kills a minute, your usual {Rate(pace.UsualKillsPerMinute)}", WarnText),
                    "fast" => ($"{(pace.KillSpeed!.Value - 1) * 100:0}% fast: {Rate(done.KillsPerMinute)} kills a minute, your usual {Rate(pace.UsualKillsPerMinute)}", GoodText),
                    "pace" => ("On pace" + (pace.Xp switch { "normal" => $" · XP per kill normal here{start}", "low" => $" · XP per kill low for here{start}", _ => "" }), GoodText),
                    _ => ($"No usual here yet: {pace.Runs} run{(pace.Runs == 1 ? "" : "s")} near{start}" + (pace.Others is { } o ? $" · players here {o.KillsPerMinute.ToString("0.0", CI)} kills a minute, {o.LevelsPerHour.ToString("0.0", CI)} levels/h" : ""), Dim),
                };
                Rows.Children.Add(Line(line, brush));

                // A slower or fading place names the better one and its levels per hour.
                if (next.LastPlace is { } slow)
                    Rows.Children.Add(Line($"{(slow.Kind == "fading" ? "Fading" : "Slower place")}: {slow.Better} gives {slow.BetterLevelsPerHour.ToString("0.0", CI)} levels/h{start}", Amber));
            }
            else if (next.Place is { } rank && next.Of is { } tried)
                Rows.Children.Add(new TextBlock
                {
                    Text = $"#{rank} of your {tried} {Zone(done.BaseZone, done.Difficulty)} crawls" + (farming ? "" : " at this level"),
                    FontSize = 11, Foreground = Dim, Margin = new Thickness(0, 2, 0, 0)
                });
        }

        // Next options are shown in every size, Compact included.
        if (next.Options.Count > 0)
        {
            // The rare goal always scores above T5 per hour and the motes goal T5-eq per hour;
            // otherwise farming scores T5-eq and levelling scores levels.
            var (unit, fmt) = _settings.Goal switch { "rare" => ("above T5/h", "0.0"), "motes" => ("T5-eq/h", "0"), _ => farming ? ("T5-eq/h", "0") : ("Lv/h", "0.0") };
            // The XP note applies only to the levels unit, with a pace whose multiplier is above
            // 1.
            var boostNote = farming || unit != "Lv/h" || pace is not { XpMultiplier: > 1.001 } ? ""
                : $" at your +{(pace.XpMultiplier - 1) * 100:0}% XP to level";
            Rows.Children.Add(new TextBlock
            {
                Text = "NEXT · " + unit + boostNote,
                FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Muted,
                Margin = new Thickness(0, compact ? 4 : 7, 0, 1)
            });
            // Each option scored in the chosen unit; the bar is its share of the best one.
            double Score(NextOption o) => unit switch { "above T5/h" => o.HighTierPerHour, "T5-eq/h" => o.T5PerHour, _ => o.LevelsPerHour };
            // The best score among all options, including those not shown, scales the bars.
            var top = next.Options.Max(Score);
            // marked++ == 0 is true only for the first row, and by the later marked == 1 it has
            // reached 1, so only the first row gets Text and a Gold bar.
            var marked = 0;
            foreach (var o in next.Options.Take(compact ? 1 : 3))
            {
                var score = Score(o);
                // A level-bound option reads "Label 12+"; otherwise a repeat of the same place
                // gets " again".
                var label = o.FromLevel is { } r ? $"{o.Label} {r}+" : o.Label + (o.Again ? " again" : "");
                // The best option fills 0.8 of the bar: scores 6 against a top of 8 give 0.6. NaN
                // means no tick.
                AddRow(label, score.ToString(fmt, CI),
                    marked++ == 0 ? Text : Muted, top > 0 ? score / top * 0.8 : 0, double.NaN,
                    marked == 1 ? Gold : GoldSoft, 128);
            }
            var name = Zone(done.BaseZone, done.Difficulty);
            // Only when not compact, with a levelling pace and no slower-place finding.
            if (!compact && pace is not null && next.LastPlace is null)
            {
                var first = next.Options[0];
                // Explains why a faster-looking option raised no Fading: it is a different,
                // level-free place with a higher levels-per-hour figure.
                if (first.Label != name && first.FromLevel is null && first.LevelsPerHour > done.LevelsPerHour)
                    Rows.Children.Add(Line($"{first.Label} isn't clearly faster than {name}{start} (within a run's normal swing), so no Fading.", Dim));
            }
        }
        // No level footer while farming or before the level is known.
        if (farming || s.Level == null) { Footer.Visibility = Visibility.Collapsed; return; }
        LevelFooter(s, compact);
    }

    /// <summary>The level footer: the level, the bar to the next one, and the time to the
    /// next ding and to the cap.</summary>
    private void LevelFooter(LiveSnapshot s, bool compact)
    {
        FootLeft.Inlines.Clear();
        // A dash while the level is unknown.
        FootLeft.Inlines.Add(new Run(s.Level?.ToString() ?? "—"));
        var pct = s.LevelPercent ?? 0;
        // The bar takes a fraction, so percent is divided by 100; NaN means no tick.
        FootBar.Set(pct / 100, double.NaN, Gold);
        var hint = new List<string>();
        // Time to the next level shows only under 600 minutes; the hint about the percent shows
        // only when there is no percent.
        if (s.NextLevelMinutes is { } min and < 600) hint.Add($"next {min:0}m");
        else if (s.LevelPercent is null) hint.Add("% after the next ding");
        // Hours to the cap, left out in Compact.
        if (!compact && s.Journey is { EtaHours: { } eta }) hint.Add($"≈{eta:0.0} h to {s.Journey.Cap}");
        FootRight.Text = string.Join(" · ", hint);
    }

    /// <summary>Detailed only: the session and the last crawls.</summary>
    private void DrawDetailed(LiveSnapshot s, bool farming)
    {
        var sess = s.Session;
        if (sess.Visits > 0)
        {
            // Plural from two crawls on; the zone is upper-cased, and an empty string stands in
            // when it is missing.
            SesTitle.Text = $"SESSION · {sess.Visits} CRAWL{(sess.Visits > 1 ? "S" : "")} · {Zone(sess.Zone ?? "", sess.Difficulty).ToUpperInvariant()}";
            // Early sessions show running totals and when the rate starts; later ones show the
            // rate in crawls and the rate including resets.
            SesLine.Text = sess.Early
                ? (farming ? $"{sess.T5:0.#} T5-eq so far" : $"{sess.Kills} kills so far") + $" · the rate starts at {sess.RateFromMinutes:0} min in crawls"
                : farming ? $"{sess.T5PerHourCrawl:0} T5-eq/h in crawls · {sess.T5PerHourWall:0} with resets · {sess.T5:0.#} total"
                : $"{sess.LevelsPerHourCrawl:0.0} levels/h in crawls · {sess.LevelsPerHourWall:0.0} with resets · {sess.Kills} kills";
        }
        else { SesTitle.Text = "SESSION"; SesLine.Text = "No crawls yet."; }
        // At most the first four drops, with a count when stacked.
        var above = s.SessionHighTier.Take(4).Select(d => (d.Kind == LootKind.Fragment ? "Fragment of " : "") + d.Tier + (d.Count > 1 ? $" ×{d.Count}" : "")).ToList();
        HighLine.Text = above.Count > 0 ? "★ above T5: " + string.Join(", ", above) : "";
        HighLine.Visibility = above.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        RecentRows.Children.Clear();
        var recent = s.Recent.Take(5).ToList();
        // The largest value scales the bars; zero with no crawls, and then the bars are empty.
        var max = recent.Count > 0 ? recent.Max(v => farming ? v.T5PerHour : v.LevelsPerHour) : 0;
        foreach (var v in recent)
        {
            var value = farming ? v.T5PerHour : v.LevelsPerHour;
            // The start time and zone label the row, in a wider label column and a smaller font
            // than the main rows.
            RecentRows.Children.Add(MakeRow($"{v.Start:HH:mm} {Zone(v.BaseZone, v.Difficulty)}", value.ToString(farming ? "0" : "0.0", CI),
                Muted, max > 0 ? value / max * 0.8 : 0, double.NaN, Neutral, 140, 11.5));
        }
        // A placeholder when there are no finished crawls.
        if (recent.Count == 0) RecentRows.Children.Add(new TextBlock { Text = "Finished crawls appear here.", FontSize = 11.5, Foreground = Dim });
    }

    /// <summary>The note in a crawl with your run against its own usual: slow kills, low XP
    /// per kill, no usual yet, or a better place to be.</summary>
    private void RunNote(RunPace r, PlaceCheck? place, VisitStats c, int? level, bool compact)
    {
        // The level is added to several notes below when known.
        var at = level is int l ? $" at {l}" : "";
        // Early returns at once and shows nothing more.
        if (r.Verdict == "early") { Note.Text = compact ? "" : "Rates settle after a few minutes."; return; }
        // Built up front because several branches below use it.
        string? slower = place is null ? null : $"{(place.Kind == "fading" ? "Fading" : "Slower place")}: {place.Better} gives {place.BetterLevelsPerHour.ToString("0.0", CI)} levels/h{at}, here {place.LevelsPerHour.ToString("0.0", CI)}.";
        // The slow note says whether XP per kill is low too or normal, which points to mobs or to
        // killing speed.
        if (r.Verdict == "slow")
        {
            Note.Text = $"Slow kills: {c.KillsPerMinute.ToString("0.0", CI)} a minute, your usual here is {r.UsualKillsPerMinute.Value.ToString("0.0", CI)}."
                + (r.Xp switch { "low" => " XP per kill is low too: mobs may be conning low.", "normal" => " XP per kill is normal, so it's the killing.", _ => "" });
            Note.Foreground = WarnText;
        }
        else if (r.Xp == "low")
        {
            // Kills at pace but less XP each: mobs conning low, or a group splitting it.
            Note.Text = "Less XP per kill than this place gives" + at + ": mobs may be conning low, or a group is splitting it.";
            Note.Foreground = WarnText;
        }
        else if (r.Verdict == "none" && !compact)
        {
            // The no-usual note is built from runs in two colours, so earlier inlines are cleared.
            Note.Inlines.Clear();
            // "Three make one." shows only when there are neither other players' figures nor a
            // slower place.
            Note.Inlines.Add(new Run($"No usual here yet: {r.Runs} run{(r.Runs == 1 ? "" : "s")} near{at}. "
                + (r.Others is { } o ? $"Players here: {o.KillsPerMinute.ToString("0.0", CI)} kills a minute, " +
                    $"{o.LevelsPerHour.ToString("0.0", CI)} levels/h ({o.Players} players)." : slower is null ? "Three make one." : ""))
                { Foreground = Dim });
            // The space separates it from the others sentence when there is one.
            if (slower is not null) Note.Inlines.Add(new Run((r.Others is not null ? " " : "") + slower) { Foreground = Amber });
        }
        else if (slower is not null) { Note.Text = slower; Note.Foreground = Amber; }
        else if (compact) Note.Text = "";
        else Note.Text = c.Difficulty is not null && !c.Completed && r.ExpectedLevelsPerHour is { } e && c.LevelsPerHour < e
            ? "Completion XP lands at the end of the crawl."
            : $"tick = your usual here{at}, from {r.Runs} runs";
    }

    // The shared row: a label, a bar with the usual as its tick, and the number. The bar runs
    // to 1.25 times the larger of the two. It turns green within the band of the usual, amber
    // down to 0.85 less the band, red below that, where the number turns red too unless it has
    // a colour of its own.
    private void Row(string label, double now, double? usual, string format, bool early, Brush? valueBrush = null, double band = 0.1, bool dashed = false)
    {
        // Scale is 1.25 times the larger value: now 1.2 and usual 1.6 give 2.0, a fill of 0.6 and
        // a tick at 0.8.
        var scale = Math.Max(now, usual ?? now) * 1.25;
        // A zero scale gives an empty bar instead of a division by zero.
        var fill = scale > 0 ? now / scale : 0;
        // NaN means no tick is drawn.
        var tick = usual is > 0 && scale > 0 ? usual.Value / scale : double.NaN;
        var bar = Neutral; var vb = valueBrush ?? Text;
        // Early rows and rows with no usual stay neutral.
        if (!early && usual is > 0)
        {
            var ratio = now / usual.Value;
            // With the default band of 0.1: 0.9 of usual or more is green, 0.75 or more is amber,
            // and below that is red.
            bar = ratio >= 1 - band ? Good : ratio >= 0.85 - band ? Amber : Warn;
            if (ratio < 0.85 - band && valueBrush is null) vb = Warn;
        }
        // Main rows use a 74-wide label column.
        AddRow(label, now.ToString(format, CI), vb, fill, tick, bar, 74, dashed: dashed);
    }

    /// <summary>
    /// Main rows use a 12.5 font; the detailed rows pass their own size to MakeRow.
    /// </summary>
    private void AddRow(string label, string value, Brush valueBrush, double fill, double tick, Brush bar, double labelWidth, bool dashed = false) =>
        Rows.Children.Add(MakeRow(label, value, valueBrush, fill, tick, bar, labelWidth, 12.5, dashed));

    private static Grid MakeRow(string label, string value, Brush valueBrush, double fill, double tick, Brush bar, double labelWidth, double size, bool dashed = false)
    {
        // A fixed height keeps the rows aligned.
        var g = new Grid { Height = 22 };
        // Columns: a fixed label width, the bar taking what is left, and 48 for the number.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        var name = new TextBlock { Text = label, Foreground = Muted, FontSize = size, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // The right margin separates the bar from the number.
        var meter = new MeterBar { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Dashed = dashed };
        meter.Set(fill, tick, bar);
        var num = new TextBlock { Text = value, Foreground = valueBrush, FontSize = size, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // The label stays in column 0, the default.
        Grid.SetColumn(meter, 1);
        Grid.SetColumn(num, 2);
        g.Children.Add(name);
        g.Children.Add(meter);
        g.Children.Add(num);
        return g;
    }

    private void Right(params (string text, Brush brush)[] parts)
    {
        HeadRight.Inlines.Clear();
        // Empty parts are skipped, so no separator is left dangling.
        foreach (var (text, brush) in parts.Where(p => p.text.Length > 0))
        {
            // The separator goes only between two parts.
            if (HeadRight.Inlines.Count > 0) HeadRight.Inlines.Add(new Run(" · ") { Foreground = Dim });
            HeadRight.Inlines.Add(new Run(text) { Foreground = brush });
        }
    }

    /// <summary>Waiting: the log's clock, or since when it has been quiet, so the strip shows
    /// that it is watching.</summary>
    private static string LogStatus(LiveSnapshot s) => s.LogTime is { } t
        ? (s.LogQuiet ? $"log quiet since {t:HH:mm}" : $"● {t:HH:mm}")
        : "waiting for the log";

    /// <summary>The zone without a leading 'The ', with the difficulty when it is known.</summary>
    private static string Zone(string baseZone, int? d) => LevelingSegment.PlaceName(baseZone, d);

    private static string Dur(double minutes)
    {
        // Negative minutes show as 0:00.
        var t = TimeSpan.FromMinutes(Math.Max(0, minutes));
        // 75.5 minutes shows as 1:15:30; 42.25 minutes shows as 42:15.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    private static Brush Frozen(string hex)
    {
        // The cast assumes a colour string, which BrushConverter turns into a SolidColorBrush.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // A frozen brush is read-only and can be shared by every element.
        brush.Freeze();
        return brush;
    }

    /// <summary>One metric: a name, where it is now, where it usually is, its number format,
    /// its own colour and its band.</summary>
    private sealed record Metric(string Label, double Now, double? Usual, string Format, Brush? Value, double Band = 0.1);
}
