/*
 * Checks the tray side of the config window. Disabling and enabling swap the page, raise a
 * notification and persist the flag. The window moves to the corner of the working area by the
 * tray, and the autostart toggle writes or removes the current user's Run value. Each test drives
 * the window on the shared UI thread, through its methods or through messages posted as the page
 * would post them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SmartKeyboardWedge.Tests
{
    public class TrayTests
    {
        // The program's product name, under which it writes its Run value.
        private const string product = "SmartKeyboardWedge";
        private const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void EnableAndDisableLoadTheirViewAndPersist()
        {
            Wedge.OnUiThread(() =>
            {
                var window = Wedge.Start();
                int enabledNotified = 0;
                window.EnabledNotify += (s, e) => enabledNotified++;

                window.Disable();
                Assert.Contains("postMessage(\"enable\")", Wedge.WebView(window).Html);
                // Reload reads the store again, so the assertion checks the saved value and not
                // only the one in memory.
                Properties.Settings.Default.Reload();
                Assert.False(Properties.Settings.Default.isEnabled);

                // PostWebMessage delivers with a synchronous Send, so the handler has run before
                // the next assertion.
                Wedge.WebView(window).PostWebMessage("enable");
                Assert.Equal(1, enabledNotified);
                Assert.Contains("initSettings", Wedge.WebView(window).Html);
                Properties.Settings.Default.Reload();
                Assert.True(Properties.Settings.Default.isEnabled);
            });
        }

        [Fact]
        public void ConfigWindowGoesToTheTrayCorner()
        {
            Wedge.OnUiThread(() =>
            {
                var window = Wedge.Start();
                window.Location = Point.Empty;
                window.UpdateLocation();
                // The tray stand-in stands at the bottom right of the X screen.
                var workingArea = Screen.GetWorkingArea(new Point(Screen.PrimaryScreen.Bounds.Right - 1, Screen.PrimaryScreen.Bounds.Bottom - 1));
                // For a working area from (0, 0) to (1024, 768) and a 400 by 300 window, the
                // expected location is (624, 468), which puts the window's bottom right on the
                // area's bottom right.
                Assert.Equal(new Point(workingArea.Right - window.Width, workingArea.Bottom - window.Height), window.Location);
            });
        }

        /// <summary>
        /// GetValue gives null when the Run key has no value under this name.
        /// </summary>
        private static object RunValue() => Registry.CurrentUser.OpenSubKey(runKey).GetValue(product);

        [Fact]
        public void ToggleAutostartWritesTheRunValueAndNotifies()
        {
            Wedge.OnUiThread(() =>
            {
                var window = Wedge.Start();
                string notified = "";
                window.AutostartEnabledNotify += (s, e) => notified += "on ";
                window.AutostartDisabledNotify += (s, e) => notified += "off";
                // Deleting with throwOnMissingValue false starts the test with no Run value,
                // whether or not one was there.
                Registry.CurrentUser.OpenSubKey(runKey, true).DeleteValue(product, false);

                window.ToggleAutostart();
                Assert.Equal(Application.ExecutablePath, RunValue());
                Wedge.WebView(window).PostWebMessage("toggleAutostart");
                Assert.Null(RunValue());
                Assert.Equal("on off", notified);
                // Only complete setAutostart calls are kept, and they must come in this order, one
                // for each toggle.
                Assert.Equal(new[] { "setAutostart(true);", "setAutostart(false);" }, Wedge.Scripts(window).Where(s => s.EndsWith(");") && s.StartsWith("setAutostart")));

                // A Run value pointing at another path still counts as enabled, and the check
                // leaves the current executable's path in its place.
                Registry.CurrentUser.OpenSubKey(runKey, true).SetValue(product, "/elsewhere/SmartKeyboardWedge.exe");
                Assert.True(ConfigWindow.IsAutostartEnabled());
                Assert.Equal(Application.ExecutablePath, RunValue());
            });
        }
    }
}
