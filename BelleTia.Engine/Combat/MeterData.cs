using System;
using System.Collections.Generic;

namespace BelleTia.Engine.Combat;

/// <summary>
/// A row built with only the first eight values is an "other" row, with no Open or Key, zero counts
/// and Live false; UsualPct and Tick are nullable and stay null unless given.
/// </summary>
public sealed record MeterRow(
    string Layout,
    string Label, string Sub,
    long Amount, double PerSecond, double Share, double Bar,
    double? UsualPct,
    // How pressing on it goes deeper: "fight", "player", "ability" - or
    // "other" when pressing it changes nothing.
    string       Kind              = "other",
    string?      Open              = null,
    string?      Key               = null,
    DateTime?    FightStart        = null,
    double       Seconds           = 0.0,
    int          Count             = 0,
    int          Hits              = 0,
    int          Crits             = 0,
    int          Max               = 0,
    bool         Live              = false,
    double?      Tick              = null);

/// <summary>
/// Clock defaults to "active", so a view built without it reports Seconds as active time.
/// </summary>
public sealed record MeterView(
    string Title, double Seconds, double PerSecond, string Unit,
    double? UsualPct, string By, bool CanBack,
    IReadOnlyList<MeterRow> Rows, string Footer, string PlaceLabel,
    // "active" = clock over the picked streams (damage, healing, damage-
    // taken); "span" = clock over all combat, straight by subject and
    // ability (healed, taken). `Seconds` is always the clock the rates
    // divide by; `By` names it for the header.
    string Clock = "active",
    // Legacy: the throughput shard reserves one Other row for the streams a
    // damage board filters away; reads back as 0 and the rows ride in the
    // board itself.
    double OtherSeconds = 0.0, double OtherPerSecond = 0.0);
