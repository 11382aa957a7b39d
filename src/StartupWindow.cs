/*
 * Shows a fixed-size, always-on-top startup dialog with a title, a countdown line, a line about
 * starting with Windows, a status line and two buttons. The owner updates the countdown and status
 * lines through SetCountdown and SetStatus. The Display settings button raises ConfigureDisplays,
 * and the Cancel start button closes the form. Preview and CheckLayout each build a throw-away
 * instance showing a 15 s countdown. Preview captures it, and CheckLayout walks its controls for
 * layout faults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The countdown shown before the players open. Closing it before launch cancels the start.
/// </summary>
internal sealed class StartupWindow : Form {
    readonly Label countdown = new Label { Bounds = new Rectangle(20, 64, 520, 30), Text = "Preparing the player screens…" };
    readonly Label status = new Label { Bounds = new Rectangle(20, 134, 520, 30) };
    internal event Action ConfigureDisplays;

    /// <summary>
    /// startupEnabled only picks the wording of the startup line.
    /// </summary>
    internal StartupWindow(bool startupEnabled) {
        Text = "ObvoTra Player for Windows";
        Font = new Font("Segoe UI", 10);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ClientSize = new Size(560, 230);
        var title = new Label { Bounds = new Rectangle(20, 16, 520, 40), Font = new Font("Segoe UI", 15, FontStyle.Bold), Text = "ObvoTra Player is starting" };
        var startup = new Label { Bounds = new Rectangle(20, 99, 520, 30),
            Text = startupEnabled ? "The player starts with Windows." : "The player does not start with Windows." };
        var settings = new Button { Bounds = new Rectangle(20, 176, 200, 36), Text = "Display settings" };
        // With no subscriber, a click does nothing.
        settings.Click += delegate { if (ConfigureDisplays != null) ConfigureDisplays(); };
        var cancel = new Button { Bounds = new Rectangle(340, 176, 200, 36), Text = "Cancel start" };
        // PilotShell stops when the countdown closes before launch.
        cancel.Click += delegate { Close(); };
        // This order sets the Controls indexes that Check walks, so an overlap is reported under
        // the earlier control of the pair.
        Controls.AddRange(new Control[] { title, countdown, startup, status, settings, cancel });
    }

    internal void SetCountdown(int seconds) {
        countdown.Text = "The player screens open in " + seconds + " s.";
    }

    internal void SetStatus(string text) {
        status.Text = text;
    }

    internal static int Preview(string path) {
        using (var form = new StartupWindow(false)) {
            form.SetCountdown(15);
            return DisplayTests.Capture(form, path);
        }
    }

    /// <summary>
    /// One line per layout fault: a control outside its parent's client area, overlapping a
    /// sibling, or too small for its text. Empty when there is none.
    /// </summary>
    internal static string[] CheckLayout() {
        var faults = new List<string>();
        using (var form = new StartupWindow(false)) {
            form.SetCountdown(15);
            Check(form, faults);
        }
        return faults.ToArray();
    }

    /// <summary>
    /// Each control is compared only with later siblings, so each pair is checked once. The check
    /// then recurses into the control's own children.
    /// </summary>
    static void Check(Control parent, List<string> faults) {
        for (int i = 0; i < parent.Controls.Count; i++) {
            Control control = parent.Controls[i];
            // Containment counts edges as inside. For example, Cancel start spans x 340 to 540 and
            // y 176 to 212, which fits the 560 by 230 client area.
            if (!parent.ClientRectangle.Contains(control.Bounds))
                faults.Add(control.Text + ": outside the window");
            // Touching edges do not intersect. The rows at y 16–56, 64–94, 99–129, 134–164 and
            // 176–212 are separated by gaps, and the two buttons sit side by side at x 20–220 and
            // 340–540.
            for (int j = i + 1; j < parent.Controls.Count; j++)
                if (control.Bounds.IntersectsWith(parent.Controls[j].Bounds))
                    faults.Add(control.Text + ": overlaps " + parent.Controls[j].Text);
            // Text is measured in the control's own font, so the bold 15-point title is checked at
            // that size. The result is compared with the client size, which leaves out any border.
            Size text = TextRenderer.MeasureText(control.Text, control.Font);
            if (text.Width > control.ClientSize.Width || text.Height > control.ClientSize.Height)
                faults.Add(control.Text + ": too small for its text");
            Check(control, faults);
        }
    }
}
