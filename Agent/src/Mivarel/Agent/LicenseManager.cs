using System.Net.Http.Json;
using System.Text.Json;
using Mivarel.Agent.Core;

namespace Mivarel.Agent;

/// <summary>
/// The subscription licence: a Portal-signed certificate for this machine, kept in settings so an
/// offline start stays licensed until it expires.
/// </summary>
internal sealed class LicenseManager : ILicenseStatus {
    private readonly Settings _settings;
    private readonly string _machineId;
    private readonly string _version;
    private readonly HttpClient _http;
    private volatile AgentLicense? _license;

    public LicenseManager(Settings settings, string machineId, string version, HttpClient http) {
        _settings = settings;
        _machineId = machineId;
        _version = version;
        _http = http;
        _license = Verify(settings.Read(s => s.LicenseCert));
    }

    /// <summary>The verified licence while it is unexpired, else null.</summary>
    public AgentLicense? Current => _license is { } l && l.ExpiresUtc > DateTime.UtcNow ? l : null;

    public bool IsLicensed => Current is not null;

    /// <summary>Raised when Current changes, from the calling thread.</summary>
    public event Action? Changed;

    /// <summary>Link a key; only an accepted key is saved, with its certificate.</summary>
    public async Task<LicenseProblem> LinkAsync(string key, CancellationToken ct) {
        var (problem, cert, license) = await AskPortalAsync(key, ct);
        if (problem == LicenseProblem.None) {
            _settings.Update(s => { s.AgentKey = key; s.LicenseCert = cert; });
            Set(license);
        }
        return problem;
    }

    /// <summary>Renew with the saved key. A refusal drops the saved certificate; no answer keeps it.</summary>
    public async Task<LicenseProblem> RefreshAsync(CancellationToken ct) {
        if (_settings.Read(s => s.AgentKey) is not { Length: > 0 } key) {
            Set(null);
            return LicenseProblem.NoKey;
        }
        var (problem, cert, license) = await AskPortalAsync(key, ct);
        // Network or BadResponse leave the saved licence as it is; Current still ends it at expiry.
        if (problem is LicenseProblem.None or LicenseProblem.NoSubscription or LicenseProblem.InvalidKey) {
            _settings.Update(s => s.LicenseCert = cert);
            Set(license);
        }
        return problem;
    }

    private AgentLicense? Verify(string? cert) => AgentLicense.Verify(cert, _machineId, DateTime.UtcNow);

    private void Set(AgentLicense? license) {
        var was = Current;
        _license = license;
        if (was != Current) Changed?.Invoke();
    }

    /// <summary>The Portal's answer for a key, with the certificate and its licence when it is accepted and verifies.</summary>
    private async Task<(LicenseProblem, string?, AgentLicense?)> AskPortalAsync(string key, CancellationToken ct) {
        HttpResponseMessage res;
        try {
            res = await _http.PostAsJsonAsync($"{Program.ApiBase}/api/agent/license",
                new { key, machine = _machineId, version = _version }, JsonOpts.Options, ct);
        } catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested) {
            Log.Write("Licence check: " + e.Message);
            return (LicenseProblem.Network, null, null);
        }
        using (res) {
            if (!res.IsSuccessStatusCode) {
                Log.Write($"Licence check: HTTP {(int)res.StatusCode}");
                return (LicenseProblem.Network, null, null);
            }
            LicenseResponse? r;
            try { r = await res.Content.ReadFromJsonAsync<LicenseResponse>(JsonOpts.Options, ct); }
            catch (JsonException) { return (LicenseProblem.BadResponse, null, null); }
            return r switch {
                { Ok: true } when Verify(r.Cert) is { } license => (LicenseProblem.None, r.Cert, license),
                { Ok: false, Error: "invalid_key" } => (LicenseProblem.InvalidKey, null, null),
                { Ok: false, Error: "no_subscription" } => (LicenseProblem.NoSubscription, null, null),
                _ => (LicenseProblem.BadResponse, null, null),
            };
        }
    }

    private sealed record LicenseResponse(bool Ok, string? Cert, string? Error);
}
