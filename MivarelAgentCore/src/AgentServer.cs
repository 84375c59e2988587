/*
 * Serves web pages a loopback HTTP API. StartAsync binds the first free port and starts an accept
 * loop that hands each request to HandleAsync on the thread pool; StopAsync closes the listener,
 * which ends the loop. HandleAsync requires an Origin and answers preflights from the allowlist
 * alone. For real requests it asks the user once per unknown origin. PrintAsync checks the licence
 * and the job, prints, and records the attempt in a bounded newest-first list.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Mivarel.Agent.Core;

/// <summary>
/// The local print API on http://127.0.0.1:P/ (P the first free of 18282–18284): GET /status,
/// GET /printers and POST /print for allowed web origins, with CORS for the browser.
/// </summary>
public sealed class AgentServer(Settings settings, IPrinterBackend printers, IPermissionPrompt prompt,
                                ILicenseStatus license, string version)
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes; a longer body is answered with 413.
    /// </summary>
    public const long MaxBodyBytes = 64L * 1024 * 1024;
    private const int MaxRecent = 20;
    private static readonly int[] Ports = [18282, 18283, 18284];

    /// <summary>Guards _recent and _asking.</summary>
    private readonly Lock _lock = new();
    private readonly List<PrintRecord> _recent = new();
    /// <summary>The prompt under way for each origin, shared by concurrent requests.</summary>
    private readonly Dictionary<string, Task<bool?>> _asking = new();
    private HttpListener? _listener;
    /// <summary>
    /// A completed task until StartAsync, so StopAsync before start returns at once.
    /// </summary>
    private Task _loop = Task.CompletedTask;

    public Allowlist Allowlist { get; } = new(settings);

    /// <summary>0 until listening.</summary>
    public int Port { get; private set; }

    /// <summary>Raised for every print attempt, from a worker thread.</summary>
    public event Action<PrintRecord>? Printed;

    /// <summary>Newest first.</summary>
    public IReadOnlyList<PrintRecord> Recent { get { lock (_lock) return _recent.ToArray(); } }

    public Task StartAsync()
    {
        // Ports are tried in order: if 18282 fails to start, that listener is closed and 18283 is
        // tried.
        foreach (var port in Ports)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); }
            catch (Exception e) when (e is HttpListenerException or SocketException)
            {
                listener.Close();
                continue;
            }
            _listener = listener;
            Port = port;
            _loop = Task.Run(() => AcceptLoopAsync(listener));
            return Task.CompletedTask;
        }
        throw new IOException($"No free port among {string.Join(", ", Ports)}");
    }

    public Task StopAsync()
    {
        Port = 0;
        _listener?.Close();
        return _loop;
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Closing the listener ends the wait with one of these.
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception e) when (e is ObjectDisposedException or HttpListenerException) { return; }
            // Not awaited, so a slow print or prompt never blocks accepting the next request;
            // HandleAsync catches its own exceptions.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var origin = ctx.Request.Headers["Origin"];
            if (origin is null) { await SendAsync(res, 403, new { error = "Origin header required" }); return; }
            if (ctx.Request.HttpMethod == "OPTIONS")
            {
                // A preflight never prompts: the prompt comes with the real request.
                if (Allowlist.Check(origin) == false) { await SendAsync(res, 403, new { error = "Origin not allowed" }); return; }
                res.AddHeader("Access-Control-Allow-Origin", origin);
                res.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                res.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                res.AddHeader("Access-Control-Allow-Private-Network", "true");
                res.StatusCode = 204;
                res.Close();
                return;
            }
            // Check gives null for an origin not on file, and only then is the user asked.
            if (!(Allowlist.Check(origin) ?? await AskAsync(origin)))
            {
                await SendAsync(res, 403, new { error = "Origin not allowed" });
                return;
            }
            res.AddHeader("Access-Control-Allow-Origin", origin);
            switch (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath)
            {
                case ("GET", "/status"): await SendAsync(res, 200, new { version, licensed = license.IsLicensed }); break;
                case ("GET", "/printers"): await SendAsync(res, 200, printers.List()); break;
                case ("POST", "/print"): await PrintAsync(ctx.Request, res, origin); break;
                default: await SendAsync(res, 404, new { error = "Not found" }); break;
            }
        }
        catch (Exception e)
        {
            // If writing the error fails too, e.g. on a response already closed, the connection is
            // aborted.
            try { await SendAsync(res, 500, new { error = e.Message }); } catch (Exception) { res.Abort(); }
        }
    }

    /// <summary>One prompt per origin at a time; its answer is saved unless the prompt went unanswered.</summary>
    private async Task<bool> AskAsync(string origin)
    {
        Task<bool?> ask;
        lock (_lock)
            if (!_asking.TryGetValue(origin, out ask!))
                _asking[origin] = ask = AskAndSaveAsync(origin);
        // An unanswered prompt (null) refuses this request but is not saved, so the next request
        // asks again.
        return await ask == true;
    }

    private async Task<bool?> AskAndSaveAsync(string origin)
    {
        // Yields first, so the task is in _asking before the finally below can remove it.
        await Task.Yield();
        try
        {
            var answer = await prompt.Ask(origin);
            // Put removes the origin from both lists before adding it, so a new answer replaces an
            // earlier one.
            if (answer == true) Allowlist.Add(origin);
            else if (answer == false) Allowlist.Deny(origin);
            return answer;
        }
        finally { lock (_lock) _asking.Remove(origin); }
    }

    private async Task PrintAsync(HttpListenerRequest req, HttpListenerResponse res, string origin)
    {
        // Refused before the body is read, so an unlicensed agent never parses or prints.
        if (!license.IsLicensed) { await SendAsync(res, 402, new { error = "Subscription required" }); return; }
        PrintJob? job;
        try
        {
            job = JsonSerializer.Deserialize<PrintJob>(
                await StreamLimits.ReadStringAsync(req.InputStream, MaxBodyBytes, CancellationToken.None), JsonOpts.Options);
        }
        catch (InvalidDataException e) { await SendAsync(res, 413, new { error = e.Message }); return; }
        catch (JsonException) { job = null; }
        // A null job from bad JSON, no pages, or a non-positive copy count or size all end in 400.
        if (job is not { Pages.Count: > 0, Copies: >= 1, WidthMm: > 0, HeightMm: > 0 })
        {
            await SendAsync(res, 400, new { error = "Invalid print job" });
            return;
        }

        // With no saved default either, the printer stays null and the backend uses the system
        // default.
        job = job with { Printer = job.Printer ?? settings.Read(s => s.DefaultPrinter) };
        var id = Guid.NewGuid().ToString("N");
        var (status, error) = (200, (string?)null);
        try { await Task.Run(() => printers.Print(job)); }
        catch (PrinterNotFoundException e) { (status, error) = (404, e.Message); }
        catch (Exception e) { (status, error) = (500, e.Message); }

        var record = new PrintRecord(id, DateTime.UtcNow, origin, job.Printer!, job.Pages.Count, job.Copies,
            job.WidthMm, job.HeightMm, error!);
        lock (_lock)
        {
            _recent.Insert(0, record);
            // After the insert the list can hold 21; removing index 20 drops the oldest.
            if (_recent.Count > MaxRecent) _recent.RemoveAt(MaxRecent);
        }
        // Raised after the record is stored and before the response is sent, on this worker
        // thread.
        Printed?.Invoke(record);
        await SendAsync(res, status, error is null ? new { jobId = id } : new { error });
    }

    private static async Task SendAsync(HttpListenerResponse res, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOpts.Options);
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        res.Close();
    }
}
