// Part of the WebView2 stand-in: with WEBVIEW2_PORT set, the page is served on
// http://127.0.0.1:PORT/ to a real browser. A script in front of the page defines
// window.chrome.webview.postMessage, runs the scripts of ExecuteScriptAsync in order, reports the
// page's load and clicks on https:// and mailto: links, and reloads after NavigateToString.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace Microsoft.Web.WebView2.WinForms
{
    public partial class WebView2
    {
        private const string bridge = @"<script>(function () {
    var page = PAGE, next = NEXT, queue = [], busy = false;
    function flush() {
        if (busy || !queue.length) { return; }
        busy = true;
        var request = new XMLHttpRequest(), item = queue.shift();
        request.open('POST', item[0]);
        request.onloadend = function () { busy = false; flush(); };
        request.send(item[1]);
    }
    function send(path, body) { queue.push([path, body]); flush(); }
    function poll() {
        var request = new XMLHttpRequest();
        request.open('GET', '/script?page=' + page + '&next=' + next);
        request.onload = function () {
            var answer = JSON.parse(request.responseText);
            if (answer.reload) { location.reload(); return; }
            if (answer.script !== null) {
                next++;
                try { (0, eval)(answer.script); } catch (e) { console.error(e); }
            }
            poll();
        };
        request.onerror = function () { setTimeout(poll, 1000); };
        request.send();
    }
    window.chrome = { webview: { postMessage: function (message) { send('/message', message); } } };
    window.addEventListener('load', function () { send('/loaded', ''); poll(); });
    document.addEventListener('click', function (e) {
        var link = e.target.closest && e.target.closest('a[href]');
        if (link && /^(https:\/\/|mailto:)/i.test(link.getAttribute('href'))) {
            e.preventDefault();
            send('/navigate', link.getAttribute('href'));
        }
    }, true);
})();</script>
";

        private HttpListener server;
        private int page;
        private int firstScript;

        private void StartServer()
        {
            string port = Environment.GetEnvironmentVariable("WEBVIEW2_PORT");
            if (string.IsNullOrEmpty(port) || server != null)
            {
                return;
            }
            server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context = server.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string answer = "";
            switch (context.Request.Url.AbsolutePath)
            {
                case "/":
                    lock (Scripts)
                    {
                        answer = bridge.Replace("PAGE", page.ToString()).Replace("NEXT", firstScript.ToString()) + Html;
                    }
                    context.Response.ContentType = "text/html; charset=utf-8";
                    break;
                case "/script":
                    answer = NextScript(int.Parse(context.Request.QueryString["page"]), int.Parse(context.Request.QueryString["next"]));
                    break;
                case "/message":
                    // The message reaches the handler as the text of the request body, and
                    // TryGetWebMessageAsString returns it whatever was posted; the real control
                    // passes non-string messages as JSON and throws from that call for them.
                    uiContext.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(body)), null);
                    break;
                case "/loaded":
                    uiContext.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
                    break;
                case "/navigate":
                    uiContext.Post(_ => Navigate(body), null);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // The script at index next, once there is one, or a reload when the page has changed.
        private string NextScript(int forPage, int next)
        {
            lock (Scripts)
            {
                while (forPage == page && next >= Scripts.Count)
                {
                    if (!Monitor.Wait(Scripts, 20000))
                    {
                        return JsonConvert.SerializeObject(new { script = (string)null });
                    }
                }
                return forPage != page
                    ? JsonConvert.SerializeObject(new { reload = true })
                    : JsonConvert.SerializeObject(new { script = Scripts[next] });
            }
        }
    }
}
