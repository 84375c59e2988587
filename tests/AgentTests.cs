/*
 * Covers license certificate checks, how portal answers map to LicenseProblem values, update
 * checks that fail, and the autostart registry value. The Portal handler fakes the portal's HTTP
 * replies: status 0 throws HttpRequestException, and any other status returns the given JSON body.
 * Certificates and manifests are signed with a per-run TestKeys pair, so they verify only against
 * its PEM.
 */
using System.Net;
using System.Text;
using Microsoft.Win32;
using Mivarel.Agent.Core;

namespace Mivarel.Agent.Tests;

public class AgentTests
{
    private static readonly TestKeys Keys = new();
    private const string Key = "l82a_0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Status 0 simulates an unreachable portal; any other value is returned as the response
    /// status.
    /// </summary>
    private sealed class Portal(int status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            status == 0
                ? throw new HttpRequestException("unreachable")
                : Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    [Fact]
    public void LicenseIsForThisMachineUntilItExpires()
    {
        // Verify returns the license only for the named machine and only before expiresUtc; two
        // months later it is expired.
        var cert = Keys.Sign("""{"v":1,"type":"license","machine":"m1","expiresUtc":"2027-01-01T00:00:00Z"}""");
        var now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal("m1", AgentLicense.Verify(cert, "m1", now, Keys.PublicKeyPem)?.Machine);
        Assert.Null(AgentLicense.Verify(cert, "m2", now, Keys.PublicKeyPem));
        Assert.Null(AgentLicense.Verify(cert, "m1", now.AddMonths(2), Keys.PublicKeyPem));
        // Without the test key's PEM the signature does not verify.
        Assert.Null(AgentLicense.Verify(cert, "m1", now));
    }

    /// <summary>
    /// An error string maps to its own problem; a 503 and a thrown request both count as Network; a
    /// non-JSON body, or ok:true with a certificate that fails verification, counts as BadResponse.
    /// </summary>
    [Theory]
    [InlineData(200, """{"ok":false,"error":"invalid_key"}""", LicenseProblem.InvalidKey)]
    [InlineData(200, """{"ok":false,"error":"no_subscription"}""", LicenseProblem.NoSubscription)]
    [InlineData(503, "", LicenseProblem.Network)]
    [InlineData(0, "", LicenseProblem.Network)]
    [InlineData(200, "<html>", LicenseProblem.BadResponse)]
    [InlineData(200, """{"ok":true,"cert":"e30.AAAA"}""", LicenseProblem.BadResponse)]
    public async Task LinkMapsThePortalAnswerAndSavesOnlySuccess(int status, string body, LicenseProblem expected)
    {
        var settings = new Settings();
        var license = new LicenseManager(settings, "m1", "1.0.0", new HttpClient(new Portal(status, body)));
        Assert.Equal(expected, await license.LinkAsync(Key, default));
        Assert.False(license.IsLicensed);
        // The ?? makes this null only if both the key and the certificate were left unsaved.
        Assert.Null(settings.Read(s => s.AgentKey ?? s.LicenseCert));
    }

    [Fact]
    public async Task RefreshNeedsAKeyAndARefusalDropsTheCertificate()
    {
        var refusing = new HttpClient(new Portal(200, """{"ok":false,"error":"no_subscription"}"""));
        // With no stored AgentKey, refresh stops at NoKey.
        Assert.Equal(LicenseProblem.NoKey, await new LicenseManager(new Settings(), "m1", "1.0.0", refusing).RefreshAsync(default));

        var settings = new Settings(new SettingsData { AgentKey = Key, LicenseCert = "e30.AAAA" });
        // A refusal from the portal also clears the stored certificate.
        Assert.Equal(LicenseProblem.NoSubscription, await new LicenseManager(settings, "m1", "1.0.0", refusing).RefreshAsync(default));
        Assert.Null(settings.Read(s => s.LicenseCert));
    }

    /// <summary>
    /// Both ok:false and a version whose signature does not verify must give no result and a Failed
    /// state.
    /// </summary>
    [Theory]
    [InlineData("""{"ok":false}""")]
    [InlineData("""{"ok":true,"version":"1.2.0","sig2":"e30.AAAA"}""")]
    public async Task UpdateCheckFailsOnAnythingButAVerifiedManifest(string body)
    {
        using var updates = new UpdateService(new Settings(), new HttpClient(new Portal(200, body)), () => { });
        Assert.Null(await updates.CheckAsync(default));
        Assert.Equal(UpdateState.Failed, updates.State);
    }

    [Fact]
    public void AutoStartWritesAndRemovesTheRunValue()
    {
        // Writes to the current user's real Run key. The value must end with a quoted path
        // followed by --autostart, and Set(false) must delete it.
        AutoStart.Set(true);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("\" --autostart", (string)run!.GetValue("tordaria")!);
        AutoStart.Set(false);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Null(run!.GetValue("tordaria"));
    }
}
