using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Mivarel.Agent.Core;

/// <summary>
/// Verification half of the Portal's shared signing envelope:
/// "base64url(payload JSON).base64url(ECDSA P-256/SHA-256, IEEE P1363)". Fail closed.
/// </summary>
public static class SignedData
{
    /// <summary>The payload bytes if the signature verifies, otherwise null.</summary>
    public static byte[]? Verify(string signed, string publicKeyPem)
    {
        if (string.IsNullOrEmpty(signed)) return null;
        int dot = signed.IndexOf('.');
        // Exactly one dot with a non-empty payload before it; "a.b.c" or ".sig" are rejected
        // outright.
        if (dot <= 0 || dot != signed.LastIndexOf('.')) return null;
        try
        {
            // The signature covers the base64url text as sent, not the decoded JSON, so the
            // payload is decoded only after it verifies.
            var payload = signed[..dot];
            var sig = Base64Url.DecodeFromChars(signed.AsSpan(dot + 1));
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.VerifyData(Encoding.ASCII.GetBytes(payload), sig,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? Base64Url.DecodeFromChars(payload.AsSpan()) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            // Malformed base64, a bad key or a bad signature all map to null, so callers have one
            // failure case to handle.
            return null;
        }
    }
}
