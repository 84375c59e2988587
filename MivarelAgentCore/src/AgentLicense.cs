using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mivarel.Agent.Core;

/// <summary>The Portal's signed licence certificate for one machine.</summary>
public sealed record AgentLicense(int V, string Type, string Machine, DateTime ExpiresUtc)
{
    /// <summary>Licence refresh cadence.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);

    /// <summary>Verify the Portal's signed certificate (the same envelope as update manifests); null unless it is for this machine and unexpired.</summary>
    public static AgentLicense? Verify(string? cert, string machineId, DateTime nowUtc, string? publicKeyPem = null)
    {
        var payload = SignedData.Verify(cert ?? "", publicKeyPem ?? UpdateCheck.PublicKeyPem);
        if (payload is null) return null;
        try
        {
            var l = JsonSerializer.Deserialize<AgentLicense>(payload, JsonOpts.Options);
            return l is { V: 1, Type: "license" } && l.Machine == machineId && l.ExpiresUtc > nowUtc ? l : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>The machine id the Portal binds a licence to.</summary>
public static class MachineId
{
    /// <summary>Lowercase hex SHA-256 of the machine's GUID text.</summary>
    public static string From(string machineGuid) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid)));
}
