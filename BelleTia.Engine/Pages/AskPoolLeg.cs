/*
 * One immutable record holds a place's level range, timing and rates.
 */
namespace BelleTia.Engine.Pages;

public sealed record AskPoolLeg(string Place, int From, int To, double Minutes, double PerLevel, double T5PerHour, int Players);
