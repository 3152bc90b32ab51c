namespace BelleTia.Engine.Analysis;

/// <summary>The parsed agent query fields.</summary>
public sealed record AskQuery(string Q, int? From, int? To, string? Goal, int? At, string Scope,
    string Diff, string? Where = null, string? With = null);
