// Ask the data — the structured answer the /ask page (and its MCP twin) renders:
// headline numbers plus small lists. Lists, not strings, so the front end decorates
// the values itself and the MCP tool hands an agent the same fields directly.

using System.Collections.Generic;

namespace BelleTia.Engine.Pages;

/// <summary>
/// The sections that Kind does not cover arrive as null, so consumers must check Kind before using
/// them. The defaulted parameters at the end let existing positional calls compile unchanged, and
/// any new field has to go after them. Record equality compares the list members by reference, so
/// two answers with identical rows are not equal.
/// </summary>
public sealed record AskAnswer(
    string Kind, string Q,                     // "farm" | "route" | "community" | "none"; the framed question
    string Where, string With,                 // the place; the answer's companion (trio / route span)
    int Level, int LevelCap,                   // the character's level; the game's level ceiling
    int Visits,                                // seen-visits the signal is built from (the confidence)
    int DddLeftOut, int OpenLeftOut,           // instances kept out for being DDD / open-world
    double FarmRate, int Rank,                 // a place's rate (XP/min); its 1-based rank (0 on a route)
    string Trio,                               // named mobs ("" on a route)
    int XpExtra, double HalfLifeDays,          // EXP bonus otherwise; a route's step half-life
    AskSources Sources,
    AskRoute Route,      // "route"|"community" only (else null)
    AskFarm Farm,        // "farm"|"community" only (else null) — a suggestion, not a singular "best"
    AskDamage Damage,    // "farm"|"community" only (else null)
    AskDifficulty Difficulty, // "farm"|"community" only (else null)
    AskPool Community,   // "community"  only (else null)
    bool CommunityOpenWorld,   // community's door tally includes open-world doors
    // Where each pool range farms (gap fill) — same shape the /pool page shows.
    AskPlaces Places = null,
    string CommunityGap = null, // one standing server-wide-gap note (a thin range holding the pool up)
    // how fast this value is fading — score points per month. Null when nothing's standing.
    double? DriftPerMonth = null,
    // drop bonus — distinct from XpExtra, which is "+x% EXP" only.
    int BonusLeftOut = 0);

// The pool at work at a level — the same shape the /pool page shows.
public sealed record AskPlaces(string Scope,
    IReadOnlyList<AskPlaceLevel> Levels, IReadOnlyList<AskMapBar> Map);
/// <summary>
/// There is one entry per level. Rows keeps its given order, because nothing here sorts it.
/// </summary>
public sealed record AskPlaceLevel(int Level, string Window, IReadOnlyList<AskPlaceRow> Rows);
