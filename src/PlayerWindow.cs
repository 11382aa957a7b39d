/*
 * Shows one player page full-screen in a borderless form through a WebView2 browser that refuses
 * off-policy navigation, frames, popups, permissions, downloads and certificate errors. OpenAsync
 * builds a fresh browser control, wires its events, injects Bridge.js and navigates to the entry
 * address. Failures never reopen directly: Recover only schedules a retry time, and the
 * five-second watchdog reopens once that time passes. The watchdog also reports a stalled
 * heartbeat and clears the failure count after stable running. A generation counter, bumped by
 * each open and by closing, makes callbacks from older browser instances ignore themselves.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal sealed class PlayerWindow : Form {
    readonly string profile;
    readonly string key;
    readonly string profileName;
    Rectangle assignedBounds;
    readonly Uri entry;
    readonly bool test;
    WebView2 browser;
    CoreWebView2Environment environment;
    EventHandler<CoreWebView2BrowserProcessExitedEventArgs> environmentExited;
    /// <summary>
    /// Both are seconds on clock: lastHeartbeat is the last "heartbeat" message, and started is
    /// when the current navigation was issued.
    /// </summary>
    double lastHeartbeat;
    double started;
    int failures;
    /// <summary>
    /// Incremented by every OpenAsync and by OnFormClosed; each handler captures its own value and
    /// compares it after awaits.
    /// </summary>
    int generation;
    bool opening;
    bool ended;
    bool sampling;
    /// <summary>
    /// Checks only run every 5 s, so a retry fires up to 5 s after retryAt and a heartbeat timeout
    /// is noticed between 90 and 95 s.
    /// </summary>
    readonly System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 5000 };
    internal event Action<string> TestMessage;
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Positive infinity means no retry is pending. Recover does nothing while a retry is pending,
    /// so several failures before the reopen count as one.
    /// </summary>
    double retryAt = double.PositiveInfinity;
    readonly Label recovery = new Label {
        Dock = DockStyle.Top,
        Height = 85,
        BackColor = Color.FromArgb(18, 44, 57),
        ForeColor = Color.White,
        Font = new Font("Segoe UI", 12),
        TextAlign = ContentAlignment.MiddleCenter,
        Visible = false
    };
    internal string NetworkStatus = "Waiting for the first browser network report.";
    internal string RuntimeVersion = "Not initialized";
    internal PlayerWindow(string directory, Uri source, string reporterKey, bool testMode = false, string namedProfile = null, Rectangle? displayBounds = null) {
        profile = directory;
        entry = source;
        key = reporterKey;
        test = testMode;
        profileName = namedProfile;
        Text = "ObvoTra Player for Windows";
        BackColor = Color.Black;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Test mode parks a 1280x720 window far off-screen and hides it from the taskbar;
        // otherwise it fills the screen under the cursor unless bounds are given.
        assignedBounds = displayBounds ?? (test ? new Rectangle(-32000, -32000, 1280, 720) : Screen.FromPoint(Cursor.Position).Bounds);
        Bounds = assignedBounds;
        ShowInTaskbar = !test;
        TopMost = !test;
        Controls.Add(recovery);
        if (!test) {
            recovery.Text = "Loading ObvoTra…\nCtrl + Alt + Q to stop, or use the tray menu.";
            recovery.Visible = true;
        }
        Shown += async (s, e) => await OpenAsync();
        watchdog.Tick += async (s, e) => {
            if (ended)
                return;
            // Outside test mode, re-asserts topmost, restores a minimized or maximized window and
            // snaps back to assignedBounds.
            if (!test) {
                TopMost = true;
                if (WindowState != FormWindowState.Normal)
                    WindowState = FormWindowState.Normal;
                if (Bounds != assignedBounds)
                    Bounds = assignedBounds;
            }
            double now = clock.Elapsed.TotalSeconds;
            if (now >= retryAt) {
                // Cleared before the await so a later tick cannot start a second reopen; OpenAsync
                // also returns early while opening.
                retryAt = double.PositiveInfinity;
                await OpenAsync();
            } else if (browser != null && !opening && now - lastHeartbeat > 90) {
                Recover("Renderer heartbeat stopped");
            }
            // Resets backoff only when nothing is pending, a heartbeat arrived within 15 s and the
            // navigation began over 600 s ago.
            if (retryAt == double.PositiveInfinity && now - lastHeartbeat < 15 &&
                now - started > 600)
                failures = 0;
        };
        watchdog.Start();
    }
    internal async System.Threading.Tasks.Task OpenAsync() {
        if (opening || ended)
            return;
        opening = true;
        int current = ++generation;
        try {
            // The old control is always replaced; the environment is reused unless Recover cleared
            // it.
            if (browser != null) {
                Controls.Remove(browser);
                browser.Dispose();
                browser = null;
            }
            browser = new WebView2 {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.Black
            };
            Controls.Add(browser);
            if (environment == null) {
                environment = await PlayerEnvironment.Get(profile);
                // The captured environment lets a handler left on an older environment see that it
                // is stale and stay quiet.
                CoreWebView2Environment owningEnvironment = environment;
                environmentExited = (s, e) => {
                    if (!ended && !opening && environment == owningEnvironment)
                        Recover("WebView2 browser process exited");
                };
                environment.BrowserProcessExited += environmentExited;
            }
            // Close or a newer open may have happened during the await.
            if (ended || current != generation)
                return;
            CoreWebView2ControllerOptions options = null;
            // A named profile is kept on disk rather than InPrivate; without one, default
            // controller options apply.
            if (profileName != null) {
                options = environment.CreateCoreWebView2ControllerOptions();
                // Keep the isolated production/test buckets across launches so CacheStorage
                // can validate conditional player assets and reduce first-load bandwidth.
                options.ProfileName = profileName;
                options.IsInPrivateModeEnabled = false;
            }
            await browser.EnsureCoreWebView2Async(environment, options);
            if (ended || current != generation)
                return;
            CoreWebView2 core = browser.CoreWebView2;
            RuntimeVersion = environment.BrowserVersionString;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            // Remembers the last navigation the policy allowed, so completion events for cancelled
            // off-policy navigations neither hide the banner nor trigger recovery.
            ulong allowedNavigation = 0;
            core.NavigationStarting += (s, e) => {
                if (!PlayerPolicy.Allows(e.Uri, entry)) {
                    e.Cancel = true;
                    Program.Log("Blocked navigation outside player");
                    return;
                }
                allowedNavigation = e.NavigationId;
            };
            core.NavigationCompleted += (s, e) => {
                if (ended || current != generation || e.NavigationId != allowedNavigation)
                    return;
                if (e.IsSuccess)
                    recovery.Visible = false;
                else
                    Recover("Player navigation failed: " + e.WebErrorStatus);
            };
            core.FrameNavigationStarting += (s, e) => e.Cancel = true;
            core.ServerCertificateErrorDetected += (s, e) =>
                e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            core.NewWindowRequested += (s, e) => e.Handled = true;
            core.PermissionRequested += (s, e) => {
                e.State = CoreWebView2PermissionState.Deny;
                e.Handled = true;
            };
            core.DownloadStarting += (s, e) => {
                e.Cancel = true;
                e.Handled = true;
            };
            // Only browser exit, renderer exit or an unresponsive renderer restart playback; other
            // process kinds are just logged.
            core.ProcessFailed += (s, e) => {
                CoreWebView2ProcessFailedKind kind = e.ProcessFailedKind;
                if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                    kind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                    kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    Recover("WebView2 process: " + kind);
                else
                    Program.Log("WebView2 auxiliary process: " + kind);
            };
            core.WebMessageReceived += async (s, e) => {
                // Both the sending frame and the current top document must pass PlayerPolicy, and
                // the handler must belong to the live generation.
                if (ended || current != generation || !PlayerPolicy.Allows(e.Source, entry) ||
                    !PlayerPolicy.Allows(core.Source, entry))
                    return;
                string value;
                // Non-string messages make this call throw and are dropped.
                try {
                    value = e.TryGetWebMessageAsString();
                } catch {
                    return;
                }
                if (test && value.StartsWith("test:")) {
                    if (TestMessage != null)
                        TestMessage(value);
                } else if (value == "heartbeat")
                    lastHeartbeat = clock.Elapsed.TotalSeconds;
                else if (value == "network" && !sampling) {
                    sampling = true;
                    try {
                        // Sampling runs on the thread pool. After the await, closing, reopening or
                        // leaving the player page suppresses the reply.
                        object sample = await System.Threading.Tasks.Task.Run(() => PlayerPolicy.NetworkSample());
                        if (!ended && current == generation && PlayerPolicy.Allows(core.Source, entry))
                            core.PostWebMessageAsJson(PlayerPolicy.Json.Serialize(sample));
                    } catch (Exception ex) {
                        Program.Log("Network detection: " + ex.GetType().Name);
                    } finally {
                        sampling = false;
                    }
                } else if (value == "network-ok")
                    NetworkStatus = "Last successful IP report: " + DateTime.Now.ToString("G");
                else if (value == "network-no-address")
                    NetworkStatus = "Windows could not detect a local address; the last known address is retained.";
                else if (value == "network-offline")
                    NetworkStatus = "Browser reporting is offline; last known address is retained.";
                else if (Regex.IsMatch(value, "^network-http-[0-9]{3}$"))
                    NetworkStatus = value == "network-http-401" ?
                        "Waiting for pairing and reporter linking; retries every minute." :
                        "Report rejected: " + value.Substring(13);
            };
            browser.KeyDown += (s, e) => {
                // Ctrl+Alt+Q closes outside test mode; BeginInvoke defers Close until the key
                // handler has returned.
                if (!test && e.KeyCode == Keys.Q && e.Control && e.Alt) {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    BeginInvoke((Action)Close);
                }
            };
            if (test)
                core.SetVirtualHostNameToFolderMapping(entry.Host, WebViewTests.Fixture,
                    CoreWebView2HostResourceAccessKind.DenyCors);
            string script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bridge.js"))
                .Replace("__ORIGIN__", PlayerPolicy.Json.Serialize(entry.GetLeftPart(UriPartial.Authority)))
                .Replace("__PATH__", PlayerPolicy.Json.Serialize(entry.AbsolutePath));
            await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
            if (ended || current != generation)
                return;
            // Both timers start here, giving the page 90 s to send its first heartbeat.
            lastHeartbeat = started = clock.Elapsed.TotalSeconds;
            core.Navigate(entry + (entry.Query.Length == 0 ? "?" : "&") +
                "desktop=1&native_version=" + Program.Version + "&player_engine=webview2#network_key=" + key);
        } catch (Exception ex) {
            Recover("WebView2 initialization: " + ex.GetType().Name);
        } finally {
            opening = false;
        }
    }
    /// <summary>
    /// Counts the failure, schedules the retry from RecoveryDelay(failures), and drops the
    /// environment so the next open creates a new one. The browser stays until OpenAsync replaces
    /// it, and the banner covers it meanwhile.
    /// </summary>
    void Recover(string reason) {
        if (ended || retryAt != double.PositiveInfinity)
            return;
        failures++;
        retryAt = clock.Elapsed.TotalSeconds + PlayerPolicy.RecoveryDelay(failures);
        if (environment != null && environmentExited != null) {
            environment.BrowserProcessExited -= environmentExited;
        }
        environmentExited = null;
        environment = null;
        recovery.Text = "ObvoTra is restarting playback.\nCtrl + Alt + Q to stop, or use the tray menu.";
        recovery.Visible = true;
        recovery.BringToFront();
        Program.Log(reason + "; recovery scheduled");
    }
    /// <summary>
    /// Needs an open that has finished creating CoreWebView2.
    /// </summary>
    internal async System.Threading.Tasks.Task<string> Evaluate(string script) {
        return await browser.CoreWebView2.ExecuteScriptAsync(script);
    }
    /// <summary>
    /// Updating assignedBounds also keeps the watchdog from snapping the window back to the old
    /// area.
    /// </summary>
    internal void Place(Rectangle bounds) {
        assignedBounds = bounds;
        if (Bounds != bounds)
            Bounds = bounds;
    }
    internal int RecoveryCount { get { return failures; } }
    internal uint BrowserProcessId {
        // Returns 0 until a browser exists and its CoreWebView2 is initialized.
        get { return browser == null || browser.CoreWebView2 == null ? 0 : browser.CoreWebView2.BrowserProcessId; }
    }
    internal void CrashRendererForTest() {
        if (!test)
            throw new InvalidOperationException("Only available in the isolated fixture.");
        // The continuation runs only on fault and reads Exception so the failure counts as
        // observed.
        browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.crash", "{}")
            .ContinueWith(
                ignored => { var ignoredException = ignored.Exception; },
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
    }
    /// <summary>
    /// Clears backoff and makes the next watchdog tick reopen at once, replacing any pending delay.
    /// </summary>
    internal void Restart() {
        if (ended)
            return;
        failures = 0;
        retryAt = clock.Elapsed.TotalSeconds;
    }
    protected override void OnFormClosed(FormClosedEventArgs e) {
        // ended plus the extra generation makes every pending callback and handler return without
        // acting.
        ended = true;
        generation++;
        watchdog.Dispose();
        if (environment != null && environmentExited != null)
            environment.BrowserProcessExited -= environmentExited;
        if (browser != null)
            browser.Dispose();
        base.OnFormClosed(e);
    }
}
