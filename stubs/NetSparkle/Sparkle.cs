// Stand-in for the NetSparkle updater, which NuGet does not serve. It has only the members that
// the program uses: on the first idle moment it downloads the appcast in the background and raises
// UpdateDetected on the UI thread when the newest item's version is newer than the running program.
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace NetSparkle
{
    public class UpdateDetectedEventArgs : EventArgs
    {
    }

    public class Sparkle
    {
        private static readonly XNamespace sparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        private readonly string appcastUrl;

        public Sparkle(string appcastUrl, Icon applicationIcon)
        {
            this.appcastUrl = appcastUrl;
        }

        public bool HideReleaseNotes { get; set; }
        public bool HideSkipButton { get; set; }

        public event EventHandler<UpdateDetectedEventArgs> UpdateDetected;

        public void CheckOnFirstApplicationIdle()
        {
            Application.Idle += CheckOnIdle;
        }

        private void CheckOnIdle(object sender, EventArgs e)
        {
            Application.Idle -= CheckOnIdle;
            SynchronizationContext uiContext = SynchronizationContext.Current;
            Task.Run(() =>
            {
                if (LatestVersion() > Assembly.GetEntryAssembly().GetName().Version)
                {
                    uiContext.Post(_ => UpdateDetected?.Invoke(this, new UpdateDetectedEventArgs()), null);
                }
            });
        }

        // The highest version among the appcast's items; none when the download fails.
        private Version LatestVersion()
        {
            try
            {
                using (var client = new WebClient())
                {
                    return XDocument.Parse(client.DownloadString(appcastUrl)).Descendants("item").Descendants("enclosure")
                        .Attributes(sparkleNamespace + "version").Select(a => new Version(a.Value)).Max();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
