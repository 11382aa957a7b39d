/*
 * Shares WebView2 environments between player windows and supplies small player policy helpers.
 * PlayerEnvironment keeps one creation task per user-data folder under a lock, so windows for the
 * same folder get the same environment. It forgets that task when creation fails or the browser
 * process exits, so the next Get starts again. PlayerPolicy checks addresses against the entry,
 * keeps a persisted 64-hex-digit key per directory, samples the outbound local address and its
 * interface type, and computes capped exponential retry delays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

internal static class PlayerEnvironment
{
    /// <summary>
    /// Folder keys compare case-insensitively, so two spellings of one Windows path share an entry.
    /// </summary>
    private static readonly Dictionary<string, Task<CoreWebView2Environment>> pending =
        new Dictionary<string, Task<CoreWebView2Environment>>(StringComparer.OrdinalIgnoreCase);

    internal static Task<CoreWebView2Environment> Get(string folder)
    {
        lock (pending)
        {
            Task<CoreWebView2Environment> task;
            // A faulted or canceled task is replaced, while a running or completed one is reused.
            // Creating inside the lock means concurrent callers for one folder start only one
            // creation.
            if (!pending.TryGetValue(folder, out task) || task.IsFaulted || task.IsCanceled)
                pending[folder] = task = Create(folder);
            return task;
        }
    }

    private static async Task<CoreWebView2Environment> Create(string folder)
    {
        // The switch lets media autoplay without a user gesture, and only the stable WebView2
        // channel is accepted.
        var environment = await CoreWebView2Environment.CreateAsync(null, folder,
            new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required",
                null, null, false, null)
            { ReleaseChannels = CoreWebView2ReleaseChannels.Stable });
        environment.BrowserProcessExited += delegate(object sender, CoreWebView2BrowserProcessExitedEventArgs e)
        {
            lock (pending)
            {
                Task<CoreWebView2Environment> task;
                // Removes the entry only if it still holds this environment, so a newer
                // environment for the same folder is not evicted.
                if (pending.TryGetValue(folder, out task) && task.Status == TaskStatus.RanToCompletion &&
                    ReferenceEquals(task.Result, environment)) pending.Remove(folder);
            }
        };
        return environment;
    }
}

internal static class PlayerPolicy
{
    internal static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();

    internal static bool Allows(string value, Uri entry)
    {
        Uri uri;
        // Accepts only an absolute URI with no user info whose scheme, host, port and path equal
        // the entry's. Query and fragment are not compared.
        return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == entry.Scheme &&
               uri.Host == entry.Host && uri.Port == entry.Port && uri.UserInfo.Length == 0 &&
               uri.AbsolutePath == entry.AbsolutePath;
    }

    internal static string LoadKey(string directory)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "network-key");
        if (File.Exists(path))
        {
            string saved = File.ReadAllText(path).Trim();
            // A saved key is reused only if, after trimming, it is exactly 64 lowercase hex
            // digits; otherwise a new key overwrites it.
            if (Regex.IsMatch(saved, "^[a-f0-9]{64}$")) return saved;
        }
        // Two GUIDs in N format give 32 lowercase hex digits each, 64 in all, which matches the
        // check above.
        string generated = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        File.WriteAllText(path, generated);
        return generated;
    }

    internal static object NetworkSample()
    {
        string address = null, family = null;
        // Connecting a UDP socket sends nothing, but it makes the system pick the local address it
        // would route through. The IPv4 target is tried first, and the IPv6 one only if that
        // fails.
        foreach (string target in new[] { "8.8.8.8", "2001:4860:4860::8888" })
        {
            try
            {
                var ip = System.Net.IPAddress.Parse(target);
                using (var socket = new System.Net.Sockets.Socket(ip.AddressFamily,
                           System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp))
                {
                    socket.Connect(new System.Net.IPEndPoint(ip, 53));
                    // Splitting on '%' drops an IPv6 zone suffix so the address compares equal to
                    // interface addresses below.
                    address = ((System.Net.IPEndPoint)socket.LocalEndPoint).Address.ToString().Split('%')[0];
                }
                break;
            }
            catch { }
        }
        // family stays null when there is no address. Otherwise it is other unless a matching
        // interface that is up is Ethernet or Wi-Fi, and a later match overrides an earlier one.
        if (address != null)
        {
            family = "other";
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (!nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString().Split('%')[0] == address)) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet) family = "ethernet";
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) family = "wifi";
                }
            }
            catch { }
        }
        return new { type = "obvotra-network", localIp = address, family = family };
    }

    internal static int RecoveryDelay(int failures)
    {
        // Doubles from 5 s with each failure after the first, with the shift capped at 6 and the
        // result at 300. Zero or one failure gives 5, 2 gives 10, 6 gives 160, and 7 or more give
        // 320, capped to 300.
        return Math.Min(300, 5 * (1 << Math.Min(6, Math.Max(0, failures - 1))));
    }
}
