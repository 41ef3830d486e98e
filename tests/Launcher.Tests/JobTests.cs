/*
 * End-to-end tests of the Windows Forms launcher. Each test starts it through Launch, which runs
 * Program.Main on an STA thread and waits until tab 1's game window is embedded. Tests act on the
 * main form with Click, read private fields such as tabs and current by reflection, answer dialogs
 * ahead of time with When and Answer, and poll with Until. Some tests call Launch.Wipe first to
 * empty the data folder; the others run against whatever the data folder already holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    static List<int> Nos(List<Tab> tabs) { return tabs.ConvertAll(t => t.No); }

    static string Log() { return File.ReadAllText(Path.Combine(Launch.Dir, "log.txt")); }

    /// <summary>
    /// Searches the control tree depth-first and returns the first control of type T, or null when
    /// there is none.
    /// </summary>
    static T Control<T>(Control parent) where T : Control
    {
        foreach (Control c in parent.Controls)
        {
            if (c is T) return (T)c;
            T inner = Control<T>(c);
            if (inner != null) return inner;
        }
        return null;
    }

    [Fact]
    public void FirstStartUnpacksAndEmbedsTab1_LaterStartsSkipUnpackingAndCleanOldRuntimes()
    {
        Launch.Wipe();
        // After Wipe nothing is unpacked, so the first Launch must unpack before it embeds tab 1.
        Assert.False(Install.Ready());
        using (var app = new Launch())
        {
            Assert.True(Install.Ready());
            Tab t = app.Tabs[0];
            Assert.Equal(1, t.No);
            // The game window sits in the tab, moved up by its 22-px menu strip.
            Point host = app.On(() => t.Host.PointToScreen(Point.Empty));
            Win32.RECT r;
            Assert.True(Win32.GetWindowRect(t.Hwnd, out r));
            // The expected screen rectangle has its left edge at the host's X, its top 22 px above
            // the host, and a size of 1277 by 706; the form's client area is 1277 by 718.
            Assert.Equal(new[] { host.X, host.Y - 22, 1277, 706 }, new[] { r.L, r.T, r.R - r.L, r.B - r.T });
            Assert.Equal(new Size(1277, 718), app.On(() => app.Form.ClientSize));
        }
        Assert.Contains("bung gói xong", Log());
        Assert.Contains("mở tab 1 trực tiếp", Log());
        Assert.Contains("nhúng tab 1 pid", Log());
        Assert.Contains("thoát, đã đóng 1 tab", Log());

        // This is a leftover runtime folder with a different suffix; the next start must delete it
        // and keep the current RuntimeDir.
        string old = Path.Combine(Launch.Dir, "runtime_0123456789abcdef");
        Directory.CreateDirectory(old);
        using (new Launch())
        {
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(Install.RuntimeDir));
        }
        // Splitting on the phrase gives one more piece than there are occurrences. A single
        // occurrence after two launches means the second start did not unpack again.
        Assert.Equal(1, Log().Split(new[] { "bung gói xong" }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void PlusAddsATab_PlusPlusOpensTheFirstAtOnceAndTheRestEvery3s()
    {
        using (var app = new Launch())
        {
            app.Click("AddTab");
            Launch.Until(() => app.Embedded(2));
            // The handler is registered before AddMany is clicked, so its polling thread is
            // already waiting when the modal dialog opens; it enters 2 and confirms.
            Launch.When(f => f.Text == "Thêm nhiều tab", f =>
            {
                Control<NumericUpDown>(f).Value = 2;
                f.DialogResult = DialogResult.OK;
            });
            app.Click("AddMany");
            // Tab 3 opens at once, and tab 4 must follow about three seconds later, checked within
            // a 2 to 5 s window.
            Launch.Until(() => app.Tabs.Count == 3);
            var sw = Stopwatch.StartNew();
            Launch.Until(() => app.Tabs.Count == 4);
            Assert.InRange(sw.ElapsedMilliseconds, 2000, 5000);
            Launch.Until(() => app.Embedded(4));
            Assert.Equal(new[] { 1, 2, 3, 4 }, Nos(app.Tabs));
            // The newest tab becomes the current one.
            Assert.Same(app.Tabs[3], app.Field("current"));
        }
    }

    [Fact]
    public void MinusClosesTheCurrentTab_AGameThatExitsTakesItsTab_PlusReusesTheSmallestNumber()
    {
        using (var app = new Launch())
        {
            app.Click("AddTab");
            app.Click("AddTab");
            Launch.Until(() => app.Embedded(3));
            Tab two = app.Tabs[1];
            // Clicking tab 2's button makes it current, so CloseCurrent targets it.
            app.On(() => { two.Btn.PerformClick(); return 0; });
            // The answer is queued before the click, so the confirmation box is answered Yes as
            // soon as it appears.
            Launch.Answer(DialogResult.Yes);
            app.Click("CloseCurrent");
            Launch.Until(() => app.Tabs.Count == 2);
            Assert.Equal(new[] { 1, 3 }, Nos(app.Tabs));
            Assert.Same(app.Tabs[1], app.Field("current"));
            // Closing the tab also ends its game process.
            Assert.True(two.Proc.WaitForExit(6000));

            // Killing tab 3's process from outside makes the launcher drop that tab itself and
            // fall back to tab 1.
            app.Tabs[1].Proc.Kill();
            Launch.Until(() => app.Tabs.Count == 1);
            Assert.Same(app.Tabs[0], app.Field("current"));
            Assert.Contains("gỡ tab 3: java tự thoát", Log());

            app.Click("AddTab");
            Launch.Until(() => app.Embedded(2));
            // Numbers 2 and 3 are free, and the new tab takes 2, the smaller of them.
            Assert.Equal(new[] { 1, 2 }, Nos(app.Tabs));
        }
    }

    [Fact]
    public void ProxyRefusesABadLine_RestartsTheTabWithTheProxy_AndKeepsTheChoice()
    {
        Launch.Wipe();
        using (var app = new Launch())
        {
            app.Click("OpenProxy");
            Launch.Until(() => Launch.Find(f => f is ProxyForm && f.Visible) != null);
            var pf = (ProxyForm)Launch.Find(f => f is ProxyForm);
            // The answer thread is started before the bad line is submitted, so the error box that
            // follows is dismissed; Join waits until it has been.
            Thread message = Launch.Answer(DialogResult.OK);
            pf.Invoke((Action)(() =>
            {
                // The second line's port is out of range, so the whole input is refused.
                Control<TextBox>(pf).Text = "127.0.0.1:1080\r\nhost:99999";
                ((Button)pf.AcceptButton).PerformClick();
            }));
            message.Join();
            // The proxy form stays open with no dialog result, and nothing is saved.
            Assert.True((bool)pf.Invoke((Func<bool>)(() => pf.Visible && pf.DialogResult == DialogResult.None)));
            Assert.False(File.Exists(Path.Combine(Launch.Dir, "proxies.txt")));

            Tab before = app.Tabs[0];
            pf.Invoke((Action)(() =>
            {
                Control<TextBox>(pf).Text = "127.0.0.1:1080";
                Control<ComboBox>(pf).SelectedItem = "127.0.0.1:1080";
                ((Button)pf.AcceptButton).PerformClick();
            }));
            // Accepting a valid proxy for tab 1 replaces its Tab with a new object, so the check
            // waits for a different Tab that is embedded.
            Launch.Until(() => app.Embedded(1) && app.Tabs[0] != before);
            // The restarted game receives the proxy as JVM system properties, with the host
            // quoted.
            Assert.Contains("-Dmer.proxy.enabled=true \"-Dmer.proxy.host=127.0.0.1\" -Dmer.proxy.port=1080 -Dmer.proxy.type=socks5", app.Tabs[0].Proc.StartInfo.Arguments);
        }
        // A new launch after Dispose still starts tab 1 with the proxy, which shows that the
        // choice was saved.
        using (var app = new Launch())
            Assert.Contains("-Dmer.proxy.port=1080", app.Tabs[0].Proc.StartInfo.Arguments);
    }

    [Fact]
    public void HideGoesToTheBubble_AndAClickOnItBringsTheWindowBack()
    {
        using (var app = new Launch())
        {
            var bubble = (Bubble)app.Field("bubble");
            app.Click("HideToBubble");
            Launch.Until(() => app.On(() => !app.Form.Visible && bubble.Visible));
            // OnClick is protected, so it is called by reflection on the bubble's first child
            // control, on the UI thread.
            app.On(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(bubble.Controls[0], new object[] { EventArgs.Empty }));
            Launch.Until(() => app.On(() => app.Form.Visible && !bubble.Visible));
        }
    }

    [Fact]
    public void ClosingAsks_ThenEndsEveryGame_SavesThePosition_AndClosesTheBubble()
    {
        Launch.Wipe();
        using (var app = new Launch())
        {
            app.Click("AddTab");
            Launch.Until(() => app.Embedded(2));
            List<Tab> tabs = app.Tabs;
            var bubble = (Bubble)app.Field("bubble");
            app.On(() => app.Form.Location = new Point(30, 40));

            // Close is posted with BeginInvoke because it blocks on the confirmation box; Join
            // waits until No has been given.
            Thread no = Launch.Answer(DialogResult.No);
            app.Form.BeginInvoke((Action)app.Form.Close);
            no.Join();
            // Answering No cancels the close and keeps both tabs.
            Assert.Equal(2, app.Tabs.Count);

            Launch.Answer(DialogResult.Yes);
            app.Form.BeginInvoke((Action)app.Form.Close);
            Launch.Until(() => app.Ended);
            // Once the launcher thread has ended, every game process has exited and the bubble has
            // been disposed.
            Assert.True(tabs.TrueForAll(t => t.Proc.HasExited));
            Assert.True(bubble.IsDisposed);
        }
        // The position set before closing is written to settings.txt as winX and winY.
        string[] settings = File.ReadAllLines(Path.Combine(Launch.Dir, "settings.txt"));
        Assert.Contains("winX=30", settings);
        Assert.Contains("winY=40", settings);
    }
}
