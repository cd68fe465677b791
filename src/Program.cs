/*
 * Starts the tray application as a single instance. A named mutex blocks a second launch with a
 * message. The first launch sets up visual styles and may show a one-time Windows release warning.
 * It then runs a TrayIconApplicationContext until exit, after which the mutex is released.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using SmartKeyboardWedge.Properties;
using System.Threading;
using Microsoft.Win32;

namespace SmartKeyboardWedge
{
    static class Program
    {
        private static ApplicationContext appContext;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The mutex name is the assembly full name, so copies of the same build share it.
            // Passing false for initial ownership means ownership is taken only by the WaitOne
            // below.
            using (Mutex mtx = new Mutex(false, Assembly.GetExecutingAssembly().FullName))
            {
                // An AbandonedMutexException still hands ownership to this thread, so it is
                // swallowed and startup continues.
                try
                {
                    // A zero timeout just polls. False means another instance holds the mutex, so
                    // this one reports that and returns before the try/finally that releases it.
                    if (!mtx.WaitOne(0, false))
                    {
                        MessageBox.Show("'Smart Keyboard Wedge' is already running. \nSee the 'Scan-IT to Office' icon in the notifcation area of your taskbar.");
                        return;
                    }
                }
                catch (AbandonedMutexException)
                {
                } 

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // ReleaseId falls back to an empty string when the value is absent, which
                    // never equals the release checked below.
                    string currVersion = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "").ToString();
                    // The warning appears on that release only while the successfullyStarted
                    // setting is still false.
                    if (currVersion == "1803" && !Properties.Settings.Default.successfullyStarted)
                    {
                        MessageBox.Show("Please note: \nSome users with Windows 10 Version 1803 are experiencing an issue that prevents 'Smart Keyboard Wedge' from being started. \n\nIf 'Smart Keyboard Wedge' can not be started please install the latest Windows Updates.", "Install Windows Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    appContext = new TrayIconApplicationContext();
                    // Run blocks until the context exits the thread, which ApplicationContext does
                    // when its MainForm closes.
                    Application.Run(appContext);
                }
                finally
                {
                    // Releasing in finally lets a later launch acquire the mutex even if the
                    // message loop threw.
                    mtx.ReleaseMutex();
                }
            }
        }
    }
}
