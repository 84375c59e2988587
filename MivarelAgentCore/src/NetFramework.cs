// .NET Framework only: what net48 and the packages leave out for this assembly — the regex source
// generator, and ECDsa with DSASignatureFormat for SignedData (Mono has no ECDsa; this one verifies
// with BouncyCastle).
#if NETFRAMEWORK
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;
    }
}

namespace Mivarel.Agent.Core
{
    public static partial class UpdateCheck
    {
        private static readonly Regex FileNameRegex = FromAttribute(nameof(FileName));
        private static readonly Regex Sha256HexRegex = FromAttribute(nameof(Sha256Hex));
        private static partial Regex FileName() => FileNameRegex;
        private static partial Regex Sha256Hex() => Sha256HexRegex;

        /// <summary>What the generator would build: the pattern on the method's [GeneratedRegex].</summary>
        private static Regex FromAttribute(string method) => new(typeof(UpdateCheck)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!.Pattern, RegexOptions.Compiled);
    }

    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation }

    /// <summary>Verify-only ECDSA over a PEM public key; every failure is a CryptographicException.</summary>
    internal sealed class ECDsa : IDisposable
    {
        private AsymmetricKeyParameter? _key;

        public static ECDsa Create() => new();

        public void ImportFromPem(string pem)
        {
            var body = string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----", StringComparison.Ordinal)));
            try { _key = PublicKeyFactory.CreateKey(Convert.FromBase64String(body.Trim())); }
            catch (Exception e) { throw new CryptographicException(e.Message, e); }
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
        {
            if (_key is null || hash != HashAlgorithmName.SHA256) throw new CryptographicException("No key or unsupported hash");
            try
            {
                var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
                signer.Init(false, _key);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(signature);
            }
            catch (Exception e) { throw new CryptographicException(e.Message, e); }
        }

        public void Dispose() { }
    }
}
#endif
