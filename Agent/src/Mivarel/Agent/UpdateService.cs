using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using Mivarel.Agent.Core;

namespace Mivarel.Agent;

public enum UpdateState { Unknown, UpToDate, Available, Downloading, Installing, Failed }

/// Checks the server for a newer agent, downloads the installer, verifies it and
/// runs it in silent mode with the agent quit.
internal sealed partial class UpdateService : IDisposable
{
    private readonly Settings _settings;
    private readonly HttpClient _http;
    private readonly Action _exitForInstall;
    /// <summary>
    /// A single permit allows one download and install at a time.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _lock = new();   // guards _latest
    private UpdateManifest? _latest;

    public static string UpdateDir => Path.Combine(Settings.DefaultDir, "updates");

    public UpdateState State { get; private set; } = UpdateState.Unknown;
    public event Action? Changed;

    public UpdateService(Settings settings, HttpClient http, Action exitForInstall)
    {
        _settings = settings;
        _http = http;
        _exitForInstall = exitForInstall;
    }

    public void Start()
    {
        // We already tried installing this version and it is still not what is running,
        // so keep the agent on the old one instead of looping.
        var tried = _settings.Read(s => s.UpdateTriedVersion);
        if (tried is not null && UpdateCheck.IsNewer(tried, Program.Version))
            Set(UpdateState.Failed);

        _ = Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(1), ct); // let the first snapshot out
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var m = await CheckAsync(ct);
                    var (auto, tried, triedAt) = _settings.Read(s =>
                        (s.AutoUpdate, s.UpdateTriedVersion, s.UpdateTriedUtc));
                    if (UpdatePolicy.ShouldAutoInstall(auto, Program.Version, m, tried, triedAt, DateTime.UtcNow))
                        await InstallAsync(ct);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                {
                    Log.Write("Update check failed: " + ex.Message);
                }
                // The wait sits outside the inner try, so a failed check is retried only after the
                // full interval. Cancellation ends the loop through the outer catch.
                await Task.Delay(UpdatePolicy.CheckInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// Check now and install right away if newer.
    public async Task<UpdateManifest?> CheckAndInstallAsync()
    {
        var m = await CheckAsync(_cts.Token);
        if (m is not null && UpdateCheck.IsNewer(m.Version, Program.Version))
            _ = Task.Run(() => InstallAsync(_cts.Token));
        return m;
    }

    private async Task InstallAsync(CancellationToken ct)
    {
        if (!await _io.WaitAsync(0, ct)) return; // already downloading or installing: one at a time
        try
        {
            UpdateManifest? m;
            lock (_lock) m = _latest;
            // With nothing to install, State stays as it is and finally releases _io.
            if (m is null || !UpdateCheck.IsNewer(m.Version, Program.Version)) return;

            Set(UpdateState.Downloading);
            Directory.CreateDirectory(UpdateDir);

            // Remove installers left over from earlier downloads.
            foreach (var stale in new[] { "tordaria-Setup-*.exe", "setup-*.exe" })
                foreach (var file in Directory.GetFiles(UpdateDir, stale))
                    TryDelete(file);

            // Random unpredictable name, created exclusively: the path can never be an
            // attacker-placed file, a symlink or a reparse point to be hijacked.
            var path = Path.Combine(UpdateDir, UpdateDownload.RandomFileName());

            bool ok;
            // ResponseHeadersRead returns once the headers arrive, so the length check below runs
            // before any of the body is read.
            using (var res = await _http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                // Content-Length is checked here, so an oversized response is refused
                // before it writes a single byte to disk.
                if (!UpdateDownload.ContentLengthOk(res.Content.Headers.ContentLength, m))
                {
                    Log.Write($"Update {m.Version}: Content-Length {res.Content.Headers.ContentLength} does not match {m.Size}");
                    Set(UpdateState.Failed);
                    return;
                }
                using var src = await res.Content.ReadAsStreamAsync(ct);
                // CreateNew throws if the name already exists rather than reusing the file. That
                // reaches the outer catch and marks the update Failed.
                using var dst = new FileStream(path, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.Asynchronous);
                ok = await UpdateDownload.WriteAndVerifyAsync(src, dst, m, ct);
            }
            // Reopened read-only after the write stream is closed. FileShare.Read refuses any
            // writer while f stays open, so the bytes hashed here are the bytes the signature
            // check and the installer see. f is disposed only when the method leaves, after
            // Process.Start.
            using var f = ok
                ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)
                : null;
            if (f is null || !UpdateDownload.HashMatches(f, m))
            {
                // The handle is closed first, because the file cannot be deleted while f holds it
                // without delete sharing.
                f?.Dispose();
                TryDelete(path);
                Log.Write("Update " + m.Version + ": downloaded file does not match the manifest");
                Set(UpdateState.Failed);
                return;
            }

            // Verify who signed the file; it stays open read-only until the installer is launched.
            var r = Authenticode.CheckInstaller(path, f.SafeFileHandle, Environment.ProcessPath ?? "");
            Log.Write("Update " + m.Version + ": " + r.Message);
            if (!r.Ok) { f.Dispose(); TryDelete(path); Set(UpdateState.Failed); return; }

            // Record the attempt BEFORE launching: if the install fails, the next start
            // reads this back and the version comparison catches it (see Start()).
            _settings.Update(s => { s.UpdateTriedVersion = m.Version; s.UpdateTriedUtc = DateTime.UtcNow; });

            Set(UpdateState.Installing);
            Log.Write("Installing update " + m.Version);
            // UseShellExecute off: the installer is started directly.
            Process.Start(new ProcessStartInfo(path, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /LOG=\"" +
                    Path.Combine(UpdateDir, "install.log") + "\"")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = UpdateDir });
            // Called only after the installer has started and the attempt is saved. If
            // Process.Start throws, the agent keeps running and is marked Failed.
            _exitForInstall();
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            Log.Write("Update install failed: " + ex.Message);
            Set(UpdateState.Failed);
        }
        finally { _io.Release(); }
    }

    /// <summary>
    /// Changed fires only on a real change, on the caller's thread, which for the loop and for
    /// installs is a thread-pool thread.
    /// </summary>
    private void Set(UpdateState state)
    {
        if (State == state) return;
        State = state;
        Changed?.Invoke();
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write("Cannot delete " + path + ": " + ex.Message); }
    }

    /// <summary>
    /// Cancels the loop and in-flight downloads, and returns without waiting for them.
    /// </summary>
    public void Dispose() { _cts.Cancel(); _cts.Dispose(); }

    private sealed record UpdateResponse(bool Ok, string Version, string Sig2);
}
