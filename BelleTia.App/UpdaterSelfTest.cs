/*
 * Checks which release the updater offers across a fixed table of beta-channel cases, and writes a
 * plain-text report. For each case it creates a temporary directory holding a stable feed, an
 * optional beta feed and an empty install folder. It then runs the real Updater against those
 * files, with a locator that reports the case's current version. Feed records which channel each
 * version came from in the shared Channels map, so the offered release can be labelled
 * "version@channel" and compared with the expected string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Velopack.Locators;

namespace BelleTia.App;

/// <summary>Proves the beta channel works: published feeds, a fake installed version, and
/// the real UpdateManager picking the release it would offer. It runs Velopack against real
/// files, so it is the check on what the restart actually does.</summary>
static class UpdaterSelfTest
{
    /// <summary>
    /// Expect is null when no update should be offered, and the report shows this as "stay".
    /// </summary>
    sealed record Case(string Name, string Current, bool Beta, string[] Stable, string[]? BetaFeed, string? Expect);

    static readonly Case[] Cases =
    [
        new("regular copy ignores the beta", "0.8.1", false, ["0.8.1"], ["0.9.0-beta.1"], null),
        new("joining the beta finds it", "0.8.1", true, ["0.8.1"], ["0.9.0-beta.1"], "0.9.0-beta.1@beta"),
        new("left the beta: no step back to an older regular release", "0.9.0-beta.1", false, ["0.8.2"], ["0.9.0-beta.1"], null),
        new("left the beta: the regular release that passes it", "0.9.0-beta.1", false, ["0.9.0"], ["0.9.0-beta.1"], "0.9.0@win"),
        new("in the beta: a regular release newer than the beta wins", "0.9.0-beta.1", true, ["0.9.0"], ["0.9.0-beta.1"], "0.9.0@win"),
        new("in the beta: 0.8.2 beats 0.8.2-beta.1", "0.8.1", true, ["0.8.2"], ["0.8.2-beta.1"], "0.8.2@win"),
        new("in the beta: the next beta", "0.9.0-beta.1", true, ["0.8.2"], ["0.9.0-beta.1", "0.9.0-beta.2"], "0.9.0-beta.2@beta"),
        new("in the beta before any beta is published", "0.8.0", true, ["0.8.1"], null, "0.8.1@win"),
        new("regular update as before", "0.7.5", false, ["0.7.5", "0.8.1"], null, "0.8.1@win"),
    ];

    /// <summary>
    /// Keys are "directory|version", so cases never clash, because each case has its own directory.
    /// </summary>
    static readonly Dictionary<string, string> Channels = [];

    public static void Run(string reportPath)
    {
        var lines = new List<string>();
        int failed = 0;
        foreach (var c in Cases)
        {
            // Uses the first 8 hex digits of a new GUID for a fresh directory per case.
            var dir = Path.Combine(Path.GetTempPath(), "eqlp-updater-test-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);
            try
            {
                Feed(dir, "win", c.Stable);
                if (c.BetaFeed is not null) Feed(dir, "beta", c.BetaFeed);
                var root = Directory.CreateDirectory(Path.Combine(dir, "installed")).FullName;
                var offered = new Updater(dir, new TestVelopackLocator("BelleTia", c.Current, root, null))
                { Beta = c.Beta }.FindAsync().GetAwaiter().GetResult();
                // For the "joining the beta" case, an offered 0.9.0-beta.1 that was written by the
                // beta feed gives "0.9.0-beta.1@beta".
                string? got = offered is null
                    ? null
                    : $"{offered.Value.Info.TargetFullRelease.Version}@{(offered.Value.From is null ? "?" : Channel(dir, offered.Value.Info.TargetFullRelease.Version.ToString()))}";
                bool pass = got == c.Expect;
                if (!pass) failed++;
                lines.Add($"{(pass ? "ok  " : "FAIL")} {c.Name}: on {c.Current}, beta {(c.Beta ? "on" : "off")} -> {got ?? "stay"} (expected {c.Expect ?? "stay"})");
            }
            catch (Exception ex)
            {
                failed++;
                lines.Add($"FAIL {c.Name}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Only IOException is swallowed here, so any other exception from the delete ends
                // the run.
                try { Directory.Delete(dir, recursive: true); } catch (IOException) { }
            }
        }
        lines.Add(failed == 0 ? $"all {Cases.Length} passed" : $"{failed} of {Cases.Length} failed");
        File.WriteAllLines(reportPath, lines);
    }

    static string Channel(string dir, string version) => Channels.GetValueOrDefault(dir + "|" + version, "?");

    static void Feed(string dir, string channel, string[] versions)
    {
        var assets = new
        {
            Assets = versions.Select(v =>
            {
                // Runs lazily, when Serialize enumerates the sequence, so Channels is filled
                // before FindAsync reads the feed.
                Channels[dir + "|" + v] = channel;
                return new
                {
                    PackageId = "BelleTia",
                    Version = v,
                    Type = "Full",
                    FileName = "BelleTia-" + v + "-full.nupkg",
                    SHA1 = new string('0', 40),
                    SHA256 = new string('0', 64),
                    Size = 1L,
                    NotesMarkdown = "",
                    NotesHTML = ""
                };
            })
        };
        // Feeds are named releases.win.json or releases.beta.json after their channel.
        File.WriteAllText(Path.Combine(dir, "releases." + channel + ".json"),
            JsonSerializer.Serialize(assets));
    }
}
