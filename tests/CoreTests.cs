/*
 * Tests the core pieces without a server: settings persistence, signature envelopes, update
 * manifests, the retry window and download verification. Signed inputs come from a per-run
 * TestKeys pair. Manifest builds update-manifest JSON that other tests may reuse.
 */
using System.Security.Cryptography;
using System.Text;
using Mivarel.Agent.Core;

namespace Mivarel.Agent.Tests;

public class CoreTests
{
    private static readonly TestKeys Keys = new();

    [Fact]
    public void SettingsRoundTripAndCorruptFileLoadsDefaults()
    {
        // The random directory does not exist yet, so saving the settings has to create it.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");
        Settings.Load(path).Update(s => { s.AutoUpdate = false; s.Allowed.Add("https://shop.example"); });
        var loaded = Settings.Load(path);
        Assert.False(loaded.Read(s => s.AutoUpdate));
        Assert.Equal(["https://shop.example"], loaded.Read(s => s.Allowed));

        File.WriteAllText(path, "{ not json");
        // Corrupt JSON loads defaults, in which AutoUpdate is true.
        Assert.True(Settings.Load(path).Read(s => s.AutoUpdate));
    }

    [Fact]
    public void SignedDataVerifiesOnlyTheSignedPayload()
    {
        var signed = Keys.Sign("{\"a\":1}");
        Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString(SignedData.Verify(signed, Keys.PublicKeyPem)!));

        var dot = signed.IndexOf('.');
        // Puts another payload in front of this signature, so the signature no longer matches the
        // payload.
        var otherPayload = Keys.Sign("{\"a\":2}").Substring(0, dot) + signed.Substring(dot);
        // Second-to-last character: a 64-byte signature leaves unused bits in the final base64url
        // character, so flipping that one might not change the decoded bytes.
        var last = signed.Length - 2;
        var flipped = signed.Substring(0, last) + (signed[last] == 'A' ? 'B' : 'A') + signed.Substring(last + 1);
        Assert.Null(SignedData.Verify(otherPayload, Keys.PublicKeyPem));
        Assert.Null(SignedData.Verify(flipped, Keys.PublicKeyPem));
        Assert.Null(SignedData.Verify(signed, new TestKeys().PublicKeyPem));
    }

    /// <summary>
    /// The sha256 is 64 hex characters and the size is 10, enough to pass shape checks.
    /// </summary>
    internal static string Manifest(string file, string url, string version = "1.2.0") =>
        $$"""{"v":1,"type":"update","version":"{{version}}","file":"{{file}}","url":"{{url}}","sha256":"{{new string('a', 64)}}","size":10}""";

    [Fact]
    public void UpdateManifestMustPointAtItsOwnFile()
    {
        const string file = "tordaria-Setup-1.2.0.exe";
        // The url must be DownloadPrefix followed by the same file name; the same file on another
        // host is rejected.
        var m = UpdateCheck.Verify(Keys.Sign(Manifest(file, UpdateCheck.DownloadPrefix + file)), Keys.PublicKeyPem);
        Assert.Equal("1.2.0", m?.Version);
        Assert.Null(UpdateCheck.Verify(Keys.Sign(Manifest(file, "https://elsewhere.example/" + file)), Keys.PublicKeyPem));
    }

    [Fact]
    public void FailedUpdateIsRetriedOnlyAfterTheWindow()
    {
        var m = new UpdateManifest(1, "update", "1.2.0", "f", "u", "", 1);
        var failedAt = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
        // A version that failed is auto-installed again only once 24 hours have passed: 23 hours
        // is refused and 24 is accepted.
        Assert.False(UpdatePolicy.ShouldAutoInstall(true, "1.0.0", m, "1.2.0", failedAt, failedAt.AddHours(23)));
        Assert.True(UpdatePolicy.ShouldAutoInstall(true, "1.0.0", m, "1.2.0", failedAt, failedAt.AddHours(24)));
    }

    /// <summary>
    /// The body must be exactly the 10 hashed bytes. An extra byte, a missing byte, or the same
    /// length with different content is refused.
    /// </summary>
    [Theory]
    [InlineData("0123456789", false)]
    [InlineData("0123456789!", true)]
    [InlineData("012345678", true)]
    [InlineData("0123456780", true)]
    public async Task DownloadMustMatchTheManifest(string body, bool refused)
    {
        // Lowercase hex SHA-256, the form the manifest carries.
        var hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes("0123456789"))).Replace("-", "").ToLowerInvariant();
        var m = new UpdateManifest(1, "update", "1.2.0", "f", "u", hash, 10);
        // The temporary file is deleted when the stream is disposed.
        using var dst = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        Assert.Equal(!refused, await UpdateDownload.WriteAndVerifyAsync(new MemoryStream(Encoding.ASCII.GetBytes(body)), dst, m, default));
    }
}
