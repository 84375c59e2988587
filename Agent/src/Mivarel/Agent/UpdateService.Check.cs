using System.Net.Http.Json;
using Mivarel.Agent.Core;

namespace Mivarel.Agent;

internal sealed partial class UpdateService
{
    /// <summary>
    /// Asks the Portal for the newest version; only a manifest that verifies is kept for
    /// InstallAsync. Null, logged and Failed on any failure but cancellation.
    /// </summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken ct)
    {
        try
        {
            var r = await _http.GetFromJsonAsync<UpdateResponse>(
                $"{Program.ApiBase}/api/agent/update?version={Uri.EscapeDataString(Program.Version)}", JsonOpts.Options, ct);
            if (r is not { Ok: true }) throw new InvalidDataException("the Portal answered not ok");
            var m = UpdateCheck.Verify(r.Sig2) ?? throw new InvalidDataException("the manifest does not verify");
            lock (_lock) _latest = m;
            Set(UpdateCheck.IsNewer(m.Version, Program.Version) ? UpdateState.Available : UpdateState.UpToDate);
            return m;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            Log.Write("Update check failed: " + ex.Message);
            Set(UpdateState.Failed);
            return null;
        }
    }
}
