/*
 * Gives the tests one shared WinForms UI thread and the means to use it. OnUiThread runs a test
 * body there. Start builds the program's tray context and waits until its config window has loaded
 * its page and hidden itself. Pump runs the message loop until a condition holds or time runs out.
 * Tests run one at a time, since they share this thread, the settings folder and the registry's
 * Run value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartKeyboardWedge.Tests
{
    /// <summary>
    /// Starts the program's parts as Program.Main joins them, on a UI thread of the test's own.
    /// </summary>
    static class Wedge
    {
        public static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVAVEL", "SmartKeyboardWedge");

        private static SynchronizationContext ui;

        // Runs the body on the one UI thread that all tests share, as WinForms under Mono wants.
        public static void OnUiThread(Action body)
        {
            // The thread is made only once, and the wait on ready keeps Send from using ui before
            // the thread has set it.
            if (ui == null)
            {
                var ready = new ManualResetEvent(false);
                var thread = new Thread(() =>
                {
                    ui = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(ui);
                    ready.Set();
                    // Application.Run with no form keeps the loop running, and because the thread
                    // is a background one it does not hold the test process open.
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
            }
            Exception error = null;
            // Send blocks until the body has run; an exception is caught there and thrown again on
            // the test's thread, with the original as inner exception, so xUnit reports it.
            ui.Send(_ =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            }, null);
            if (error != null) throw new Exception(error.Message, error);
        }

        // The config window of a new TrayIconApplicationContext, shown, loaded and hidden again.
        public static ConfigWindow Start()
        {
            var window = (ConfigWindow)new TrayIconApplicationContext().MainForm;
            window.Show();
            Pump(() => WebView(window).Html != null && !window.Visible);
            Pump(() => false, 100);
            return window;
        }

        /// <summary>
        /// The control is looked up by its Name, webView.
        /// </summary>
        public static WebView2 WebView(ConfigWindow window) => (WebView2)window.Controls["webView"];

        public static string[] Scripts(ConfigWindow window)
        {
            var scripts = WebView(window).Scripts;
            // The copy is made under the list's own lock, the one the web view takes when it adds
            // a script, so the server thread cannot change the list during the copy.
            lock (scripts) { return scripts.ToArray(); }
        }

        public static void Pump(Func<bool> until, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            // On timeout Pump returns without failing, and the assertions that follow report what
            // was missing.
            while (!until() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
