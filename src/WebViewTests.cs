using System;
using System.Windows.Forms;

/// <summary>
/// Runs one real player in test mode on the fixture page. Exit code 0 means pass. 31 to 33 mean a
/// failure message, a native check failure or a timeout. 30 is only returned if the loop ends
/// without finish.
/// </summary>
internal static class WebViewTests {
    /// <summary>
    /// The folder that test-mode players map to the test host.
    /// </summary>
    internal static string Fixture;

    internal static int Run(string directory) {
        Fixture = System.IO.Path.GetFullPath(directory);
        var resultPath = System.IO.Path.Combine(Fixture, "webview-result.txt");
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObvoTra-WebView-Fixture-" + Guid.NewGuid().ToString("N"));
        var context = new ApplicationContext();
        var timeout = new Timer { Interval = 60000 };
        int result = 30;
        bool finished = false;
        var window = new PlayerWindow(root, new Uri("https://obvotra-pilot.test/webview.html"), new string('f', 64), true);
        // The first outcome wins, as in MultiDisplayTests.
        Action<int, string> finish = delegate(int code, string message) { if (finished) return; finished = true; result = code; System.IO.File.WriteAllText(resultPath, message); context.ExitThread(); };
        window.TestMessage += delegate(string message) {
            if (message.StartsWith("test:failed:")) finish(31, message);
            // The page reports a 401 after its network round trip; the native side must have recorded it.
            else if (message == "test:passed")
                if (window.NetworkStatus.StartsWith("Waiting for pairing")) finish(0, "The player passed the key, network sample and status reports.");
                else finish(32, "Network status was not recorded: " + window.NetworkStatus);
        };
        timeout.Tick += delegate { finish(33, "WebView fixture timed out"); };
        timeout.Start();
        window.Show();
        Application.Run(context);
        timeout.Dispose();
        window.Close();
        window.Dispose();
        return result;
    }
}
