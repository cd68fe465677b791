/*
 * Runs the app as a notification-area icon whose menu and click drive one ConfigWindow, which is
 * also the context's main form. The Enable and Disable menu items are kept opposite: one is
 * clickable at a time, seeded from the isEnabled setting and swapped by every Enable or Disable
 * call. The window's events feed enable and autostart changes back into the menu. A NetSparkle
 * updater checks its feed once the application first goes idle.
 */
using System;
using NetSparkle;
using System.Windows.Forms;
using SmartKeyboardWedge.Properties;

namespace SmartKeyboardWedge
{
    class TrayIconApplicationContext : ApplicationContext
    {
        private NetSparkle.Sparkle sparkle;

        private NotifyIcon notifyIcon;

        private MenuItem enableMenuItem;
        private MenuItem disableMenuItem;

        private MenuItem autostartMenuItem;

        /// <summary>
        /// Created by the field initializer, before the constructor body runs, so the constructor
        /// can hook its events. The same instance is reused for every show and hide.
        /// </summary>
        private ConfigWindow configWindow = new ConfigWindow();

        public TrayIconApplicationContext()
        {
            // Making the window MainForm means closing it ends the message loop started in
            // Program.
            MainForm = configWindow;

            sparkle = new NetSparkle.Sparkle("https://updates.example/Download/Windows/Scan-IT_to_Office_Update.xml", Resources.AppIcon);
            sparkle.HideReleaseNotes = true;
            sparkle.HideSkipButton = true;
            sparkle.UpdateDetected += UpdateDetected;
            // The check is deferred to the first idle moment of the message loop rather than
            // running during construction.
            sparkle.CheckOnFirstApplicationIdle();

            EventHandler toggleConfig = new EventHandler(ToggleConfig);

            MenuItem showMenuItem = new MenuItem("&Show", toggleConfig);
            enableMenuItem = new MenuItem("&Enable", new EventHandler(Enable));
            disableMenuItem = new MenuItem("&Disable", new EventHandler(Disable)); 

            // Only the item opposite to the stored state starts out clickable. For example,
            // isEnabled true leaves just Disable usable.
            if (Settings.Default.isEnabled)
            {
                enableMenuItem.Enabled = false;
            }
            else
            {
                disableMenuItem.Enabled = false;
            }

            // Enabling from inside the window goes through Enable here, so the menu items stay in
            // step.
            configWindow.EnabledNotify += new EventHandler(Enable);
            configWindow.AutostartEnabledNotify += new EventHandler(AutostartEnabled);
            configWindow.AutostartDisabledNotify += new EventHandler(AutostartDisabled);

            MenuItem quitMenuItem = new MenuItem("&Quit", new EventHandler(Exit));

            autostartMenuItem = new MenuItem("&Autostart", new EventHandler(ToggleAutostart));
            // The initial check state comes from the static query. Later changes arrive only
            // through the two autostart events below.
            autostartMenuItem.Checked = ConfigWindow.IsAutostartEnabled();

            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = Resources.AppIcon;
            notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] { showMenuItem, enableMenuItem, disableMenuItem, new MenuItem("-"), autostartMenuItem, new MenuItem("-"), quitMenuItem });
            // Click fires for any mouse button, so ToggleConfig filters out non-left clicks coming
            // from the icon.
            notifyIcon.Click += toggleConfig;
            notifyIcon.Text = "Scan-IT to Office Tools - Smart Keyboard Wedge";
            notifyIcon.Visible = true;
            // MouseDown is raised before Click, so the window is repositioned before ToggleConfig
            // shows it.
            notifyIcon.MouseDown += new MouseEventHandler(UpdateConfigWindowPosition);
        }

        private void UpdateDetected(object sender, UpdateDetectedEventArgs e)
        {
            
        }

        private void UpdateConfigWindowPosition(object sender, MouseEventArgs e)
        {
            configWindow.UpdateLocation();
        }

        private void ToggleConfig(object sender, EventArgs e)
        {
            // Right-clicks on the icon are ignored here, leaving them to the context menu. The
            // Show item passes the MenuItem as sender, so it always toggles.
            if ((sender == notifyIcon) && (e is MouseEventArgs m) && (m.Button != MouseButtons.Left))
            {
                return;
            }

            if (configWindow.Visible)
            {
                configWindow.CancelDeactivate.Cancel();

                configWindow.Hide();
            }
            else
            {
                configWindow.Show();
                // Activate gives the freshly shown window focus and brings it to the front.
                configWindow.Activate();
            }
        }

        private void Enable(object sender, EventArgs e)
        {
            // The window does the actual enabling first. The items are then swapped so only
            // Disable stays clickable.
            configWindow.Enable();
            enableMenuItem.Enabled = false;
            disableMenuItem.Enabled = true;
        }

        private void Disable(object sender, EventArgs e)
        {
            configWindow.Disable();
            disableMenuItem.Enabled = false;
            enableMenuItem.Enabled = true;
        }

        private void ToggleAutostart(object sender, EventArgs e)
        {
            // The check mark is not changed here. Only AutostartEnabled and AutostartDisabled set
            // it, in response to the window's events.
            configWindow.ToggleAutostart();
        }

        private void AutostartEnabled(object sender, EventArgs e)
        {
            autostartMenuItem.Checked = true;
        }

        private void AutostartDisabled(object sender, EventArgs e)
        {
            autostartMenuItem.Checked = false;
        }

        private void Exit(object sender, EventArgs e)
        {
            // Hiding the icon before exiting removes it from the notification area rather than
            // leaving it behind after the process ends.
            notifyIcon.Visible = false;
            Application.Exit();
        }
    }
}
