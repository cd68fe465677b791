/*
 * Hosts a tray-style configuration panel built on an embedded browser control. Local HTML pages
 * from the assembly resources get their scripts and styles inlined, are shown in the control, and
 * then talk back to the form through string messages split at a fixed separator. Messages carrying
 * text become simulated keystrokes or clipboard pastes aimed at whichever window has focus. Every
 * such step is chained onto one shared task so that output from different messages never
 * interleaves, and text that arrives while the form is visible is refused with a notice in the
 * page. Settings entered in the page come back as key/value messages, are kept in a settings
 * object stored under the local application data folder, and are pushed into the page again each
 * time the home page finishes loading. The enabled state and the Windows Run-key autostart entry
 * are also managed here, with callbacks raised to the owner.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.Threading.Tasks;
using System.Threading;

namespace SmartKeyboardWedge
{
    public partial class ConfigWindow : Form
    {
        /// <summary>
        /// Raised when the page posts "enable". The form does not switch views on this message
        /// itself; only Enable does that. It must be assigned before the message can arrive,
        /// because the handler is invoked directly.
        /// </summary>
        public EventHandler EnabledNotify { get; set; }
        /// <summary>
        /// Invoked by ToggleAutostart right after the Run entry is written and before the page
        /// checkbox is updated; it must be assigned, since it is called directly.
        /// </summary>
        public EventHandler AutostartEnabledNotify { get; set; }
        /// <summary>
        /// Invoked by ToggleAutostart right after the Run entry is deleted; it must be assigned,
        /// since it is called directly.
        /// </summary>
        public EventHandler AutostartDisabledNotify { get; set; }
        /// <summary>
        /// Checked by HideOnDeactivate after its 150 ms wait: cancelling the current instance from
        /// outside within that time keeps the form visible. HideOnDeactivate replaces it, and both
        /// it and OnClosing dispose it, so callers should read the property again rather than keep
        /// an old instance.
        /// </summary>
        public CancellationTokenSource CancelDeactivate { get; set; } = new CancellationTokenSource();

        /// <summary>
        /// Folder under the user's local application data that holds both settings files and,
        /// through InitWebViewAsync, the browser control's user data.
        /// </summary>
        private static string settingsDirPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVAVEL", "SmartKeyboardWedge");

        /// <summary>
        /// Settings file in the earlier JSON format; if it exists when the home page loads, its
        /// text is handed to the page and the file is deleted.
        /// </summary>
        private static string oldSettingsFilePath = Path.Combine(settingsDirPath, "settings.json");

        /// <summary>
        /// Path given to the settings object; what it holds is what WebView_InitSettings sends to
        /// the page.
        /// </summary>
        private static string settingsFilePath = Path.Combine(settingsDirPath, "settings.bin");

        /// <summary>
        /// Field delimiter for messages posted by the page, e.g. "saveSetting" + separator + key +
        /// separator + value.
        /// </summary>
        private const string separator = "#CYVAVEL_SEPARATOR#";

        /// <summary>
        /// Pause in milliseconds between putting text on the clipboard and sending Ctrl+V. It is
        /// read once, when the class is first used, so later changes to the setting within this
        /// process are not picked up.
        /// </summary>
        private static int copyPasteTimeout = Properties.Settings.Default.copyPasteTimeout;

        /// <summary>
        /// Holds the settings received from the page; created in the constructor with an empty
        /// settings object and the file path.
        /// </summary>
        EncryptedSettings<KeyboardWedgeSettings> encryptedSettings;

        /// <summary>
        /// Tail of the chain that serialises all key and clipboard output. It starts as a trivial
        /// task so that the first ContinueWith has something to attach to. Each new step runs on
        /// the thread pool only after the previous one ends.
        /// </summary>
        private Task currentTask = Task.Run(() => { });

        /// <summary>
        /// Builds the controls and the settings object, then wires Load, Deactivate and FormClosing
        /// and places the form at the lower-right corner of its screen's working area.
        /// UpdateLocation later moves it next to the tray.
        /// </summary>
        public ConfigWindow()
        {
            try
            {
                InitializeComponent();
                encryptedSettings = new EncryptedSettings<KeyboardWedgeSettings>(new KeyboardWedgeSettings(), settingsFilePath);
            }
            catch (Exception ex)
            {
                // These two exception types are reported as an unsupported Windows version; any
                // other exception is shown with its type, message and stack trace.
                if (ex is NotSupportedException || ex is System.Resources.MissingManifestResourceException)
                {
                    MessageBox.Show(
                        "Smart Keyboard Wedge is available for Windows 10 Version 1803 and later.\n" +
                        "Please install Windows updates.", "Error");
                    Close();
                }
                else
                {
                    MessageBox.Show(
                        "An unexpected error occured, please send a screenshot " +
                        "of this dialog to support@vendor.example. \n\nType: "
                        + ex.GetType().ToString() + " \n\n" + "Message: " + ex.Message + "\n\n" + "Stack: " + ex.StackTrace,
                        "Error"
                    );
                    Close();
                }
            }

            // Set before the handle exists: set in OnLoad it recreates the handle, which under Mono
            // leaves the first window on screen and raises Load a second time.
            ShowInTaskbar = false;
            // OnLoad starts the browser setup, so nothing in the browser control is usable before
            // the form first loads.
            this.Load += OnLoad;
            this.Deactivate += HideOnDeactivate;
            this.FormClosing += OnClosing;

            var workingArea = Screen.GetWorkingArea(this);
            // Right and Bottom minus the form's own size put the form's lower-right corner on the
            // working area's lower-right corner.
            Location = new Point(workingArea.Right - Size.Width, workingArea.Bottom - Size.Height);
        }

        /// <summary>
        /// Being async void, exceptions thrown here do not return to OnLoad. ConfigureAwait(true)
        /// keeps each continuation on the UI thread, where the browser control's settings and
        /// navigation calls below must run.
        /// </summary>
        private async void InitWebViewAsync()
        {
            // The three leading nulls leave those options at their defaults. The language is set
            // on the next line so the browser's language follows the current culture.
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false);
            options.Language = CultureInfo.CurrentCulture.Name;

            // A null browser folder selects the installed runtime. settingsDirPath becomes the
            // user data folder, so the browser's stored data sits beside the settings files.
            var env = await CoreWebView2Environment.CreateAsync(null, ConfigWindow.settingsDirPath, options).ConfigureAwait(true);

            await webView.EnsureCoreWebView2Async(env).ConfigureAwait(true);
            // Disable default HTML dialogs and context menus
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

            // A blank page is loaded first; the real page follows from LoadHomeView or
            // LoadDisabledView through NavigateToString.
            webView.Source = new Uri("about:blank");

            // Handlers are attached only after the core exists, so messages and navigations before
            // this point are not handled.
            webView.WebMessageReceived += WebView_WebMessageReceived;
            webView.NavigationStarting += WebView_HandleExternalLinks;
            webView.NavigationCompleted += WebView_SucessfullyStarted;

            // The starting view follows the saved isEnabled flag; Enable and Disable later change
            // both the flag and the view.
            if (Properties.Settings.Default.isEnabled) { LoadHomeView(); }
            else { LoadDisabledView(); }
        }

        /// <summary>
        /// Asks the page to close its socket only when the enabled flag is set, which matches the
        /// home page being shown. The script is queued asynchronously and the form does not wait
        /// for it.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (Properties.Settings.Default.isEnabled)
            {
                webView.ExecuteScriptAsync("closeSocket();");
            }
            CancelDeactivate.Dispose();
        }

        /// <summary>
        /// Runs on every completed navigation, the blank page included, but writes and saves the
        /// flag only the first time.
        /// </summary>
        private void WebView_SucessfullyStarted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!Properties.Settings.Default.successfullyStarted)
            {
                Properties.Settings.Default.successfullyStarted = true;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Starts the delayed hide and the browser setup without awaiting either, so both carry on
        /// after Load returns.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            HideOnLoad();
            InitWebViewAsync();
        }

        /// <summary>
        /// Waits 25 ms on the UI thread and then hides, so the loaded form does not stay on screen
        /// at start-up.
        /// </summary>
        private async void HideOnLoad()
        {
            await Task.Delay(25).ConfigureAwait(true);
            this.Hide();
        }

        /// <summary>
        /// Each deactivation replaces the token source before waiting 150 ms. After the wait the
        /// property is read again, so if another Deactivate ran in the meantime the newer source is
        /// the one checked. The form hides only when that source has not been cancelled by other
        /// code.
        /// </summary>
        private async void HideOnDeactivate(object sender, EventArgs e)
        {
            CancelDeactivate.Dispose();
            CancelDeactivate = new CancellationTokenSource();
            await Task.Delay(150).ConfigureAwait(true);
            if (!CancelDeactivate.IsCancellationRequested)
            {
                this.Hide();
            }
        }

        /// <summary>
        /// Triggered by the page's "showConfigWindow" message: waits 500 ms, moves the form next to
        /// the tray, then shows and activates it.
        /// </summary>
        private async void ShowIfUnpaired()
        {
            await Task.Delay(500).ConfigureAwait(true);
            UpdateLocation();
            Show();
            Activate();
        }

        /// <summary>
        /// Places the form at a corner of the working area of the screen that holds the tray
        /// rectangle from WinAPI. Example: on a screen 1920 wide, a tray rectangle at X 1700 is
        /// past the middle, so with Y 0 the form goes to the top-right corner and otherwise to the
        /// bottom-right.
        /// </summary>
        public void UpdateLocation()
        {
            var r = WinAPI.GetTrayRectangle();
            var screen = Screen.GetWorkingArea(r);

            // An X at or left of the working area's left edge is treated as a left taskbar, and
            // the form then sits at the bottom-left corner.
            if (r.X == 0 || r.X <= screen.X)
            {
                // task bar at left
                Location = new Point(screen.Left, screen.Bottom - Size.Height);
            }
            else if (r.X > screen.Width / 2)
            {
                // task bar at right
                if (r.Y == 0)
                {
                    // and on top
                    Location = new Point(screen.Right - Size.Width, screen.Top);
                }
                else
                {
                    // and at bottom
                    Location = new Point(screen.Right - Size.Width, screen.Bottom - Size.Height);
                }
            }
            else
            {
                // A tray left of the middle but not at the left edge also gets the bottom-right
                // corner.
                Location = new Point(screen.Right - Size.Width, screen.Bottom - Size.Height);
            }
        }

        // (Re)load the associated view for the enabled/disabled state, 
        // save the state in the app settings.
        public void Enable()
        {
            // The view is loaded before the flag is saved. LoadHomeView adds the handler that
            // fills the page with settings once navigation completes.
            LoadHomeView();
            Properties.Settings.Default.isEnabled = true;
            Properties.Settings.Default.Save();
        }

        public void Disable()
        {
            // Removing WebView_InitSettings here keeps the disabled page from receiving the
            // settings scripts.
            LoadDisabledView();
            Properties.Settings.Default.isEnabled = false;
            Properties.Settings.Default.Save();
        }

        // Add or remove autostart entry in registry and update UI checkbox accordingly,
        // invoke callbacks
        public void ToggleAutostart()
        {
            // Opened writable because the entry may be added or removed. The value name is the
            // product name and the value is the full executable path.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // IsAutostartEnabled may itself rewrite a stale path before the branch is chosen,
                // so an entry pointing elsewhere counts as enabled and is removed here.
                if (!IsAutostartEnabled())
                {
                    rk.SetValue(Application.ProductName, Application.ExecutablePath);
                    AutostartEnabledNotify(this, new EventArgs());
                    UpdateAutostartCheckbox(true);
                }
                else
                {
                    // Passing false suppresses the exception when the value is already gone.
                    rk.DeleteValue(Application.ProductName, false);
                    AutostartDisabledNotify(this, new EventArgs());
                    UpdateAutostartCheckbox(false);
                }
            }
        }

        // Check whether there is an autostart entry in the registry
        public static bool IsAutostartEnabled()
        {
            // Opened writable so that a stale entry can be corrected during the check.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            var rk_value = rk.GetValue(Application.ProductName);
            if (rk_value != null)
            {
                // Entry points to this instance - path needed in case 
                // the instance was previously started from a different location.
                if ((string)rk_value == Application.ExecutablePath) { return true; }

                // An entry pointing to another path is replaced with this executable's path, so
                // the result is true and the registry now matches this instance.
                rk.DeleteValue(Application.ProductName, false);
                rk.SetValue(Application.ProductName, Application.ExecutablePath);
                return true;
            }
            return false;
        }

        // Sets autostart checkbox in UI, does not check registry.
        private void UpdateAutostartCheckbox(bool enabled)
        {
            // bool.ToString gives "True" or "False", which is lowered to the JavaScript literals
            // true or false.
            webView.ExecuteScriptAsync("setAutostart(" + enabled.ToString().ToLower() + ");");
        }

        /// <summary>
        /// Reads the embedded home page, inlines its dependencies and navigates to the resulting
        /// string. The InitSettings handler is attached before navigation so that it runs when this
        /// page completes.
        /// </summary>
        private void LoadHomeView()
        {
            webView.NavigationCompleted += WebView_InitSettings;
            string htmlString = "";

            using (StreamReader stream = new StreamReader(
                       Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Resources.Home.html")))
            {
                htmlString = stream.ReadToEnd();
            }

            htmlString = InjectScriptsAndStyles(htmlString);
            webView.NavigateToString(htmlString);
        }

        private void LoadDisabledView()
        {
            webView.NavigationCompleted -= WebView_InitSettings;


            string htmlString = "";

            using (StreamReader stream = new StreamReader(
                       Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Resources.Disabled.html")))
            {
                htmlString = stream.ReadToEnd();
            }

            htmlString = InjectScriptsAndStyles(htmlString);
            webView.NavigateToString(htmlString);
        }

        // We have to inject all referenced files because for some reason
        // WebView2 doesn't allow linking of external files.
        private static string InjectScriptsAndStyles(string htmlString)
        {
            // Each block reads one embedded resource and puts its full text in place of a
            // placeholder comment. String.Replace changes every occurrence and leaves the HTML
            // unchanged when a placeholder is absent. A missing resource yields a null stream,
            // which makes the StreamReader constructor throw ArgumentNullException.
            using (StreamReader stream = new StreamReader(
              Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Scripts.jQuery.jquery-1.9.1.min.js")))
            {
                // Placeholders are JavaScript line comments inside script blocks and CSS block
                // comments inside style blocks, so a placeholder left unfilled stays inert text in
                // its block.
                htmlString = htmlString.Replace("// %jquery-1.9.1.min.js%", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                        Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Scripts.jQuery.jquery.maskedinput.min.js")))
            {
                htmlString = htmlString.Replace("// %jquery.maskedinput.min.js%", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Scripts.jQuery.jquery.validate.min.js")))
            {
                htmlString = htmlString.Replace("// %jquery.validate.min.js%", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Styles.jqueryui.jquery-ui-1.12.1.css")))
            {
                htmlString = htmlString.Replace("/* %jquery-ui-1.12.1.css% */", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Scripts.jQuery.jquery-ui-1.12.1.min.js")))
            {
                htmlString = htmlString.Replace("// %jquery-ui-1.12.1.min.js%", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Scripts.forge.forge.min.js")))
            {
                htmlString = htmlString.Replace("// %forge.min.js%", stream.ReadToEnd());
            }

            // From here on the placeholder names differ from the resource names; the pairing is
            // fixed only by these blocks, so renaming either side means changing both.
            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Scripts.cyvavel.cyvavel.deviceList.js")))
            {
                htmlString = htmlString.Replace("// %tecit.deviceList.js%", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Scripts.cyvavel.cyvavel.websocket.js")))
            {
                htmlString = htmlString.Replace("// %tecit.websocket.js%", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Scripts.cyvavel.cyvavel.security.js")))
            {
                htmlString = htmlString.Replace("// %tecit.security.js%", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Styles.loading.loading.css")))
            {
                htmlString = htmlString.Replace("/* %loading.css% */", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Styles.loading.loading-btn.css")))
            {
                htmlString = htmlString.Replace("/* %loading-btn.css% */", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Styles.cyvavel.cyvavel.App.min.css")))
            {
                htmlString = htmlString.Replace("/* %tecit.App.min.css% */", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Styles.cyvavel.cyvavel.Home.min.css")))
            {
                htmlString = htmlString.Replace("/* %tecit.Home.min.css% */", stream.ReadToEnd());
            }

            using (StreamReader stream = new StreamReader(
                      Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Styles.cyvavel.cyvavel.InfoMessage.min.css")))
            {
                htmlString = htmlString.Replace("/* %tecit.InfoMessage.min.css% */", stream.ReadToEnd());
            }

            return htmlString;
        }

        // Init settings in webpage
        private void WebView_InitSettings(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs after each completed navigation while the home view's handler is attached.
            // Values reach the new store only through saveSetting messages that the page posts
            // back, which SaveSettings handles.
            if (File.Exists(oldSettingsFilePath)) // Migrate settings to new settings format and location.
            {
                string s = File.ReadAllText(oldSettingsFilePath);
                webView.ExecuteScriptAsync("initSettings(\"" + JSEscape(s) + "\");");
                webView.ExecuteScriptAsync("saveSettings();");

                // The file is deleted as soon as the scripts are queued, not after they finish,
                // since ExecuteScriptAsync is not awaited.
                File.Delete(oldSettingsFilePath);
            }
            else if (encryptedSettings.Value.Settings.Count > 0) // Load settings.
            {
                // The AsJson output is escaped so that it can sit inside a double-quoted
                // JavaScript string argument.
                webView.ExecuteScriptAsync("initSettings(\"" + JSEscape(encryptedSettings.Value.AsJson()) + "\");");
            }
            else // First launch, no settings created yet.
            {
                // Passes an empty settings string plus the machine name as a second argument.
                webView.ExecuteScriptAsync("initSettings(\"\", \"" + Environment.MachineName + "\");");
            }

            // Locale and autostart state are sent on every home page load, whichever branch ran
            // above; the autostart check may also correct a stale Run entry.
            webView.ExecuteScriptAsync("setLocale(\"" + CultureInfo.CurrentCulture.Name + "\");");
            webView.ExecuteScriptAsync("setAutostart(" + ConfigWindow.IsAutostartEnabled().ToString().ToLower() + ")");
        }

        /// <summary>
        /// Prepares text for a double-quoted JavaScript string argument. Quotes get a backslash,
        /// and the [t_BACKSLASH] and [t_QUOTE] markers that SaveSettings put in place of escape
        /// sequences become escape sequences again, so stored values return to the page in escaped
        /// form.
        /// </summary>
        private static string JSEscape(string unescapedString)
        {
            // Has to be double escaped because string is used as an argument for JS functions.
            return unescapedString
                .Replace("\"", "\\\"").Replace("\\\\\"", "\\\\\\\"")
                .Replace("\\\\r", "\\\\\\\\r").Replace("\\\\n", "\\\\\\\\n")
                .Replace("[t_BACKSLASH]", "\\\\\\\\\\\\\\\\").Replace("[t_QUOTE]", "\\\\\\\\\\\\\\\"");
        }

        // Open external links in browser.
        private void WebView_HandleExternalLinks(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Only https and mailto targets leave the app; other navigations, such as the string
            // pages and about:blank, go ahead in the control.
            if (e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || e.Uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                // Cancelled so the web view stays on the app page while the link opens outside.
                e.Cancel = true;
                System.Diagnostics.Process.Start(e.Uri);
            }
        }

        /// <summary>
        /// Dispatches on a message prefix or exact text. Text messages have the form "data", flag,
        /// text (three fields) or "data", uuid, flag, text (four fields), where the flag
        /// "quickInsert" selects a clipboard paste. When a uuid is present, the page receives
        /// success or error feedback.
        /// </summary>
        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message = e.TryGetWebMessageAsString();

            if (message.StartsWith("saveSetting" + ConfigWindow.separator, StringComparison.Ordinal))
            {
                SaveSettings(message);
            }
            else if (message.StartsWith("data" + ConfigWindow.separator, StringComparison.Ordinal))
            {
                string[] split = message.Split(new string[] { separator }, StringSplitOptions.None);

                string data = "";
                string uuid = "";
                bool quickInsert = false;

                // Example: "data" + separator + "quickInsert" + separator + "abc" splits into
                // three fields, giving data "abc" with quick insert. Any other field count, such
                // as text that itself contains the separator, leaves data empty.
                if (split.Length == 3)
                {
                    data = split[2];
                    if (split[1] == "quickInsert") { quickInsert = true; }
                }
                else if (split.Length == 4)
                {
                    data = split[3];
                    uuid = split[1];
                    if (split[2] == "quickInsert") { quickInsert = true; }
                }

                // While the form is visible the text is refused: the page shows it in a focus
                // notice with a sound, and error feedback goes out even when uuid is empty.
                if (!NotifyIfVisible(data, true))
                {
                    if (!String.IsNullOrEmpty(data))
                    {
                        bool gotFocusError = false;
                        // Any text containing "{DELAY" goes to InsertWithDelays, which sends its
                        // own feedback, hence the early return.
                        if (data.Contains("{DELAY"))
                        {
                            InsertWithDelays(data, uuid, true, quickInsert);
                            return;
                        }
                        else
                        {
                            if (!NotifyIfVisible(false))
                            {
                                if (quickInsert)
                                {
                                    // Wait blocks the UI thread until the previous step finishes,
                                    // so steps run one at a time in arrival order.
                                    currentTask.Wait();
                                    // Quick insert replaces the clipboard content with the text
                                    // and pastes it with Ctrl+V instead of typing each character.
                                    currentTask = currentTask.ContinueWith(previousTask =>
                                    {
                                        // The clipboard related operations must be run on a STA thread.
                                        Thread thread = new Thread(() =>
                                        {
                                            Clipboard.SetText(data);
                                        });
                                        // Thread-pool threads are not single-threaded apartments,
                                        // so a dedicated STA thread is started and joined before
                                        // the paste.
                                        thread.SetApartmentState(ApartmentState.STA);
                                        thread.Start();
                                        thread.Join();

                                        // Sometimes the clipboard paste gets executed before the window has time to regain focus.
                                        Thread.Sleep(copyPasteTimeout);
                                        SendKeys.SendWait("^v");
                                    }, TaskScheduler.Default);
                                }
                                else
                                {
                                    // Typed mode escapes SendKeys syntax characters so that the
                                    // text arrives literally; for example, "50% off" becomes
                                    // "50{%} off".
                                    data = EscapeSendKeysSpecialChars(data);
                                    currentTask.Wait();
                                    currentTask = currentTask.ContinueWith(previousTask =>
                                    {
                                        SendKeys.SendWait(data);
                                    }, TaskScheduler.Default);
                                }
                            }
                            else
                            {
                                gotFocusError = true;
                            }

                        }


                        // Feedback reflects only whether a step was queued, not whether the keys
                        // reached a window, since the queued task may not have run yet.
                        if (!String.IsNullOrEmpty(uuid))
                        {
                            if (gotFocusError)
                            {
                                webView.ExecuteScriptAsync("sendErrorFeedback(" + JsonConvert.ToString(uuid) + ", \"Please set the focus to the desired target application.\");");
                            }
                            else
                            {
                                webView.ExecuteScriptAsync("sendSuccessFeedback(" + JsonConvert.ToString(uuid) + ");");
                            }
                        }
                    }
                    else
                    {
                        // Empty text still counts as success for the page.
                        if (!String.IsNullOrEmpty(uuid))
                        {
                            webView.ExecuteScriptAsync("sendSuccessFeedback(" + JsonConvert.ToString(uuid) + ");");
                        }
                    }
                }
                else
                {
                    webView.ExecuteScriptAsync("sendErrorFeedback(" + JsonConvert.ToString(uuid) + ", \"Please set the focus to the desired target application.\");");
                }
            }
            else if (message.StartsWith("simulateKeys" + ConfigWindow.separator, StringComparison.Ordinal))
            {
                // simulateKeys text goes to SendKeys unescaped, so the page may use SendKeys
                // syntax such as {ENTER} or ^c. While the form is visible the message is dropped
                // and no feedback is sent.
                if (!Visible)
                {
                    string[] split = message.Split(new string[] { separator }, StringSplitOptions.None);

                    // Only the two-field form is handled; text containing the separator is
                    // ignored.
                    if (split.Length == 2)
                    {
                        string data = split[1];

                        if (data.Contains("{DELAY"))
                        {
                            // Passing false keeps the SendKeys syntax, and with no uuid no
                            // feedback is sent.
                            InsertWithDelays(data, "", false);
                        }
                        else
                        {
                            currentTask.Wait();
                            currentTask = currentTask.ContinueWith(previousTask =>
                            {
                                // Keys that are not valid SendKeys syntax are dropped, so that the
                                // task does not fault and the next Wait does not throw.
                                try { SendKeys.SendWait(data); } catch (ArgumentException) { }
                            }, TaskScheduler.Default);
                        }
                    }
                }
            }
            else if (message == "showSimulateKeysHelp")
            {
                try
                {
                    // Opens the help page stored beside the executable. The parameterless catch
                    // retries with a bare file name, which resolves against the process's working
                    // directory.
                    System.Diagnostics.Process.Start(Path.Combine(
                        Directory.GetParent(Application.ExecutablePath).FullName, "SimulateKeysHelp.html"));
                }
                catch
                {
                    // Fallback to just the filename option, this is good for usage when running tests from IDE.
                    System.Diagnostics.Process.Start("SimulateKeysHelp.html");
                }
            }
            else if (message == "showSplitKeysHelp")
            {
                try
                {
                    System.Diagnostics.Process.Start(Path.Combine(
                        Directory.GetParent(Application.ExecutablePath).FullName, "SplitKeysHelp.html"));
                }
                catch
                {
                    // Fallback to just the filename option, this is good for usage when running tests from IDE.
                    System.Diagnostics.Process.Start("SplitKeysHelp.html");
                }
            }
            else if (message == "showConfigWindow")
            {
                ShowIfUnpaired();
            }
            else if (message == "enable")
            {
                // Only notifies the owner; see EnabledNotify.
                EnabledNotify(this, new EventArgs());
            }
            else if (message == "toggleAutostart")
            {
                ToggleAutostart();
            }
        }

        // Doing the insert in parts because inserts with delays wouldn't work otherwise
        private void InsertWithDelays(string data, string uuid = "", bool escapeSpecialChars = true, bool quickInsert = false)
        {
            // The capture group makes Regex.Split keep each delay token as its own element.
            // Example: "ab{DELAY 500}cd" splits into "ab", "{DELAY 500}" and "cd"; text that
            // starts with a token yields an empty first element, which is skipped below. The
            // digits are optional, so "{DELAY}" also matches.
            Regex r = new Regex(@"(\{DELAY[ ]*[0-9]*\})");
            string[] parts = r.Split(data);

            bool gotFocusError = false;
            foreach (string part in parts)
            {
                // Text parts never match, because splitting already removed every token from them.
                if (r.IsMatch(part))
                {
                    try
                    {
                        // Skips the six characters "{DELAY" and the closing brace. "{DELAY 500}"
                        // has length 11, so Substring(6, 4) yields " 500", a sleep of 500 ms; the
                        // spaces that the regex allows are leading white space to int.Parse.
                        int delay = Int32.Parse(part.Substring(6, part.Length - 7), NumberStyles.Integer | NumberStyles.AllowThousands, new CultureInfo("en-US"));
                        currentTask.Wait();
                        // The delay is queued like the text, so it holds back only the parts after
                        // it. The window is checked here, on the UI thread, before the feedback.
                        if (!NotifyIfVisible(false))
                        {
                            currentTask = currentTask.ContinueWith(previousTask =>
                            {
                                Thread.Sleep(delay);
                            }, TaskScheduler.Default);
                        }
                        else
                        {
                            gotFocusError = true;
                        }
                    }
                    catch
                    {
                        // Reached for "{DELAY}" without digits, where Substring gives an empty
                        // string, or for a number beyond Int32 range. That delay is then skipped
                        // while the remaining parts still go out.
                        Console.WriteLine("This probably can't happen because the regex already assures a valid value for int.Parse");
                    }
                }
                else if (!String.IsNullOrEmpty(part))
                {
                    // Each text part checks visibility on its own, so one run can queue some parts
                    // and flag others; a single flagged part is enough for error feedback.
                    if (!NotifyIfVisible(false))
                    {
                        if (quickInsert)
                        {
                            currentTask.Wait();
                            currentTask = currentTask.ContinueWith(previousTask =>
                            {
                                // The clipboard related operations must be run on a STA thread.
                                Thread thread = new Thread(() =>
                                {
                                    Clipboard.SetText(part);
                                });
                                thread.SetApartmentState(ApartmentState.STA);
                                thread.Start();
                                thread.Join();

                                // Sometimes the clipboard paste gets executed before the window has time to regain focus.
                                Thread.Sleep(copyPasteTimeout);
                                SendKeys.SendWait("^v");
                            }, TaskScheduler.Default);
                        }
                        else
                        {
                            // escapeSpecialChars is false for simulateKeys, whose text is already
                            // SendKeys syntax, and true for data messages.
                            string partEscaped = part;
                            if (escapeSpecialChars)
                            {
                                partEscaped = EscapeSendKeysSpecialChars(part);
                            }
                            currentTask.Wait();
                            currentTask = currentTask.ContinueWith(previousTask =>
                            {
                                // Keys that are not valid SendKeys syntax are dropped, so that the
                                // task does not fault and the next Wait does not throw.
                                try { SendKeys.SendWait(partEscaped); } catch (ArgumentException) { }
                            }, TaskScheduler.Default);
                        }
                    }
                    else
                    {
                        gotFocusError = true;
                    }

                }
            }

            // Sent once, after all parts are queued and possibly before any of them has run.
            if (!String.IsNullOrEmpty(uuid))
            {
                if (gotFocusError)
                {
                    webView.ExecuteScriptAsync("sendErrorFeedback(" + JsonConvert.ToString(uuid) + ", \"Please set the focus to the desired target application.\");");
                }
                else
                {
                    webView.ExecuteScriptAsync("sendSuccessFeedback(" + JsonConvert.ToString(uuid) + ");");
                }
            }
        }

        /// <summary>
        /// When the form is visible, shows data in the page's focus notice and returns true;
        /// JsonConvert.ToString turns it into a quoted, escaped JavaScript string literal. Only the
        /// first check of a data message plays the exclamation sound.
        /// </summary>
        private bool NotifyIfVisible(string data, bool makeSound)
        {
            if (Visible)
            {
                webView.ExecuteScriptAsync("showFocusNotification(" + JsonConvert.ToString(data) + ");");
                if (makeSound)
                {
                    System.Media.SystemSounds.Exclamation.Play();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overload for the per-part checks: empty notice text and no sound.
        /// </summary>
        private bool NotifyIfVisible(bool makeSound) { return NotifyIfVisible("", makeSound); }

        // Sending {ENTER} and {TAB} is used instead of \n and \t wherever it is possible,
        // because "\n" or "\t" sometimes lead to loss of keyboard input.
        private static string EscapeSendKeysSpecialChars(string data)
        {
            // Each SendKeys syntax character is wrapped in braces; for example, "a+b" becomes
            // "a{+}b" and "}" becomes "{}}". This runs before the newline and tab replacements so
            // that the braces of {ENTER} and {TAB} are not escaped.
            Regex specialCharacters = new Regex(@"{|}|\+|\^|~|\%|\(|\)|\[|\]");
            data = specialCharacters.Replace(data, "{$&}");

            // \r\n is replaced before \n so that a Windows line break gives one {ENTER}, not a
            // stray carriage return followed by {ENTER}.
            data = data.Replace("\r\n", "{ENTER}");
            data = data.Replace("\n", "{ENTER}");
            data = data.Replace("\t", "{TAB}");

            return data;
        }

        /// <summary>
        /// Stores one setting from a message of the form "saveSetting", key, value; any other field
        /// count is ignored, including a value that contains the separator.
        /// </summary>
        private void SaveSettings(string settingsString)
        {
            string[] split = settingsString.Split(new string[] { separator }, StringSplitOptions.None);

            if (split.Length == 3)
            {
                string key = split[1];
                string value = split[2];

                // Requires double unescaping...
                value = value.Replace("\\\\\\\\", "[t_BACKSLASH]").Replace("\\\"", "[t_QUOTE]");

                // The escape sequences were swapped for the [t_BACKSLASH] and [t_QUOTE] markers
                // just above; JSEscape turns the markers back into escape sequences when the
                // settings are next sent to the page.
                encryptedSettings.Value.AddSetting(key, value);
            }
        }
    }
}
