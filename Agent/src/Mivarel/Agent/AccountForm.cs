/*
 * A fixed dialog for linking the agent with a key. The constructor fills the key box from settings
 * and lays out the help text, the key-page link, the key box with its Connect button, and a status
 * line. ConnectAsync rejects keys of the wrong shape on its own and otherwise passes them to
 * LicenseManager.LinkAsync, then turns the returned problem into a localized status text.
 */
using System.Diagnostics;
using Mivarel.Agent.Core;
using U = System.Windows.Forms;
using D = System.Drawing;

namespace Mivarel.Agent;

/// <summary>
/// Links the agent to a subscription: the key from tordaria.app/my/agent is checked with the
/// Portal, and the answer is shown in the window.
/// </summary>
internal sealed class AccountForm : U.Form {
    private const string KeyPrefix = "l82a_";
    /// <summary>
    /// Length including the prefix, so 32 characters follow the five-character prefix.
    /// </summary>
    private const int KeyLength = 37;

    private readonly LicenseManager _license;
    private readonly U.TextBox _key = new() { Dock = U.DockStyle.Fill, PlaceholderText = KeyPrefix + "…" };
    private readonly U.Button _connect = new() { Text = Loc.T("connect"), AutoSize = true };
    /// <summary>
    /// Height 0 with a width cap lets AutoSize wrap long messages onto more lines instead of
    /// widening the dialog.
    /// </summary>
    private readonly U.Label _status = new() { AutoSize = true, MaximumSize = new D.Size(440, 0), Margin = new U.Padding(0, 12, 0, 0) };

    public AccountForm(Settings settings, LicenseManager license) {
        _license = license;
        _key.Text = settings.Read(s => s.AgentKey) ?? "";

        Text = Loc.T("app") + " — " + Loc.T("accountTitle");
        Icon = TrayApp.AppIcon;
        StartPosition = U.FormStartPosition.CenterScreen;
        AutoScaleMode = U.AutoScaleMode.Dpi;
        Font = new D.Font("Segoe UI", 9.5f);
        FormBorderStyle = U.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = U.AutoSizeMode.GrowAndShrink;
        Padding = new U.Padding(16);

        var layout = new U.TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = U.DockStyle.Fill };
        layout.ColumnStyles.Add(new U.ColumnStyle(U.SizeType.Absolute, 360));
        layout.ColumnStyles.Add(new U.ColumnStyle(U.SizeType.AutoSize));

        layout.Controls.Add(new U.Label { Text = Loc.T("accountHelp"), AutoSize = true,
            MaximumSize = new D.Size(440, 0), Margin = new U.Padding(0, 0, 0, 8) }, 0, 0);
        // The help label was just placed at cell (0,0), so it is fetched back from there to span
        // both columns.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0), 2);

        var getKey = new U.LinkLabel { Text = Loc.T("getKey"), AutoSize = true, Margin = new U.Padding(0, 0, 0, 12) };
        getKey.LinkClicked += (_, _) => Open("https://tordaria.app/my/agent");
        layout.Controls.Add(getKey, 0, 1);
        layout.SetColumnSpan(getKey, 2);

        layout.Controls.Add(_key, 0, 2);
        layout.Controls.Add(_connect, 1, 2);
        _connect.Click += async (_, _) => await ConnectAsync();
        AcceptButton = _connect;

        layout.Controls.Add(_status, 0, 3);
        layout.SetColumnSpan(_status, 2);
        Controls.Add(layout);
    }

    /// <summary>A key of the wrong form is refused here, without asking the Portal.</summary>
    private async Task ConnectAsync() {
        var key = _key.Text.Trim();
        // Checked after Trim with an ordinal prefix match, so padded input passes, while 36
        // characters or a prefix in other letter case gets badKey with no network call.
        if (key.Length != KeyLength || !key.StartsWith(KeyPrefix, StringComparison.Ordinal)) {
            _status.Text = Loc.T("badKey");
            return;
        }
        _status.Text = Loc.T("checking");
        // Disabled while the request is out, so a second click cannot start a parallel link.
        _connect.Enabled = false;
        var problem = await _license.LinkAsync(key, CancellationToken.None);
        // The window may have closed during the await; the result is then dropped and no control
        // is touched.
        if (IsDisposed) return;
        _connect.Enabled = true;
        _status.Text = Loc.T(problem switch {
            LicenseProblem.None => "linked",
            LicenseProblem.NoSubscription => "noSubscription",
            LicenseProblem.InvalidKey => "invalidKey",
            LicenseProblem.Network => "networkError",
            _ => "badResponse",
        });
    }

    /// <summary>Opens a page in the default browser; a failure is only logged.</summary>
    public static void Open(string url) {
        try {
            // With UseShellExecute the shell opens the URL with its registered handler instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        } catch (Exception e) {
            Log.Write($"Open {url}: {e.Message}");
        }
    }
}
