namespace BelleTia.Engine.Analysis;

/// <summary>Expected base loot, split into mote and fragment expectations.</summary>
public sealed record LootParts(double MoteT5, double MoteHighTierT5, double FragmentT5, double FragmentHighTierT5);
