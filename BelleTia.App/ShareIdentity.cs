using System.IO;
using System.Security.Cryptography;
using System.Text;
using BelleTia.Engine.Sharing;

namespace BelleTia.App;

/// <summary>The Windows platform owns the player's private share key per the shared-sharing
/// contract: the engine only imports and exports PKCS#8 bytes, and this file is the one holding
/// them. The key is sealed with DPAPI under a fixed entropy string and stored in the settings,
/// so nothing else can read it even though the blob travels in a file the player might copy.</summary>
internal static class ShareIdentity
{
    /// <summary>
    /// These bytes are part of every stored blob's seal. Changing them makes every existing key
    /// fail to open, and Load then reports the player as shareless.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BelleTia share key v1");

    /// <summary>The stored identity, or null when none exists -- or when the blob cannot be opened
    /// (another Windows user, or settings copied from another PC). Null-not-throw, so a missing or
    /// unreadable key means "this player is shareless", exactly like Mac and Android.</summary>
    public static ECDsa? Load(AppSettings s)
    {
        // Null or empty means there is no identity.
        if (s.ShareKey is not { Length: > 0 } blob)
            return null;
        try
        {
            // A damaged Base64 string raises FormatException, and a blob sealed by another Windows
            // user raises CryptographicException. The catch below handles both.
            var der = ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy,
                DataProtectionScope.CurrentUser);
            var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(der, out _);
            // Wipes the plaintext key bytes once the key object has been built from them.
            CryptographicOperations.ZeroMemory(der);
            return ecdsa;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            AppSettings.LogError("share key unreadable (another Windows user, or settings copied from another PC)", ex);
            return null;
        }
    }

    /// <summary>Generates a fresh identity and persists it. Unlike the Mac/Android stores, DPAPI
    /// cannot fail, so this returns a usable key unconditionally.</summary>
    public static ECDsa Create(AppSettings s)
    {
        var ecdsa = ShareProtocol.NewKey();
        var der = ecdsa.ExportPkcs8PrivateKey();
        // Only the settings fields are set here. Writing them to disk is left to the caller, as
        // TurnOnAsync does.
        s.ShareKey = Convert.ToBase64String(ProtectedData.Protect(der, Entropy, DataProtectionScope.CurrentUser));
        s.ShareHome = AppSettings.DataDir;
        CryptographicOperations.ZeroMemory(der);
        return ecdsa;
    }
}

/// <summary>Per-character record of the rows already sent (row id → hash), persisted under
/// <see cref="AppSettings.DataDir"/> so it survives a restart. A row whose hash changed is sent
/// again. Never cleared automatically.</summary>
internal sealed class ShareLedger
{
    private static string FilePath => Path.Combine(AppSettings.DataDir, "share-ledger.json");

    /// <summary>Whose ledger this is, stamped at load. A file surviving its owner must read as
    /// empty, so another player's records are never inherited.</summary>
    public string? Player { get; set; }

    public Dictionary<string, Dictionary<string, string>> Characters { get; set; } = new();

    public static ShareLedger Load(string player)
    {
        try
        {
            // A missing file, a null result or a file stamped for another player all fall through
            // to a fresh ledger.
            if (File.Exists(FilePath) && System.Text.Json.JsonSerializer.Deserialize<ShareLedger>(File.ReadAllText(FilePath)) is { } l
                && l.Player == player)
                return l;
        }
        catch (Exception ex)
        {
            AppSettings.LogError("share ledger unreadable", ex);
        }
        // An unreadable ledger also reads as empty, which only means its rows are sent again.
        return new() { Player = player };
    }

    /// <summary>The character's sent table, created empty on first sight.</summary>
    public Dictionary<string, string> For(string character) =>
        Characters.TryGetValue(character, out var byBundle) ? byBundle : Characters[character] = new();

    public void Save()
    {
        Directory.CreateDirectory(AppSettings.DataDir);
        // Writing a temp file and moving it over the old one means a crash mid-write leaves the
        // previous ledger whole, never truncated.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>Deleted with the share key (new identity, or sharing off): under a fresh key every
    /// row is sent again.</summary>
    public static void Forget()
    {
        try
        {
            // A missing file is not an error. An IOException is swallowed so the caller's reset
            // still completes.
            File.Delete(FilePath);
        }
        catch (IOException)
        {
        }
    }
}
