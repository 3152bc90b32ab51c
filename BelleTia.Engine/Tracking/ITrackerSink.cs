using System;
using BelleTia.Engine.Model;

namespace BelleTia.Engine.Tracking;

/// <summary>A captured kill.</summary>
public sealed record KillRecord(DateTime Time, string VisitId, string Zone,
    int? Difficulty, int? Level, string Mob, double Percent, bool Party, double? KillSeconds);

/// <summary>A loot event, marked with its source.</summary>
public sealed record LootRecord(DateTime Time, string VisitId, string Zone, LootKind Kind,
    MoteTier Tier, int Count, string Source, bool FromChest, bool Spent);

/// <summary>A level event.</summary>
public sealed record LevelRecord(DateTime Time, string Kind, int? Level, string Detail);

/// <summary>Receives tracking events; every handler is optional.</summary>
public interface ITrackerSink
{
    /// <summary>
    /// Empty default bodies let a sink implement only the events it needs; call them through an
    /// ITrackerSink reference, because default interface members are not visible on the class type.
    /// </summary>
    void OnVisitClosed(Visit visit) { }
    void OnVisitUpdated(Visit visit) { }
    void OnKill(KillRecord kill) { }
    void OnLoot(LootRecord loot) { }
    void OnLevel(LevelRecord level) { }
    void OnHighTier(HighTierDrop drop) { }
}
