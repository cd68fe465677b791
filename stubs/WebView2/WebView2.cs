// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms and .Core). The real control
// needs the Edge WebView2 runtime, a Windows renderer that is not on these machines. This one has
// only the members that ConfigWindow uses: it keeps the page and the scripts sent to it, and
// PostWebMessage delivers a message as the page's window.chrome.webview.postMessage would.
// With WEBVIEW2_PORT set it also serves the page to a browser (Browser.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount)
        {
            Language = language;
        }

        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        public CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }

        public string TryGetWebMessageAsString() { return message; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public partial class WebView2 : Control
    {
        private SynchronizationContext uiContext;

        public double ZoomFactor { get; set; } = 1;
        public Uri Source { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>The HTML of the last NavigateToString.</summary>
        public string Html { get; private set; }

        /// <summary>Every script of ExecuteScriptAsync, in the order it was sent.</summary>
        public List<string> Scripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            uiContext = SynchronizationContext.Current;
            CoreWebView2 = new CoreWebView2();
            StartServer();
            return Task.FromResult(0);
        }

        public void NavigateToString(string htmlContent)
        {
            lock (Scripts)
            {
                Html = htmlContent;
                page++;
                firstScript = Scripts.Count;
                Monitor.PulseAll(Scripts);
            }
            if (server == null)
            {
                uiContext.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
            }
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (Scripts)
            {
                Scripts.Add(javaScript);
                Monitor.PulseAll(Scripts);
            }
            return Task.FromResult("null");
        }

        /// <summary>
        /// Raises NavigationStarting for a link that the page follows, on the UI thread, and
        /// leads the page there unless a handler cancels it.
        /// </summary>
        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            try { NavigationStarting?.Invoke(this, args); }
            finally
            {
                if (!args.Cancel) { ExecuteScriptAsync("location.href = " + Newtonsoft.Json.JsonConvert.ToString(uri) + ";"); }
            }
        }

        /// <summary>Delivers a message from the page, on the UI thread.</summary>
        public void PostWebMessage(string message)
        {
            uiContext.Send(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)), null);
        }
    }
}
