namespace BelleTia.Engine.Combat;

/// <summary>
/// What the meter asks for: the scope edge, the grouping, the metric half, the row's drill
/// target when there is one (fighter → their skill breakdown; mob → who dealt the damage),
/// the two timestamp anchors — each only when that fight was the one named — and the clock.
/// </summary>
public sealed record MeterQuery(string Scope = "fight", string By = "fighter", string Mode = "damage",
                                string? Fighter = null, string? Mob = null,
                                DateTime? FightStart = null, string? FightMob = null,
                                string Clock = "active");
