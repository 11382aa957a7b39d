/*
 * Runs the player as a tray application. A startup window first runs the update step, then loads
 * the display configuration and counts down 15 seconds; after that, a PlayerWindow opens for each
 * display slot that resolves to a connected monitor. The 100 ms timer drives the countdown, and
 * display-change events are coalesced through the 250 ms topology timer. A named stop event and a
 * named configure event let other processes stop the shell or open display settings. Callbacks
 * from other threads reach the UI through Post on a hidden control, and teardown happens once, in
 * ExitThreadCore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

internal sealed class PilotShell : ApplicationContext
{
    private DisplayConfiguration config;
    private NativeHotkey hotkey;
    private StopSignalWait stopWait;
    private RegisteredWaitHandle configureWait;
    private StartupWindow countdown;
    private DisplaySettingsWindow settings;
    /// <summary>
    /// ended marks teardown begun; launching, that the countdown finished and players are managed;
    /// prepared, that config is loaded; editing, that the settings dialog pauses the countdown;
    /// startWithSettings, that settings were requested before preparation and must open once ready.
    /// </summary>
    private bool ended, launching, prepared, editing, startWithSettings;
    private readonly EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.ManualReset, Program.StopName);
    /// <summary>
    /// Auto-reset, so each Set triggers the registered wait once and the event re-arms by itself.
    /// </summary>
    private readonly EventWaitHandle configureSignal = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ConfigureName);
    private readonly Timer timer = new Timer { Interval = 100 };
    private readonly Timer topologyTimer = new Timer { Interval = 250 };
    private readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// A hidden control serves only as a marshaling target. Its handle is created at once so that
    /// BeginInvoke works from thread-pool and system-event callbacks.
    /// </summary>
    private readonly Control dispatcher = new Control();
    private readonly Stopwatch elapsed = new Stopwatch();
    private readonly NativeUpdates updates = new NativeUpdates();
    private readonly Dictionary<int, PlayerWindow> players = new Dictionary<int, PlayerWindow>();
    private string displayStatus = "Waiting for startup.";

    internal PilotShell(bool configure = false)
    {
        startWithSettings = configure;
        // A manual-reset event stays set until reset, so any state the named event already had is
        // cleared before watching begins.
        signal.Reset();
        dispatcher.CreateControl();
        // If the hotkey fails, ExitThreadCore will not run for this half-built object. The
        // resources created so far are released here and the exception is rethrown.
        try { hotkey = new NativeHotkey(Stop); }
        catch { signal.Dispose(); configureSignal.Dispose(); dispatcher.Dispose(); timer.Dispose(); topologyTimer.Dispose(); tray.Dispose(); updates.Dispose(); throw; }
        var menu = new ContextMenuStrip();
        menu.Items.Add("Display settings", null, delegate { ConfigureDisplays(); });
        menu.Items.Add("Open dashboard", null, delegate { Program.Open("https://obvotra.example/screens"); });
        var restart = new ToolStripMenuItem("Restart player");
        // A drop-down opens, and so raises DropDownOpening, only while it holds an item; this one is
        // replaced at each opening.
        restart.DropDownItems.Add("All player screens");
        restart.DropDownOpening += delegate
        {
            restart.DropDownItems.Clear();
            // Entries follow slot order with one-based numbers, so slot 0 shows as Player screen
            // 1. Each handler captures its own window.
            foreach (var entry in players.OrderBy(p => p.Key))
            {
                PlayerWindow player = entry.Value;
                restart.DropDownItems.Add("Player screen " + (entry.Key + 1), null, delegate { player.Restart(); });
            }
            restart.DropDownItems.Add("All player screens", null, delegate { foreach (PlayerWindow player in players.Values) player.Restart(); });
        };
        menu.Items.Add(restart);
        // CheckOnClick flips Checked before Click runs, so Checked holds the requested state. On
        // failure the item is reset to the actual startup setting.
        var startup = new ToolStripMenuItem("Start with Windows") { Checked = Program.StartupEnabled, CheckOnClick = true };
        startup.Click += delegate
        {
            try { Program.SetStartup(startup.Checked, true); }
            catch (Exception error) { startup.Checked = Program.StartupEnabled; MessageBox.Show(error.Message, "ObvoTra WebView2 Pilot"); }
        };
        menu.Items.Add(startup);
        menu.Items.Add("Diagnostics", null, delegate
        {
            MessageBox.Show(
                "ObvoTra Windows Player " + Program.Version + "\n" + displayStatus + "\n\n" +
                string.Join("\n\n", players.OrderBy(p => p.Key).Select(p =>
                    "Player screen " + (p.Key + 1) + " · Runtime: " + p.Value.RuntimeVersion + "\n" + p.Value.NetworkStatus)) +
                "\n\nVerified player updates are checked at startup.\nLog: " + Path.Combine(Program.Root, "player.log"),
                "ObvoTra Player for Windows");
        });
        menu.Items.Add("Stop all player screens", null, delegate { Stop(); });
        tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray.Text = "ObvoTra Player for Windows"; tray.ContextMenuStrip = menu; tray.Visible = true;
        tray.DoubleClick += delegate { ConfigureDisplays(); };
        countdown = new StartupWindow(Program.StartupEnabled);
        countdown.ConfigureDisplays += ConfigureDisplays;
        // Closing the countdown before launch ends the whole shell. The timer sets launching
        // before it closes the window, so the normal transition does not count as a stop.
        countdown.FormClosed += delegate { if (!launching) Stop(); };
        // Runs once the window appears. The update step reports progress into the window, and a
        // true result stops the shell.
        countdown.Shown += async delegate
        {
            bool stop = await updates.PrepareStartupAsync(delegate(string text) { if (!ended) countdown.SetStatus(text); });
            // The shell may have been stopped while the update step was awaited.
            if (ended) return;
            if (stop) { Stop(); return; }
            try
            {
                List<DisplayTarget> connected = DisplaySettings.Connected();
                config = DisplaySettings.Load(Program.Root, connected,
                    Screen.FromPoint(Cursor.Position).DeviceName);
                // On a first run, the chosen layout is written to displays.json so that later
                // starts load the same assignment.
                if (!File.Exists(Path.Combine(Program.Root, "displays.json"))) DisplaySettings.Save(Program.Root, config);
                prepared = true;
                countdown.SetCountdown(15);
                // Replays a settings request made during preparation. The dialog is modal and
                // resumes the countdown itself.
                if (startWithSettings) ConfigureDisplays();
                if (!ended) elapsed.Start();
            }
            catch (Exception error)
            { MessageBox.Show(error.Message, "ObvoTra Player for Windows", MessageBoxButtons.OK, MessageBoxIcon.Error); Stop(); }
        };
        timer.Tick += delegate
        {
            if (ended || launching || !prepared || editing) return;
            // Shows whole seconds left, rounded up: at 3.2 s elapsed it shows 12, and at 14.95 s
            // it still shows 1 until the 15-second mark launches.
            countdown.SetCountdown((int)Math.Ceiling(15 - elapsed.Elapsed.TotalSeconds));
            if (elapsed.Elapsed.TotalSeconds < 15) return;
            launching = true; timer.Stop(); countdown.Close();
            Program.SetThreadExecutionState(0x80000003u);
            SynchronizeDisplays();
        };
        // One-shot debounce: each display change restarts this 250 ms timer, so a burst of changes
        // leads to a single resync once they stop. The resync happens only after launch.
        topologyTimer.Tick += delegate { topologyTimer.Stop(); if (launching) SynchronizeDisplays(); };
        SystemEvents.DisplaySettingsChanged += OnDisplayChange;
        timer.Start(); countdown.Show();
        SynchronizationContext windowContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        stopWait = new StopSignalWait(signal, windowContext, Stop);
        // Stays registered with no timeout. The callback runs on the thread pool for every signal
        // and hands ConfigureDisplays to the UI thread through Post.
        configureWait = ThreadPool.RegisterWaitForSingleObject(configureSignal,
            delegate { Post(ConfigureDisplays); }, null, Timeout.Infinite, false);
    }

    /// <summary>
    /// Queues an action onto the dispatcher's thread. ended is checked again when the action runs,
    /// because teardown may happen between queuing and execution. InvalidOperationException from
    /// BeginInvoke is ignored.
    /// </summary>
    private void Post(Action action)
    {
        if (ended || dispatcher.IsDisposed) return;
        try { dispatcher.BeginInvoke(new Action(delegate { if (!ended) action(); })); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Restarts the topology timer on the dispatcher's thread, since the system event may arrive on
    /// another thread.
    /// </summary>
    private void OnDisplayChange(object sender, EventArgs e)
    {
        Post(delegate { topologyTimer.Stop(); topologyTimer.Start(); });
    }

    /// <summary>
    /// Reconciles players with config and the connected displays. For each slot, a missing display
    /// closes that slot's player, an existing player is moved to the display's bounds, and
    /// otherwise a new window is created with the slot's own key directory and profile name. Any
    /// failure closes every player and reports detection as unavailable.
    /// </summary>
    private void SynchronizeDisplays()
    {
        if (ended || config == null) return;
        try
        {
            List<DisplayTarget> connected = DisplaySettings.Connected();
            foreach (DisplaySlot slot in config.Displays)
            {
                DisplayTarget target = DisplaySettings.Resolve(slot, connected);
                PlayerWindow existing; players.TryGetValue(slot.Slot, out existing);
                if (target == null)
                {
                    // Removing the window from players before Close lets its FormClosed handler
                    // see that it is no longer current, so losing one display does not stop the
                    // shell.
                    if (existing != null) { players.Remove(slot.Slot); existing.Close(); existing.Dispose(); }
                    continue;
                }
                if (existing != null) { existing.Place(target.Bounds); continue; }
                PlayerWindow window = new PlayerWindow(Program.Profile, Program.Entry,
                    PlayerPolicy.LoadKey(DisplaySettings.KeyDirectory(Program.Root, slot.Slot)),
                    false, DisplaySettings.ProfileName(slot.Slot), target.Bounds);
                players.Add(slot.Slot, window);
                window.FormClosed += delegate {
                    PlayerWindow current;
                    // A player that closes while it is still the registered window for its slot
                    // stops the whole shell.
                    if (!ended && players.TryGetValue(slot.Slot, out current) && current == window) Stop();
                };
                window.Show();
            }
            // Counts enabled slots without a running player: 3 enabled and 2 running gives 1
            // waiting.
            int waiting = config.Displays.Count(s => s.Enabled) - players.Count;
            displayStatus = players.Count + " player screen(s) running" + (waiting > 0 ? "; " + waiting + " waiting for their assigned display." : ".");
            tray.Text = "ObvoTra · " + players.Count + " running" + (waiting > 0 ? " · " + waiting + " disconnected" : "");
        }
        catch (Exception error)
        {
            // Iterates over a copy because entries are removed inside the loop.
            foreach (PlayerWindow window in players.Values.ToArray())
            {
                players.Remove(players.First(p => p.Value == window).Key);
                window.Close(); window.Dispose();
            }
            displayStatus = "Display detection unavailable. Open Display settings to retry.";
            Program.Log("Display detection: " + error.GetType().Name);
            tray.ShowBalloonTip(6000, "ObvoTra displays", displayStatus, ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Defers the request until the configuration is loaded, brings an already open dialog forward,
    /// or else opens the dialog modally with the countdown paused. Afterwards, a launched shell
    /// resyncs to the possibly new layout; otherwise the countdown resumes where it stopped.
    /// </summary>
    private void ConfigureDisplays()
    {
        if (ended) return;
        if (!prepared) { startWithSettings = true; return; }
        if (settings != null) { settings.Activate(); return; }
        elapsed.Stop(); editing = true;
        try
        {
            using (DisplaySettingsWindow window = new DisplaySettingsWindow(
                       Program.Root, config, DisplaySettings.Connected()))
            {
                settings = window;
                // Only an OK result, while the shell is still running, replaces config.
                if (window.ShowDialog() == DialogResult.OK && !ended) config = window.Saved;
            }
        }
        catch (Exception error)
        { MessageBox.Show(error.Message, "ObvoTra Player for Windows", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally
        {
            settings = null; editing = false;
            if (!ended)
            {
                if (launching) SynchronizeDisplays();
                else elapsed.Start();
            }
        }
    }

    /// <summary>
    /// ExitThread leads to ExitThreadCore, and the ended check skips repeated requests.
    /// </summary>
    private void Stop() { if (!ended) ExitThread(); }

    protected override void ExitThreadCore()
    {
        if (ended) return;
        ended = true;
        // SystemEvents is static and would keep this instance referenced, so the handler is
        // removed before anything else is released.
        SystemEvents.DisplaySettingsChanged -= OnDisplayChange;
        if (stopWait != null) stopWait.Dispose();
        if (configureWait != null) configureWait.Unregister(null);
        if (settings != null) settings.Close();
        timer.Dispose(); topologyTimer.Dispose(); hotkey.Dispose(); updates.Dispose();
        foreach (PlayerWindow window in players.Values.ToArray()) { window.Close(); window.Dispose(); }
        players.Clear();
        if (countdown != null) { countdown.Close(); countdown.Dispose(); }
        dispatcher.Dispose();
        tray.Visible = false; tray.ContextMenuStrip.Dispose(); tray.Dispose(); signal.Dispose(); configureSignal.Dispose();
        Program.SetThreadExecutionState(0x80000000u);
        Program.Log("Player stopped");
        base.ExitThreadCore();
    }
}
