/*
 * Types through the config window into a text box on a form of the test's own, which runs on a
 * second UI thread and holds the focus. Messages are posted as the page would post them, and the
 * box is polled until the expected text appears. The scripts sent back to the page show which scan
 * was acknowledged or refused. Typing sets up and tears down each run, Post builds a message, and
 * Typed waits for the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SmartKeyboardWedge.Tests
{
    /// <summary>
    /// Scans and keys from the page, typed into a form of the test's own that has the focus.
    /// </summary>
    public class TypingTests
    {
        private const string separator = "#CYVAVEL_SEPARATOR#";

        // The body gets the config window and a focused text box on a UI thread of its own, like
        // another application's.
        private static void Typing(Action<ConfigWindow, TextBox> body)
        {
            ConfigWindow window = null;
            Wedge.OnUiThread(() => window = Wedge.Start());
            var box = new TextBox { Multiline = true, Dock = DockStyle.Fill };
            var target = new Form();
            // The target form gets its own thread and message loop, so its handle, focus and input
            // are handled apart from the shared UI thread that runs the body.
            var thread = new Thread(() =>
            {
                target.Controls.Add(box);
                // Activation and focus wait for Shown, when the form's handle exists on this
                // thread.
                target.Shown += (s, e) => { target.Activate(); box.Focus(); };
                Application.Run(target);
            });
            thread.Start();
            Wedge.OnUiThread(() =>
            {
                // The first wait ends once the box has focus, or after 5 seconds; the second
                // always lasts its full 300 ms before any typing starts.
                Wedge.Pump(() => box.Focused);
                Wedge.Pump(() => false, 300);
                body(window, box);
                window.Hide();
            });
            // Close must run on the target's own thread, which Invoke reaches; Join then waits
            // until Application.Run returns after the form closes.
            target.Invoke((Action)target.Close);
            thread.Join();
        }

        private static void Post(ConfigWindow window, params string[] parts)
        {
            // For example, the parts data, uuid-1, keys and Ab12 become one message, with the
            // separator between each pair.
            Wedge.WebView(window).PostWebMessage(string.Join(separator, parts));
        }

        private static string Typed(TextBox box, string expected)
        {
            // Line ends are compared as \n, because a multiline TextBox holds a typed Enter as
            // \r\n.
            Wedge.Pump(() => box.Text.Replace("\r\n", "\n") == expected);
            // Returning the text rather than a bool lets a timed-out wait fail the assertion with
            // what was typed so far.
            return box.Text.Replace("\r\n", "\n");
        }

        [Fact]
        public void ScanIsTypedThenAcknowledged()
        {
            Typing((window, box) =>
            {
                Post(window, "data", "uuid-1", "keys", "Ab12\nc");
                Assert.Equal("Ab12\nc", Typed(box, "Ab12\nc"));
                Assert.Equal("sendSuccessFeedback(\"uuid-1\");", Wedge.Scripts(window).Last());

                // An empty key string is still acknowledged.
                Post(window, "data", "uuid-2", "keys", "");
                Assert.Equal("sendSuccessFeedback(\"uuid-2\");", Wedge.Scripts(window).Last());

                int scripts = Wedge.Scripts(window).Length;
                // Without a uuid the keys are still typed, but no script is sent back, so the
                // script count stays the same.
                Post(window, "data", "keys", "x9");
                Assert.Equal("Ab12\ncx9", Typed(box, "Ab12\ncx9"));
                Assert.Equal(scripts, Wedge.Scripts(window).Length);
            });
        }

        [Fact]
        public void QuickInsertPastesSpecialCharactersUnchanged()
        {
            Typing((window, box) =>
            {
                // Each of + % ^ ( ) { } has a meaning in SendKeys syntax; here they must arrive as
                // plain characters.
                Post(window, "data", "uuid-3", "quickInsert", "a+b%c^(d){e}");
                Assert.Equal("a+b%c^(d){e}", Typed(box, "a+b%c^(d){e}"));
            });
        }

        [Fact]
        public void DelayHoldsBackOnlyWhatFollows()
        {
            Typing((window, box) =>
            {
                var clock = Stopwatch.StartNew();
                var changes = new List<Tuple<string, long>>();
                box.TextChanged += (s, e) => changes.Add(Tuple.Create(box.Text, clock.ElapsedMilliseconds));
                Post(window, "data", "uuid-4", "keys", "ab{DELAY 1500}cd");
                Assert.Equal("abcd", Typed(box, "abcd"));
                // Single requires exactly one change to ab and exactly one to abcd; for ab at 200
                // ms and abcd at 1720 ms, held is 1520 ms, which is inside the range.
                long held = changes.Single(c => c.Item1 == "abcd").Item2 - changes.Single(c => c.Item1 == "ab").Item2;
                Assert.InRange(held, 1450, 3000);
                Assert.Contains("sendSuccessFeedback(\"uuid-4\");", Wedge.Scripts(window));
            });
        }

        [Fact]
        public void SimulateKeysAreSendKeysSyntax()
        {
            Typing((window, box) =>
            {
                Post(window, "simulateKeys", "ab{ENTER}c");
                // In the multiline box {ENTER} becomes a line break, which Typed reads back as \n.
                Assert.Equal("ab\nc", Typed(box, "ab\nc"));
                // A mistyped key name is dropped, and what comes after it is still typed.
                Post(window, "simulateKeys", "{ENTR}");
                Post(window, "simulateKeys", "d");
                Assert.Equal("ab\ncd", Typed(box, "ab\ncd"));
            });
        }

        [Fact]
        public void NothingIsTypedWhileTheConfigWindowIsVisible()
        {
            Typing((window, box) =>
            {
                window.Show();
                Post(window, "data", "uuid-5", "keys", "abc");
                Post(window, "simulateKeys", "xyz");
                // Pump with a condition that never holds simply runs the message loop for the full
                // 500 ms, time in which any typing would have shown up.
                Wedge.Pump(() => false, 500);
                Assert.Equal("", box.Text);
                var scripts = Wedge.Scripts(window);
                Assert.Contains("showFocusNotification(\"abc\");", scripts);
                // The error feedback is the last script, so the simulateKeys message posted after
                // it added no script of its own.
                Assert.StartsWith("sendErrorFeedback(\"uuid-5\", ", scripts.Last());
            });
        }
    }
}
