/*
 * Shows a fixed dialog with one check box and one drop-down per slot, filled from the given
 * configuration and the connected monitors. Each drop-down lists the connected monitors in order,
 * plus a disconnected entry when the slot's saved monitor is absent. A parallel choices list maps
 * the selected index back to a monitor. On success Saved holds the new configuration and the
 * dialog returns OK; Cancel leaves Saved null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// One row per player screen: whether it is on and which connected display it uses. Save stores
/// the result through DisplaySettings.Save; a refused configuration keeps the window open.
/// </summary>
internal sealed class DisplaySettingsWindow : Form {
    readonly string root;
    readonly CheckBox[] enabled = new CheckBox[3];
    readonly ComboBox[] monitors = new ComboBox[3];
    /// <summary>
    /// Per-row list kept in step with that row's drop-down items, so SelectedIndex indexes it
    /// directly.
    /// </summary>
    readonly List<DisplayTarget>[] choices = new List<DisplayTarget>[3];
    internal DisplayConfiguration Saved { get; private set; }

    internal DisplaySettingsWindow(string directory, DisplayConfiguration config, List<DisplayTarget> connected) {
        root = directory;
        Text = "ObvoTra display settings";
        Font = new Font("Segoe UI", 10);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ClientSize = new Size(700, 250);
        Controls.Add(new Label { Bounds = new Rectangle(20, 16, 660, 30), Text = "Choose the display for each player screen." });
        for (int i = 0; i < 3; i++) {
            DisplaySlot slot = config.Displays[i];
            // Copied per row so the disconnected entry added below belongs to this row only.
            choices[i] = new List<DisplayTarget>(connected);
            enabled[i] = new CheckBox { Bounds = new Rectangle(20, 56 + i * 44, 170, 30), Text = "Player screen " + (i + 1), Checked = slot.Enabled };
            monitors[i] = new ComboBox { Bounds = new Rectangle(200, 56 + i * 44, 480, 30), DropDownStyle = ComboBoxStyle.DropDownList };
            monitors[i].Items.AddRange(connected.Select(t => (object)t.Name).ToArray());
            // A slot with no MonitorId gives -1 here, and SelectedIndex -1 leaves the drop-down
            // empty.
            int index = connected.FindIndex(t => string.Equals(t.Id, slot.MonitorId, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && !string.IsNullOrEmpty(slot.MonitorId)) {
                // The saved display is not connected now; it stays selectable under its saved name.
                choices[i].Add(new DisplayTarget { Id = slot.MonitorId, Name = slot.MonitorName });
                // Both lists held connected.Count entries, so the index Add returns matches the
                // entry just appended to choices.
                index = monitors[i].Items.Add(slot.MonitorName + " (disconnected)");
            }
            monitors[i].SelectedIndex = index;
            Controls.Add(enabled[i]);
            Controls.Add(monitors[i]);
        }
        var save = new Button { Bounds = new Rectangle(400, 196, 130, 36), Text = "Save" };
        // Save has no DialogResult, so a click alone never closes the form; only a successful Save
        // sets OK and closes it.
        save.Click += delegate { Save(); };
        var cancel = new Button { Bounds = new Rectangle(550, 196, 130, 36), Text = "Cancel", DialogResult = DialogResult.Cancel };
        Controls.Add(save);
        Controls.Add(cancel);
        AcceptButton = save;
        CancelButton = cancel;
    }

    void Save() {
        var config = new DisplayConfiguration { Displays = new List<DisplaySlot>() };
        for (int i = 0; i < 3; i++) {
            // An empty drop-down gives a slot with a null Id and Name, which Validate refuses only
            // if that slot is enabled.
            DisplayTarget target = monitors[i].SelectedIndex < 0 ? null : choices[i][monitors[i].SelectedIndex];
            config.Displays.Add(new DisplaySlot { Slot = i, Enabled = enabled[i].Checked, MonitorId = target == null ? null : target.Id, MonitorName = target == null ? null : target.Name });
        }
        try {
            DisplaySettings.Save(root, config);
        } catch (InvalidOperationException error) {
            // Only InvalidOperationException is caught, which is what Validate throws, and its
            // message names the player screen concerned.
            MessageBox.Show(this, error.Message, "ObvoTra display settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Saved = config;
        DialogResult = DialogResult.OK;
        Close();
    }
}
