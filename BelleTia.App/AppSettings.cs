using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelleTia.Engine.Usage;
using BelleTia.Engine.Analysis;
using BelleTia.Engine.Model;
using BelleTia.Engine.Tracking;
using BelleTia.Engine.Upgrades;

namespace BelleTia.App;

/// <summary>
/// Everything the app remembers between runs, in settings.json in <see cref="DataDir"/> (PascalCase
/// names). A missing or broken file gives the defaults; the overlay fields of older files move into
/// <see cref="Overlays"/> on load.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The file's layout: 2 keeps the overlays in <see cref="Overlays"/>.</summary>
    public const int CurrentRevision = 2;

    /// <summary>
    /// No naming policy is set, so the JSON keys are the C# property names as written (PascalCase),
    /// and renaming a property orphans its saved value.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// One lock serves both settings.json and error.log, so a save and an error append never write
    /// at the same moment.
    /// </summary>
    static readonly object LogLock = new();

    /// <summary>A data folder set by BELLETIA_DATA, for tests and side-by-side runs; null for the usual one.</summary>
    public static string? IsolatedDataDir { get; } =
        Environment.GetEnvironmentVariable("BELLETIA_DATA") is { Length: > 0 } d ? Path.GetFullPath(d) : null;

    /// <summary>
    /// Worked out on each use. The isolated folder is read once at start, so changing BELLETIA_DATA
    /// later has no effect.
    /// </summary>
    public static string DataDir => IsolatedDataDir
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleTia");

    public static string DatabasePath => Path.Combine(DataDir, "belletia.db");
    public static string ErrorLogPath => Path.Combine(DataDir, "error.log");
    static string FilePath => Path.Combine(DataDir, "settings.json");

    public int Revision { get; set; } = CurrentRevision;

    // Overlays
    public Dictionary<string, OverlayPrefs> Overlays { get; set; } = new();
    public bool OverlaysOnlyWithGame { get; set; } = true;
    public bool SoundOnHighTier { get; set; } = true;

    /// <summary>The crawl overlay's place and the meter's switch as revision 1 kept them; moved into
    /// <see cref="Overlays"/> on load and never written again.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? OverlayLeft { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? OverlayTop { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? MeterVisible { get; set; }

    // Estimates
    public double FragmentValue { get; set; } = Potential.RecommendedFragmentValue;
    public bool FragmentValueRecommended { get; set; } = true;
    /// <summary>
    /// While the recommended flag is on, the stored FragmentValue is ignored, so a change to the
    /// recommended constant reaches these users. This value is derived and never saved.
    /// </summary>
    [JsonIgnore] public double FragmentValueNow => FragmentValueRecommended ? Potential.RecommendedFragmentValue : FragmentValue;
    public string Goal { get; set; } = "balanced";
    /// <summary>The goal as an older build called it; read once into <see cref="Goal"/>.</summary>
    public string? RouteMetric { get; set; }
    public double FarmRate { get; set; } = TrackerOptions.DefaultFarmRate;
    public string FarmRateMode { get; set; } = "best";
    public PlanPrefs? Plan { get; set; }

    // The character and what was entered for it, keyed by CharacterLogs.Key
    public string? LogsDir { get; set; }
    public string? Character { get; set; }
    /// <summary>
    /// Keys are character keys. CountsFor finds an entry by a case-insensitive scan, so the lookup
    /// does not depend on which comparer the loaded dictionary has.
    /// </summary>
    public Dictionary<string, Dictionary<string, EnteredCount>> EnteredCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CampaignPlan> Campaigns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, MoteBank> Banks { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // The app
    public string StartWindow { get; set; } = "Open";
    public MainPlacement? Main { get; set; }
    public int WelcomeSeen { get; set; }
    public List<string> NoticesSeen { get; set; } = [];
    public bool Beta { get; set; }
    public string? UpdateFeedUrl { get; set; }

    // Sharing
    public string? ShareApi { get; set; }
    public bool ShareEnabled { get; set; }
    public bool SharePaused { get; set; }
    public DateTime? ShareFrom { get; set; }
    public bool ShareIntroSeen { get; set; }
    public bool SharePending { get; set; }
    public string? SharePendingCode { get; set; }
    public string? ShareKey { get; set; }
    public string? ShareHome { get; set; }
    public string? ShareInstall { get; set; }
    public string? SharePlayer { get; set; }
    public string? ShareSalt { get; set; }

    // Usage counts and feedback
    public bool UsageEnabled { get; set; } = true;
    public string? UsageId { get; set; }
    public string? UsageSince { get; set; }
    public string? VoterId { get; set; }

    /// <summary>The overlay's preferences, made with its defaults the first time it is asked for.</summary>
    public OverlayPrefs Overlay(string id)
        => Overlays.TryGetValue(id, out var p) ? p : Overlays[id] = OverlayKinds.Defaults(id);

    /// <summary>A copy of a character's entered counts, to change and hand back.</summary>
    public Dictionary<string, EnteredCount> CountsFor(string character)
        => new(EnteredCounts.FirstOrDefault(kv => kv.Key.Equals(character, StringComparison.OrdinalIgnoreCase)).Value
            ?? new Dictionary<string, EnteredCount>(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only unreadable, unparsable or forbidden files fall back to defaults. A file holding the
    /// JSON literal null also gives defaults.
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings s;
        try { s = File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new() : new(); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            LogError("reading settings", ex);
            s = new();
        }
        // Overlay() first creates the crawl overlay with its defaults, so a revision 1 position
        // overrides only Left and Top.
        if (s.OverlayLeft is { } left) s.Overlay(OverlayKinds.Crawl).Left = left;
        if (s.OverlayTop is { } top) s.Overlay(OverlayKinds.Crawl).Top = top;
        if (s.MeterVisible is { } meter) s.Overlay(OverlayKinds.Meter).Visible = meter;
        // Clearing these makes WhenWritingNull drop them from the next save, so the migration runs
        // once per file.
        s.OverlayLeft = s.OverlayTop = null;
        s.MeterVisible = null;
        // An older file is stamped as current on load, and the next Save writes it in the new
        // layout.
        s.Revision = CurrentRevision;
        return s;
    }

    /// <summary>Writes the file beside itself first, so a crash mid-write leaves the old one whole.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            // The temp file sits in the same folder, so the move is a rename on one volume and
            // replaces the old file whole.
            var tmp = FilePath + ".tmp";
            lock (LogLock) // one writer at a time: the timers and the UI both save
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
                File.Move(tmp, FilePath, overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LogError("saving settings", ex); }
    }

    /// <summary>Appends the error to error.log and counts it; never throws.</summary>
    public static void LogError(string what, Exception ex)
    {
        // The count goes first and in its own try, so a failure there still leaves the line in
        // error.log.
        try { UsageMetrics.Default.Error(what, ex); } catch { }
        try
        {
            Directory.CreateDirectory(DataDir);
            // Local time, one line per error, with the full exception text including the stack.
            lock (LogLock) File.AppendAllText(ErrorLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}: {ex}{Environment.NewLine}");
        }
        catch { }
    }
}

/// <summary>Where the main window was last, and whether it was maximized.</summary>
public sealed record MainPlacement(double Left, double Top, double Width, double Height, bool Maximized);
