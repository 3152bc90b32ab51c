/*
 * Checks that one store file keeps characters apart. Two characters on different servers are
 * imported into the same database, one of them is reset, and only its data is gone. It also checks
 * that a second store cannot open the file while one is open.
 */
using BelleTia.Engine.IO;
using BelleTia.Engine.Live;
using BelleTia.Engine.Storage;
using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Tests;

public class StoreTests
{
    static readonly DateTime Start = new(2026, 12, 1, 10, 0, 0);

    /// <summary>Imports the crawl log of a character on a server, as the app does, into the store in
    /// <paramref name="dir"/>.</summary>
    static async Task Track(string dir, string server)
    {
        var log = Path.Combine(dir, $"eqlog_Kestrel_{server}.txt");
        File.WriteAllLines(log, Logs.Crawl(Start));
        // The store is disposed when Track returns, which lets the next call and the test open the
        // same file.
        using var store = new PathfinderStore(Path.Combine(dir, "belletia.db"));
        using var svc = new TrackerService(store, new CharacterLogs("Kestrel", server, log, [log]), new TrackerOptions());
        await svc.ImportHistoryAsync();
    }

    [Fact]
    public async Task Characters_are_kept_apart_and_a_reset_forgets_only_one()
    {
        var dir = Logs.Folder();
        await Track(dir, "test");
        await Track(dir, "other");

        using var store = new PathfinderStore(Path.Combine(dir, "belletia.db"));
        // Keys are the character name and the server joined by an underscore, as in Kestrel_test.
        store.Reset("Kestrel_test");
        Assert.Null(store.LoadCheckpoint("Kestrel_test"));
        Assert.Empty(store.RecentVisits("Kestrel_test", 10));
        Assert.Empty(store.AllLoot("Kestrel_test"));
        Assert.Single(store.RecentVisits("Kestrel_other", 10));
        Assert.Equal(2, store.KillsSince("Kestrel_other", DateTime.MinValue).Count);
        // The store opened above is still held, so a second one on the same file throws.
        Assert.Throws<StoreInUseException>(() => new PathfinderStore(Path.Combine(dir, "belletia.db")));
    }
}
