using System.Security.Cryptography;
using System.Text;
using System.Windows;
using BelleTia.Engine;
using Velopack;

namespace BelleTia.App;

/// <summary>
/// Application entry point: hands lifecycle hooks to Velopack, routes the developer and test
/// command lines, then enforces a single running instance per data root before starting the app.
/// </summary>
public static class Program
{
    /// <summary>
    /// Splits the mutex and signal name for the one sanctioned nonstandard data root, so two safe
    /// instances can run side by side (debug snapshot runs) without tripping the live app's
    /// single-instance guard. Production, portable mode, and every test sub-hive (those live under
    /// APPDATA) all keep the plain name and therefore stay single-instance exactly as before.
    /// </summary>
    private static string Instance => AppSettings.IsolatedDataDir is null
        ? ""
        : "." + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(AppSettings.IsolatedDataDir.ToLowerInvariant()))).Substring(0, 12);

    /// <summary>
    /// Carries the same suffix as the mutex name, so a second launch signals the instance guarding
    /// the same data root and never a different one.
    /// </summary>
    internal static readonly string ShowSignalName = @"Local\BelleTia.Show" + Instance;

    /// <summary>STAThread is required for WPF and the WebView2 dialogs.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Single application-facing entry point. Velopack owns the process lifecycle
        // hooks here: the custom --start-after-update recovery launch and the
        // --velopack-restarted hook both arrive as ordinary command-line arguments, while
        // current Velopack locator/install/update arguments pass through untouched. The Build
        // call must therefore precede every custom argument parser below.
        VelopackApp.Build()
            .OnRestarted(v => App.UpdatedTo = v.ToString())
            .Run();

        // The developer and test command lines return before the mutex is taken, so they run even
        // while the app is open.
        if (args.Length >= 2 && args[0] == "--snapshot")
        {
            DevSnapshots.Run(args);
            return;
        }
        if (args.Length >= 4 && args[0] == "--meter-snapshot")
        {
            DevSnapshots.RunMeter(args);
            return;
        }
        if (args.Length >= 2 && args[0] == "--updater-test")
        {
            UpdaterSelfTest.Run(args[1]);
            return;
        }

        // Only "Tray" or "Minimized" set an override. Any other second argument starts the app
        // normally.
        var autoStart = args.Length >= 2 && args[0] == "--start-after-update"
            && args[1] is "Tray" or "Minimized";
        if (autoStart)
            App.StartOverride = args[1];

        // A nonstandard data root adds "." plus the first 12 hex digits of the SHA-256 of its
        // lowercased path. Paths that differ only in case therefore share one name.
        var mutex = new Mutex(true, @"Local\BelleTia.SingleInstance" + Instance, out var first);
        try
        {
            if (!first)
            {
                // A second launch while already running just brings the existing window up.
                if (EventWaitHandle.TryOpenExisting(ShowSignalName, out var signal))
                {
                    using (signal) { signal.Set(); }
                }
                else
                {
                    // The running instance predates this signal, so only a notice can be shown.
                    MessageBox.Show("BelleTia is already running. Look for the compass in the system tray.",
                        "BelleTia", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        finally
        {
            // Referencing the mutex here keeps it reachable through app.Run, so the guard holds
            // for the whole session.
            mutex.Dispose();
        }
    }
}
