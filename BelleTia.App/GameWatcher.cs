namespace BelleTia.App;

/// <summary>
/// Watches whether EverQuest (eqgame.exe) is running, polling every 3 s and raising
/// <see cref="Changed"/> on each transition. Any process named "eqgame" counts; the name is the only check.
/// </summary>
sealed class GameWatcher : IDisposable
{
    const string ProcessName = "eqgame";

    readonly System.Windows.Threading.DispatcherTimer _timer;

    public bool Running { get; private set; }
    public DateTime? StartedAt { get; private set; }
    public event Action<bool>? Changed;

    public GameWatcher()
    {
        // Checked synchronously once in case EQ is already up when the app opens.
        (Running, var since) = Check();
        // since is null when no instance's StartTime could be read; the current time stands in
        // then.
        if (Running) StartedAt = since ?? DateTime.Now;

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) =>
        {
            var (now, since) = Check();
            // Only a change of state raises Changed, not every poll.
            if (now == Running) return;
            Running = now;
            StartedAt = now ? (since ?? DateTime.Now) : null;
            Changed?.Invoke(now);
        };
        _timer.Start();
    }

    public static bool IsRunning() => Check().running;

    /// <summary>
    /// Running or not, plus when it started (<c>Process.StartTime</c>, the process's own creation
    /// time, not when the app noticed it).
    /// </summary>
    static (bool running, DateTime? since) Check()
    {
        var all = System.Diagnostics.Process.GetProcessesByName(ProcessName);
        DateTime? since = null;
        foreach (var p in all)
        {
            // StartTime can throw for a process this app may not query; that instance is skipped,
            // and the earliest readable start across several instances wins.
            try { if (since is null || p.StartTime < since) since = p.StartTime; } catch (Exception) { }
            // Each Process holds a handle, so all are disposed, not just the first.
            p.Dispose();
        }
        return (all.Length > 0, since);
    }

    [System.Runtime.InteropServices.DllImport("psapi.dll", SetLastError = true)]
    static extern bool EmptyWorkingSet(nint process);

    /// <summary>
    /// Return the app's own working set to Windows: a full blocking, compacting collection,
    /// then EmptyWorkingSet on the current process so the OS trims resident pages.
    /// </summary>
    public static void TrimMemory()
    {
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        // Any failure to trim is ignored; the collection above has already run.
        try { EmptyWorkingSet(System.Diagnostics.Process.GetCurrentProcess().Handle); } catch { }
    }

    public void Dispose()
    {
        // Stopping the timer ends the polling; handlers on Changed stay attached.
        _timer.Stop();
    }
}
