// Stand-in for the Microsoft.Web.WebView2 package, whose control and runtime need Windows.
// It holds only the members that MainForm and SorguForm call. It draws no page and runs no
// script: Navigate raises the events a real view raises for a navigation, and requests under
// an added filter are answered through WebResourceRequested.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All, Document }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Only the language is kept here; the browser arguments and other options are dropped,
        /// whereas the real options object keeps them as properties.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            Language = language;
        }

        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Always succeeds here, even with no runtime installed, unlike the real method, which then
        /// fails with WebView2RuntimeNotFoundException.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse
            {
                Content = Content,
                StatusCode = StatusCode,
                ReasonPhrase = ReasonPhrase,
                Headers = new CoreWebView2HttpResponseHeaders(Headers)
            };
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly List<Regex> filters = new List<Regex>();

        internal Uri Source { get; private set; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> DocumentTitleChanged;

        // "*" in a filter stands for any text.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            // The resource context is ignored here, so a matching URI is answered for any context,
            // while the real filter also checks the context.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // Returns the fixed text "null" here, rather than the identifier the real method gives
            // for the added script.
            return Task.FromResult("null");
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        /// <summary>
        /// Events are raised here synchronously, before Navigate returns; the real view returns at
        /// once and raises them later. Callers here can therefore check results right after the
        /// call.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = new Uri(uri);
            if (filters.Exists(f => f.IsMatch(uri)))
                WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs
                {
                    Request = new CoreWebView2WebResourceRequest { Uri = uri, Method = "GET" },
                    ResourceContext = CoreWebView2WebResourceContext.Document
                });
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
            DocumentTitleChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
        public string Method { get; set; }
    }

    public class CoreWebView2HttpResponseHeaders
    {
        private readonly string headers;

        internal CoreWebView2HttpResponseHeaders(string headers)
        {
            this.headers = headers ?? "";
        }

        public string GetHeader(string name)
        {
            foreach (var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = line.IndexOf(':');
                if (i > 0 && string.Equals(line.Substring(0, i).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(i + 1).Trim();
            }
            return null;
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public CoreWebView2HttpResponseHeaders Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return CoreWebView2?.Source; }
        }

        public Color DefaultBackgroundColor { get; set; }

        // The view's CoreWebView2 is created once; later calls keep it.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }
    }
}
