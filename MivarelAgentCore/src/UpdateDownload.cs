using System.Security.Cryptography;

namespace Mivarel.Agent.Core;

/// <summary>Download-time verification primitives.</summary>
public static class UpdateDownload
{
    /// <summary>Local random name (16 bytes hex); the Portal file name is never used for local paths.</summary>
    public static string RandomFileName() =>
        "setup-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) + ".exe";

    /// <summary>Reject a known Content-Length that differs from the manifest; an unknown length is not a mismatch.</summary>
    public static bool ContentLengthOk(long? contentLength, UpdateManifest m) => contentLength is null || contentLength == m.Size;

    /// <summary>
    /// Copy at most m.Size bytes (never trusting the response): oversize fails fast without reading more, a short
    /// stream or hash mismatch fails. The caller owns the FileStream.
    /// </summary>
    public static async Task<bool> WriteAndVerifyAsync(Stream src, FileStream dst, UpdateManifest m, CancellationToken ct)
    {
        // The limit is the manifest size, so a longer response stops reading once it passes it.
        try { await StreamLimits.CopyAsync(src, dst, m.Size, ct); }
        catch (InvalidDataException) { return false; }
        // Flushed before hashing so Length and the hashed bytes include everything written.
        await dst.FlushAsync(ct);
        return HashMatches(dst, m);
    }

    /// <summary>Check of a finished write (size first, then SHA-256); rewinds so the caller still owns the stream.</summary>
    public static bool HashMatches(FileStream fs, UpdateManifest m)
    {
        // A short download is caught here, since CopyAsync only rejects bodies that are too long.
        if (fs.Length != m.Size) return false;
        // Rewinds before hashing, because the stream is left at the end after writing.
        fs.Position = 0;
        return Convert.ToHexStringLower(SHA256.HashData(fs)) == m.Sha256;
    }
}
