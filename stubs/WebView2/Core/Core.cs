// STAND-IN for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime, a Windows
// browser that can't run here). It renders nothing: it keeps the browser's state
// (source, history, settings) and raises its events, and its page-side calls
// (PostWebMessage, RequestResource, ...) do what a page script would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
    public class WebView2RuntimeNotFoundException : Exception { }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2EnvironmentOptions {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment {
        /// <summary>
        /// Does nothing in this stub, unlike WebView2, where it sets the folder the loader DLL is
        /// loaded from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string path) { }
        /// <summary>
        /// Returns a fixed text in this stub, unlike WebView2, which reports the installed
        /// runtime's version.
        /// </summary>
        public static string GetAvailableBrowserVersionString() { return "stand-in"; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null) {
            // Never fails and ignores its folders and options in this stub, unlike WebView2, which
            // throws WebView2RuntimeNotFoundException when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 WebView2-stand-in";
    }

    public class CoreWebView2HttpRequestHeaders {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal CoreWebView2HttpRequestHeaders(string range) { if (range != null) values["Range"] = range; }
        public bool Contains(string name) { return values.ContainsKey(name); }
        public string GetHeader(string name) { return values[name]; }
    }

    public class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2 {
        readonly Stack<string> back = new Stack<string>();
        readonly List<Regex> filters = new List<Regex>();

        public CoreWebView2(CoreWebView2Environment environment) { Environment = environment; }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement { get; private set; }
        public bool CanGoBack { get { return back.Count > 0; } }
        /// <summary>The html of the last NavigateToString.</summary>
        public string Html { get; private set; }
        /// <summary>Every PostWebMessageAsJson, in order.</summary>
        public List<string> Posted { get; } = new List<string>();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler SourceChanged, HistoryChanged, DocumentTitleChanged, ContainsFullScreenElementChanged, ProcessFailed;

        public void Navigate(string uri) { Go(uri, true); }
        public void NavigateToString(string html) { Html = html; Go("about:blank", true); }
        public void Reload() { Go(Source, false); }
        public void GoBack() { if (CanGoBack) Go(back.Peek(), false, true); }

        void Go(string uri, bool remember, bool popBack = false) {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                return;
            }
            // All navigation events fire before Navigate returns in this stub, unlike WebView2,
            // where navigation runs asynchronously and the events come later.
            if (popBack) back.Pop();
            else if (remember && uri != Source) back.Push(Source);
            Source = uri;
            SourceChanged?.Invoke(this, EventArgs.Empty);
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Only records the message in this stub, unlike WebView2, which delivers it to the page's
        /// script.
        /// </summary>
        public void PostWebMessageAsJson(string json) { lock (Posted) Posted.Add(json); }

        // --- the page's side -------------------------------------------
        /// <summary>The current page posts a string (window.chrome.webview.postMessage).</summary>
        public void PostWebMessage(string message) {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message));
        }

        /// <summary>The page loads a resource; null when no filter matches or nobody answers.</summary>
        public CoreWebView2WebResourceResponse RequestResource(string uri, string range = null) {
            if (!filters.Exists(f => f.IsMatch(uri))) return null;
            var a = new CoreWebView2WebResourceRequestedEventArgs {
                Request = new CoreWebView2WebResourceRequest { Uri = uri, Headers = new CoreWebView2HttpRequestHeaders(range) }
            };
            WebResourceRequested?.Invoke(this, a);
            return a.Response;
        }

        public CoreWebView2PermissionState RequestPermission(string uri, CoreWebView2PermissionKind kind) {
            var a = new CoreWebView2PermissionRequestedEventArgs { Uri = uri, PermissionKind = kind };
            PermissionRequested?.Invoke(this, a);
            return a.State;
        }

        /// <summary>The page starts a download; true when it was cancelled.</summary>
        public bool StartDownload() {
            var a = new CoreWebView2DownloadStartingEventArgs();
            DownloadStarting?.Invoke(this, a);
            return a.Cancel;
        }

        public void RequestNewWindow(string uri) {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }

        public void SetFullScreenElement(bool on) {
            ContainsFullScreenElement = on;
            ContainsFullScreenElementChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetTitle(string title) {
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
        }

        public void FailProcess() { ProcessFailed?.Invoke(this, EventArgs.Empty); }
    }
}
