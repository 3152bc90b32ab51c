/*
 * Two immutable positional records carry a route between two integer points and its per-place
 * comparisons.
 */
using System.Collections.Generic;

namespace BelleTia.Engine.Pages;
/// <summary>
/// Record equality compares the list members by reference, so routes with equal legs held in
/// separate lists are unequal.
/// </summary>
public sealed record class AskRoute(
    int From,
    int To,
    string Goal,
    double Minutes,
    double T5,
    IReadOnlyList<AskLeg> Legs,
    IReadOnlyList<int> Gaps,
    AskRouteSummary Fastest,
    AskRouteSummary WithMotes,
    AskSide Solo,
    AskSide Group,
    IReadOnlyList<AskAlternative> Alternatives,
    int PlacesSeen,
    double SwitchMinutes,
    AskPoolRoute Community,
    IReadOnlyList<AskVersus> Versus);
/// <summary>
/// Equality compares the paired Mine and Theirs doubles exactly.
/// </summary>
public sealed record class AskVersus(
    string Place,
    int From,
    int To,
    int Levels,
    double Mine,
    double Theirs,
    int Crawls,
    int Players,
    double KillsMine,
    double KillsTheirs);
