/*
 * Runs the tray-resident agent on the UI thread. It builds a shared HTTP client, the licence
 * manager, the local server and the update service, shows a notify icon, then starts the server
 * and a periodic licence check without blocking the message loop. Background events (licence
 * changes, print results, the updater's restart request) reach the UI only through BeginInvoke on
 * a hidden control, whose handle is created first. The context menu is rebuilt from live server,
 * licence and settings state each time it opens. Exit runs once: it hides the icon, cancels the
 * licence loop, disposes the updater and briefly waits for the server to stop, and Dispose then
 * releases what remains.
 */
using System.ComponentModel;
using Mivarel.Agent.Core;

namespace Mivarel.Agent;

/// <summary>
/// The whole non-UI lifetime: the agent server, the licence state machine, update
/// checks, and the tray icon.
/// <para>Every piece of state the UI reads lives here, so closing the settings or
/// account window and reopening it later shows the same agent that is running.</para>
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Shared by every window; it falls back to the stock application icon when the embedded
    /// resource is absent.
    /// </summary>
    public static readonly Icon AppIcon = LoadIcon();

    private readonly NotifyIcon _tray;
    private readonly Settings _settings = Settings.Load();
    private readonly AgentServer _server;
    private readonly LicenseManager _license;
    private readonly UpdateService _updates;
    /// <summary>
    /// The licence manager and update service both use this client, so the user agent and
    /// ten-minute timeout set here govern all their requests.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// Cancelling this ends the licence loop, including any pending delay.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set only when the server fails to start; with Port still zero, the menu then shows the
    /// no-port text instead of an ellipsis.
    /// </summary>
    private string? _serverError;
    private bool _exiting;
    /// <summary>
    /// This and the settings form are kept so a second request activates the open window rather
    /// than creating another.
    /// </summary>
    private AccountForm? _account;
    private SettingsForm? _settingsForm;
    /// <summary>
    /// Created lazily on the first unlicensed menu build and disposed in Dispose.
    /// </summary>
    private Font? _boldFont;

    public TrayApp(bool autostart)
    {
        // An invisible control that hosts work marshalled onto the UI thread.
        _ui.CreateControl();
        // BeginInvoke throws if the control has no handle, and background callbacks can arrive as
        // soon as the services below exist.
        _ = _ui.Handle;   // create the handle now, before any BeginInvoke from the thread pool.

        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"tordaria-agent/{Program.Version}");
        // Built before the server, which takes it as a dependency.
        _license = new LicenseManager(_settings, MachineId.From(MachineGuid.Read()), Program.Version, _http);
        _server = new AgentServer(_settings, new GdiPrinterBackend(), new PermissionPrompt(_ui), _license, Program.Version);
        // The updater's callback ends the message loop by marshalling ExitThread onto the UI
        // thread.
        _updates = new UpdateService(_settings, _http, () => _ui.BeginInvoke(ExitThread));

        _tray = new NotifyIcon
        {
            Icon = AppIcon,
            Text = Loc.T("app"),
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _menu.Opening += (_, _) => BuildMenu();
        _tray.MouseClick += (_, e) =>
        {
            // The right button is left to ContextMenuStrip; a left click opens the account window
            // only while unlicensed.
            if (e.Button == MouseButtons.Left && !_license.IsLicensed)
                ShowAccount();
        };
        // Marshalled because the tray text must be set on the UI thread.
        _license.Changed += () => _ui.BeginInvoke(UpdateTooltip);
        // Successful prints raise no balloon; only records carrying an error do.
        _server.Printed += r => { if (r.Error is not null) _ui.BeginInvoke(() => _tray.ShowBalloonTip(5000, Loc.T("app"), Loc.T("printFailed", r.Error), ToolTipIcon.Error)); };

        // When running as the installed copy, keep autostart in line with the setting.
        if (AutoStart.IsInstalledCopy())
            AutoStart.Set(_settings.Read(s => s.RunAtStartup));

        // Discarded so the constructor returns and the message loop can start; start failures are
        // caught inside.
        _ = StartAsync(autostart);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this exists when the constructor uses
    /// it despite being declared later.
    /// </summary>
    private readonly Control _ui = new();

    private async Task StartAsync(bool autostart)
    {
        try
        {
            // A start failure is recorded but does not stop updates or licence checks below.
            await _server.StartAsync();
            Log.Write($"Started {Program.Version} on 127.0.0.1:{_server.Port}");
        }
        catch (Exception ex)
        {
            _serverError = ex.Message;
            Log.Write("Server start failed: " + ex);
            _ui.BeginInvoke(() =>
            {
                _tray.ShowBalloonTip(8000, Loc.T("app"), Loc.T("noPort"), ToolTipIcon.Error);
            });
        }
        _updates.Start();
        _ui.BeginInvoke(UpdateTooltip);

        // Not awaited; it runs until _cts is cancelled at exit.
        LicenseLoopAsync(autostart, _cts.Token);
    }

    private async Task LicenseLoopAsync(bool autostart, CancellationToken ct)
    {
        var first = true;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _license.RefreshAsync(ct);
                // Announce the unlicensed state once, after the first check —
                // never in --autostart mode, never when licensed.
                if (first && !_license.IsLicensed && !autostart)
                    _ui.BeginInvoke(() => _tray.ShowBalloonTip(8000, Loc.T("unlicensed"), Loc.T("needLicenseBalloon"), ToolTipIcon.Info));
                // Cleared after the first pass, so the unlicensed balloon appears at most once per
                // run.
                first = false;
                // Cancellation makes Delay throw OperationCanceledException, which the catch below
                // absorbs so the loop ends quietly.
                await Task.Delay(AgentLicense.CheckInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>NotifyIcon.Text is capped at 127 characters, so the text is cut to fit.</summary>
    private void UpdateTooltip()
    {
        var text = _license.IsLicensed ? Loc.T("app") : $"tordaria — {Loc.T("unlicensed")}";
        // For example, a 130-character localized string keeps its first 127 characters.
        _tray.Text = text.Length <= 127 ? text : text[..127];
    }

    private void BuildMenu()
    {
        // The last build's items are disposed, with their drop-downs, so reopening leaks nothing.
        foreach (var old in _menu.Items.Cast<ToolStripItem>().ToArray()) old.Dispose();
        _menu.Items.Clear();
        _menu.Items.Add(new ToolStripMenuItem($"{Loc.T("app")} {Program.Version}") { Enabled = false });
        // A positive port means the server is listening; otherwise the ellipsis covers a start
        // still in progress.
        _menu.Items.Add(new ToolStripMenuItem(_server.Port > 0 ? Loc.T("running", _server.Port) : _serverError is null ? "…" : Loc.T("noPort")) { Enabled = false });

        var lic = _license.Current;
        // The licence status line; {0} is the expiry date.
        var status = new ToolStripMenuItem(lic is null
            ? Loc.T("unlicensed")
            : Loc.T("licensed", lic.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd")));
        // One bold font serves every build of the menu.
        if (lic is null) status.Font = _boldFont ??= new Font(status.Font, FontStyle.Bold);
        status.Click += (_, _) => ShowAccount();
        _menu.Items.Add(status);

        _menu.Items.Add(Loc.T("linkAccount"), null, (_, _) => ShowAccount());
        _menu.Items.Add(new ToolStripSeparator());

        var recent = new ToolStripMenuItem(Loc.T("recent"));
        var records = _server.Recent;
        if (records.Count == 0) recent.DropDownItems.Add(new ToolStripMenuItem(Loc.T("none")) { Enabled = false });
        foreach (var r in records)
        {
            // An origin that parses as an absolute URI is shown as host and port; anything else is
            // shown as given.
            var host = Uri.TryCreate(r.Origin, UriKind.Absolute, out var u) ? u.Authority : r.Origin;
            // Sizes show at most one decimal, so 62 by 29.5 becomes 62×29.5mm; a null printer
            // shows the Windows-default label.
            var text = $"{r.AtUtc.ToLocalTime():MM-dd HH:mm}  {host}  {r.WidthMm:0.#}×{r.HeightMm:0.#}mm  {r.Pages}p×{r.Copies}  {r.Printer ?? Loc.T("windowsDefault")}";
            recent.DropDownItems.Add(new ToolStripMenuItem(r.Error is not null ? $"✕ {text} — {r.Error}" : text) { Enabled = false });
        }
        _menu.Items.Add(recent);

        var printers = new ToolStripMenuItem(Loc.T("defaultPrinter"));
        var def = _settings.Read(s => s.DefaultPrinter);
        // A null stored printer means the Windows default, so that entry is checked.
        var system = new ToolStripMenuItem(Loc.T("windowsDefault")) { Checked = def is null };
        system.Click += (_, _) => _settings.Update(s => s.DefaultPrinter = null);
        printers.DropDownItems.Add(system);
        printers.DropDownItems.Add(new ToolStripSeparator());
        try
        {
            // If enumeration fails, the error is logged and the submenu keeps only the
            // Windows-default entry.
            foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                // Matching ignores case; each handler captures its own name, since foreach
                // declares a fresh variable per iteration.
                var item = new ToolStripMenuItem(name) { Checked = string.Equals(name, def, StringComparison.OrdinalIgnoreCase) };
                item.Click += (_, _) => _settings.Update(s => s.DefaultPrinter = name);
                printers.DropDownItems.Add(item);
            }
        }
        catch (Exception ex) { Log.Write("Printers: " + ex.Message); }
        _menu.Items.Add(printers);

        _menu.Items.Add(Loc.T("sites"), null, (_, _) => ShowSettings());

        _menu.Items.Add(new ToolStripSeparator());

        var startup = new ToolStripMenuItem(Loc.T("startup")) { Checked = _settings.Read(s => s.RunAtStartup), CheckOnClick = true };
        startup.Click += (_, _) =>
        {
            // CheckOnClick has already toggled Checked when Click runs, so this stores the new
            // state.
            _settings.Update(s => s.RunAtStartup = startup.Checked);
            // Autostart is only switched on for the installed copy, but switching it off is
            // applied from any copy.
            if (AutoStart.IsInstalledCopy() || !startup.Checked)
                AutoStart.Set(startup.Checked);
        };
        _menu.Items.Add(startup);

        var auto = new ToolStripMenuItem(Loc.T("autoUpdate")) { Checked = _settings.Read(s => s.AutoUpdate), CheckOnClick = true };
        auto.Click += (_, _) => _settings.Update(s => s.AutoUpdate = auto.Checked);
        _menu.Items.Add(auto);

        _menu.Items.Add(Loc.T("checkUpdate"), null, async (_, _) => await CheckUpdateAsync());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Loc.T("openSite"), null, (_, _) => AccountForm.Open("https://tordaria.app"));
        // Exit goes through ExitThread, which calls ExitThreadCore below.
        _menu.Items.Add(Loc.T("exit"), null, (_, _) => ExitThread());
    }

    private async Task CheckUpdateAsync()
    {
        var m = await _updates.CheckAndInstallAsync();
        // A null manifest means the check failed; otherwise the version comparison picks between
        // the available and up-to-date messages.
        if (m is null) _tray.ShowBalloonTip(5000, Loc.T("app"), Loc.T("updateFailed"), ToolTipIcon.Warning);
        else if (UpdateCheck.IsNewer(m.Version, Program.Version))
            _tray.ShowBalloonTip(5000, Loc.T("app"), Loc.T("updateAvailable", m.Version), ToolTipIcon.Info);
        else _tray.ShowBalloonTip(5000, Loc.T("app"), Loc.T("upToDate", Program.Version), ToolTipIcon.Info);
    }

    private void ShowAccount()
    {
        // A closed modeless form is disposed, so this test reopens a fresh window after the user
        // closes it.
        if (_account is { IsDisposed: false }) { _account.Activate(); return; }
        _account = new AccountForm(_settings, _license);
        // The tooltip is refreshed on close because linking an account may have changed the
        // licence.
        _account.FormClosed += (_, _) => UpdateTooltip();
        _account.Show();
        _account.Activate();
    }

    /// <summary>The allowlist editor (Sites… in the tray) — single-instance like the account window.</summary>
    private void ShowSettings()
    {
        if (_settingsForm is { IsDisposed: false }) { _settingsForm.Activate(); return; }
        _settingsForm = new SettingsForm(_settings, _server.Allowlist);
        _settingsForm.Show();
        _settingsForm.Activate();
    }

    /// <summary>ApplicationContext's exit hook; the shutdown runs only once.</summary>
    protected override void ExitThreadCore()
    {
        // Both the menu's Exit and the updater's callback reach here, so the flag makes the
        // shutdown run once.
        if (_exiting) return;
        _exiting = true;
        _tray.Visible = false;
        _cts.Cancel();
        _updates?.Dispose();
        // The wait is capped at three seconds and any exception is swallowed so exit always
        // proceeds.
        try { _server?.StopAsync().Wait(TimeSpan.FromSeconds(3)); } catch { /* best effort */ }
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        // Managed resources are released only on the disposing path.
        if (disposing) { _tray.Dispose(); _menu.Dispose(); _boldFont?.Dispose(); _ui.Dispose(); _http.Dispose(); _cts.Dispose(); }
        base.Dispose(disposing);
    }

    private static Icon LoadIcon()
    {
        using var s = typeof(TrayApp).Assembly.GetManifestResourceStream("Mivarel.Agent.app.ico");
        return s is null ? SystemIcons.Application : new Icon(s);
    }
}
