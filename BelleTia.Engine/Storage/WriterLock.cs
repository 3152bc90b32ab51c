namespace BelleTia.Engine.Storage;

using System.IO;

/// <summary>Thrown when the store is held by another live process.</summary>
public sealed class StoreInUseException(string path, Exception inner) :
    IOException($"Another copy of BelleTia, or a developer tool, is already using {path}. "
              + "Close it first, or point the tool at a copy.", inner);

/// <summary>An OS-level exclusive hold on one database's writer side.</summary>
sealed class WriterLock : IDisposable
{
    private readonly FileStream _file;

    private WriterLock(FileStream file) { _file = file; }

    public static WriterLock Take(string dbPath)
    {
        // The full path makes relative and absolute spellings of one database share a single lock
        // file.
        var lockPath = Path.GetFullPath(dbPath) + ".writer";
        try
        {
            // FileShare.None is exclusive access, and the handle closes on
            // process death, so a crashed holder never wedges the store.
            return new WriterLock(new FileStream(lockPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
        }
        catch (IOException e) { throw new StoreInUseException(Path.GetFullPath(dbPath), e); }
    }

    /// <summary>
    /// Closing the handle deletes the lock file and frees the store for the next Take.
    /// </summary>
    public void Dispose() => _file.Dispose();
}
