namespace BelleTia.Engine.Analysis;

/// <summary>
/// One ranking factor: its key, display name, short tag text and hint.
/// </summary>
public sealed record PlanRole(string Key, string Name, string Short, string Hint);
