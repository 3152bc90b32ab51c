/*
 * Puts the app's tray icon and its context menu in the notification area, and turns every menu
 * click into a call on App. Click handlers change state through App and then call Refresh, which
 * reads all state back from App into check marks, labels and the tooltip. Because Refresh also
 * runs whenever the menu opens or the icon is double-clicked, the menu never holds state of its
 * own. It only mirrors App's settings and status.
 */
using System.Drawing;
using System.IO;
using System.Windows;

namespace BelleTia.App;

using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

/// <summary>The tray icon. Lives outside the overlay so it exists regardless of where
/// any window is placed, while the overlay is itself a normal window the game can
/// cover with a fullscreen window.</summary>
sealed class TrayIcon : IDisposable
{
    readonly App _app;
    readonly WinForms.NotifyIcon _icon;
    readonly WinForms.ToolStripMenuItem _overlays, _onlyGame, _lockAll, _arrange, _sound, _restart, _check;
    readonly WinForms.ToolStripSeparator _restartSep;
    /// <summary>
    /// Pairs each overlay menu item with its overlay id, so Refresh can set each check mark from
    /// that overlay's visibility.
    /// </summary>
    readonly List<(WinForms.ToolStripMenuItem Item, string Id)> _overlayItems = [];
    /// <summary>
    /// Pairs each fragment-value item with its factor. A null factor marks the recommended choice
    /// rather than a fixed number.
    /// </summary>
    readonly List<(WinForms.ToolStripMenuItem Item, double? Value)> _frag = [];

    public TrayIcon(App app)
    {
        _app = app;
        var menu = new WinForms.ContextMenuStrip();
        // Stays hidden until Refresh finds a pending update, and then shows together with its
        // separator.
        _restart = new WinForms.ToolStripMenuItem("Restart to update", null, (_, _) => _app.RestartToUpdate())
        { Visible = false };
        _restart.Font = new Font(menu.Font, System.Drawing.FontStyle.Bold);
        _restartSep = new WinForms.ToolStripSeparator { Visible = false };
        menu.Items.Add(_restart);
        menu.Items.Add(_restartSep);
        menu.Items.Add("Open BelleTia", null, (_, _) => _app.OpenMain(false)).Font =
            new Font(menu.Font, System.Drawing.FontStyle.Bold);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        _overlays = new WinForms.ToolStripMenuItem("Overlays");
        foreach (var kind in OverlayKinds.All)
        {
            // The handler captures the id string itself, so each item toggles its own overlay.
            var id = kind.Id;
            var item = new WinForms.ToolStripMenuItem(kind.Name, null,
                (_, _) => { _app.SetOverlayVisible(id, !_app.OverlayPrefs(id).Visible); Refresh(); })
            { ToolTipText = kind.About };
            _overlayItems.Add((item, id));
            _overlays.DropDownItems.Add(item);
        }
        _overlays.DropDownItems.Add(new WinForms.ToolStripSeparator());
        _lockAll = new WinForms.ToolStripMenuItem("Lock overlays (clicks pass through to the game)", null,
            (_, _) => { _app.SetAllOverlaysLocked(!_app.AllOverlaysLocked); Refresh(); });
        _onlyGame = new WinForms.ToolStripMenuItem("Only while EverQuest Legends is running", null,
            (_, _) => { _app.ToggleOnlyWithGame(); Refresh(); });
        _arrange = new WinForms.ToolStripMenuItem("Arrange overlays…", null,
            (_, _) => { _app.SetArranging(!_app.Arranging); Refresh(); });
        _overlays.DropDownItems.Add(_lockAll);
        _overlays.DropDownItems.Add(_onlyGame);
        _overlays.DropDownItems.Add(_arrange);
        menu.Items.Add(_overlays);
        _sound = new WinForms.ToolStripMenuItem("Sound on drops above T5", null,
            (_, _) => { _app.ToggleSound(); Refresh(); });
        menu.Items.Add(_sound);
        menu.Items.Add("Send feedback or vote on what's next…", null, (_, _) => _app.OpenFeedback());
        var fragItem = new WinForms.ToolStripMenuItem("Fragment value");
        var choices = new List<(string Label, double? Factor)>
        {
            ($"Not sure: recommended  ({BelleTia.Engine.Model.Potential.RecommendedFragmentValue:0.##}× today)", null)
        };
        // Choices of +7 and above drop trailing zeros, while lower ones always show one decimal. A
        // factor of 2 reads "2×" in the first case and "2.0×" in the second.
        foreach (var (upTo, factor) in BelleTia.Engine.Model.Potential.FragmentValueChoices)
            choices.Add((upTo >= 7
                    ? $"Mote-fed gear to +{upTo}  ({factor:0.##}×)"
                    : $"Mote-fed gear to +{upTo} or lower, or spells only  ({factor:0.0}×)",
                factor));
        foreach (var (label, factor) in choices)
        {
            var item = new WinForms.ToolStripMenuItem(label, null,
                (_, _) => { _app.SetFragmentValue(factor); Refresh(); });
            _frag.Add((item, factor));
            fragItem.DropDownItems.Add(item);
        }
        menu.Items.Add(fragItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Change character / re-import history…", null, (_, _) => _app.ChangeCharacter());
        _check = new WinForms.ToolStripMenuItem("Check for updates", null, (_, _) => _app.CheckForUpdates());
        menu.Items.Add(_check);
        menu.Items.Add("Open data folder", null, (_, _) => _app.OpenDataFolder());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => _app.Quit());

        var ico = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/pathfinder.ico"))!.Stream;
        _icon = new WinForms.NotifyIcon
        {
            Icon = new Drawing.Icon(ico, new Drawing.Size(16, 16)),
            Text = "BelleTia",
            ContextMenuStrip = menu,
            Visible = true
        };
        // A left double-click locks or unlocks the overlays without opening the menu.
        _icon.DoubleClick += (_, _) => { _app.ToggleOverlaysLocked(); Refresh(); };
        // Always refresh when the menu opens, so the check marks are never stale.
        menu.Opening += (_, _) => Refresh();
    }

    public void Refresh()
    {
        foreach (var (item, id) in _overlayItems) item.Checked = _app.OverlayPrefs(id).Visible;
        _lockAll.Checked = _app.AllOverlaysLocked;
        // Locking is greyed out while the overlays are being arranged.
        _lockAll.Enabled = !_app.Arranging;
        _onlyGame.Checked = _app.OverlaysOnlyWithGame;
        _arrange.Text = _app.Arranging ? "Done arranging" : "Arrange overlays…";
        // Builds a new Font only when the boldness has to change, rather than on every refresh.
        if (_arrange.Font.Bold != _app.Arranging) _arrange.Font = new Font(_arrange.Font, _app.Arranging ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
        // The log-off warning takes priority over the tracking and waiting messages.
        _icon.Text = _app.LogOff
            ? "BelleTia · log is off: type /log on"
            : _app.GameRunning ? "BelleTia · tracking" : "BelleTia · waiting for EverQuest Legends";
        _sound.Checked = _app.Settings.SoundOnHighTier;
        foreach (var (item, f) in _frag)
            item.Checked = f is null ? _app.Settings.FragmentValueRecommended
                : !_app.Settings.FragmentValueRecommended && Math.Abs(f.Value - _app.Settings.FragmentValue) < 0.001;
        var pending = _app.PendingUpdate;
        // The separator shares the item's visibility, so no stray divider is left when there is no
        // update.
        _restart.Visible = _restartSep.Visible = pending is not null;
        // When nothing is pending, the text ends after "to", but the item is hidden anyway.
        _restart.Text = "Restart to update to " + pending;
        _check.Text = _app.AppVersion is { } v ? "Check for updates (you have " + v + ")" : "Check for updates";
    }

    /// <summary>A system notification, the only way the handful of useful events reach
    /// someone who parked the overlay under something.</summary>
    public void Notify(string title, string text) => _icon.ShowBalloonTip(6000, title, text, WinForms.ToolTipIcon.Info);

    public void Dispose()
    {
        // Hiding the icon before disposing it takes it out of the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
