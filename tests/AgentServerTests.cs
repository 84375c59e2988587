/*
 * Runs the local print server over loopback HTTP against in-memory printer, permission-prompt and
 * license implementations. StartAsync builds and starts the server and points an HttpClient at its
 * port. SendAsync sends GET or POST with an Origin header, which is what the server authorizes.
 * The tests check the prompt flow, the status code for each kind of failure, license gating, the
 * real GDI backend's PDF output and the allowlist's normalization rules. Each server test stops
 * the server in a finally block.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Mivarel.Agent.Core;

namespace Mivarel.Agent.Tests;

public class AgentServerTests
{
    /// <summary>
    /// Records each job it accepts. It accepts only a null printer or "PDF", the one printer List
    /// reports, and throws PrinterNotFoundException for any other name, which the tests expect to
    /// surface as 404.
    /// </summary>
    private sealed class Printer : IPrinterBackend
    {
        public readonly List<PrintJob> Jobs = new();
        public IReadOnlyList<PrinterInfo> List() => [new("PDF", true, 300)];
        public void Print(PrintJob job)
        {
            if (job.Printer is not (null or "PDF")) throw new PrinterNotFoundException(job.Printer);
            // Locked so that concurrent Print calls cannot interleave their List.Add calls.
            lock (Jobs) Jobs.Add(job);
        }
    }

    /// <summary>
    /// Counts how often it is asked, then returns a fixed answer, where null stands for no answer.
    /// </summary>
    private sealed class Prompt(bool? answer) : IPermissionPrompt
    {
        public int Asked;
        public async Task<bool?> Ask(string origin)
        {
            Interlocked.Increment(ref Asked);
            // Holds each question open for 200 ms, so overlapping requests meet a pending prompt
            // and any duplicate question would show in Asked.
            await Task.Delay(200);
            return answer;
        }
    }

    private sealed class License(bool licensed) : ILicenseStatus
    {
        public bool IsLicensed => licensed;
    }

    /// <summary>
    /// Two copies at 50 × 30 mm with one page. Tests make variants by string replacement: a printer
    /// field goes in after the first "{", or the copies count is changed.
    /// </summary>
    private const string Job = """{"copies":2,"widthMm":50,"heightMm":30,"pages":["iVBORw0KGgo="]}""";

    /// <summary>
    /// A passed backend replaces the recording printer, but the recording Printer is still returned
    /// so a test can assert it stayed empty. Port is read only after StartAsync.
    /// </summary>
    private static async Task<(AgentServer, HttpClient, Printer)> StartAsync(Prompt prompt, bool licensed = true, IPrinterBackend? backend = null)
    {
        var printer = new Printer();
        var server = new AgentServer(new Settings(), backend ?? printer, prompt, new License(licensed), "1.0.0");
        await server.StartAsync();
        return (server, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}/") }, printer);
    }

    /// <summary>
    /// A null body means GET; otherwise the body is POSTed as UTF-8 JSON.
    /// </summary>
    private static Task<HttpResponseMessage> SendAsync(HttpClient http, string origin, string path, string? body = null)
    {
        var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        req.Headers.Add("Origin", origin);
        if (body is not null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return http.SendAsync(req);
    }

    [Fact]
    public async Task NewOriginIsAskedOnceThenItsJobPrints()
    {
        var prompt = new Prompt(true);
        var (server, http, printer) = await StartAsync(prompt);
        PrintRecord? printed = null;
        server.Printed += r => printed = r;
        try
        {
            // The two reads run concurrently. Asked is still 1 after them and the print, so the
            // three requests raised only one question between them.
            var both = await Task.WhenAll(SendAsync(http, "https://shop.example", "status"), SendAsync(http, "https://shop.example", "printers"));
            Assert.All(both, r => Assert.Equal(HttpStatusCode.OK, r.StatusCode));
            // CORS echoes the request's own origin rather than a wildcard.
            Assert.Equal("https://shop.example", both[0].Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("""[{"name":"PDF","isDefault":true,"dpi":300}]""", await both[1].Content.ReadAsStringAsync());

            var res = await SendAsync(http, "https://shop.example", "print", Job);
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            Assert.Equal(1, prompt.Asked);
            Assert.Equal(["https://shop.example"], server.Allowlist.UserAllowed);
            // Copies arrives unchanged from the JSON as 2.
            Assert.Equal(2, Assert.Single(printer.Jobs).Copies);
            var record = Assert.Single(server.Recent);
            // The Printed event receives the same record instance that Recent holds.
            Assert.Same(record, printed);
            Assert.Null(record.Error);
            Assert.Contains(record.JobId, await res.Content.ReadAsStringAsync());
        }
        finally { await server.StopAsync(); }
    }

    /// <summary>
    /// Both answers give 403, but only an explicit false is remembered in UserDenied; an unanswered
    /// prompt leaves both lists empty.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(null)]
    public async Task RefusedOrUnansweredOriginIsForbidden(bool? answer)
    {
        var (server, http, printer) = await StartAsync(new Prompt(answer));
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(http, "https://shop.example", "print", Job)).StatusCode);
            Assert.Empty(printer.Jobs);
            Assert.Empty(server.Allowlist.UserAllowed);
            Assert.Equal(answer is null ? [] : ["https://shop.example"], server.Allowlist.UserDenied);
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public async Task PrintFailuresAnswerWithTheirStatus()
    {
        // The Portal origin passes Check without a prompt, so Prompt(null) never affects these
        // requests.
        var (server, http, printer) = await StartAsync(new Prompt(null));
        try
        {
            // The backend's PrinterNotFoundException becomes 404, and its message is stored on the
            // job's Recent record.
            var unknown = await SendAsync(http, Allowlist.Portal, "print", Job.Replace("{", """{"printer":"Nope","""));
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal("Printer 'Nope' was not found", Assert.Single(server.Recent).Error);

            // Copies of 0 gives 400, and a body one byte over MaxBodyBytes gives 413. Neither
            // reaches the backend or adds a Recent entry, so the count stays at one.
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(http, Allowlist.Portal, "print", Job.Replace("\"copies\":2", "\"copies\":0"))).StatusCode);
            var huge = new string(' ', (int)AgentServer.MaxBodyBytes + 1);
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await SendAsync(http, Allowlist.Portal, "print", huge)).StatusCode);
            Assert.Single(server.Recent);
            Assert.Empty(printer.Jobs);
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public async Task UnlicensedAgentDoesNotPrint()
    {
        // Without a license the print is refused with 402 and nothing reaches the backend.
        var (server, http, printer) = await StartAsync(new Prompt(null), licensed: false);
        try
        {
            Assert.Equal(HttpStatusCode.PaymentRequired, (await SendAsync(http, Allowlist.Portal, "print", Job)).StatusCode);
            Assert.Empty(printer.Jobs);
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public async Task PrintsEveryPageAndCopyAtTheJobsSizeOnTheCupsPdfPrinter()
    {
        // Uses the real GDI backend, so the machine needs a printer named PDF whose output lands
        // in ~/PDF.
        var (server, http, _) = await StartAsync(new Prompt(null), backend: new GdiPrinterBackend());
        try
        {
            var job = $$"""{"copies":2,"widthMm":50,"heightMm":30,"pages":["{{Convert.ToBase64String(Png())}}"]}""";
            Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(http, Allowlist.Portal, "print", job.Replace("{", """{"printer":"Nope","""))).StatusCode);

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            Directory.CreateDirectory(dir);
            // Files already present are snapshotted so that only the new PDF is read.
            var before = Directory.GetFiles(dir);
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(http, Allowlist.Portal, "print", job.Replace("{", """{"printer":"PDF","""))).StatusCode);
            // CUPS-PDF writes the job into ~/PDF a moment later.
            var text = "";
            // Polls up to 60 times, 500 ms apart (about 30 s), until a new file contains %%EOF,
            // meaning it has been written out.
            for (var i = 0; i < 60 && !text.Contains("%%EOF"); i++, await Task.Delay(500))
                text = Directory.GetFiles(dir, "*.pdf").Except(before).Select(f => Encoding.ASCII.GetString(File.ReadAllBytes(f))).FirstOrDefault() ?? "";
            // Two copies of the one page should produce two page objects.
            Assert.Equal(2, Regex.Matches(text, @"/Type\s*/Page\b").Count);
            // The page size in points: 50 / 25.4 × 72 ≈ 141.7 and 30 / 25.4 × 72 ≈ 85.0. The
            // ranges absorb rounding.
            var box = Regex.Match(text, @"/MediaBox\s*\[0 0 ([\d.]+) ([\d.]+)\]").Groups;
            Assert.InRange(double.Parse(box[1].Value, CultureInfo.InvariantCulture), 141, 143); // 50 mm in points
            Assert.InRange(double.Parse(box[2].Value, CultureInfo.InvariantCulture), 84, 86);   // 30 mm
        }
        finally { await server.StopAsync(); }
    }

    /// <summary>
    /// Add trims, lowercases and drops the default port 443 and a trailing slash, but keeps other
    /// ports. It rejects anything without https, with user info, a path or a query. Check returns
    /// true for allowed, false for denied and null for unknown; the Portal is allowed, and
    /// localhost only while AllowLocalhost is on.
    /// </summary>
    [Fact]
    public void AllowlistRules()
    {
        var settings = new Settings();
        var allow = new Allowlist(settings);
        Assert.True(allow.Add(" HTTPS://Shop.Example:443/ "));
        Assert.Equal(["https://shop.example"], allow.UserAllowed);
        Assert.True(allow.Add("https://shop.example:8443"));
        Assert.Contains("https://shop.example:8443", allow.UserAllowed);
        foreach (var bad in new[] { "shop.example", "http://shop.example", "https://u@shop.example", "https://shop.example/a", "https://shop.example/?q", "ftp://shop.example" })
            Assert.False(allow.Add(bad), bad);

        allow.Deny("https://shop.example");
        Assert.Equal(["https://shop.example"], allow.UserDenied);
        Assert.False(allow.Check("https://shop.example"));
        Assert.Null(allow.Check("https://other.example"));
        Assert.True(allow.Check(Allowlist.Portal));

        Assert.True(allow.Check("http://localhost:3000"));
        settings.Update(s => s.AllowLocalhost = false);
        Assert.Null(allow.Check("http://localhost:3000"));
    }

    /// <summary>
    /// 591 × 354 px at 300 dpi is about 50.0 × 30.0 mm, matching the job size; the black rectangle
    /// is inset 20 px on every side.
    /// </summary>
    private static byte[] Png()
    {
        using var bmp = new Bitmap(591, 354);
        using (var g = Graphics.FromImage(bmp)) g.FillRectangle(Brushes.Black, 20, 20, 551, 314);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }
}
