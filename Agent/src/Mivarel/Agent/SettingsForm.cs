/*
 * Shows the user's allowed and denied sites from the Allowlist, plus the localhost option from
 * Settings, and lets the user change them. Every edit goes straight to the Allowlist or Settings
 * object. Reload then rebuilds both list boxes from UserAllowed and UserDenied, so the boxes are
 * never edited directly and match the store after each change. The layout is a three-column table:
 * each list or the input spans the first two columns, and its button sits in the third.
 */
using Mivarel.Agent.Core;
using U = System.Windows.Forms;
using D = System.Drawing;

namespace Mivarel.Agent;

internal sealed class SettingsForm : U.Form {
    private readonly Settings _settings;
    private readonly Allowlist _allow;
    private readonly U.ListBox _allowed = new() { Dock = U.DockStyle.Fill, IntegralHeight = false, Height = 140 };
    private readonly U.ListBox _denied = new() { Dock = U.DockStyle.Fill, IntegralHeight = false, Height = 80 };
    private readonly U.TextBox _input = new() { Dock = U.DockStyle.Fill, PlaceholderText = "https://shop.example.com" };

    public SettingsForm(Settings settings, Allowlist allow) {
        _settings = settings;
        _allow = allow;

        // Strips a trailing ellipsis from the menu text for the title, so "Sites…" becomes
        // "Sites".
        Text = Loc.T("app") + " — " + Loc.T("sites").TrimEnd('…');
        Icon = TrayApp.AppIcon;
        StartPosition = U.FormStartPosition.CenterScreen;
        AutoScaleMode = U.AutoScaleMode.Dpi;
        Font = new D.Font("Segoe UI", 9.5f);
        Size = new D.Size(520, 520);
        MinimumSize = new D.Size(420, 420);
        Padding = new U.Padding(12);

        var layout = new U.TableLayoutPanel { Dock = U.DockStyle.Fill, ColumnCount = 3 };
        layout.ColumnStyles.Add(new U.ColumnStyle(U.SizeType.Percent, 100));
        layout.ColumnStyles.Add(new U.ColumnStyle(U.SizeType.AutoSize));
        layout.ColumnStyles.Add(new U.ColumnStyle(U.SizeType.AutoSize));

        layout.Controls.Add(new U.Label {
            Text = Loc.T("alwaysAllowed"), AutoSize = true,
            ForeColor = D.SystemColors.GrayText,
            Margin = new U.Padding(0, 0, 0, 8),
        }, 0, 0);
        // GetControlFromPosition fetches the label just added at (0, 0) so it can span all three
        // columns; this only works after the Add call.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0), 3);

        layout.Controls.Add(new U.Label { Text = Loc.T("allowedSites"), AutoSize = true,
            Font = new D.Font(Font, D.FontStyle.Bold) }, 0, 1);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 1), 3);
        layout.Controls.Add(_allowed, 0, 2);
        layout.SetColumnSpan(_allowed, 2);
        var removeAllowed = new U.Button { Text = Loc.T("remove"), AutoSize = true,
            Anchor = U.AnchorStyles.Top };
        // SelectedItem is null when nothing is selected, so the pattern check makes the click a
        // no-op.
        removeAllowed.Click += (_, _) => { if (_allowed.SelectedItem is string origin) { _allow.Remove(origin); Reload(); } };
        layout.Controls.Add(removeAllowed, 2, 2);

        layout.Controls.Add(_input, 0, 3);
        layout.SetColumnSpan(_input, 2);
        var add = new U.Button { Text = Loc.T("add"), AutoSize = true };
        add.Click += (_, _) => AddOrigin();
        // SuppressKeyPress keeps the Enter keystroke from being passed on to the text box after it
        // triggers the add.
        _input.KeyDown += (_, e) => {
            if (e.KeyCode == U.Keys.Enter) { e.SuppressKeyPress = true; AddOrigin(); }
        };
        layout.Controls.Add(add, 2, 3);

        layout.Controls.Add(new U.Label { Text = Loc.T("deniedSites"), AutoSize = true,
            Font = new D.Font(Font, D.FontStyle.Bold), Margin = new U.Padding(0, 12, 0, 0) }, 0, 4);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 4), 3);
        layout.Controls.Add(_denied, 0, 5);
        layout.SetColumnSpan(_denied, 2);
        var removeDenied = new U.Button { Text = Loc.T("remove"), AutoSize = true,
            Anchor = U.AnchorStyles.Top };
        // Denied entries go through the same Remove as allowed ones, so one call clears an origin
        // from either list.
        removeDenied.Click += (_, _) => { if (_denied.SelectedItem is string origin) { _allow.Remove(origin); Reload(); } };
        layout.Controls.Add(removeDenied, 2, 5);

        var localhost = new U.CheckBox {
            Text = Loc.T("allowLocalhost"), AutoSize = true,
            Checked = settings.Read(s => s.AllowLocalhost),
            Margin = new U.Padding(0, 12, 0, 0),
        };
        // Each toggle is written through Settings.Update at once; there is no separate apply step.
        localhost.CheckedChanged += (_, _) => _settings.Update(s => s.AllowLocalhost = localhost.Checked);
        layout.Controls.Add(localhost, 0, 6);
        layout.SetColumnSpan(localhost, 2);

        var close = new U.Button { Text = Loc.T("close"), AutoSize = true,
            DialogResult = U.DialogResult.OK, Anchor = U.AnchorStyles.Right };
        // DialogResult closes only a modal form; this one is shown modeless.
        close.Click += (_, _) => Close();
        layout.Controls.Add(close, 2, 7);
        // Escape triggers the Close button, which closes this modeless form through its Click
        // handler.
        CancelButton = close;

        // There are eight styles, one per row 0–7. Rows 2 and 5 share the leftover height 60:40,
        // so the allowed list gets more room than the denied list.
        layout.RowStyles.Add(new U.RowStyle(U.SizeType.AutoSize));
        layout.RowStyles.Add(new U.RowStyle(U.SizeType.AutoSize));
        layout.RowStyles.Add(new U.RowStyle(U.SizeType.Percent, 60));
        layout.RowStyles.Add(new U.RowStyle(U.SizeType.AutoSize));
        layout.RowStyles.Add(new U.RowStyle(U.SizeType.AutoSize));
        layout.RowStyles.Add(new U.RowStyle(U.SizeType.Percent, 40));
        layout.RowStyles.Add(new U.RowStyle(U.SizeType.AutoSize));
        layout.RowStyles.Add(new U.RowStyle(U.SizeType.AutoSize));

        Controls.Add(layout);
        Reload();
    }

    private void AddOrigin() {
        // A rejected entry is left in the box, so the user can correct it after the warning.
        if (!_allow.Add(_input.Text)) {
            U.MessageBox.Show(this, Loc.T("badOrigin"), Text, U.MessageBoxButtons.OK, U.MessageBoxIcon.Warning);
            return;
        }
        _input.Clear();
        Reload();
    }

    private void Reload() {
        // Clearing before refilling keeps entries from being listed twice.
        _allowed.Items.Clear();
        foreach (var o in _allow.UserAllowed) _allowed.Items.Add(o);
        _denied.Items.Clear();
        foreach (var o in _allow.UserDenied) _denied.Items.Add(o);
    }
}
