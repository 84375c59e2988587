/*
 * Makes a fresh P-256 key pair per instance and exports its public key as an SPKI PEM. Sign
 * base64url-encodes the JSON, signs the ASCII of that text with SHA-256 ECDSA, and returns
 * payload.signature. A signature therefore verifies only under the same instance's PublicKeyPem.
 */
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;

namespace Mivarel.Agent.Tests;

/// <summary>A P-256 key pair made per test run, signing in the Portal's envelope.</summary>
internal sealed class TestKeys
{
    private readonly AsymmetricCipherKeyPair _pair;

    public TestKeys()
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        _pair = gen.GenerateKeyPair();
        var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_pair.Public).GetDerEncoded();
        PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----";
    }

    public string PublicKeyPem { get; }

    public string Sign(string json)
    {
        var payload = B64Url(Encoding.UTF8.GetBytes(json));
        // PLAIN-ECDSA gives the fixed-length r||s form, 64 bytes for P-256, instead of DER.
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, _pair.Private);
        var bytes = Encoding.ASCII.GetBytes(payload);
        // The signed data is the encoded payload text, not the raw JSON bytes.
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return payload + "." + B64Url(signer.GenerateSignature());
    }

    /// <summary>
    /// Base64url with the padding removed.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
