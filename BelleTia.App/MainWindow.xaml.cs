using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Pages;
using BelleTia.Engine.Sharing;
using BelleTia.Engine.Upgrades;
using BelleTia.Engine.Usage;
using Microsoft.Web.WebView2.Core;

namespace BelleTia.App;

// The main window: the title bar, and web/index.html hosted in WebView2 the way WelcomeWindow hosts
// welcome.html. The page and the app speak in JSON messages:
//
// Page → app (chrome.webview.postMessage):
//   "ready"                                      loaded; the app answers with the page data and the share status
//   {type:'page', page}                          a page was opened (usage count)
//   {type:'setting', key, value}                 App.ApplySetting
//   {type:'action', action}                      App.RunAction: checkUpdates, restartUpdate, changeCharacter, openData, tour
//   {type:'farmRate', value}                     App.SetFarmRate
//   {type:'counts', value: {key: n | null}}      App.SetCountsFromPage; {type:'countsReset'} clears them
//   {type:'bank', value: {motes, fragments, vtps}}  App.SetBank
//   {type:'campaign', plan, rebuild}             App.SetCampaign
//   {type:'campaignOptions', plan, index}        → {type:'campaignOptions', index, options}
//   {type:'notice', id, action}                  App.NoticeSeen
//   {type:'chooseSharing', code}                 App.ChooseSharing
//   {type:'share', action, …}                    SharingService.Handle: status, on, pause, resume, sync, delete, link, claim, enroll
//   {type:'sharePreview'}                        → {type:'sharePreview', counts, examples, …}
//   {type:'ask', q, from, to, goal, at, scope, diff, where, with}  → {type:'ask', answer}
//   {type:'upgrade', request}                    → {type:'upgrade', data}
//   {type:'loot'}                                → {type:'loot', rows}
//   {type:'roadmap'}, {type:'vote', item, on}    → {type:'roadmap', items | message}
//   {type:'feedback', kind, text, contact, withErrors, page, from, details, shot}  → {type:'feedbackSent', …}
//   {type:'myReports'}                           → {type:'myReports', items | message}
//   {type:'usagePreview'}                        → {type:'usagePreview', text}
//   {type:'copy', value}                         to the clipboard
//
// App → page:
//   the page data (no type): PageData.Build — character, server, state, history, notableDrops, loot, reincarnate, settings
//   {type:'state', state}                        the live snapshot, every two seconds
//   {action:'shareStatus', …}                    SharingService.Status
//   {type:'go', page, focus}                     open a page, focus an element
//   and the answers above.
public partial class MainWindow : Window
{
    /// <summary>
    /// Frozen, so one instance of each brush can be shared by every element that uses it.
    /// </summary>
    static readonly Brush Good = Chrome.Frozen("#8FD18F"), Amber = Chrome.Frozen("#E8B84A"),
        Warn = Chrome.Frozen("#E06C5A"), Dim = Chrome.Frozen("#8D959E");

    readonly App _app;
    /// <summary>
    /// Started only when the page says "ready". Each tick re-sends the whole live snapshot.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(2) };
    FeedbackClient? _feedback;
    AskQuery? _lastAsk;
    (string Page, string? Focus)? _go;

    /// <summary>The page has loaded and said so; messages to it wait until then.</summary>
    public bool Ready { get; private set; }

    public MainWindow(App app)
    {
        InitializeComponent();
        _app = app;
        Chrome.Apply(this);
        Chrome.FillWordmark(Wordmark, 15);
        MinBtn.Click += (_, _) => WindowState = WindowState.Minimized;
        MaxBtn.Click += (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        CloseBtn.Click += (_, _) => Close();
        UpdateBtn.Click += (_, _) => _app.RestartToUpdate();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The saved placement is used only if its top-left corner is on the virtual desktop with
        // at least 80×60 px of room before its right and bottom edges. Otherwise the window opens
        // centred.
        if (app.Settings?.Main is { } p && p.Left >= SystemParameters.VirtualScreenLeft && p.Top >= SystemParameters.VirtualScreenTop
            && p.Left + 80 <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && p.Top + 60 <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (p.Left, p.Top, p.Width, p.Height);
            // Maximized is set after the bounds, so un-maximizing returns to the saved size.
            if (p.Maximized) WindowState = WindowState.Maximized;
        }
        // Skipped while hidden or before the first snapshot. Post also drops it until the page is
        // ready.
        _tick.Tick += (_, _) => { if (IsVisible && _app.LastSnapshot is { } s) Post(new { type = "state", state = s }); };
        // The title bar is filled first, so it shows even when no page can be hosted.
        Loaded += async (_, _) => { UpdateChrome(); await InitAsync(); };
        // The timer stops before the placement is saved, so no state post runs while the window
        // closes.
        Closing += (_, _) => { _tick.Stop(); SavePlacement(); };
    }

    async Task InitAsync()
    {
        // With no core, the handler is never attached and Ready stays false, so every post is
        // dropped.
        if (await Chrome.HostAsync(Web, Fallback, "BelleTia needs the Microsoft Edge WebView2 Runtime, which comes with Windows 11. " +
                "Install it from https://developer.microsoft.com/microsoft-edge/webview2/ and start BelleTia again.") is not { } core)
            return;
        // Subscribed before navigating, so the page's "ready" cannot arrive unheard.
        core.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);
        core.Navigate("https://pathfinder.local/index.html");
    }

    void Post(object o) => PostJson(JsonSerializer.Serialize(o, PageJson.Options));

    void PostJson(string json)
    {
        // Messages before "ready" are dropped, not queued. Only Go keeps its request and replays
        // it.
        if (!Ready || Web.CoreWebView2 is null) return;
        try { Web.CoreWebView2.PostWebMessageAsJson(json); }
        catch (Exception ex) { AppSettings.LogError("page post", ex); }
    }

    /// <summary>
    /// async void, so the catch below must hold every failure, including those after an await.
    /// Continuations resume on the WPF dispatcher thread.
    /// </summary>
    async void OnMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var m = doc.RootElement;
            // A bare string is only ever "ready". Any other string is ignored.
            if (m.ValueKind == JsonValueKind.String)
            {
                if (m.GetString() != "ready") return;
                Ready = true;
                _tick.Start();
                Refresh();
                SendShareStatus();
                // Replays a Go that was asked for before the page could receive it.
                if (_go is { } go) Go(go.Page, go.Focus);
                return;
            }
            string? S(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            int? I(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
            bool B(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
            var svc = _app.Service;
            // A missing or unknown type does nothing. Cases guarded by svc also do nothing when
            // there is no service.
            switch (S("type"))
            {
                case "page": UsageService.Metrics.Page(S("page") ?? ""); break;
                // GetProperty throws when "value" is missing. The catch below logs it and nothing
                // is applied.
                case "setting": _app.ApplySetting(S("key") ?? "", m.GetProperty("value")); break;
                case "action": _app.RunAction(S("action") ?? ""); break;
                // A non-numeric value is ignored.
                case "farmRate" when m.TryGetProperty("value", out var rate) && rate.ValueKind == JsonValueKind.Number: _app.SetFarmRate(rate.GetDouble()); break;
                case "counts": _app.SetCountsFromPage(m.GetProperty("value")); break;
                case "countsReset": _app.SetCountsFromPage(null); break;
                case "bank": _app.SetBank(m.GetProperty("value")); break;
                case "campaign": _app.SetCampaign(Plan(m), B("rebuild")); break;
                case "campaignOptions" when svc is not null:
                    var (plan, index) = (Plan(m), I("index") ?? 0);
                    // plan and index are read before the await and captured, so the query does not
                    // touch the message.
                    PostJson(await svc.Query(s => JsonSerializer.Serialize(
                        new { type = "campaignOptions", index, options = s.CampaignOptions(plan, index) }, PageJson.Options)));
                    break;
                case "notice": _app.NoticeSeen(S("id") ?? "", S("action") ?? "seen"); break;
                case "chooseSharing": _app.ChooseSharing(S("code")); break;
                case "share": _app.Sharing?.Handle(m); break;
                case "sharePreview" when svc is not null:
                    // Read here on the UI thread, before the query runs.
                    var (version, salt, since) = (_app.AppVersion ?? "development", _app.ShareSalt(), _app.Settings.ShareFrom);
                    PostJson(await svc.Query(s => SharePreviewMessage(s.SharePayload(version, salt, since))));
                    break;
                case "ask":
                    _lastAsk = new AskQuery(S("q") ?? "level", I("from"), I("to"), S("goal"), I("at"), S("scope") ?? "patch",
                        S("diff")!, S("where"), S("with"));
                    await AnswerAsync(_lastAsk, true);
                    break;
                case "upgrade" when svc is not null:
                    // Clone gives an element that does not depend on doc, which is disposed when
                    // this handler returns.
                    var request = m.TryGetProperty("request", out var rq) ? rq.Clone() : (JsonElement?)null;
                    // The bank is matched to the log key ignoring case; with none, an empty bank
                    // is used. Bank events are passed only once the bank has an entry time.
                    var bank = _app.Settings.Banks.FirstOrDefault(kv => kv.Key.Equals(svc.Logs.Key, StringComparison.OrdinalIgnoreCase)).Value ?? new MoteBank();
                    PostJson(await svc.Query(s => JsonSerializer.Serialize(new
                    {
                        type = "upgrade",
                        data = UpgradePage.Build(s.Logs, bank, bank.EnteredAt is { } at ? s.BankEventsAfter(at) : [], request),
                    }, PageJson.Options)));
                    break;
                case "loot" when svc is not null:
                    PostJson(await svc.Query(s => JsonSerializer.Serialize(new { type = "loot", rows = s.AllLootCompact() }, PageJson.Options)));
                    break;
                case "roadmap": Post(await Feedback.RoadmapAsync()); break;
                case "vote": Post(await Feedback.VoteAsync(S("item") ?? "", B("on"))); break;
                case "feedback":
                    // shot is a data URL; only the text after the first comma is decoded. With no
                    // comma, IndexOf gives -1 and the whole string is decoded. Bad base64 throws,
                    // so nothing is sent.
                    var shot = S("shot") is { Length: > 0 } image ? Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]) : null;
                    Post(await Feedback.SendAsync(S("kind") ?? "other", S("text") ?? "", S("contact") ?? "", B("withErrors"),
                        S("page") ?? "", S("from") ?? "help", S("details"), shot is not null && FeedbackClient.IsImage(shot) ? shot : null));
                    break;
                case "myReports": Post(await Feedback.MineAsync()); break;
                case "usagePreview": Post(new { type = "usagePreview", text = _app.Usage.PreviewText() }); break;
                case "copy": Clipboard.SetText(S("value") ?? ""); break;
            }
        }
        catch (Exception ex) { AppSettings.LogError("page message", ex); }
    }

    /// <summary>
    /// Created on first use, with the settings and version as they are then.
    /// </summary>
    FeedbackClient Feedback => _feedback ??= new FeedbackClient(_app.Settings, _app.AppVersion ?? "development");

    /// <summary>
    /// A missing or non-object plan, or one that deserializes to null, gives an empty plan.
    /// </summary>
    static CampaignPlan Plan(JsonElement m)
        => m.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.Object
            ? p.Deserialize<CampaignPlan>(PageJson.Options) ?? new() : new();

    /// <summary>
    /// count is false for re-answers, so refreshing does not add to usage metrics.
    /// </summary>
    async Task AnswerAsync(AskQuery q, bool count)
    {
        if (_app.Service is not { } svc) return;
        var (json, pool) = await svc.Query(s =>
        {
            var answer = s.AskPage(q);
            return (JsonSerializer.Serialize(new { type = "ask", answer }, PageJson.Options), UsageMetrics.PoolAnswered(answer));
        });
        if (count) UsageService.Metrics.Ask(q.Q, pool);
        PostJson(json);
    }

    /// <summary>The page data again, and the title bar.</summary>
    public async void Refresh()
    {
        UpdateChrome();
        // The title bar updates even while the page is not ready.
        if (!Ready || _app.Service is not { } svc) return;
        try
        {
            var settings = App.SettingsForPage(_app.Settings, _app.AllOverlaysLocked, _app.Arranging, _app.AppVersion ?? "development",
                _app.PendingUpdate, _app.UpdatesEnabled, _app.GameRunning, _app.OnBetaBuild);
            var plan = _app.Settings.Campaigns.FirstOrDefault(kv => kv.Key.Equals(svc.Logs.Key, StringComparison.OrdinalIgnoreCase)).Value ?? new();
            var snap = _app.LastSnapshot;
            // Uses the last live snapshot when there is one. Otherwise one is built inside the
            // query.
            PostJson(await svc.Query(s => JsonSerializer.Serialize(PageData.Build(s, snap ?? s.BuildSnapshot(), plan, settings), PageJson.Options)));
        }
        catch (Exception ex) { AppSettings.LogError("page data", ex); }
    }

    /// <summary>The last question asked again, for data that changed under it (the community file).</summary>
    public void RefreshAsk()
    {
        // Not awaited; the re-answer is not counted.
        if (_lastAsk is { } q) _ = AnswerAsync(q, false);
    }

    /// <summary>Who is tracked, whether the game and the log are on, and an update waiting.</summary>
    public void UpdateChrome()
    {
        var svc = _app.Service;
        var snap = _app.LastSnapshot;
        Title = svc is null ? "BelleTia" : "BelleTia · " + svc.Logs.Name;
        WhoText.Text = svc?.Logs.Name ?? "";
        // Only the first letter is upper-cased, e.g. "xyz" → " · Xyz".
        ServerText.Text = svc?.Logs.Server is { Length: > 0 } server ? " · " + char.ToUpperInvariant(server[0]) + server[1..] : "";
        WhoChip.Visibility = snap?.Level is null ? Visibility.Collapsed : Visibility.Visible;
        // OfType drops null parts, e.g. (60, null, "X") → "60 · X".
        WhoChipText.Text = snap is null ? "" : string.Join(" · ", new object?[] { snap.Level, snap.Trio, snap.Race }.OfType<object>());
        // Order is priority: log off, then importing, then game running, then waiting.
        var (text, brush) = _app.LogOff ? ("Your log is off · type /log on in EverQuest", Warn)
            : snap is { Importing: true } ? ($"Reading your logs · {snap.ImportPercent:0}%", Amber)
            : _app.GameRunning ? ("Tracking · EverQuest is running", Good)
            : ("Waiting for EverQuest", Dim);
        StatusText.Text = text;
        StatusDot.Fill = StatusText.Foreground = brush;
        UpdateBtn.Visibility = _app.PendingUpdate is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateText.Text = $"Update {_app.PendingUpdate} ready · Restart";
    }

    /// <summary>The sharing status, for the Settings page's sharing panel.</summary>
    public void SendShareStatus()
    {
        if (_app.Sharing is { } sharing) Post(sharing.Status());
    }

    /// <summary>Opens a page, and focuses the element with id <paramref name="focus"/> on it.</summary>
    public void Go(string page, string? focus)
    {
        // Kept only while not ready, so it can be replayed on "ready". The post itself is dropped
        // until then.
        _go = Ready ? null : (page, focus);
        Post(new { type = "go", page, focus });
    }

    /// <summary>Keeps where the window is and its size in the settings, for the next start.</summary>
    public void SavePlacement()
    {
        if (_app.Settings is not { } settings) return;
        // When maximized or minimized, RestoreBounds keeps the normal-state size. The maximized
        // flag is stored separately.
        var r = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        // RestoreBounds is Empty when there is no restore size yet. Saving it would spoil the next
        // start.
        if (r.IsEmpty || r.Width <= 0) return;
        settings.Main = new MainPlacement(r.Left, r.Top, r.Width, r.Height, WindowState == WindowState.Maximized);
        settings.Save();
    }

    /// <summary>Runs a script in the page and gives its result as JSON.</summary>
    public Task<string> RunScriptAsync(string script) => Web.CoreWebView2.ExecuteScriptAsync(script);

    /// <summary>A PNG of what the page shows.</summary>
    public async Task CaptureAsync(string path)
    {
        await using var file = File.Create(path);
        await Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
    }

    /// <summary>What sharing would send, as the settings page previews it: how many units of each
    /// kind, and the newest of each as it would go.</summary>
    public static string SharePreviewMessage(SharePayload p) => JsonSerializer.Serialize(new
    {
        type = "sharePreview", character = p.Character, server = p.GameServer, since = p.Since,
        counts = ShareUnits.From(p).GroupBy(u => u.Kind).ToDictionary(g => g.Key, g => g.Count()),
        examples = new
        {
            crawl = p.Crawls.LastOrDefault(), stretch = p.Stretches.LastOrDefault(),
            reincarnation = p.Reincarnations.LastOrDefault(), relevel = p.Relevels.LastOrDefault(),
        },
    }, PageJson.Options);
}
