/*
 * Runs the native self-tests and provides two runtime services. DisplayTests, MultiDisplayTests
 * and NativeTests each return 0 on success or a distinct failure code. NativeTests.Run chains the
 * display tests (offset by 300), the stop-signal checks, the update tests (offset by 200), the URL
 * policy checks and the hotkey checks. NativeHotkey turns Ctrl+Alt+Q, seen as a registered hotkey
 * message or by polling key state, into one stop call per press. NativeUpdates fetches a signed
 * rollout policy, checks this install's eligibility, downloads the matching package through
 * Velopack, checks its hash against the policy twice, and only then queues it to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

internal static class DisplayTests {
    /// <summary>
    /// Three monitors whose Bounds.X values (0, -1080, 1920) differ, so a resolved target's X shows
    /// which monitor was picked.
    /// </summary>
    internal static List<DisplayTarget> Fixture() {
        return new List<DisplayTarget> {
            new DisplayTarget { Id = "monitor-a", Name = "Display 1 · Kitchen · 1920 × 1080 · Main", DeviceName = "DISPLAY1", Bounds = new Rectangle(0, 0, 1920, 1080), Primary = true },
            new DisplayTarget { Id = "monitor-b", Name = "Display 2 · Drinks · 1080 × 1920", DeviceName = "DISPLAY2", Bounds = new Rectangle(-1080, 0, 1080, 1920) },
            new DisplayTarget { Id = "monitor-c", Name = "Display 3 · Offers · 1920 × 1080", DeviceName = "DISPLAY3", Bounds = new Rectangle(1920, -100, 1920, 1080) }
        };
    }

    /// <summary>
    /// Each failed step returns its own code from 1 to 13, and 0 means all passed. The steps share
    /// cfg, so their order matters.
    /// </summary>
    internal static int Run() {
        var targets = Fixture();
        var cfg = DisplaySettings.Default(targets, "DISPLAY1");
        // Default must enable slot 0 only.
        if (!cfg.Displays[0].Enabled || cfg.Displays.Skip(1).Any(s => s.Enabled)) return 1;
        // Slot 0 must keep the default profile (null), and slots 1 and 2 must get different names.
        if (DisplaySettings.ProfileName(0) != null || DisplaySettings.ProfileName(1) == DisplaySettings.ProfileName(2)) return 2;
        // Reaching return 3 means slot 3 was not refused.
        try { DisplaySettings.ProfileName(3); return 3; } catch (ArgumentOutOfRangeException) { }
        for (int i = 0; i < 3; i++) {
            cfg.Displays[i].Enabled = true;
            cfg.Displays[i].MonitorId = targets[i].Id;
            cfg.Displays[i].MonitorName = targets[i].Name;
        }
        DisplaySettings.Validate(cfg);
        // Reversing the list and renaming each DeviceName changes order and names the way
        // renumbering would. Slot 1 must still resolve to monitor-b, whose X is -1080.
        targets.Reverse();
        targets.ForEach(delegate(DisplayTarget d) { d.DeviceName = "renumbered"; });
        if (DisplaySettings.Resolve(cfg.Displays[1], targets).Bounds.X != -1080) return 4;
        // With monitor-b unplugged, slot 1 must get null and slot 0 must still find monitor-a.
        var missing = targets.Where(d => d.Id != "monitor-b").ToList();
        if (DisplaySettings.Resolve(cfg.Displays[1], missing) != null || DisplaySettings.Resolve(cfg.Displays[0], missing).Id != "monitor-a") return 5;
        if (DisplaySettings.Resolve(cfg.Displays[1], targets).Id != "monitor-b") return 6;
        // Slot 1's Id in other letter case must be refused as a duplicate, and then slot 2's own
        // Id is put back.
        cfg.Displays[2].MonitorId = "MONITOR-B";
        try { DisplaySettings.Validate(cfg); return 7; } catch (InvalidOperationException) { }
        cfg.Displays[2].MonitorId = "monitor-c";
        // A fresh folder under the temp path, so runs never share files.
        string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObvoTra-Display-Test-" + Guid.NewGuid().ToString("N"));
        try {
            // Two saves leave slot 1 enabled in displays.json.previous and disabled in
            // displays.json.
            DisplaySettings.Save(root, cfg);
            cfg.Displays[1].Enabled = false;
            DisplaySettings.Save(root, cfg);
            if (DisplaySettings.Load(root, targets, "none").Displays[1].Enabled) return 8;
            // Corrupting the current file must make Load fall back to the backup, where slot 1 is
            // still enabled.
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "displays.json"), "broken");
            if (!DisplaySettings.Load(root, targets, "none").Displays[1].Enabled) return 9;
            // With both files corrupt, Load must throw.
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "displays.json.previous"), "broken");
            try { DisplaySettings.Load(root, targets, "none"); return 10; } catch (InvalidOperationException) { }
            // Reading the key in each slot's folder must give three different keys. Slot 0's
            // folder must be root itself, and reading again must return the same keys.
            string[] keys = Enumerable.Range(0, 3).Select(slot => PlayerPolicy.LoadKey(DisplaySettings.KeyDirectory(root, slot))).ToArray();
            if (keys.Distinct().Count() != 3 || DisplaySettings.KeyDirectory(root, 0) != root) return 11;
            for (int slot = 0; slot < 3; slot++) if (PlayerPolicy.LoadKey(DisplaySettings.KeyDirectory(root, slot)) != keys[slot]) return 12;
            // Slot -1 at position 0 fails Validate, so Save must throw before writing.
            cfg.Displays[0].Slot = -1;
            try { DisplaySettings.Save(root, cfg); return 13; } catch (InvalidOperationException) { }
        } finally {
            // Removes what the run wrote: files first, then the slot folders, Screens and root,
            // deepest first, because these Directory.Delete calls are not recursive and need empty
            // folders.
            foreach (string f in new[] { "displays.json", "displays.json.previous", "network-key" }) { System.IO.File.Delete(System.IO.Path.Combine(root, f)); }
            foreach (int slot in new[] { 1, 2 }) {
                string dir = DisplaySettings.KeyDirectory(root, slot);
                if (System.IO.Directory.Exists(dir)) System.IO.File.Delete(System.IO.Path.Combine(dir, "network-key"));
                if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir);
            }
            if (System.IO.Directory.Exists(System.IO.Path.Combine(root, "Screens"))) System.IO.Directory.Delete(System.IO.Path.Combine(root, "Screens"));
            if (System.IO.Directory.Exists(root)) System.IO.Directory.Delete(root);
        }
        return 0;
    }

    /// <summary>
    /// Renders the settings window for the fixture and its default configuration into a PNG at
    /// path. No button is clicked, so nothing is saved to the temp folder.
    /// </summary>
    internal static int Preview(string path) {
        using (var form = new DisplaySettingsWindow(System.IO.Path.GetTempPath(), DisplaySettings.Default(Fixture(), "DISPLAY1"), Fixture()))
            return Capture(form, path);
    }

    internal static int Capture(Form form, string path) {
        // Places the form far off-screen, not topmost and out of the taskbar, so showing it leaves
        // the real displays undisturbed.
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(-10000, -10000);
        form.TopMost = false;
        form.ShowInTaskbar = false;
        form.Show();
        // Lets the shown form process its layout and paint messages before it is drawn.
        Application.DoEvents();
        using (var bitmap = new Bitmap(form.Width, form.Height)) {
            // Copies the form's rendering into a bitmap of the form's size, then saves it as PNG.
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        return 0;
    }
}

internal static class MultiDisplayTests {
/// <summary>
/// Opens three player windows at once, one per slot with that slot's profile name, and follows each
/// page's messages through two phases. In phase 0, once every window reports
/// test:multi:&lt;slot&gt;, all are closed and reopened with phase=1 in the URL. In phase 1 the
/// first all-ready crashes window 1's renderer, and the next all-ready runs the final checks. The
/// outcome code (0, or 20 to 24) is returned, and its message is written to multi-result.txt.
/// </summary>
internal static int Run(string directory) {
    WebViewTests.Fixture = System.IO.Path.GetFullPath(directory);
    var resultPath = System.IO.Path.Combine(WebViewTests.Fixture, "multi-result.txt");
    var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObvoTra-Multi-Fixture-" + Guid.NewGuid().ToString("N"));
    var windows = new PlayerWindow[3];
    var ready = new bool[3];
    var context = new ApplicationContext();
    var timeout = new Timer { Interval = 90000 };
    // result stays 20 if the message loop ends without finish being called.
    int phase = 0, result = 20;
    bool crashed = false, moving = false, finished = false;
    Action close = delegate { foreach (var w in windows) if (w != null) { w.Close(); w.Dispose(); } };
    // Guarded by finished, so only the first outcome counts, whether it comes from a page, a check
    // or the timeout.
    Action<int, string> finish = delegate(int code, string message) { if (finished) return; finished = true; result = code; System.IO.File.WriteAllText(resultPath, message); close(); context.ExitThread(); };
    Action open = null;
    open = delegate {
        for (int i = 0; i < 3; i++) {
            int slot = i;
            // Each slot gets its own 64-character string ('a' repeated for slot 0, 'b' for slot 1,
            // 'c' for slot 2), and the URL carries the slot and the current phase.
            var window = new PlayerWindow(root, new Uri("https://obvotra-pilot.test/multi.html?slot=" + slot + "&phase=" + phase), new string((char)('a' + slot), 64), true, DisplaySettings.ProfileName(slot));
            windows[slot] = window;
            window.TestMessage += async delegate(string message) {
                // Drops messages after finishing, and messages from a window that a later phase
                // has replaced.
                if (finished || windows[slot] != window) return;
                if (message.StartsWith("test:failed:")) { finish(21, message); return; }
                // Only this slot's own ready message counts, and none counts while windows are
                // being replaced.
                if (message != "test:multi:" + slot || moving) return;
                ready[slot] = true;
                if (!ready.All(value => value)) return;
                // All three windows must report the same browser process id.
                if (windows.Select(w => w.BrowserProcessId).Distinct().Count() != 1) { finish(24, "Players did not share browser resources"); return; }
                if (phase == 0) {
                    // moving blocks ready messages from the closing windows. ready is replaced so
                    // phase 1 starts with none ready, and the 1.2-second pause comes before
                    // reopening.
                    moving = true;
                    close();
                    phase = 1;
                    ready = new bool[3];
                    await System.Threading.Tasks.Task.Delay(1200);
                    moving = false;
                    // The timeout may fire during the pause, so nothing reopens after finish.
                    if (!finished) open();
                    return;
                }
                // Clearing ready[1] makes the next all-ready wait until window 1 reports again
                // after its renderer recovers.
                if (!crashed) {
                    crashed = true;
                    ready[1] = false;
                    windows[1].CrashRendererForTest();
                    return;
                }
                try {
                    // Window 1 must have recovered at least once, and the other two never.
                    if (windows[1].RecoveryCount < 1 || windows[0].RecoveryCount != 0 || windows[2].RecoveryCount != 0) throw new Exception("Recovery was not isolated");
                    // Evaluate's result is compared as a JSON string, hence the quotes: window 0
                    // must read "screen-0".
                    for (int check = 0; check < 3; check++) if (await windows[check].Evaluate("localStorage.getItem('pairing-fixture')") != "\"screen-" + check + "\"") throw new Exception("Pairing isolation failed");
                    finish(0, "Three simultaneous players passed independent pairing, shared-runtime profile/cache isolation, per-screen offline reload, restart retention and isolated renderer recovery.");
                } catch (Exception reason) { finish(22, reason.Message); }
            };
            window.Show();
        }
    };
    // After 90 seconds the run ends with 23, unless finish already ran.
    timeout.Tick += delegate { finish(23, "Three-display fixture timed out"); };
    timeout.Start();
    open();
    // Blocks here until finish calls context.ExitThread.
    Application.Run(context);
    timeout.Dispose();
    close();
    return result;
}
}

/// <summary>
/// Watches for Ctrl+Alt+Q in two ways: a system hotkey registered on a hidden window, and a 50 ms
/// timer that polls the three keys. Both paths go through Check, so a press reaches stop once even
/// if both see it.
/// </summary>
internal sealed class NativeHotkey : NativeWindow, IDisposable {
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr handle, int id, uint modifiers, uint key);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr handle, int id);
    [System.Runtime.InteropServices.DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);

    private readonly Action stop;
    private readonly Timer timer = new Timer { Interval = 50 };
    /// <summary>
    /// held is set once stop has run for the current press and cleared when any of the three keys
    /// is released. disposed turns Check into a no-op.
    /// </summary>
    private bool held, disposed;

    internal NativeHotkey(Action action) {
        stop = action;
        // The hidden message-only handle exists so WM_HOTKEY has somewhere to arrive. Mono needs a
        // caption, even an empty one, to create it.
        CreateHandle(new CreateParams { Caption = "" });
        // controlAlt holds the Ctrl and Alt modifier bits. Hotkey id 1 is used again by
        // UnregisterHotKey and by the hotkey check in WndProc.
        const uint controlAlt = 0x2 | 0x1;
        // Registration fails when another process holds the same combination. The timer and handle
        // are released before throwing, so nothing is left behind.
        if (!RegisterHotKey(Handle, 1, controlAlt | 0x4000, 0x51)) {
            timer.Dispose();
            DestroyHandle();
            throw new InvalidOperationException("Ctrl+Alt+Q is already in use. Stop the Chrome or Firefox player and any other app using this shortcut before starting the WebView2 pilot.");
        }
        // The high bit of GetAsyncKeyState's result is set while a key is down.
        timer.Tick += delegate { Check((GetAsyncKeyState(0x11) & 0x8000) != 0, (GetAsyncKeyState(0x12) & 0x8000) != 0, (GetAsyncKeyState(0x51) & 0x8000) != 0); };
        timer.Start();
    }

    /// <summary>
    /// Example: (true, true, true) calls stop, and a second (true, true, true) does nothing.
    /// (false, false, false) then clears held, so the next (true, true, true) calls stop again.
    /// </summary>
    internal void Check(bool ctrl, bool alt, bool q) {
        if (disposed) return;
        if (!ctrl || !alt || !q) { held = false; return; }
        if (held) return;
        held = true;
        stop();
    }

    protected override void WndProc(ref Message message) {
        // A hotkey message for id 1 counts as all three keys down; other messages go to the
        // default handler.
        if (message.Msg == 0x0312 && message.WParam == new IntPtr(1)) { Check(true, true, true); return; }
        base.WndProc(ref message);
    }
    /// <summary>
    /// A second call returns at once, and any timer tick or hotkey message after disposal is
    /// ignored by Check.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        timer.Dispose();
        UnregisterHotKey(Handle, 1);
        DestroyHandle();
    }
    public override void DestroyHandle() {
        // Mono's X11 driver can destroy only a control's handle; there this one is let go instead.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) base.DestroyHandle(); else ReleaseHandle();
    }
}

internal static class NativeTests {
    /// <summary>
    /// Keeps only the most recent posted callback and signals Ready, so the test chooses when, and
    /// on which thread, the callback runs by calling Dispatch.
    /// </summary>
    private sealed class QueuedContext : System.Threading.SynchronizationContext, IDisposable {
        internal readonly System.Threading.AutoResetEvent Ready = new System.Threading.AutoResetEvent(false);
        private System.Threading.SendOrPostCallback callback;
        private object state;
        public override void Post(System.Threading.SendOrPostCallback value, object data) { callback = value; state = data; Ready.Set(); }
        internal void Dispatch() { callback(state); }
        public void Dispose() { Ready.Dispose(); }
    }
    /// <summary>
    /// Returns 0 when every check passes. Display failures return 300 plus their code, update
    /// failures 200 plus theirs, and the remaining checks codes 1 to 19.
    /// </summary>
    internal static int Run() {
        var displayResult = DisplayTests.Run();
        if (displayResult != 0) return 300 + displayResult;
        if (StartupWindow.CheckLayout().Length != 0) return 15;
        int signaled = 0;
        int owner = System.Threading.Thread.CurrentThread.ManagedThreadId;
        using (var handle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset))
        using (var queued = new QueuedContext()) {
            // Setting the handle must post the stop to the given context rather than run it.
            // Within 5 seconds Ready must be signaled with signaled still 0, and Dispatch on this
            // thread must then run it once.
            using (new StopSignalWait(handle, queued, delegate {
                if (System.Threading.Thread.CurrentThread.ManagedThreadId != owner) throw new InvalidOperationException("Stop must run on UI thread");
                signaled++;
            })) {
                handle.Set();
                if (!queued.Ready.WaitOne(5000) || signaled != 0) return 16;
                queued.Dispatch();
                if (signaled != 1) return 17;
            }
            // Here the wait is disposed after its post but before Dispatch. Running that late post
            // must not call the action, so signaled stays 1.
            handle.Reset();
            using (new StopSignalWait(handle, queued, delegate { signaled++; })) {
                handle.Set();
                if (!queued.Ready.WaitOne(5000)) return 18;
            }
            queued.Dispatch();
            if (signaled != 1) return 19;
        }
        int updateResult = NativeUpdateTests.Run();
        if (updateResult != 0) return 200 + updateResult;
        var entry = Program.Entry;
        // Program.Entry must allow the player page with or without a query and fragment.
        foreach (var allowed in new[] { "https://obvotra.com/player", "https://obvotra.com/player?desktop=1#network_key=test" }) {
            if (!PlayerPolicy.Allows(allowed, entry)) return 1;
        }
        // Each of these must be refused: plain http, a look-alike host, another path or subpath,
        // another port, user info before the host, file and javascript schemes, another host, and
        // text that is not a URL.
        foreach (var denied in new[] { "http://obvotra.com/player", "https://obvotra.com.evil.test/player", "https://obvotra.com/login", "https://obvotra.com/player/evil", "https://obvotra.com:444/player", "https://attacker@obvotra.com/player", "file:///C:/test", "javascript:alert(1)", "https://evil.test/player", "not-a-url" }) {
            if (PlayerPolicy.Allows(denied, entry)) return 2;
        }
        // Expected recovery delays are 5 for the first attempt, 10 for the second and 300 for the
        // hundredth.
        if (PlayerPolicy.RecoveryDelay(1) != 5 || PlayerPolicy.RecoveryDelay(2) != 10 || PlayerPolicy.RecoveryDelay(100) != 300) return 3;
        // A path containing a space must be quoted before the start argument.
        if (Program.StartupCommand(@"C:\ObvoTra Pilot\Update.exe") != "\"C:\\ObvoTra Pilot\\Update.exe\" start CalraVel.exe") return 9;
        if (!(Program.InitialStartup(null, false) && !Program.InitialStartup(false, false, true) && Program.InitialStartup(true, true)) ||
            Program.InitialStartup(null, true, false) || !Program.InitialStartup(null, true, true)) return 14;
        // A key read from a new folder must be 64 characters long and read back unchanged; the
        // folder is then removed.
        var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObvoTra-WebView-Key-Test-" + Guid.NewGuid().ToString("N"));
        try {
            var key = PlayerPolicy.LoadKey(directory);
            if (key.Length != 64 || PlayerPolicy.LoadKey(directory) != key) return 4;
        } finally {
            System.IO.File.Delete(System.IO.Path.Combine(directory, "network-key"));
            System.IO.Directory.Delete(directory);
        }
        // Drives Check directly to test the one-call-per-press rule without real key presses.
        int stops = 0;
        using (var hotkey = new NativeHotkey(delegate { stops++; })) {
            hotkey.Check(true, false, true);
            hotkey.Check(false, true, true);
            if (stops != 0) return 5;
            hotkey.Check(true, true, true);
            hotkey.Check(true, true, true);
            if (stops != 1) return 6;
            hotkey.Check(false, false, false);
            hotkey.Check(true, true, true);
            if (stops != 2) return 7;
            // A second instance must fail to register while the first holds the hotkey; reaching
            // return 8 means it did not.
            try {
                using (new NativeHotkey(delegate { })) return 8;
            } catch (InvalidOperationException) { }
        }
        // After disposal, registering again must succeed, which shows that Dispose released the
        // hotkey.
        using (new NativeHotkey(delegate { })) { }
        return 0;
    }
}

/// <summary>
/// Rollout policy read from the signed policy.json, and Eligible checks every field before use.
/// </summary>
internal sealed class UpdatePolicy {
    public string packageId { get; set; }
    public bool enabled { get; set; }
    public string version { get; set; }
    public string sha256 { get; set; }
    public int rolloutPercent { get; set; }
    public string expiresUtc { get; set; }
}

internal sealed class NativeUpdates : IDisposable {
    /// <summary>
    /// Must equal both the policy's packageId and the feed asset's PackageId.
    /// </summary>
    internal const string PackageId = "CalraVelPilot";
    private const string Feed = "https://obvotra.com/updates/webview2/";
    /// <summary>
    /// Shared by the startup check, the HTTP requests and the download. Dispose and the 90-second
    /// limit both cancel it.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();
    private readonly Velopack.UpdateManager manager = new Velopack.UpdateManager(Feed,
        new Velopack.UpdateOptions { ExplicitChannel = "win", MaximumDeltasBeforeFallback = -1 });
    /// <summary>
    /// Makes PrepareStartupAsync do its work at most once per instance.
    /// </summary>
    private bool checkedStartup;

    /// <summary>
    /// Creates a random 32-hex-digit id on first use and reads it back afterwards, so the rollout
    /// cohort stays the same across runs.
    /// </summary>
    private string InstallId() {
        var file = System.IO.Path.Combine(Program.Root, "update-install-id");
        System.IO.Directory.CreateDirectory(Program.Root);
        if (!System.IO.File.Exists(file)) System.IO.File.WriteAllText(file, Guid.NewGuid().ToString("N"));
        return System.IO.File.ReadAllText(file).Trim();
    }
    /// <summary>
    /// Takes the first two bytes of the SHA-256 of id as a 16-bit number and returns it modulo 100,
    /// giving 0 to 99. Example: bytes 0x01 0x2C give 300, which is cohort 0.
    /// </summary>
    internal static int Cohort(string id) {
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id));
            return ((hash[0] << 8) | hash[1]) % 100;
        }
    }
    /// <summary>
    /// Every condition must hold: matching package, enabled, rollout from 1 to 100, a parseable
    /// version, a sha256 of 64 lower-case hex digits, an expiry read as UTC that is still later
    /// than utc, and a cohort below rolloutPercent. With rolloutPercent 25, cohorts 0 to 24
    /// qualify; with 100, every cohort does.
    /// </summary>
    internal static bool Eligible(UpdatePolicy p, string id, DateTime utc) {
        DateTime expiry; Version version;
        return p != null && p.packageId == PackageId && p.enabled && p.rolloutPercent >= 1 && p.rolloutPercent <= 100 &&
            Version.TryParse(p.version, out version) && p.sha256 != null && System.Text.RegularExpressions.Regex.IsMatch(p.sha256, "^[a-f0-9]{64}$") &&
            DateTime.TryParse(p.expiresUtc, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out expiry) &&
            expiry > utc && Cohort(id) < p.rolloutPercent;
    }
    internal static UpdatePolicy Verify(byte[] content, byte[] signature) {
        return VerifyWithKey(content, signature, UpdateTrust.Thumbprint);
    }
    /// <summary>
    /// The signature is detached, with the content supplied separately. Exactly one signer is
    /// required, and its certificate thumbprint must equal pin ignoring case. CheckSignature(true)
    /// then verifies the signature without building a certificate chain, so the pin is what
    /// identifies the signer. An empty pin stops before any parsing.
    /// </summary>
    internal static UpdatePolicy VerifyWithKey(byte[] content, byte[] signature, string pin) {
        if (string.IsNullOrEmpty(pin)) throw new InvalidOperationException("Release signing is not configured");
        var cms = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(content), true);
        cms.Decode(signature);
        if (cms.SignerInfos.Count != 1 || cms.SignerInfos[0].Certificate == null ||
            !string.Equals(cms.SignerInfos[0].Certificate.Thumbprint, pin, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Release signer does not match");
        cms.CheckSignature(true);
        return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<UpdatePolicy>(System.Text.Encoding.UTF8.GetString(content));
    }
    /// <summary>
    /// Redirects are off, the client times out after 8 seconds, and bodies over 64 KiB fail. Both
    /// responses are fetched before either status is checked, and a non-success status or a bad
    /// signature throws.
    /// </summary>
    private async System.Threading.Tasks.Task<UpdatePolicy> Policy() {
        using (var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })) {
            http.Timeout = TimeSpan.FromSeconds(8); http.MaxResponseContentBufferSize = 65536;
            using (var content = await http.GetAsync(Feed + "policy.json", cancel.Token))
            using (var signature = await http.GetAsync(Feed + "policy.p7s", cancel.Token)) {
                content.EnsureSuccessStatusCode(); signature.EnsureSuccessStatusCode();
                return Verify(await content.Content.ReadAsByteArrayAsync(), await signature.Content.ReadAsByteArrayAsync());
            }
        }
    }
    /// <summary>
    /// Compares the lower-case hex SHA-256 of the file with expected exactly; Eligible already
    /// required the policy hash to be lower case.
    /// </summary>
    internal static void VerifyPackage(string path, string expected) {
        using (var stream = System.IO.File.OpenRead(path))
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != expected) throw new InvalidOperationException("Signed package hash does not match");
        }
    }
    /// <summary>
    /// The asset must be the full package named from PackageId and the signed version plus
    /// -full.nupkg, for exactly that version, between 1 byte and 100 MiB (104857600 bytes), with
    /// the signed SHA-256 ignoring case.
    /// </summary>
    internal static void ValidateAsset(Velopack.VelopackAsset asset, UpdatePolicy policy) {
        if (policy.packageId != PackageId || asset.PackageId != PackageId ||
            asset.Version.ToString() != policy.version || asset.FileName != "CalraVelPilot-" + policy.version + "-full.nupkg" ||
            asset.Size <= 0 || asset.Size > 104857600 ||
            !string.Equals(asset.SHA256, policy.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Feed does not match the signed release policy");
    }
    /// <summary>
    /// Returns true only when an update has been queued to apply. Later calls, and installs not
    /// made through Velopack or lacking a signing pin, return false. The whole check gets 90
    /// seconds: if the delay, or the cancelled token ending it, finishes first, the token is
    /// cancelled and false is returned.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> PrepareStartupAsync(Action<string> status) {
        if (checkedStartup || cancel.IsCancellationRequested) return false;
        checkedStartup = true;
        if (!manager.IsInstalled || string.IsNullOrEmpty(UpdateTrust.Thumbprint)) return false;
        cancel.CancelAfter(TimeSpan.FromSeconds(90));
        var preparation = PrepareCoreAsync(status);
        var first = await System.Threading.Tasks.Task.WhenAny(preparation, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(90), cancel.Token));
        if (first != preparation) { cancel.Cancel(); return false; }
        return await preparation;
    }
    /// <summary>
    /// Any exception, including cancellation, is logged by type name only and turns into false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> PrepareCoreAsync(Action<string> status) {
        try {
            Program.Log("Checking for a player update at startup");
            UpdatePolicy policy = await Policy();
            string installId = InstallId();
            // Ineligible installs stop before the feed is asked for releases.
            if (!Eligible(policy, installId, DateTime.UtcNow)) return false;
            Velopack.UpdateInfo update = await manager.CheckForUpdatesAsync();
            cancel.Token.ThrowIfCancellationRequested();
            // The feed's target full release must be the exact version the policy signed.
            if (update == null || update.TargetFullRelease.Version.ToString() != policy.version) return false;
            var target = update.TargetFullRelease;
            ValidateAsset(target, policy);
            status("Downloading player update...");
            await manager.DownloadUpdatesAsync(update, null, cancel.Token);
            // A bare file name keeps the combined path inside the packages folder.
            if (System.IO.Path.GetFileName(target.FileName) != target.FileName) throw new InvalidOperationException("Invalid package filename");
            string packagePath = System.IO.Path.Combine(Velopack.Locators.VelopackLocator.Current.PackagesDir, target.FileName);
            VerifyPackage(packagePath, policy.sha256);
            Program.Log("Update downloaded: " + policy.version);
            UpdatePolicy final = await Policy();
            // A pause/revocation must cancel even after a large download.
            if (!Eligible(final, installId, DateTime.UtcNow) || final.version != policy.version || final.sha256 != policy.sha256) return false;
            // The package is hashed again against the re-fetched policy's hash.
            VerifyPackage(packagePath, final.sha256);
            if (cancel.IsCancellationRequested) return false;
            // Preserve a few downloaded installers for rollback/support; Velopack itself remains the applier.
            var recovery = System.IO.Path.Combine(Program.Root, "Recovery");
            System.IO.Directory.CreateDirectory(recovery);
            // Copies every other full package into Recovery, then keeps only the two most recently
            // written there.
            foreach (var file in System.IO.Directory.GetFiles(Velopack.Locators.VelopackLocator.Current.PackagesDir, "CalraVelPilot-*-full.nupkg"))
                if (!string.Equals(file, packagePath, StringComparison.OrdinalIgnoreCase))
                    System.IO.File.Copy(file, System.IO.Path.Combine(recovery, System.IO.Path.GetFileName(file)), true);
            foreach (var old in System.IO.Directory.GetFiles(recovery, "CalraVelPilot-*-full.nupkg")
                .OrderByDescending(System.IO.File.GetLastWriteTimeUtc).Skip(2)) System.IO.File.Delete(old);
            string attemptFile = System.IO.Path.Combine(Program.Root, "update-attempt.json");
            // An attempt at the same version within 24 hours blocks another one. The record is
            // written before applying, so an apply that never completes still counts.
            if (System.IO.File.Exists(attemptFile) && !CanAttempt(System.IO.File.ReadAllText(attemptFile), policy.version, DateTime.UtcNow)) return false;
            System.IO.File.WriteAllText(attemptFile, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                new UpdateAttempt { version = policy.version, atUtc = DateTime.UtcNow.ToString("o") }));
            cancel.Token.ThrowIfCancellationRequested();
            status("Installing update. ObvoTra will reopen shortly.");
            // Hands target to Velopack to apply after this process exits, with /run as the restart
            // argument.
            manager.WaitExitThenApplyUpdates(target, true, true, new[] { "/run" });
            return true;
        } catch (Exception exception) { Program.Log("Automatic update deferred: " + exception.GetType().Name); return false; }
    }
    /// <summary>
    /// Allows an attempt when the record is empty or unreadable, names another version, has an
    /// unparseable time, or is at least 24 hours old. Example: the same version recorded at 10:00
    /// UTC, with now at 20:00 UTC, gives 10 hours and false.
    /// </summary>
    internal static bool CanAttempt(string json, string version, DateTime now) {
        try {
            UpdateAttempt a = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<UpdateAttempt>(json);
            DateTime at;
            return a == null || a.version != version || !DateTime.TryParse(a.atUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out at) || (now - at.ToUniversalTime()) >= TimeSpan.FromHours(24);
        } catch { return true; }
    }
    /// <summary>
    /// Cancels any check in progress, and a later PrepareStartupAsync call returns false at once.
    /// </summary>
    public void Dispose() { cancel.Cancel(); }
    internal sealed class UpdateAttempt { public string version { get; set; } public string atUtc { get; set; } }
}
