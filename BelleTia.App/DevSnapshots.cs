/*
 * Renders the app's windows and web pages to PNG files instead of showing them, for two
 * command-line entry points. Run opens the tracking database, imports history when needed and
 * builds one live snapshot. It feeds that snapshot to overlay windows in several sizes, draws the
 * tray icon, splash and title bar as detached WPF visuals, then writes a preview copy of the web
 * UI into the output folder and drives it state by state in an off-screen WebView2. RunMeter
 * imports fights, looks back to a frame at a given time and renders the meter window for a fixed
 * list of queries. Render, RenderElement and RenderSplash lay out a visual without a window and
 * encode it at a larger pixel size; CaptureWeb blocks the caller in a nested dispatcher frame
 * until its async script driver ends.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Combat;
using BelleTia.Engine.IO;
using BelleTia.Engine.Live;
using BelleTia.Engine.Pages;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Upgrades;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Path = System.IO.Path;

namespace BelleTia.App;

/// <summary>
/// Renders the live surfaces to PNG instead of opening them:
/// <c>--snapshot &lt;dir&gt; [db]</c> the overlay formats, the tray icon,
/// the splash, the title bar, and the pages and welcome flow in WebView2
/// (rendered elements scaled 2x, 192 DPI); <c>--meter &lt;dir&gt;
/// &lt;fightsDb&gt; &lt;time&gt;</c> the DPS meter's views, each on the
/// frame the meter looks back to at that time.
/// </summary>
internal static class DevSnapshots
{
    // One discovery, through the same precedence the app uses.
    private static string LogsDir => Environment.GetEnvironmentVariable("BELLETIA_LOGS") is { Length: > 0 } logsDir
        ? logsDir : LogDiscovery.FindLogsDir();

    /// <summary>
    /// Renders the overlay, tray icon, splash and title bar, then loads the
    /// app's index.html and welcome.html in WebView2 with the service's real
    /// data and captures every page and state.
    /// </summary>
    public static void Run(string[] args)
    {
        // args[0] is the switch itself, so at least two arguments are required: args[1] is the
        // output folder, created here if missing.
        var dir = args[1];
        // An optional third argument points at another database file; without it the app's usual
        // database path is opened.
        var custom = args.Length > 2 ? args[2] : null;
        Directory.CreateDirectory(dir);
        // The App's resources, without its startup.
        var app = new RenderOnlyApp();
        app.InitializeComponent();    // the page styles, incl. Wordmark
        // One settings object is shared by every overlay window in the loop below, which rewrites
        // its size option before building each window.
        var settings = new AppSettings();
        var opts = new TrackerOptions();
        using (var db = new PathfinderStore(custom ?? AppSettings.DatabasePath))
        {
            // Takes the first character found in the logs folder; an empty result throws here,
            // before any file is written.
            var logs = LogDiscovery.FindCharacters(LogsDir)[0];
            // The service reads and writes through db, so it must be disposed before the using
            // block closes the store, which the finally below ensures.
            var svc = new TrackerService(db, logs, opts);
            try
            {
                // Imports synchronously when the store needs a rebuild or has no history yet, with
                // no progress callback and no cancellation, because every later step reads that
                // history.
                if (svc.NeedsRebuild || !svc.HasHistory)
                    svc.ImportHistoryAsync(null, default).GetAwaiter().GetResult();
                // Gives the service up to 30 seconds to load game data before the snapshot and
                // page data are built from it.
                svc.WaitForGameData(TimeSpan.FromSeconds(30));
                // The community file, when this machine can reach it.
                try
                {
                    using var http = new System.Net.Http.HttpClient();
                    svc.Community = Engine.Community.CommunityData.Parse(
                        http.GetStringAsync("https://updates.levelroute.example/community/v1.json")
                            .GetAwaiter().GetResult());
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine("community file: " + error.Message);
                }
                // Built once and reused by the "now" and "logoff" overlay entries; the preview
                // entries ask the service for their own snapshots.
                var snap = svc.BuildSnapshot();

                // The overlay in each size: now, the previews as if current,
                // and logged off.
                var demos = new (string Name, string Size, LiveSnapshot Snap)[]
                {
                    ("now-compact", "Compact", snap),
                    ("now-detailed", "Detailed", snap),
                    ("leveling-compact", "Compact", svc.PreviewAsCurrent(false)),
                    ("leveling-standard", "Standard", svc.PreviewAsCurrent(false)),
                    ("farming-standard", "Standard", svc.PreviewAsCurrent(true)),
                    ("leveling-at", "Standard", svc.PreviewAsCurrent(false,
                        DateTime.TryParse(Environment.GetEnvironmentVariable(
                            "BELLETIA_PREVIEW_BEFORE"), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var previewBefore)
                            ? previewBefore : null)),
                    ("logoff-compact", "Compact", snap),
                    ("logoff-standard", "Standard", snap),
                };
                // "leveling-at" takes BELLETIA_PREVIEW_BEFORE parsed with the invariant culture;
                // when that variable is unset or unparseable the preview gets null instead of a
                // time. Each entry renders into overlay-{name}.png.
                foreach (var (name, size, view) in demos)
                {
                    // The size is written into the shared settings before the window is built from
                    // them, so each window sees its own entry's size.
                    settings.Overlay(OverlayKinds.Crawl).Options["size"] = size;
                    // LogOff is true only for the two names starting with "logoff", which reuse
                    // the live snapshot but render the logged-off state.
                    var window = new OverlayWindow(settings) { LogOff = name.StartsWith("logoff") };
                    window.Update(view);
                    // Two drop popups stacked on the detailed overlay.
                    if (name == "now-detailed")
                    {
                        // Both drops use the same display value and fixed tiers; only their tiers
                        // differ, so the two stacked popups can be told apart in the image.
                        window.ShowDrop(new HighTierDrop { Kind = Engine.Model.LootKind.Mote,
                            Tier = Engine.Model.MoteTier.Greater, Count = 1, Source = "Reward Chest",
                            Time = DateTime.Now }, 1.6);
                        window.ShowDrop(new HighTierDrop { Kind = Engine.Model.LootKind.Mote,
                            Tier = Engine.Model.MoteTier.Infinite, Count = 1, Source = "Reward Chest",
                            Time = DateTime.Now }, 1.6);
                    }
                    // One coin drop on the compact one.
                    if (name == "now-compact")
                        window.ShowDrop(new HighTierDrop { Kind = Engine.Model.LootKind.Fragment,
                            Tier = Engine.Model.MoteTier.Infinite, Count = 1, Source = "Reward Chest",
                            Time = DateTime.Now }, 1.6);
                    // A non-null backdrop makes Render pad the content by 16 units on that colour,
                    // so the overlay's edges show against it.
                    Render(window, Path.Combine(dir, $"overlay-{name}.png"), "#3A4048");
                }

                // The tray icon at its 16x16 size.
                using (var stream = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/pathfinder.ico")).Stream)
                using (var icon = new System.Drawing.Icon(stream, new System.Drawing.Size(16, 16)))
                using (var bitmap = icon.ToBitmap())
                    bitmap.Save(Path.Combine(dir, "tray16.png"), System.Drawing.Imaging.ImageFormat.Png);

                // The splash screen.
                RenderSplash(Path.Combine(dir, "splash.png"));

                // The main window's title bar, filled in as if tracking with
                // an update ready, rendered on its own.
                var shell = new MainWindow(app);
                // The title-bar fields are filled directly from the character, the snapshot and
                // fixed text, so the shot does not depend on the window's own tracking state.
                shell.WhoText.Text = logs.Name;
                // Capitalizes only the first character of the server name, so "oggok" becomes
                // "Oggok"; it needs a server name of at least one character.
                shell.ServerText.Text = " · " + char.ToUpperInvariant(logs.Server[0]) + logs.Server[1..];
                shell.WhoChip.Visibility = Visibility.Visible;
                shell.WhoChipText.Text = $"{snap.Level} · {snap.Trio} · {snap.Race}";
                shell.StatusDot.Fill = shell.StatusText.Foreground =
                    new SolidColorBrush(Color.FromRgb(0x8F, 0xD1, 0x8F));
                shell.StatusText.Text = "Tracking · EverQuest is running";
                shell.UpdateBtn.Visibility = Visibility.Visible;
                shell.UpdateText.Text = "Update 0.4.1 ready · Restart";
                // Walks the window's tree by shape: its content must be a Border holding a Grid
                // whose first child is the caption Border, or these casts throw.
                var root = (Grid)((Border)shell.Content).Child;
                var titlebar = (Border)root.Children[0];   // the caption, for its own shot
                // The caption is removed from its Grid first because a WPF element can have only
                // one logical parent, and RenderElement places it inside a new Border.
                root.Children.Remove(titlebar);
                // Fixed at 1280 wide; its height comes from measuring with unlimited height.
                RenderElement(titlebar, 1280, Path.Combine(dir, "titlebar.png"));
                // The "all" preset rebuilt by the service is the plan shown as the page's campaign
                // and the source of the swap options.
                var bundled = svc.RebuildCampaign(Campaign.Preset("all"));
                // A fresh preset whose loadouts are copies of all but the last of the bundled
                // plan's, so with five loadouts it keeps four; copying keeps the bundled plan's
                // loadout objects out of the shorter plan.
                var fewer = Campaign.Preset("all");
                fewer.Loadouts = [.. bundled.Loadouts.Take(bundled.Loadouts.Count - 1)
                    .Select(l => l.Copy())];
                // Becomes window.campDemo in the preview, where the page scripts read .options for
                // the swap control and .shortView for the fixes shot.
                var campJson = JsonSerializer.Serialize(new
                {
                    options = svc.CampaignOptions(bundled, 0),
                    // a plan one loadout short, for the fixes surface
                    shortView = svc.CampaignData(fewer, svc.Journeys()),
                }, PageJson.Options);

                // A separate settings object for the page data, with the tour marked finished, so
                // it does not share state with the overlay settings above.
                var pageAppSettings = new AppSettings();
                WelcomeWindow.MarkTourFinished(pageAppSettings);
                // SettingsForPage returns a record, and the with expression overrides only the
                // logs folder and the selected character on the copy it returns.
                var pageSettings = App.SettingsForPage(pageAppSettings, overlaysLocked: false, arranging: false,
                    version: "0.4.0", pendingUpdate: null, updatesEnabled: true, gameRunning: false,
                    onBetaBuild: true)
                    with { LogsDir = LogsDir, Character = logs.Key };
                // Serializing as object writes the runtime type's properties rather than the
                // declared type's; the Loot rows below are cast to object for the same reason and
                // sent as a separate "loot" message.
                var json = JsonSerializer.Serialize<object>(
                    PageData.Build(svc, snap, bundled, pageSettings), PageJson.Options);
                // The Loot page's rows, as their own message
                var lootMsg = JsonSerializer.Serialize(new { type = "loot",
                    rows = (object)svc.AllLootCompact() }, PageJson.Options);

                // A bank entered two hours ago, with motes and fragments at
                // several tiers.
                var demoBank = new MoteBank { EnteredAt = DateTime.Now.AddHours(-2), Vtps = 2 };
                // Motes and Fragments are indexed by tier; the bank was entered two hours ago, and
                // that time also selects which bank events the Upgrade page receives.
                demoBank.Motes[5] = 429;
                demoBank.Motes[6] = 4;
                demoBank.Motes[8] = 2;
                demoBank.Fragments[5] = 40;
                demoBank.Fragments[6] = 6;
                demoBank.Fragments[7] = 2;
                demoBank.Fragments[8] = 2;
                demoBank.Fragments[9] = 1;
                demoBank.Fragments[10] = 1;
                // The Upgrade page's two requests: a single item, and one with copies
                var upReq = new { target = "gear", tier = 5, source = 0, have = 10, seen = 0 };
                var upCopies = new { target = "gear", tier = 5, source = 12, have = 9,
                    seen = 1, copies = new object[]
                    {
                        new { tier = 5, seen = 0 },
                        new { tier = 3, seen = 0 }
                    } };
                // Every Ask answer the page shows, built by the service
                var askDemo = "{" + string.Join(",", new (string Name, AskQuery Query)[]
                {
                    ("level", new AskQuery("level", null, null, null, null, "patch", null)),
                    ("range", new AskQuery("level", 20, 30, "fast", null, "patch", null)),
                    ("motes", new AskQuery("level", 46, 50, "motes", null, "patch", null)),
                    ("farm50", new AskQuery("farm", null, null, null, 50, "patch", null)),
                    ("farm46", new AskQuery("farm", null, null, null, 46, "patch", null)),
                    ("diff", new AskQuery("diff", null, null, null, 44, "patch", null)),
                    ("dmg", new AskQuery("dmg", null, null, null, 46, "patch", null)),
                    ("pool", new AskQuery("level", 11, 34, "fast", null, "patch", null)),
                    ("open", new AskQuery("level", 11, 34, "fast", null, "patch", null, "open")),
                    ("dmg20", new AskQuery("dmg", null, null, null, 20, "patch", null)),
                    ("places", new AskQuery("places", null, null, null, null, "all", null)),
                    ("places-patch", new AskQuery("places", null, null, null, null, "patch", null)),
                    ("farm31", new AskQuery("farm", null, null, null, 31, "all", null)),
                    ("farm40", new AskQuery("farm", null, null, null, 40, "all", null)),
                }.Select(x => $"\"{x.Name}\":{ask(x.Query)}"))
                + "}";
                // askDemo is assembled by hand as one JSON object, {"level":{...},"range":{...}},
                // each name joined to the service's serialized answer; the names are inserted
                // unescaped, so they must stay plain keys and match askKeys in the capture script.
                // ask and upg are local functions, so they can be called above their declaration.
                string ask(AskQuery q) => JsonSerializer.Serialize(svc.AskPage(q), PageJson.Options);
                // EnteredAt is set above, so the null-forgiving operator holds; only bank events
                // after that time reach the Upgrade page.
                string upg(object request) => JsonSerializer.Serialize<object>(
                    UpgradePage.Build(logs, demoBank, svc.BankEventsAfter(demoBank.EnteredAt!.Value),
                        JsonSerializer.SerializeToElement(request)), PageJson.Options);
                var upgradeDemo = upg(upReq);
                var upgradeCopies = upg(upCopies);

                // The stand-in bridge goes in just before core.js, so the
                // page must still load it that way.
                const string bridgeDep = "<script src=\"js/core.js\"></script>";
                // Pages are read from the web folder next to the running executable and copied
                // into the output folder below.
                var webDir = Path.Combine(AppContext.BaseDirectory, "web");
                var indexHtml = File.ReadAllText(Path.Combine(webDir, "index.html"));
                // Contains is an exact text match, so any change to that script tag, even in
                // spacing or attribute order, stops the snapshot run here.
                if (!indexHtml.Contains(bridgeDep))
                    throw new InvalidOperationException(
                        "index.html no longer loads js/core.js the way " +
                        "the preview expects");
                // Before the real bridge reads window.chrome.webview.
                const string standIn = "<script>\n" + WindowStandIn.Script + "\n</script>\n";
                // WindowStandIn.Script is inserted directly in front of the core.js tag so it
                // executes before core.js.
                indexHtml = indexHtml.Replace(bridgeDep, standIn + bridgeDep);
                var shareMsg = MainWindow.SharePreviewMessage(
                    svc.SharePayload("0.8.0", new byte[16]));
                                // Replace acts on every "</body>"; the demo objects are spliced in
                                // as raw JSON, which is valid JavaScript literal syntax, and the
                                // page dispatches previewMessages itself only when
                                // window.chrome.webview.posted is truthy.
                                indexHtml = indexHtml.Replace("</body>",
                    $"<script>window.shareDemo = {shareMsg}; " +
                    $"window.askDemo = {askDemo}; window.upgradeDemo = {upgradeDemo}; " +
                    $"window.upgradeCopies = {upgradeCopies}; window.campDemo = {campJson}; " +
                    $"window.previewMessages = [{json}, {lootMsg}]; " +
                    // Outside WebView2 the stand-in has no host to deliver
                    // the data, so the page dispatches it itself.
                    "if (window.chrome.webview.posted) for (const m of window.previewMessages) " +
                    "window.chrome.webview.dispatchEvent(new MessageEvent(\"message\", " +
                    "{ data: m }));</script></body>");
                // preview.html sits beside the copied fonts, stylesheet, welcome page and scripts,
                // so its relative URLs resolve under the host name CaptureWeb maps to this folder.
                File.WriteAllText(Path.Combine(dir, "preview.html"), indexHtml);
                Directory.CreateDirectory(Path.Combine(dir, "fonts"));
                // Copies overwrite earlier output, so a rerun into the same folder refreshes every
                // file.
                foreach (var font in Directory.GetFiles(Path.Combine(webDir, "fonts")))
                    File.Copy(font, Path.Combine(dir, "fonts", Path.GetFileName(font)), true);
                File.Copy(Path.Combine(webDir, "welcome.html"),
                    Path.Combine(dir, "welcome.html"), true);
                File.Copy(Path.Combine(webDir, "app.css"), Path.Combine(dir, "app.css"), true);
                Directory.CreateDirectory(Path.Combine(dir, "js"));
                foreach (var file in Directory.GetFiles(Path.Combine(webDir, "js")))
                    File.Copy(file, Path.Combine(dir, "js", Path.GetFileName(file)), true);
                // Each shot callback writes main-{name}.png into the output folder; the size fixes
                // the page viewport for every main shot.
                CaptureWeb(dir, "main", 1274, 757,
                    "preview.html", async (core, shot) =>
                {
                    // Posted through the real WebView2 host; the polling below checks the globals
                    // data and lootRows, which core.js's listener is expected to set.
                    core.PostWebMessageAsJson(json);
                    core.PostWebMessageAsJson(lootMsg);
                    // Wait up to five seconds for both messages to land.
                    var arrived = false;
                    // Fifty polls with 100 ms pauses give about five seconds, plus the time each
                    // script call takes.
                    for (var i = 0; i < 50; i++)
                    {
                        // ExecuteScriptAsync returns the result as JSON text, so a true boolean
                        // comes back as the string "true".
                        arrived = await core.ExecuteScriptAsync(
                            "(typeof data !== 'undefined' && data != null) && " +
                            "(typeof lootRows !== 'undefined' && lootRows != null)") == "true";
                        if (arrived) break;
                        await Task.Delay(100);
                    }
                    // The capture carries on without the data; the note pushed into
                    // window.__errors ends up in main-js-errors.txt. When data exists only the
                    // Loot rows are missing, otherwise the page data is reported, even if both are
                    // absent. Serialize turns the note into a quoted, escaped JavaScript string.
                    if (!arrived)
                    {
                        // Record which of the two is missing among the page's errors.
                        var leftIt = await core.ExecuteScriptAsync(
                            "(typeof data !== 'undefined' && data != null)") == "true"
                            ? "Loot's rows never arrived"
                            : "the page data never arrived";
                        await core.ExecuteScriptAsync("(window.__errors = window.__errors || [])" +
                            $".push({JsonSerializer.Serialize("--snapshot: " + leftIt + ": core.js's listener " +
                                "hadn't taken what was posted after 5 seconds")})");
                    }
                    // Each Ask answer.
                    var askKeys = new[]
                    {
                        "level", "range", "motes", "farm50", "farm46", "diff", "dmg", "pool",
                        "open", "dmg20", "places", "places-patch", "farm31", "farm40"
                    };
                    // These keys must match the names joined into askDemo; a key absent there
                    // leaves askAnswer undefined for its shot.
                    for (var i = 0; i < askKeys.Length; i++)
                    {
                        var kind = askKeys[i];
                        await core.ExecuteScriptAsync(
                            $"show('ask'); askAnswer = window.askDemo['{kind}']; " +
                            "renderAsk(); document.querySelector('#main').scrollTop = 0");
                        // Scrolled to the top first so every Ask answer is captured from its
                        // start.
                        await shot($"ask-{kind}");
                    }
                    // Ask's places answer with a level set.
                    await core.ExecuteScriptAsync(
                        "askAnswer = window.askDemo['places']; placeLevel = 44; renderAsk(); " +
                        "document.querySelector('[data-ask-step=place]').scrollIntoView()");
                    // Reuses the places answer, sets placeLevel to 44, re-renders and scrolls the
                    // place step into view before the shot.
                    await shot("ask-places-41");
                    // The Help page's roadmap, fetched here and handed to the page.
                    var roadmap = "null";
                    // roadmap starts as the JavaScript literal null; on success it holds the raw
                    // JSON of the response's "items" property, and a missing property throws and
                    // is caught like a network error.
                    try
                    {
                        using var http = new System.Net.Http.HttpClient();
                        var body = await http.GetStringAsync("https://api.levelroute.example/v1/roadmap");
                        roadmap = JsonDocument.Parse(body).RootElement.GetProperty("items").GetRawText();
                    }
                    catch (Exception error)
                    {
                        // Most likely this machine is offline.
                        Console.Error.WriteLine("roadmap: " + error.Message);
                    }
                    // Each page is shown in turn and shot under its own name; only "help" also
                    // receives the roadmap and renders it.
                    string[] navs = { "home", "campaign", "roster", "crawls", "loot", "relevels", "help", "settings" };
                    for (var i = 0; i < navs.Length; i++)
                    {
                        var nav = navs[i];
                        // The roadmap text is spliced into the script unquoted, so it must be
                        // valid JavaScript: either null or the raw JSON array.
                        await core.ExecuteScriptAsync($"show('{nav}')" +
                            (nav == "help"
                                ? $"; roadmapItems = {roadmap}; renderRoadmap();"
                                : ""));
                        await shot(nav);
                    }
                    // Home with the mode pick flipped from its automatic
                    // choice, then reset.
                    await core.ExecuteScriptAsync(
                        "{ const m = homeMode(data.reincarnate); store.set('homePick'," +
                        " JSON.stringify({ pick: m.auto === 'farming' ? 'between' : 'farming'," +
                        " auto: m.auto })); show('home'); renderHome(); }");
                    // The pick is the opposite of the automatic mode: "between" when auto is
                    // "farming", otherwise "farming"; the next call stores 'null' so later Home
                    // shots use the automatic choice again.
                    await shot("home-flipped");
                    await core.ExecuteScriptAsync(
                        "store.set('homePick', 'null'); renderHome();");
                    // Home's notice, with none marked seen, then restored.
                    await core.ExecuteScriptAsync("window.noticesSaved = data.settings.noticesSeen; " +
                        "data.settings.noticesSeen = []; show('home'); renderHomeNotice(); " +
                        "document.querySelector('#main').scrollTop = 0");
                    // noticesSeen is parked on window, emptied for the shot and put back by the
                    // next call, so later shots see the original notice state.
                    await shot("home-notice");
                    await core.ExecuteScriptAsync(
                        "data.settings.noticesSeen = window.noticesSaved; renderHomeNotice();");
                    // A scrollTop of 99999 is clamped by the browser to the bottom of #main; the
                    // same value is used throughout for "scroll to the end".
                    await core.ExecuteScriptAsync(
                        "show('campaign'); document.querySelector('#main').scrollTop = 99999;");
                    await shot("campaign-runs");
                    // The campaign with the swap control open on its first row.
                    await core.ExecuteScriptAsync(
                        "show('campaign'); document.querySelector('#main').scrollTop = 0;" +
                        " campSwap = 0; campOpts = { index: 0," +
                        " plan: JSON.stringify(campPlan()), options: window.campDemo.options };" +
                        " renderCampaign();");
                    // Opens the swap control on row 0 with the bundled options from campJson and
                    // the current plan serialized by campPlan().
                    await shot("campaign-swap");
                    // The pick popup on the first row's first slot.
                    await core.ExecuteScriptAsync(
                        "campOpenPop({ kind: 'pick', i: 0, slot: 0 }, " +
                        "document.querySelector('#campBody [data-cl=\"0\"][data-pick=\"0\"]'));");
                    // The anchor is the first row's first pick slot; if the selector matches
                    // nothing, campOpenPop receives null.
                    await shot("campaign-picker");
                    // The first row's menu, off its trigger like a click lands it.
                    await core.ExecuteScriptAsync(
                        "campClosePop(); campOpenPop({ kind: 'menu', i: 0 }, " +
                        "document.querySelector('#campBody [data-cl=\"0\"][data-act=\"menu\"]'));");
                    // The pick popup is closed before the menu opens, so only the menu appears in
                    // the shot.
                    await shot("campaign-menu");
                    // Clears the popup and swap state so later campaign shots start without them.
                    await core.ExecuteScriptAsync(
                        "campClosePop(); campSwap = null; campOpts = null;");
                    // The fixes, on the shorter plan.
                    await core.ExecuteScriptAsync(
                        "window.campSaved = data.reincarnate.campaign; " +
                        "data.reincarnate.campaign = window.campDemo.shortView; renderCampaign(); " +
                        "document.querySelector('#campBody .fix')?.scrollIntoView({ block: 'center' });");
                    // The page's campaign is swapped for the shorter plan's view, the first .fix
                    // element is centred, and the next call restores the saved campaign.
                    await shot("campaign-fixes");
                    await core.ExecuteScriptAsync(
                        "data.reincarnate.campaign = window.campSaved; renderCampaign();");
                    // Picks sent from the view's own plan, then local goals.
                    await core.ExecuteScriptAsync(
                        "campSentFrom = JSON.stringify(campView().plan);" +
                        " campLocal = campCopy(EMPTY_CAMP); show('campaign'); renderCampaign();");
                    // campSentFrom is set from the current view's plan and campLocal to an empty
                    // campaign copy before the start view is rendered.
                    await shot("campaign-start");
                    // Fills local goals with fixed class and race counts, a first pick and a lock,
                    // expands the extra options and scrolls to the bottom for the goals shot.
                    await core.ExecuteScriptAsync(
                        "campLocal = campCopy(EMPTY_CAMP); campLocal.classes = { MAG: 3, NEC: 2 };" +
                        " campLocal.races = { Iksar: 3 }; campLocal.first = ['class:MAG'];" +
                        " campLocal.locked = ['Kerran']; campMore = true; renderCampaign();" +
                        " document.querySelector('#main').scrollTop = 99999;");
                    await shot("campaign-goals");
                    // Clearing campLocal and campMore returns the campaign page to the plan from
                    // the page data.
                    await core.ExecuteScriptAsync(
                        "campLocal = null; campMore = false; renderCampaign();");
                    // The chart, both ways
                    await core.ExecuteScriptAsync(
                        "relView = 'splits'; show('relevels'); renderRelevels();");
                    // The splits view is shot first; the routes view on the time axis follows,
                    // scrolled to the bottom.
                    await shot("relevels-splits");
                    await core.ExecuteScriptAsync(
                        "relView = 'routes'; relAxis = 'time'; renderRelevels();" +
                        " document.querySelector('#main').scrollTop = 99999;");
                    await shot("relevels-hours");
                    // Restores the level axis and writes routes and level through store.set, so
                    // the later Relevels shot uses that view.
                    await core.ExecuteScriptAsync(
                        "relAxis = 'level'; store.set('relView', 'routes');" +
                        " store.set('relAxis', 'level'); renderRelevels();");
                    // Home's sharing card asking for a code, with an
                    // expired-code error.
                    await core.ExecuteScriptAsync(
                        "data.settings.shareIntroSeen = false; data.settings.shareEnabled = false;" +
                        " show('home'); shareStatus = { requireEnrollment: true, enabled: false," +
                        " error: 'That code has expired, or it was already used.' };" +
                        " renderHomeShare(); document.querySelector('#main').scrollTop = 0");
                    // The sharing card is forced into its code-request state with an error
                    // message; the next call clears the status and marks the intro seen.
                    await shot("home-share-code");
                    await core.ExecuteScriptAsync(
                        "shareStatus = null; data.settings.shareIntroSeen = true; renderHomeShare();");
                    // Help's counts card, a screen at a time.
                    await core.ExecuteScriptAsync(
                        "show('help'); const m = document.querySelector('#main');" +
                        " m.scrollTop = document.querySelector('.help.counts').offsetTop - 60;");
                    // The first screen starts 60 px above the counts card; each step advances one
                    // screen less 60 px, so neighbouring shots overlap by 60 px (a 700 px view
                    // moves 640 px).
                    for (var part = 1; part <= 4; part++)
                    {
                        await shot("help-counts-" + part);
                        await core.ExecuteScriptAsync(
                            "document.querySelector('#main').scrollTop += " +
                            "document.querySelector('#main').clientHeight - 60;");
                    }
                    // The Upgrade page on a single item, then on three copies.
                    await core.ExecuteScriptAsync(
                        "upReq = Object.assign({}, UP_DEFAULT, { item: 'Cudgel of the Fool', " +
                        "tier: 5, goal: 10, gear: [{ tier: 5, progress: 0, place: '', on: true }] });" +
                        " show('upgrade'); upg = window.upgradeDemo;" +
                        " upItemsKey = upg.export.updated + '|' + upItemList().size;" +
                        " upSent = []; renderUpgrade();");
                    // Sets a one-item request, installs upgradeDemo as the page's data and derives
                    // upItemsKey from its export time and item list size before rendering.
                    await shot("upgrade");
                    await core.ExecuteScriptAsync(
                        "document.querySelector('#main').scrollTop = 99999");
                    await shot("upgrade-bottom");
                    // The copies request lists three pieces, worn, in bags and in the bank, pairs
                    // it with the upgradeCopies data and marks items 1 and 2 in upSent.
                    await core.ExecuteScriptAsync(
                        "upReq = Object.assign({}, UP_DEFAULT, { item: 'Cudgel of the Fool'," +
                        " tier: 5, progress: 12, goal: 9, vtps: 1," +
                        " gear: [{ tier: 5, progress: 12, place: 'Worn', on: true }," +
                        " { tier: 5, progress: 0, place: 'Bags', on: true }," +
                        " { tier: 3, progress: 0, place: 'Bank', on: true }] });" +
                        " document.querySelector('#main').scrollTop = 0;" +
                        " upg = window.upgradeCopies;" +
                        " upItemsKey = upg.export.updated + '|' + upItemList().size;" +
                        " upSent = [1, 2]; renderUpgrade();");
                    await shot("upgrade-copies");
                    // Brings #upPlan to 20 px below the top of the scrolled area for the plan
                    // shot.
                    await core.ExecuteScriptAsync(
                        "document.querySelector('#main').scrollTop = " +
                        "document.querySelector('#upPlan').offsetTop - 20");
                    await shot("upgrade-copies-plan");
                    await core.ExecuteScriptAsync(
                        "document.querySelector('#main').scrollTop = 99999");
                    await shot("upgrade-copies-bottom");
                    // Settings' sharing section: the preview, on, and off
                    // asking for a code.
                    await core.ExecuteScriptAsync(
                        "data.settings.beta = true; data.settings.onBetaBuild = true; renderSettings(); " +
                        "show('settings'); sharePreview = window.shareDemo; renderShare();" +
                        " document.querySelector('#main').scrollTop = 99999");
                    // Both beta flags are set before rendering Settings, then the sharing preview
                    // built earlier is shown at the bottom of the page.
                    await shot("settings-share");
                    // A fixed sharing status: last upload 180000 ms (three minutes) before now and
                    // a link code expiring 540000 ms (nine minutes) after, both computed in the
                    // page when the script runs.
                    await core.ExecuteScriptAsync(
                        "data.settings.shareEnabled = true; renderSettings(); show('settings');" +
                        " sharePreview = null; shareStatus = { enabled: true, paused: false, from: null," +
                        " busy: true, pending: 340, counts: { crawl: 712, instance: 96, stretch: 141," +
                        " reincarnation: 20, relevel: 5 }, pcs: 2," +
                        " lastUpload: new Date(Date.now() - 180000).toISOString()," +
                        " requireEnrollment: false," +
                        " code: { code: 'K7QM-3XPD', expires: new Date(Date.now() + 540000).toISOString() } };" +
                        " renderShare(); document.querySelector('#main').scrollTop = 99999");
                    await shot("settings-share-on");
                    // Sharing off with an enrollment error and the link section open; the next
                    // call closes it and clears the status.
                    await core.ExecuteScriptAsync(
                        "data.settings.shareEnabled = false; renderSettings(); show('settings');" +
                        " shareStatus = { enabled: false, requireEnrollment: true," +
                        " error: 'Sharing needs an enrollment code from someone who already shares," +
                        " or a link code from your other PC.' }; shareLinkOpen = true;" +
                        " renderShare(); document.querySelector('#main').scrollTop = 99999");
                    await shot("settings-share-off");
                    await core.ExecuteScriptAsync("shareLinkOpen = false; shareStatus = null;");
                    // Home and the bottom of Relevels after all of that.
                    await core.ExecuteScriptAsync(
                        "data.settings.shareIntroSeen = true; show('home');" +
                        " renderHome(); renderHomeShare(); document.querySelector('#main').scrollTop = 0");
                    // Home is re-rendered with the intro marked seen, so this shot reflects all
                    // the state changes above.
                    await shot("site-home");
                    await core.ExecuteScriptAsync(
                        "show('relevels'); document.querySelector('#main').scrollTop = 99999");
                    await shot("relevels-bottom");
                    // Roster's counts editor, then Home's own copy of the same card
                    await core.ExecuteScriptAsync(
                        "show('roster'); document.querySelector('#editCounts').click()");
                    // Clicking #editCounts opens Roster's counts editor as a user click would.
                    await shot("roster-counts");
                    // home-set-counts is the empty state's card, which only
                    // renders when the current character has no counts yet.
                    if (await core.ExecuteScriptAsync(
                        "editingCounts = false; show('home'); renderHome();" +
                        " !!document.querySelector('#page-home [data-set-counts]')") == "true")
                    {
                        // Reached only when the check above returned the string "true"; otherwise
                        // home-set-counts.png is simply not written.
                        await core.ExecuteScriptAsync(
                            "document.querySelector('#page-home [data-set-counts]').click()");
                        await shot("home-set-counts");
                    }
                });

                // The welcome flow, fed the messages the app would send it.
                double? sinceWrite = File.Exists(logs.LivePath)
                    ? (DateTime.Now - File.GetLastWriteTime(logs.LivePath)).TotalSeconds
                    : null;
                // sinceWrite is the age in seconds of the live log, or null without one. The
                // welcome messages are built as JSON strings and fed to the page directly, since
                // welcome.html receives no posted data here.
                var init = Msg(new { type = "init", mode = "firstrun",
                    settings = new { size = "Standard", goal = "balanced", crawlDefault = true, beta = false, shareEnabled = false } });
                // The first character's age is capped at 30 seconds, and 30 is used when there is
                // no live log: written 12 seconds ago gives 12, two minutes ago gives 30. The
                // second entry's 345600 seconds is four days.
                var chars = Msg(new { type = "chars", dir = LogsDir, valid = true, gameRunning = false,
                    selected = logs.Key, lockSelection = false, characters = new[]
                    {
                        new { key = logs.Key, name = logs.Name, server = "Oggok",
                            ageSeconds = (double?)Math.Min(sinceWrite ?? 30, 30), megabytes = 1350.0, files = 3 },
                        new { key = "Alt_oggok", name = "Grimsby", server = "Oggok",
                            ageSeconds = (double?)345600, megabytes = 12.0, files = 1 },
                    } });
                // Reports the real roster counts and the number of visits the service returns with
                // a limit of 100000.
                var imported = Msg(new { type = "imported", ok = true, character = logs.Name,
                    roster = (object)svc.RosterCounts(), visits = svc.History(100000).Count });
                // Each shot callback writes welcome-{name}.png at a 1000 by 640 viewport.
                CaptureWeb(dir, "welcome", 1000, 640,
                    "welcome.html", async (core, shot) =>
                {
                    // init must be fed before chars, in that order.
                    await core.ExecuteScriptAsync($"feed({init}); feed({chars});");
                    await shot("1-welcome");
                    await core.ExecuteScriptAsync("show('log')");
                    await shot("2-log");
                    // A progress message at 41 percent is fed before showing the reincarnation
                    // step, so the step is captured mid-read.
                    await core.ExecuteScriptAsync(
                        "feed({type:'progress', percent: 41, name: 'Kestrel'}); show('reinc')");
                    await shot("3-reading");
                    // The import result is fed, then the yes answer is clicked as a user would.
                    await core.ExecuteScriptAsync(
                        "feed(" + imported + "); document.querySelector('[data-answer=yes]').click()");
                    await shot("3-reinc");
                    await core.ExecuteScriptAsync("show('overlay')");
                    await shot("4-overlay");
                    await core.ExecuteScriptAsync("show('goal')");
                    await shot("5-goal");
                    await core.ExecuteScriptAsync("show('share')");
                    await shot("5b-share");
                    // The code prompt is shown by feeding a shareConfig message and choosing to
                    // share; the next call clears both before the ready step.
                    await core.ExecuteScriptAsync(
                        "feed({ type: 'shareConfig', code: true }); choices.share = true; renderChoices();");
                    await shot("5c-share-code");
                    await core.ExecuteScriptAsync(
                        "shareNeedsCode = false; choices.share = false; renderChoices();");
                    await core.ExecuteScriptAsync("show('ready')");
                    await shot("6-ready");
                    // The reincarnation step for a newcomer with a few entries.
                    await core.ExecuteScriptAsync(
                        "[...read.roster.classes, ...read.roster.races].forEach(x => " +
                        "{ x.logged = 0; x.rank = 0; x.entered = null; });\r\n" +
                        "['PAL', 'MNK', 'ENC'].forEach(k => { const c = read.roster.classes.find(x => x.key === k);" +
                        " c.rank = 1; c.entered = 1; });\r\n" +
                        "const f = read.roster.races.find(x => x.key === 'Froglok'); f.rank = 1; f.entered = 1;\r\n" +
                        "reincAnswer = 'yes'; show('reinc');");
                    // Every roster entry is zeroed, then three classes and one race are given rank
                    // and entered 1, so the step shows a newcomer with a few entries; the
                    // statements are joined with line breaks into one script.
                    await shot("3-reinc-friend");
                    // Each doubled backslash in the C# literal becomes an escaped backslash in the
                    // script, so the page receives a single-backslash Windows path, with no
                    // characters and none selected.
                    await core.ExecuteScriptAsync(
                        "feed({type:'chars', dir: 'C:\\\\Users\\\\Public\\\\Daybreak Game Company" +
                        "\\\\Installed Games\\\\EverQuest Legends\\\\Logs', valid: true, gameRunning: true," +
                        " selected: null, characters: []}); show('log')");
                    await shot("2-log-empty");
                });
                // Returning inside the try still runs the finally, so the service is disposed
                // before the using block disposes the store.
                return;
            }
            finally
            {
                // Runs on success and on any exception, always before the store it depends on is
                // closed.
                svc.Dispose();
            }
        }

        // Serializes with the same options as the page data, so the welcome messages use the same
        // naming.
        string Msg(object kv) => JsonSerializer.Serialize(kv, PageJson.Options);
    }

    /// <summary>
    /// Loads <paramref name="page"/> in a WebView2 on the output folder, lets
    /// <paramref name="shots"/> drive it and capture it, then writes whatever
    /// its own scripts reported. The capture window is opened off screen,
    /// shot, and closed.
    /// </summary>
    private static void CaptureWeb(string outDir, string prefix, int width, int height,
        string page, Func<CoreWebView2, Func<string, Task>, Task> shots)
    {
        // PushFrame below runs a nested message loop on this thread until the async driver sets
        // Continue to false, letting this method block while WebView2 and the dispatcher keep
        // working.
        var frame = new System.Windows.Threading.DispatcherFrame();
        // The window is placed 20000 units to the left so it lies off every screen, and it is not
        // activated, so it takes no focus.
        var web = new WebView2();
        // Off to the left of every screen, and not activated, so the capture
        // doesn't take focus.
        var window = new Window { Width = width, Height = height, Left = -20000, Top = 0,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
            Content = web };
        // Shown before initialization because the WebView2 control needs a live window; the async
        // work is queued on the dispatcher and starts once the nested frame pumps.
        window.Show();
        window.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                // Its own browser data folder under the output.
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(outDir, "wv2"),
                    new CoreWebView2EnvironmentOptions(
                        "--disable-features=CalculateNativeWinOcclusion"));
                // Uses an environment with its own browser data folder under the output; its
                // argument turns off native window occlusion tracking, which could otherwise treat
                // the off-screen window as hidden and stop it painting.
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                core.SetVirtualHostNameToFolderMapping("preview.local", outDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                var loaded = new TaskCompletionSource();
                // TrySetResult completes the task on the first navigation and ignores any later
                // one instead of throwing.
                core.NavigationCompleted += (_, _) => loaded.TrySetResult();
                // Registered before navigating so it runs ahead of the page's own scripts; each
                // uncaught error is recorded as "message @ file:line".
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.__errors = []; addEventListener('error', e => __errors.push(" +
                    "(e.message || 'error') + ' @ ' + String(e.filename || '').split('/').pop() + ':' + e.lineno));");
                core.Navigate($"https://preview.local/{page}");
                await loaded.Task;

                // Every shot waits 700 ms for rendering to finish, then captures the visible
                // viewport to {prefix}-{name}.png, replacing any earlier file.
                await shots(core, async name =>
                {
                    await Task.Delay(700);      // let the render settle
                    using var fs = File.Create(Path.Combine(outDir, $"{prefix}-{name}.png"));
                    await core.CapturePreviewAsync(
                        CoreWebView2CapturePreviewImageFormat.Png, fs);
                });

                // The errors collected by the page, including notes the driver pushed, are saved
                // as a JSON array.
                var errors = await core.ExecuteScriptAsync("JSON.stringify(window.__errors || [])");
                File.WriteAllText(Path.Combine(outDir, $"{prefix}-js-errors.txt"), errors);
            }
            catch (Exception error)
            {
                // Any exception from setup or the driver is written to {prefix}-error.txt; shots
                // already taken stay on disk.
                File.WriteAllText(Path.Combine(outDir, $"{prefix}-error.txt"), error.ToString());
            }
            finally { frame.Continue = false; }
        });
        // Returns only after the finally block has cleared Continue, even when the driver failed.
        Dispatcher.PushFrame(frame);
        window.Close();
    }

    /// <summary>
    /// The splash: the ring with its diamond, the wordmark, the tagline and
    /// the status line under it.
    /// </summary>
    private static void RenderSplash(string path)
    {
        // Parses a colour string such as "#F0C860" into a brush; the null-forgiving operator
        // assumes the string parses.
        static System.Windows.Media.Brush Hex(string s) =>
            (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(s)!;
        // The Viewbox scales the 24-unit canvas up to 84 units, a factor of 3.5.
        var mark = new Viewbox { Width = 84, Height = 84 };
        var ring = new Canvas { Width = 24, Height = 24 };
        // A 19-unit circle placed at 2.5 is centred in the 24-unit canvas, since 2.5 + 19 + 2.5 =
        // 24.
        ring.Children.Add(Place(new Ellipse { Width = 19, Height = 19, Stroke = Hex("#F0C860"), StrokeThickness = 1.4 }, 2.5, 2.5));
        // A diamond from (12,4.5) to (12,19.5), 4.6 units wide, centred on the canvas.
        ring.Children.Add(new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M12,4.5 L14.3,12 12,19.5 9.7,12 Z"),
            Fill = Hex("#F0C860") });
        // A 2.6-unit dot at 10.7 is centred at 12, the middle of the diamond.
        ring.Children.Add(Place(new Ellipse { Width = 2.6, Height = 2.6, Fill = Hex("#141A22") }, 10.7, 10.7));
        mark.Child = ring;
        // The wordmark, filled the way the app's chrome draws it.
        var wordmark = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0) };
        // Fills the panel with the same wordmark the app's chrome draws, using the App resources
        // loaded earlier.
        Chrome.FillWordmark(wordmark, 24);
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(mark);
        stack.Children.Add(wordmark);
        stack.Children.Add(new TextBlock { Text = "Your crawls, measured. Your next move, suggested.",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 13,
            Foreground = Hex("#A9B1BA"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0) });
        stack.Children.Add(new TextBlock { Text = "Installing…",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 11,
            Foreground = Hex("#8D959E"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 22, 0, 0) });
        // A bordered card over a radial gradient.
        var card = new Border { Width = 480, Height = 280,
            BorderBrush = Hex("#2A333E"), BorderThickness = new Thickness(1),
            Child = stack,
            Background = new System.Windows.Media.RadialGradientBrush(
                System.Windows.Media.Color.FromRgb(0x25, 0x2D, 0x39),
                System.Windows.Media.Color.FromRgb(0x0D, 0x11, 0x16)) {
                Center = new System.Windows.Point(0.5, 0.36),
                GradientOrigin = new System.Windows.Point(0.5, 0.36),
                RadiusX = 0.75, RadiusY = 0.95 } };
        // Laid out at 480 by 280 without a window; the 720 by 420 bitmap at 144 DPI renders it at
        // 1.5 times, since 480 x 1.5 = 720 and 280 x 1.5 = 420.
        card.Measure(new Size(480, 280));
        card.Arrange(new Rect(0, 0, 480, 280));
        card.UpdateLayout();
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            720, 420, 144, 144, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(card);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Sets the Canvas position and returns the same element, so it can be added to Children
    /// inline.
    /// </summary>
    private static UIElement Place(UIElement e, double left, double top)
    {
        Canvas.SetLeft(e, left); Canvas.SetTop(e, top); return e;
    }

    /// <summary>Renders an element from the app's own tree at 2x and 192 DPI.</summary>
    private static void RenderElement(FrameworkElement child, double width, string path)
    {
        // Width is fixed and height unlimited, so the measured height is whatever the element
        // needs at that width.
        var box = new Border { Child = child, Width = width };
        box.Measure(new Size(width, double.PositiveInfinity));
        box.Arrange(new Rect(box.DesiredSize));
        box.UpdateLayout();
        // Twice the layout size at 192 DPI, double WPF's 96, so a 1280-wide element becomes 2560
        // pixels; fractional sizes are truncated.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(box.ActualWidth * 2), (int)(box.ActualHeight * 2), 192, 192,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(box);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>The meter's views, each on the frame the meter looks back to.</summary>
    public static void RunMeter(string[] args)
    {
        // Needs four arguments: the switch, the output folder, the fights database and the
        // look-back time.
        var dir = args[1];
        Directory.CreateDirectory(dir);
        var app = new RenderOnlyApp();
        app.InitializeComponent();
        var logs = LogDiscovery.FindCharacters(LogsDir)[0];
        // The meter service only imports when needed and is disposed as soon as the unbraced using
        // statement ends, before the store below opens the same file.
        using (var meter = new FightMeterService(logs, args[2]))
            if (meter.NeedsImport) meter.Import();
        // The time is parsed with the invariant culture, and no frame before it stops the run. The
        // pool fight is the one in the frame's stint with the most fighters, damage breaking ties
        // below a million: six fighters at 40,000 score 6,040,000 and beat five at 900,000 with
        // 5,900,000. With no fights in that stint MaxBy returns null and reading its start throws.
        using var fightStore = new FightStore(args[2]);
        // The frame a real look-back at the given time produces.
        var frame = MeterViews.LookBack(fightStore, logs.Key,
            logs.Name, DateTime.Parse(args[3],
                System.Globalization.CultureInfo.InvariantCulture)) ?? throw new InvalidOperationException(
            "no fights before that time");
        // A crowded-pool fight, so the full member list is on screen
        var pool = frame.Fights
            .Where(f => f.Stint == frame.Stint)
            .MaxBy(f => f.Fighters.Count * 1_000_000L + f.Damage)!;
        // Damage by fighter in the fight and by fighter, spell and mob in the
        // place; the fight opened on that pool; the session as fights; the
        // player's own row; and the healing and taken boards.
        foreach (var (name, q) in new[]
        {
            ("fight-fighter", new MeterQuery("fight", "fighter", "damage", null, null, null, null, "active")),
            ("fight-opened", new MeterQuery("place", "fight", "damage", null, null, pool.Start, pool.Mob, "active")),
            ("place-fighter", new MeterQuery("place", "fighter", "damage", null, null, null, null, "active")),
            ("place-spell", new MeterQuery("place", "spell", "damage", null, null, null, null, "active")),
            ("place-mob", new MeterQuery("place", "mob", "damage", null, null, null, null, "active")),
            ("session-fight", new MeterQuery("session", "fight", "damage", null, null, null, null, "active")),
            ("place-me-spells", new MeterQuery("place", "fighter", "damage", frame.Me, null, null, null, "active")),
            ("place-healing", new MeterQuery("place", "fighter", "healing", null, null, null, null, "active")),
            ("place-taken", new MeterQuery("place", "fighter", "taken", null, null, null, null, "active")),
        })
        {
            // Each query gets a new window with default settings, because Render detaches the
            // window's content for its image.
            var window = new MeterWindow(new AppSettings());
            window.Show(frame, q);
            Render(window, Path.Combine(dir, $"meter-{name}.png"), "#3A4048");
        }
    }

    /// <summary>
    /// Renders a window's content at its width over a backdrop, at 2x and
    /// 192 DPI.
    /// </summary>
    private static void Render(Window w, string path, string? backdrop)
    {
        // The content is detached so it can be hosted in a new Border; the window is left with no
        // content.
        var child = (FrameworkElement)w.Content!;
        w.Content = null;
        // With a backdrop the content sits on that colour with 16 units of padding; without one it
        // sits on a default dark colour with none. A window without an explicit width leaves the
        // host auto-sized.
        var host = new Border { Background = (System.Windows.Media.Brush)
                new System.Windows.Media.BrushConverter().ConvertFromString(backdrop ?? "#141920")!,
            Padding = new Thickness(backdrop != null ? 16 : 0),
            Width = double.IsNaN(w.Width) ? double.NaN : w.Width,
            Child = child };
        // Measured with unlimited space so the host takes its desired size; a 300-unit fixed width
        // plus 16-unit padding on 200 units of content gives 300 by 232, encoded as 600 by 464
        // pixels.
        host.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        host.Arrange(new Rect(host.DesiredSize));
        host.UpdateLayout();
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(host.ActualWidth * 2), (int)(host.ActualHeight * 2), 192, 192,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(host);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>App without any window or config changes: resources only.</summary>
    private sealed class RenderOnlyApp : App
    {
        /// <summary>
        /// Skips the App's startup entirely, so creating this instance opens no window and changes
        /// no configuration.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) { }
    }
}
