using BelleTia.Engine.Tracking;

namespace BelleTia.Engine.Storage;

/// <summary>Where the tracker stood after the last commit: its state, how far each log was read
/// (path → byte offset) and the time of the last line.</summary>
public sealed class Checkpoint
{
    /// <summary>
    /// Starts as an empty state, so a fresh checkpoint never holds a null one.
    /// </summary>
    public EngineState State { get; set; } = new();
    public Dictionary<string, long> Offsets { get; set; } = new();
    public DateTime? LastTime { get; set; }
}
