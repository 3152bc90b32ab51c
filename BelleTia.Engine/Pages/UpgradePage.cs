/*
 * Builds the upgrade page's response from a character's logs, the mote bank and an optional JSON
 * request. It looks for the inventory export beside the live log and reads gear from it when
 * present. It takes the current banked and carried amounts from the bank and its events. When the
 * request is a JSON object, it parses the target, copies, merge and numeric fields into a single
 * UpgradePlanner call. Without a request object the plan is null.
 */
using System.Text.Json;

namespace BelleTia.Engine.Pages;

/// <summary>The upgrade page: the character's gear from the inventory export, the mote bank, and a plan for the item or spell the request names.</summary>
public static class UpgradePage
{
    public static object Build(IO.CharacterLogs logs, Upgrades.MoteBank bank, List<Upgrades.BankEvent> events, JsonElement? request)
    {
        // When the live path has no directory part, no export path is formed and the export is
        // reported absent.
        var folder = Path.GetDirectoryName(logs.LivePath);
        var exportPath = folder is null ? null : Upgrades.InventoryExport.PathFor(folder, logs.Name, logs.Server);
        var hasExport = exportPath is not null && File.Exists(exportPath);
        var gear = new List<Upgrades.GearItem>();
        string? exportError = null;
        // Only I/O failures are caught; their message goes out as the export error and gear stays
        // empty.
        if (hasExport) try { gear = Upgrades.InventoryExport.ReadGear(exportPath!); } catch (IOException e) { exportError = e.Message; }

        var (banked, carried, since) = bank.Current(events);
        // A spell target takes no item copies; a copy is a bare tier or a { tier, progress } object.
        var spell = request is { ValueKind: JsonValueKind.Object } rq && rq.TryGetProperty("target", out var tgt) && tgt.ValueKind == JsonValueKind.String && tgt.GetString() == "spell";
        // Numbers become copies at progress 0, objects need an integer "tier" with "progress"
        // defaulting to 0, and other elements are dropped; for example, [5,
        // {"tier":7,"progress":40}, "x"] gives (5,0) and (7,40), and at most 12 copies are kept.
        var copies = !spell && request is { ValueKind: JsonValueKind.Object } request2
            && request2.TryGetProperty("copies", out var cps) && cps.ValueKind == JsonValueKind.Array
            ? cps.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var n) ? new Upgrades.ItemCopy(n, 0L)
                : x.ValueKind == JsonValueKind.Object && x.TryGetProperty("tier", out var tt) && tt.TryGetInt32(out var ct)
                    ? new Upgrades.ItemCopy(ct, x.TryGetProperty("progress", out var pp) && pp.TryGetInt64(out var lp) ? lp : 0L) : null)
                .OfType<Upgrades.ItemCopy>().Take(12).ToArray()
            : [];
        // Merge is the default; only an explicit false turns it off.
        var merge = !(request is { ValueKind: JsonValueKind.Object } r2 && r2.TryGetProperty("merge", out var mg) && mg.ValueKind == JsonValueKind.False);
        // Missing or non-integer fields fall back to tier 0, progress 0, goal 10 and vtps 0.
        var plan = request is { ValueKind: JsonValueKind.Object } r ? Upgrades.UpgradePlanner.Plan(new(
            spell ? Model.UpgradeTarget.Spell : Model.UpgradeTarget.Gear, Int(r, "tier"), Int(r, "progress"), Int(r, "goal", 10),
            banked, carried, Int(r, "vtps"), copies, merge)) : null;
        // The stored motes, fragments and vtps are reported beside the banked and carried figures
        // worked out from the events.
        return new { _page = "upgrade", export = new { file = exportPath is null ? null : Path.GetFileName(exportPath), present = hasExport, updated = hasExport ? File.GetLastWriteTime(exportPath!) : (DateTime?)null, error = exportError },
            gear, bank = new { stored = new { bank.Motes, bank.Fragments, bank.Vtps }, entered = bank.EnteredAt, banked, carried, bank.Vtps, since }, plan };
    }

    /// <summary>
    /// Gives d when the key is absent or its value does not fit an int.
    /// </summary>
    private static int Int(JsonElement r, string k, int d = 0) => r.TryGetProperty(k, out var v) && v.TryGetInt32(out var n) ? n : d;
}
