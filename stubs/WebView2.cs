// Stand-in for the Microsoft Edge WebView2 runtime and its WinForms control, compiled only into
// non-Windows builds, where that renderer can't run. It has only the members that src/ calls. It
// runs no script and draws nothing but its background; Navigate really fetches the document (a
// mapped folder's file, or the URL over HTTP) and reports the outcome.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    [Flags]
    public enum CoreWebView2ReleaseChannels { Stable = 1 }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved, CannotConnect, Timeout, ErrorHttpInvalidServerResponse }
    public enum CoreWebView2ServerCertificateErrorAction { Cancel }
    public enum CoreWebView2PermissionState { Deny }
    public enum CoreWebView2HostResourceAccessKind { DenyCors }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false, object customSchemeRegistrations = null) { }
        public CoreWebView2ReleaseChannels ReleaseChannels { get; set; }
    }

    public class CoreWebView2ControllerOptions {
        public string ProfileName { get; set; }
        public bool IsInPrivateModeEnabled { get; set; }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs { }

    /// <summary>
    /// One environment per user-data folder; its controls share one browser process id.
    /// </summary>
    public class CoreWebView2Environment {
        const string Version = "WebView2 stand-in (no renderer)";
        static readonly Dictionary<string, CoreWebView2Environment> folders = new Dictionary<string, CoreWebView2Environment>();
        internal readonly uint ProcessId;
        CoreWebView2Environment(uint id) { ProcessId = id; }
#pragma warning disable 67 // No browser process runs here to exit.
        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;
#pragma warning restore 67
        public string BrowserVersionString { get { return Version; } }

        /// <summary>
        /// This always returns the fixed text. The real call throws
        /// WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options) { return Version; }

        /// <summary>
        /// The browser folder and options are ignored. A repeated userDataFolder returns the same
        /// instance. A null folder throws here as a dictionary key, while the real call falls back
        /// to a default folder. ProcessId is a counter (1, 2, …), not an operating-system process
        /// id.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            lock (folders) {
                CoreWebView2Environment environment;
                if (!folders.TryGetValue(userDataFolder, out environment))
                    folders.Add(userDataFolder, environment = new CoreWebView2Environment((uint)folders.Count + 1));
                return Task.FromResult(environment);
            }
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public ulong NavigationId { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public ulong NavigationId { get; internal set; }
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        internal string Message { get; set; }
        public string TryGetWebMessageAsString() { return Message; }
    }

#pragma warning disable 67 // Raised only by a page's script or a browser process, neither of which exists here.
    public class CoreWebView2 {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        readonly CoreWebView2Environment environment;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> scripts = new List<string>();
        ulong navigations;
        internal CoreWebView2(CoreWebView2Environment owner) { environment = owner; Source = "about:blank"; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public uint BrowserProcessId { get { return environment.ProcessId; } }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// accessKind is ignored, so no cross-origin rule is enforced.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
            folders[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        /// <summary>
        /// No script runs, and the result is always "null". The real call returns the script's JSON
        /// result.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        /// <summary>
        /// Nothing reaches a page.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { }

        /// <summary>
        /// Only Page.crash has an effect: it raises ProcessFailed synchronously as a render-process
        /// exit. Every other method returns "{}" unsent.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) {
            if (methodName == "Page.crash" && ProcessFailed != null)
                ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited });
            return Task.FromResult("{}");
        }

        public void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = ++navigations };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (!starting.Cancel) Load(uri, starting.NavigationId);
        }

        async void Load(string uri, ulong id) {
            var completed = new CoreWebView2NavigationCompletedEventArgs { NavigationId = id, WebErrorStatus = CoreWebView2WebErrorStatus.Unknown };
            try {
                var address = new Uri(uri);
                string folder;
                if (folders.TryGetValue(address.Host, out folder)) {
                    // A mapped host serves the file under its folder.
                    File.ReadAllBytes(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath.TrimStart('/'))));
                    completed.IsSuccess = true;
                } else {
                    // A browser never sends the fragment, which may hold the network key.
                    using (HttpResponseMessage response = await http.GetAsync(address.GetLeftPart(UriPartial.Query))) {
                        completed.IsSuccess = response.IsSuccessStatusCode;
                        if (!completed.IsSuccess) completed.WebErrorStatus = CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                    }
                }
            } catch (TaskCanceledException) {
                completed.WebErrorStatus = CoreWebView2WebErrorStatus.Timeout;
            } catch (Exception error) {
                completed.WebErrorStatus = Status(error);
            }
            Source = uri;
            if (NavigationCompleted != null) NavigationCompleted(this, completed);
        }

        static CoreWebView2WebErrorStatus Status(Exception error) {
            for (; error != null; error = error.InnerException) {
                var web = error as WebException;
                var socket = error as SocketException;
                if (web != null && web.Status == WebExceptionStatus.NameResolutionFailure || socket != null && socket.SocketErrorCode == SocketError.HostNotFound)
                    return CoreWebView2WebErrorStatus.HostNameNotResolved;
                if (web != null && web.Status == WebExceptionStatus.ConnectFailure || socket != null)
                    return CoreWebView2WebErrorStatus.CannotConnect;
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }
    }
#pragma warning restore 67
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// A plain focusable control in place of the browser; it shows only its background colour.
    /// </summary>
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        /// <summary>
        /// controllerOptions, with its profile name and private mode, is ignored.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment);
            return Task.FromResult(0);
        }
    }
}
