/*
 * Starts a desktop player that hosts WebView2. It first runs Velopack's install and uninstall
 * hooks, sends diagnostic switches to their test runners, then checks the Windows version and the
 * WebView2 runtime before opening the main shell. A per-user named mutex keeps a single player
 * running: a second launch signals the first through a named event and exits. Helpers below manage
 * the autostart Run-key entry, the remembered preference file under the local app data folder, and
 * a size-capped log.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Reflection;
using Velopack;
using Velopack.Locators;

internal static class Program {
    internal const string Product = "ObvoTra WebView2 Pilot";
    internal const string DisplayName = "ObvoTra Player for Windows";
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal static readonly Uri Entry = new Uri("https://obvotra.com/player");
    internal static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvoTra", "WebView2Pilot");
    internal static readonly string Profile = Path.Combine(Root, "BrowserProfile");
    /// <summary>
    /// The name ends in the user's SID on Windows NT, or the user name elsewhere. The Local\ prefix
    /// scopes it to the session, so each user gets their own stop event, configure event and run
    /// mutex.
    /// </summary>
    internal static readonly string StopName = "Local\\ObvoTra.WebView2Pilot.Stop." +
        (Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsIdentity.GetCurrent().User.Value : Environment.UserName);
    internal static readonly string ConfigureName = StopName + ".Displays";
    [DllImport("kernel32.dll")]
    internal static extern uint SetThreadExecutionState(uint flags);

    internal static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }

    [STAThread]
    static int Main(string[] args) {
        // Velopack's Run comes before any UI, so its hooks fire first, and updates are not applied
        // automatically at startup. Before uninstall, the Run entry is removed without rewriting
        // the preference file, and any running player is asked to stop.
        VelopackApp.Build().SetAutoApplyOnStartup(false).OnFirstRun(v => ConfigureStartup())
            .OnBeforeUninstallFastCallback(v => {
                SetStartup(false, false);
                SignalStop();
            })
            .Run();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Test switches are handled before the TLS setting and the single-instance mutex, so they
        // can run beside a live player. Any exception from the self-test becomes exit code 100.
        if (Array.Exists(args, a => a == "/self-test"))
            try { return NativeTests.Run(); } catch { return 100; }
        if (args.Length == 2 && args[0] == "/update-feed-test")
            return NativeUpdateTests.FeedTest(args[1]);
        if (args.Length == 2 && args[0] == "/webview-test")
            return WebViewTests.Run(args[1]);
        if (args.Length == 2 && args[0] == "/multi-display-test")
            return MultiDisplayTests.Run(args[1]);
        if (args.Length == 2 && args[0] == "/display-preview")
            return DisplayTests.Preview(args[1]);
        if (args.Length == 2 && args[0] == "/startup-preview")
            return StartupWindow.Preview(args[1]);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        try {
            if (Array.Exists(args, a => a == "/stop")) {
                SignalStop();
                return 0;
            }
            // This InvalidOperationException is caught below and its message is shown to the user
            // unchanged.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major < 10)
                throw new InvalidOperationException(
                    "The WebView2 pilot requires Windows 10 or 11. Use the separate Firefox compatibility player on older Windows.");
            try {
                // Used only as a probe: the result is ignored, and a missing stable-channel
                // runtime surfaces as WebView2RuntimeNotFoundException.
                CoreWebView2Environment.GetAvailableBrowserVersionString(null, new CoreWebView2EnvironmentOptions {
                    ReleaseChannels = CoreWebView2ReleaseChannels.Stable });
            } catch (WebView2RuntimeNotFoundException) {
                if (MessageBox.Show("Microsoft WebView2 Runtime is needed. Open Microsoft's download page, install the Evergreen Runtime, then start ObvoTra again?", Product,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Open("https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section");
                return 1;
            }
            bool created;
            // When created is false, another process already owns this name. This launch then sets
            // that process's configure event, if one exists, and exits with 0.
            using (Mutex guard = new Mutex(true, StopName + ".Run", out created)) {
                if (!created) {
                    try {
                        using (EventWaitHandle s = EventWaitHandle.OpenExisting(ConfigureName))
                            s.Set();
                    } catch (WaitHandleCannotBeOpenedException) { }
                    return 0;
                }
                try {
                    // Blocks until the shell's message loop ends. The finally releases the mutex
                    // even if the loop throws.
                    Application.Run(new PilotShell(Array.Exists(args, a => a == "/displays")));
                } finally {
                    guard.ReleaseMutex();
                }
            }
            return 0;
        } catch (Exception ex) {
            Log("Startup: " + ex.GetType().Name);
            MessageBox.Show(ex is InvalidOperationException ? ex.Message :
                "ObvoTra could not start. See the diagnostic log in " + Root, DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    /// <summary>
    /// Sets the stop event only if a running player created it; with no player running, nothing
    /// happens.
    /// </summary>
    internal static void SignalStop() {
        try {
            using (EventWaitHandle stop = EventWaitHandle.OpenExisting(StopName))
                stop.Set();
        } catch (WaitHandleCannotBeOpenedException) { }
    }
    internal static void Open(string url) {
        // Mono's shell execute never reaches xdg-open, so off Windows xdg-open is started itself.
        Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(url) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", url));
    }
    /// <summary>
    /// True whenever the Run key holds a value named Product, whatever its content.
    /// </summary>
    internal static bool StartupEnabled {
        get {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(Product) != null;
        }
    }
    /// <summary>
    /// A saved preference always wins. Otherwise autostart is on for a fresh install or when
    /// already enabled. For example, saved null with an existing profile and current false gives
    /// false, and saved false gives false even on a fresh install.
    /// </summary>
    internal static bool InitialStartup(bool? saved, bool existingProfile, bool current = false) {
        return saved ?? (!existingProfile || current);
    }
    internal static void ConfigureStartup() {
        bool enabled;
        bool? saved = null;
        string marker = Path.Combine(Root, "startup-preference");
        // A missing or unparseable file leaves saved null.
        if (File.Exists(marker) && bool.TryParse(File.ReadAllText(marker), out enabled))
            saved = enabled;
        SetStartup(InitialStartup(saved, Directory.Exists(Profile), StartupEnabled), true);
    }
    /// <summary>
    /// Enabling throws before any write if Velopack's Update.exe is absent. Passing remember false
    /// changes the Run key but leaves the preference file alone.
    /// </summary>
    internal static void SetStartup(bool enabled, bool remember = true) {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
            if (enabled) {
                string update = Velopack.Locators.VelopackLocator.Current.UpdateExePath;
                if (!File.Exists(update))
                    throw new InvalidOperationException("Install the pilot setup before enabling automatic startup.");
                key.SetValue(Product, StartupCommand(update));
            } else {
                // With false, a missing value does not throw.
                key.DeleteValue(Product, false);
            }
        }
        if (remember) {
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "startup-preference"), enabled.ToString());
        }
    }
    internal static string StartupCommand(string update) {
        // The path is quoted so a folder containing spaces stays one argument, e.g. "C:\a
        // b\Update.exe" start CalraVel.exe.
        return "\"" + update + "\" start CalraVel.exe";
    }
    internal static void Log(string value) {
        try {
            Directory.CreateDirectory(Root);
            string log = Path.Combine(Root, "player.log");
            // Past 128 KiB (131072 bytes) the log is deleted and started over, not rotated. Any
            // failure is swallowed, so logging never breaks the caller.
            if (File.Exists(log) && new FileInfo(log).Length > 128 * 1024)
                File.Delete(log);
            File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + value + Environment.NewLine);
        } catch { }
    }
}
