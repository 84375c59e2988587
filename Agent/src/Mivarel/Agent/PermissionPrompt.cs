using Mivarel.Agent.Core;
using U = System.Windows.Forms;
using D = System.Drawing;

namespace Mivarel.Agent;

/// <summary>
/// The trusted prompt the Core asks when a site isn't on file.
/// </summary>
/// <remarks>
/// The form is trusted native UI: the origin is rendered as text, never interpreted.
/// </remarks>
internal sealed class PermissionPrompt(U.Control ui) : IPermissionPrompt {
    /// <summary>How long to wait for an answer before giving up.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Returns null when the prompt closes without a button press, either by the timeout or by the
    /// user closing the window. Callers get three outcomes: allow, deny or no answer.
    /// </summary>
    public Task<bool?> Ask(string origin) {
        // Continuations run asynchronously, so a caller awaiting this never resumes inline on the
        // UI thread inside the FormClosed handler.
        var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        ui.BeginInvoke(() => {
            var form = new PromptForm(origin);

            // TrySetResult, because FormClosed fires once per form but the task must complete at
            // most once whatever closed it.
            form.FormClosed += (_, _) => tcs.TrySetResult(form.Answer);

            // A timer bounds the wait, so an unanswered prompt never accumulates on screen.
            var timer = new U.Timer { Interval = (int)Timeout.TotalMilliseconds };
            // The IsDisposed check covers a form the user already closed. Disposing twice is
            // harmless because FormClosed also disposes the timer.
            timer.Tick += (_, _) => { timer.Dispose(); if (!form.IsDisposed) form.Close(); };
            form.FormClosed += (_, _) => timer.Dispose();
            timer.Start();

            form.Show();              // non-modal: the user may still be in the browser
            form.Activate();
        });
        return tcs.Task;
    }

    /// <summary>
    /// The form's shape is fixed by the constructor. Only Answer changes, and it stays null unless
    /// a button sets it.
    /// </summary>
    private sealed class PromptForm : U.Form {
        public bool? Answer { get; private set; }

        public PromptForm(string origin) {
            Text = Loc.T("app");
            Icon = TrayApp.AppIcon;

            FormBorderStyle = U.FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;            // the user clicked a site and is waiting on it
            StartPosition = U.FormStartPosition.Manual;   // placed bottom-right in OnLoad
            AutoScaleMode = U.AutoScaleMode.Dpi;
            Font = new D.Font("Segoe UI", 9.5f);
            AutoSize = true;
            AutoSizeMode = U.AutoSizeMode.GrowAndShrink;
            Padding = new U.Padding(16);

            var layout = new U.TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = U.DockStyle.Fill };
            // The origin goes into a Label's Text, so it is shown literally. MaximumSize with
            // height 0 wraps long origins at 420 px instead of widening the form.
            layout.Controls.Add(new U.Label {
                Text = Loc.T("ask", origin),
                AutoSize = true, MaximumSize = new D.Size(420, 0),
                Font = new D.Font(Font, D.FontStyle.Bold),
                Margin = new U.Padding(0, 0, 0, 6),
            });
            layout.Controls.Add(new U.Label {
                Text = Loc.T("askDetail"),
                AutoSize = true, MaximumSize = new D.Size(420, 0),
                Margin = new U.Padding(0, 0, 0, 12),
            });
            // RightToLeft flow puts the first added button (Allow) at the far right, with Deny to
            // its left.
            var buttons = new U.FlowLayoutPanel { FlowDirection = U.FlowDirection.RightToLeft, AutoSize = true,
                Dock = U.DockStyle.Fill, Margin = U.Padding.Empty };
            var allow = new U.Button { Text = Loc.T("allow"), AutoSize = true, MinimumSize = new D.Size(88, 30) };
            var deny = new U.Button { Text = Loc.T("deny"), AutoSize = true, MinimumSize = new D.Size(88, 30) };
            allow.Click += (_, _) => { Answer = true; Close(); };
            deny.Click += (_, _) => { Answer = false; Close(); };
            buttons.Controls.Add(allow);
            buttons.Controls.Add(deny);
            layout.Controls.Add(buttons);
            Controls.Add(layout);

            // No AcceptButton: Enter firing on "Allow" by default would be a loaded gun
            // for a stray keypress.
            AcceptButton = null;
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Bottom-right of the working area, above the taskbar.
            var area = U.Screen.PrimaryScreen?.WorkingArea ?? new D.Rectangle(0, 0, 1280, 800);
            // The position runs in OnLoad because Width and Height are only known once AutoSize
            // has laid the form out. The fallback rectangle applies only when no primary screen is
            // reported.
            Location = new D.Point(area.Right - Width - 12, area.Bottom - Height - 12);
        }
    }
}
