namespace BelleTia.Engine.Sharing;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Client-signed HTTP sharing.
/// </summary>
public static class ShareProtocol
{
    /// <summary>Signed-header scheme/version.</summary>
    public const string Prefix = "EQLP1";

    /// <summary>Default API origin.</summary>
    public const string DefaultApi = "https://api.routes.example";

    /// <summary>Default community distribution URL.</summary>
    public const string DefaultCommunity = "https://updates.routes.example/community/v1.json";

    /// <summary>The client identity derived from the public key.</summary>
    public static string InstallId(byte[] spki) => Hex(SHA256.HashData(spki)).Substring(0, 32);

    /// <summary>The canonical string the server verifies.</summary>
    public static string Canonical(string method, string path, long time, string install,
                                   ReadOnlySpan<byte> body) =>
        string.Join('\n', [Prefix, method, path, time.ToString(
            System.Globalization.CultureInfo.InvariantCulture), install,
            Hex(SHA256.HashData(body))]);

    /// <summary>A fresh P-256 signing key.</summary>
    public static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Signs <paramref name="canonical"/> as raw r||s.</summary>
    public static byte[] Sign(ECDsa key, string canonical) => key.SignData(
        Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256,
        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// Lowercase matters: Convert.ToHexString gives uppercase, and the canonical string is signed
    /// byte for byte, so case changes the signature. A SHA-256 digest is 32 bytes, or 64 hex
    /// characters; InstallId keeps the first 32 characters, which is 16 bytes.
    /// </summary>
    internal static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
}
