using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mivarel.Agent.Core;

/// <summary>One entry of the Portal's signed update manifest.</summary>
public sealed record UpdateManifest(int V, string Type, string Version, string File, string Url, string Sha256, long Size);

/// <summary>Signed update manifest verification and install matching.</summary>
public static partial class UpdateCheck
{
    /// <summary>
    /// The manifest URL must equal this prefix plus the file name, so a signed manifest cannot
    /// point elsewhere.
    /// </summary>
    public const string DownloadPrefix = "https://downloads.example/download/";

    /// <summary>
    /// Anchored pattern: the file name cannot carry path separators or extra segments.
    /// </summary>
    [GeneratedRegex(@"^tordaria-Setup-\d+\.\d+\.\d+\.exe$")]
    private static partial Regex FileName();

    /// <summary>
    /// Lowercase only, matching the ToHexStringLower comparison in FileMatches.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{64}$")]
    private static partial Regex Sha256Hex();

    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJZLnG2bdJbUGynNyR7xvSu8BfZd5\n" +
        "CmEZHOAw6Zh67gfbN83IQgXAFnqn0UoJEY9pu8pp9y9PlASKf592uHPUnQ==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Verify the Portal's signed manifest and validate the parsed entry; null on failure.</summary>
    public static UpdateManifest? Verify(string manifest, string? publicKeyPem = null)
    {
        var payload = SignedData.Verify(manifest, publicKeyPem ?? PublicKeyPem);
        if (payload is null) return null;
        try
        {
            var m = JsonSerializer.Deserialize<UpdateManifest>(payload, JsonOpts.Options);
            // Every field is checked after the signature too, so only the exact expected shape is
            // accepted; a missing Url fails the equality.
            return m is not null && m.V == 1 && m.Type == "update" && m.Size > 0
                && Version.TryParse(m.Version, out _)
                && FileName().IsMatch(m.File ?? "") && m.Url == DownloadPrefix + m.File
                && Sha256Hex().IsMatch(m.Sha256 ?? "")
                ? m : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Strict numeric comparison; unparseable versions never count as newer.</summary>
    public static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;

    /// <summary>Size-first length check (no hashing) then SHA-256 vs the manifest, lowercase hex.</summary>
    public static bool FileMatches(string path, UpdateManifest m)
    {
        var info = new FileInfo(path);
        // The length check rejects wrong-sized files without reading them.
        if (!info.Exists || info.Length != m.Size) return false;
        using var fs = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(fs)) == m.Sha256;
    }
}
