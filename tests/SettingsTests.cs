/*
 * Checks how the page's settings travel: saved through web messages and not kept as plain text,
 * offered again at the next start, taken over from an older JSON file, and first filled with the
 * machine name. xUnit builds a new instance for each test, so the constructor clears the settings
 * folder before every one. Each test posts messages as the page would and reads the scripts the
 * config window sent to its web view.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SmartKeyboardWedge.Tests
{
    public class SettingsTests
    {
        private const string separator = "#CYVAVEL_SEPARATOR#";

        public SettingsTests()
        {
            if (Directory.Exists(Wedge.SettingsDir)) Directory.Delete(Wedge.SettingsDir, true);
        }

        // The text between initSettings(" and the closing quote, read as the JavaScript literal it is.
        private static string InitSettingsArgument(ConfigWindow window)
        {
            Wedge.Pump(() => Wedge.Scripts(window).Any(s => s.StartsWith("initSettings(")));
            string script = Wedge.Scripts(window).First(s => s.StartsWith("initSettings("));
            // The argument starts at index 13, the opening quote, and runs through the closing
            // quote: for initSettings("x"); the last "); is at 15, so Substring(13, 3) is "x" with
            // its quotes, which deserializes to x.
            return JsonConvert.DeserializeObject<string>(script.Substring(13, script.LastIndexOf("\");") - 12));
        }

        [Fact]
        public void SavedSettingsComeBackToTheNextStartEncrypted()
        {
            Wedge.OnUiThread(() =>
            {
                var window = Wedge.Start();
                // The page sends each escape of a value's JSON text as \\uXXXX.
                Wedge.WebView(window).PostWebMessage("saveSetting" + separator + "computerName" + separator + "\"Front desk\"");
                Wedge.WebView(window).PostWebMessage("saveSetting" + separator + "simulateKeys" + separator + "\"{ENTER}\\\\u0022\\\\u005c\\\\u000a\"");
                Wedge.WebView(window).PostWebMessage("saveSetting" + separator + "quickInsert" + separator + "true");
                window.Hide();

                // A second start reads the file the first one wrote, so each value must survive
                // the round trip through storage.
                var json = JObject.Parse(InitSettingsArgument(Wedge.Start()));
                Assert.Equal("Front desk", (string)json["computerName"]);
                // The quote, backslash and newline come back as characters, not as escape text, so
                // the saved JSON text must hold each escape only once.
                Assert.Equal("{ENTER}\"\\\n", (string)json["simulateKeys"]);
                Assert.True((bool)json["quickInsert"]);
                // The file is read as text only to show that neither value appears in it in plain
                // form.
                string stored = File.ReadAllText(Path.Combine(Wedge.SettingsDir, "settings.bin"));
                Assert.DoesNotContain("Front desk", stored);
                Assert.DoesNotContain("ENTER", stored);
            });
        }

        [Fact]
        public void LegacySettingsAreHandedOverOnceAndDeleted()
        {
            Directory.CreateDirectory(Wedge.SettingsDir);
            string legacy = Path.Combine(Wedge.SettingsDir, "settings.json");
            File.WriteAllText(legacy, "{\"computerName\":\"Old PC\"}");
            Wedge.OnUiThread(() =>
            {
                var window = Wedge.Start();
                Assert.Equal("{\"computerName\":\"Old PC\"}", InitSettingsArgument(window));
                Assert.Contains("saveSettings();", Wedge.Scripts(window));
                Assert.False(File.Exists(legacy));
            });
        }

        [Fact]
        public void ExternalLinkKeepsThePageInTheWebView()
        {
            Wedge.OnUiThread(() =>
            {
                var window = Wedge.Start();
                // Under Mono the link cannot be handed to a browser, and Process.Start throws.
                Record.Exception(() => Wedge.WebView(window).Navigate("https://vendor.example/"));
                Assert.DoesNotContain(Wedge.Scripts(window), s => s.StartsWith("location.href"));
            });
        }

        [Fact]
        public void FirstStartGetsTheMachineName()
        {
            Wedge.OnUiThread(() =>
            {
                var window = Wedge.Start();
                Wedge.Pump(() => Wedge.Scripts(window).Any(s => s.StartsWith("initSettings(")));
                // With no settings stored, the first argument is an empty string and the second is
                // the machine name.
                Assert.Contains("initSettings(\"\", \"" + Environment.MachineName + "\");", Wedge.Scripts(window));
            });
        }
    }
}
