/*
 * Runs several copies of a Java game emulator inside one fixed-size window, one per numbered tab.
 * Adding a tab takes the lowest free number and builds a button and a host panel. It then launches
 * javaw with a per-tab home folder and optional proxy settings, and a background thread polls for
 * the game's top window and marshals back to the UI thread to reparent it into the panel. A tab is
 * removed when the user closes it, when its Java process exits on its own, or when a proxy change
 * restarts it. Closing the form posts WM_CLOSE to every embedded game window and kills any process
 * still running after a shared five-second budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// Cửa sổ chính rộng 1277x718; bên phải là các nút:
// − đóng tab đang chọn
// + thêm 1 tab
// ++ thêm nhiều tab, mỗi tab cách nhau 3 giây
// Proxy danh sách proxy và gán proxy từng tab
// Ẩn thu về bong bóng

internal class MainForm : Form
{
    static readonly Color BarColor = Color.FromArgb(30, 37, 51);
    static readonly Color TabOn = Color.FromArgb(31, 111, 235);
    static readonly Color TabOff = Color.FromArgb(52, 61, 79);
    /// <summary>
    /// The game area below the bar gets 718 − 34 = 684 pixels, the same height passed to the
    /// emulator as its device size.
    /// </summary>
    const int BarH = 34;
    const int TabW = 40;
    const int BtnW = 46;
    const int MicroMenuH = 22; // thanh menu giả lập rút bên java
    const int AddManyIntervalMs = 3000;
    const uint EmbedSwpFlags = 0x0064; // SWP_NOZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW

    /// <summary>
    /// Kept sorted by ascending tab number, and the strip's button order mirrors this list index
    /// for index.
    /// </summary>
    readonly List<Tab> tabs = new List<Tab>();
    readonly Panel bar = new Panel();
    /// <summary>
    /// Fixed-width viewport that clips the auto-sized strip; scrolling moves strip.Left between
    /// zero and a negative limit.
    /// </summary>
    readonly Panel stripHost = new Panel();
    readonly FlowLayoutPanel strip = new FlowLayoutPanel();
    readonly Panel gameArea = new Panel();
    readonly Bubble bubble;
    readonly Font uiFont = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly System.Windows.Forms.Timer addTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Tabs still to open from the ++ dialog; each timer tick takes one.
    /// </summary>
    int pendingAdd;
    /// <summary>
    /// Null when no tab exists or right after the selected tab was removed.
    /// </summary>
    Tab current;
    /// <summary>
    /// Set once shutdown starts, so process-exit callbacks stop removing tabs while the form tears
    /// down.
    /// </summary>
    bool closingAll;

    public MainForm(Icon icon)
    {
        Text = "HuyenThoai";
        Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.Black;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(1277, 718);

        bar.SetBounds(0, 0, 1277, BarH);
        bar.BackColor = BarColor;
        Controls.Add(bar);

        var controls = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = BarColor,
            AutoSize = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        controls.Controls.Add(BarButton("−", BtnW, "Đóng tab đang chọn", delegate { CloseCurrent(); }));
        controls.Controls.Add(BarButton("+", BtnW, "Thêm 1 tab", delegate { AddTab(); }));
        controls.Controls.Add(BarButton("++", BtnW, "Thêm nhiều tab", delegate { AddMany(); }));
        controls.Controls.Add(BarButton("Proxy", 66, "Danh sách proxy và gán proxy cho từng tab", delegate { OpenProxy(); }));
        controls.Controls.Add(BarButton("Ẩn", 52, "Thu về bong bóng, bấm bong bóng để hiện lại", delegate { HideToBubble(); }));
        bar.Controls.Add(controls);
        // Layout is forced so PreferredSize reflects the five buttons before the panel is pinned
        // to the right edge of the bar.
        controls.PerformLayout();
        int cw = controls.PreferredSize.Width;
        controls.SetBounds(1277 - cw, 0, cw, BarH);

        // The tab viewport takes the remaining width, minus a 4-pixel gap before the buttons.
        stripHost.SetBounds(0, 0, 1277 - cw - 4, BarH);
        stripHost.BackColor = BarColor;
        stripHost.AutoScroll = false;
        strip.FlowDirection = FlowDirection.LeftToRight;
        strip.WrapContents = false;
        strip.AutoSize = true;
        strip.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        strip.Margin = Padding.Empty;
        strip.Padding = Padding.Empty;
        strip.BackColor = BarColor;
        stripHost.Controls.Add(strip);
        // A positive delta (wheel up) calls ScrollStrip(-80), which moves the strip right by 80
        // and reveals lower-numbered tabs.
        stripHost.MouseWheel += delegate(object s, MouseEventArgs e) { ScrollStrip(e.Delta > 0 ? -80 : 80); };
        bar.Controls.Add(stripHost);

        gameArea.SetBounds(0, BarH, 1277, 684);
        gameArea.BackColor = Color.Black;
        Controls.Add(gameArea);

        bubble = new Bubble(icon == null ? null : icon.ToBitmap());
        bubble.Clicked += delegate { RestoreFromBubble(); };

        addTimer.Interval = AddManyIntervalMs;
        addTimer.Tick += delegate
        {
            // This guard covers a tick that arrives after the count has already reached zero.
            if (pendingAdd <= 0) { addTimer.Stop(); return; }
            pendingAdd--;
            AddTab();
            if (pendingAdd <= 0) addTimer.Stop();
        };

        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // With no saved position, the window is centred in the primary screen's working area.
        int x = Settings.Int("winX", wa.Left + (wa.Width - Width) / 2);
        int y = Settings.Int("winY", wa.Top + (wa.Height - Height) / 2);
        Location = ClampWindow(new Point(x, y));
        // The first tab opens only once the form is shown, so the form's handle exists before the
        // launch threads call BeginInvoke on it.
        Shown += delegate { AddTab(); };
        FormClosing += OnClosingAll;
        Move += delegate
        {
            // Positions reported while minimized or hidden are not stored.
            if (WindowState == FormWindowState.Normal && Visible)
            {
                Settings.Set("winX", Location.X);
                Settings.Set("winY", Location.Y);
            }
        };
    }

    /// <summary>
    /// Picks the monitor under a point just inside the top-left corner, then clamps so the whole
    /// window fits its working area. For example, a form 1300 wide at x 1000 on a 1920-wide area
    /// moves to x 620.
    /// </summary>
    Point ClampWindow(Point p)
    {
        Rectangle wa = Screen.FromPoint(new Point(p.X + TabW, p.Y + 20)).WorkingArea;
        return new Point(
            Math.Max(wa.Left, Math.Min(p.X, wa.Right - Width)),
            Math.Max(wa.Top, Math.Min(p.Y, wa.Bottom - Height)));
    }

    Button BarButton(string text, int w, string tip, EventHandler click)
    {
        var b = new Button
        {
            Text = text,
            Width = w,
            Height = BarH,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = BarColor,
            Font = uiFont,
            Margin = Padding.Empty,
            TabStop = false,
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = TabOff;
        b.Click += click;
        // Each button gets its own ToolTip instance.
        new ToolTip().SetToolTip(b, tip);
        return b;
    }

    void ScrollStrip(int dx)
    {
        SetStripLeft(strip.Left - dx);
    }

    /// <summary>
    /// Clamps left into [min, 0], where min is negative only when the strip is wider than the
    /// viewport. For example, with a host 900 wide and a strip 1200 wide, min is -300, so -500
    /// becomes -300 and 50 becomes 0. The layout pass first makes strip.Width match the current
    /// buttons.
    /// </summary>
    void SetStripLeft(int left)
    {
        strip.PerformLayout();
        int min = Math.Min(0, stripHost.Width - strip.Width);
        strip.Left = Math.Max(min, Math.Min(0, left));
    }

    /// <summary>
    /// Aims to put the button's centre at the viewport's centre, then lets SetStripLeft clamp. For
    /// example, with a host 900 wide and a button at left 600 and width 40, the target is 450 − 620
    /// = −170.
    /// </summary>
    void CenterTab(Tab t)
    {
        if (t.Btn == null) return;
        strip.PerformLayout();
        SetStripLeft(stripHost.Width / 2 - (t.Btn.Left + t.Btn.Width / 2));
    }

    /// <summary>
    /// Returns the smallest positive number no tab uses; with tabs 1, 2 and 4 it returns 3, so
    /// numbers freed by closed tabs are reused.
    /// </summary>
    int FreeNo()
    {
        for (int n = 1; ; n++)
        {
            bool used = false;
            foreach (Tab t in tabs) if (t.No == n) { used = true; break; }
            if (!used) return n;
        }
    }

    void AddTab()
    {
        AddTab(FreeNo());
    }

    void AddTab(int no)
    {
        // Every host is docked to fill the game area, so hosts stack and the one brought to front
        // is visible.
        var t = new Tab { No = no, Host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black } };
        // The label stays until Embed clears the host, or SetWaitText replaces its text with an
        // error.
        var waitLabel = new Label
        {
            Text = "Đang mở tab " + no + "...",
            ForeColor = Color.Gray,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = uiFont,
        };
        t.Host.Controls.Add(waitLabel);
        gameArea.Controls.Add(t.Host);

        t.Btn = new Button
        {
            Text = no.ToString(),
            Width = TabW,
            Height = BarH,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = TabOff,
            Font = uiFont,
            Margin = new Padding(0, 0, 2, 0),
            TabStop = false,
        };
        t.Btn.FlatAppearance.BorderSize = 0;
        t.Btn.Click += delegate { Select(t); };
        // The buttons also forward the wheel, so scrolling works while the pointer is over a tab.
        t.Btn.MouseWheel += delegate(object s, MouseEventArgs e) { ScrollStrip(e.Delta > 0 ? -80 : 80); };
        // giữ số nhỏ luôn ở đầu
        int at = 0;
        while (at < tabs.Count && tabs[at].No < no) at++;
        // Adding tab 4 to tabs 1, 3 and 5 gives at = 2; SetChildIndex then puts the button at the
        // same position in the strip.
        tabs.Insert(at, t);
        strip.Controls.Add(t.Btn);
        strip.Controls.SetChildIndex(t.Btn, at);
        // The tab is selected before launch, so it is already current when Embed runs and gives it
        // focus.
        Select(t);
        StartJava(t);
    }

    void StartJava(Tab t)
    {
        // The home folder is keyed by tab number, so a tab reopened with the same number reuses
        // the same data folder.
        string home = Path.Combine(Install.DataDir, "tab_" + t.No);
        Directory.CreateDirectory(home);
        MicroConfig.PlaceOffscreen(home);
        MicroConfig.BlockProxyStatusLog(home);

        var sb = new System.Text.StringBuilder();
        sb.Append("-Xmx256m -XX:+UseSerialGC ");
        sb.Append(Q("-Duser.home=" + home)).Append(' ');
        sb.Append("-Dmer.slot=").Append(t.No).Append(' ');
        sb.Append("-Dsun.java2d.uiScale=1 ");
        sb.Append("-Dnst.graphics.scale=2 ");
        sb.Append("-Dpb.log.buff=false ");
        sb.Append(Q("-Dnst.exe=" + Path.Combine(Install.RuntimeDir, "no_log", "no_log", "x.exe"))).Append(' ');
        // The proxy is looked up by tab number; credentials are passed only when a user name is
        // set.
        ProxyItem px = ProxyStore.ForTab(t.No);
        if (px != null)
        {
            sb.Append("-Dmer.proxy.enabled=true ");
            sb.Append(Q("-Dmer.proxy.host=" + px.Host)).Append(' ');
            sb.Append("-Dmer.proxy.port=").Append(px.Port).Append(' ');
            sb.Append("-Dmer.proxy.type=").Append(px.Http ? "http" : "socks5").Append(' ');
            if (px.User.Length > 0)
            {
                sb.Append(Q("-Dmer.proxy.user=" + px.User)).Append(' ');
                sb.Append(Q("-Dmer.proxy.pass=" + px.Pass)).Append(' ');
            }
        }
        sb.Append("-jar ").Append(Q(Install.MicroJar));
        // The emulator device size matches the 1277x684 game area.
        sb.Append(" --resizableDevice ").Append(1277).Append(' ').Append(684);
        sb.Append(" --appclasspath ").Append(Q(Install.GameJar)).Append(" GameMidlet");

        Log.Write("mở tab " + t.No + (px == null ? " trực tiếp" : " proxy " + px.Label));
        try
        {
            t.Proc = Process.Start(new ProcessStartInfo(Install.Javaw, sb.ToString())
            {
                WorkingDirectory = Install.RuntimeDir,
                UseShellExecute = false,
            });
            Win32.KillWithHost(t.Proc.Handle);
            t.Proc.EnableRaisingEvents = true;
            // Exited is raised off the UI thread, so the handler marshals through BeginInvoke; the
            // catch covers a form whose handle is already gone.
            t.Proc.Exited += delegate
            {
                try { BeginInvoke((Action)(() => OnJavaExited(t))); }
                catch (InvalidOperationException) { }
            };
        }
        catch (Exception e)
        {
            Log.Write("không mở được java tab " + t.No + ": " + e.Message);
            SetWaitText(t, "Không mở được tab " + t.No + ": " + e.Message);
            return;
        }

        // Đợi cửa sổ game rồi nhúng, tối đa 40 giây
        Process proc = t.Proc;
        new Thread(delegate()
        {
            IntPtr found = IntPtr.Zero;
            // At most 160 polls of 250 ms, about 40 seconds. The loop ends early when the window
            // appears, the process exits or the tab is closing. Embed is posted either way, and a
            // zero handle means not found.
            for (int i = 0; i < 160 && found == IntPtr.Zero && !proc.HasExited && !t.Closing; i++)
            {
                Thread.Sleep(250);
                found = Win32.FindTopWindow((uint)proc.Id);
            }
            try { BeginInvoke((Action)(() => Embed(t, found))); }
            catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    void Embed(Tab t, IntPtr h)
    {
        // The tab may have been closed while the watcher thread was still polling.
        if (t.Closing) return;
        if (h == IntPtr.Zero)
        {
            Log.Write("tab " + t.No + " không thấy cửa sổ game sau 40 giây");
            SetWaitText(t, "Tab " + t.No + " không mở được cửa sổ game");
            return;
        }
        Win32.RECT cr;
        Win32.GetClientRect(h, out cr);
        Win32.RECT wr;
        Win32.GetWindowRect(h, out wr);
        // Client size is read before reparenting, and is reused as the embedded size.
        int cw = cr.R - cr.L, ch = cr.B - cr.T;
        // Removes the waiting label before the game window is placed in the host.
        t.Host.Controls.Clear();
        Win32.MakeChild(h, t.Host.Handle);
        // Giấu thanh menu giả lập: dời cửa sổ lên trên đúng bằng chiều cao menu
        Win32.SetWindowPos(h, IntPtr.Zero, 0, -MicroMenuH, cw, ch, EmbedSwpFlags);
        // Hwnd is set only after embedding; Select and RestoreFromBubble use it to focus the game.
        t.Hwnd = h;
        Log.Write("nhúng tab " + t.No + " pid " + t.Proc.Id + " client " + cw + "x" + ch + ", trước khi nhúng nằm ở " + wr.L + "," + wr.T);
        // Focus goes to the game only if its tab is still the selected one.
        if (current == t) Win32.SetFocus(h);
    }

    void SetWaitText(Tab t, string s)
    {
        foreach (Control c in t.Host.Controls)
        {
            Label lb = c as Label;
            if (lb != null) lb.Text = s;
        }
    }

    void Select(Tab t)
    {
        current = t;
        // Bringing the docked host to the top of the z-order is what makes this tab's game
        // visible.
        t.Host.BringToFront();
        foreach (Tab o in tabs)
            if (o.Btn != null) o.Btn.BackColor = o == t ? TabOn : TabOff;
        CenterTab(t);
        if (t.Hwnd != IntPtr.Zero) Win32.SetFocus(t.Hwnd);
    }

    void OnJavaExited(Tab t)
    {
        // User closes and shutdown remove the tab themselves or abandon it, so only an unexpected
        // exit removes it here.
        if (t.Closing || closingAll) return;
        RemoveTab(t, "java tự thoát (mã " + SafeExitCode(t.Proc) + ")");
    }

    static string SafeExitCode(Process p)
    {
        // ExitCode throws when it is not available, and the log then shows "?".
        try { return p.ExitCode.ToString(); }
        catch (InvalidOperationException) { return "?"; }
    }

    void RemoveTab(Tab t, string why)
    {
        int i = tabs.IndexOf(t);
        // An index of -1 means the tab was already removed, so a second call for the same tab does
        // nothing.
        if (i < 0) return;
        Log.Write("gỡ tab " + t.No + ": " + why);
        tabs.RemoveAt(i);
        strip.Controls.Remove(t.Btn);
        gameArea.Controls.Remove(t.Host);
        t.Host.Dispose();
        t.Btn.Dispose();
        if (current == t)
        {
            current = null;
            // Selects the tab that moved into the removed slot, or the new last tab. From tabs 1,
            // 2, 3, removing 2 selects 3, and removing 3 selects 2.
            if (tabs.Count > 0) Select(tabs[Math.Min(i, tabs.Count - 1)]);
        }
        // Re-clamps the strip after it shrank.
        ScrollStrip(0);
    }

    void CloseCurrent()
    {
        if (current == null) return;
        Tab t = current;
        if (MessageBox.Show(this, "Đóng tab " + t.No + "?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // The stop is asynchronous, so the UI does not wait up to five seconds for the process.
        StopJava(t, true);
        RemoveTab(t, "bấm −");
    }

    static void StopJava(Tab t, bool async)
    {
        // Closing is set first, so the Exited handler and the watcher thread ignore this tab from
        // now on.
        t.Closing = true;
        Process p = t.Proc;
        if (p == null) return;
        try { if (!p.HasExited && t.Hwnd != IntPtr.Zero) Win32.PostMessage(t.Hwnd, Win32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); }
        catch (InvalidOperationException) { }
        WaitCallback wait = delegate
        {
            try
            {
                // A process still running after five seconds is killed; any failure is swallowed.
                if (!p.HasExited && !p.WaitForExit(5000)) { p.Kill(); Log.Write("tắt pid " + p.Id); }
            }
            catch (Exception) { }
        };
        if (async) ThreadPool.QueueUserWorkItem(wait);
        else wait(null);
    }

    void RestartTab(int no)
    {
        Tab t = null;
        foreach (Tab o in tabs) if (o.No == no) t = o;
        if (t == null) return;
        // The stop is synchronous, so the old process is gone before a new one starts with the
        // same number and home folder. Each restart can block the UI for up to five seconds.
        StopJava(t, false);
        RemoveTab(t, "mở lại do đổi proxy");
        // Reusing the number makes ProxyStore.ForTab return the newly assigned proxy.
        AddTab(no);
    }

    void AddMany()
    {
        using (Form f = new Form
        {
            Text = "Thêm nhiều tab",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(260, 96),
            Font = new System.Drawing.Font("Segoe UI", 13, GraphicsUnit.Pixel),
        })
        {
            var prompt = new Label { Text = "Số tab muốn thêm:", Location = new Point(12, 16), AutoSize = true };
            var n = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 2, Location = new Point(150, 12), Width = 90 };
            var ok = new Button { Text = "Mở", DialogResult = DialogResult.OK, Location = new Point(150, 52), Width = 90 };
            f.Controls.AddRange(new Control[] { prompt, n, ok });
            f.AcceptButton = ok;
            if (f.ShowDialog(this) != DialogResult.OK) return;
            // tab đầu mở ngay, các tab sau giãn mỗi 3 giây để khỏi máy giật
            pendingAdd += (int)n.Value - 1;
            AddTab();
            if (pendingAdd > 0) addTimer.Start();
        }
    }

    void OpenProxy()
    {
        var nos = new List<int>();
        foreach (Tab t in tabs) nos.Add(t.No);
        using (ProxyForm f = new ProxyForm(nos))
        {
            if (f.ShowDialog(this) != DialogResult.OK) return;
            // The dialog receives the current tab numbers and reports which ones need a relaunch.
            foreach (int n in f.TabsToRestart) RestartTab(n);
        }
    }

    void HideToBubble()
    {
        Hide();
        bubble.ShowNear();
        Log.Write("ẩn vào bong bóng");
    }

    /// <summary>
    /// Public, because Program also calls it from its show-event thread through BeginInvoke.
    /// </summary>
    public void RestoreFromBubble()
    {
        bubble.Hide();
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Re-clamping keeps the window on screen if monitors changed while it was hidden.
        Location = ClampWindow(Location);
        Activate();
        if (current != null && current.Hwnd != IntPtr.Zero) Win32.SetFocus(current.Hwnd);
    }

    void OnClosingAll(object sender, FormClosingEventArgs e)
    {
        // Confirmation is asked only when the user closes with tabs open; other close reasons go
        // straight to shutdown.
        if (tabs.Count > 0 && e.CloseReason == CloseReason.UserClosing &&
            MessageBox.Show(this, "Thoát HuyenThoai và đóng " + tabs.Count + " tab?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        closingAll = true;
        addTimer.Stop();
        Settings.Save();
        // Iterates a copy, so the tab list is not changed during the loops.
        var all = new List<Tab>(tabs);
        foreach (Tab t in all)
        {
            t.Closing = true;
            try { if (t.Proc != null && !t.Proc.HasExited && t.Hwnd != IntPtr.Zero) Win32.PostMessage(t.Hwnd, Win32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); }
            catch (InvalidOperationException) { }
        }
        // Chờ tối đa 5 giây tổng; tiến trình nào chưa thoát thì tắt hẳn
        DateTime until = DateTime.Now.AddSeconds(5);
        foreach (Tab t in all)
        {
            try
            {
                if (t.Proc == null || t.Proc.HasExited) continue;
                int left = (int)Math.Max(0, (until - DateTime.Now).TotalMilliseconds);
                if (!t.Proc.WaitForExit(left)) { t.Proc.Kill(); Log.Write("tắt pid " + t.Proc.Id + " khi thoát"); }
            }
            catch (Exception) { }
        }
        // The bubble is a separate form, so it is closed explicitly.
        bubble.Close();
        Log.Write("thoát, đã đóng " + all.Count + " tab");
    }

    /// <summary>
    /// Quotes one argument by the usual Windows command-line rules: backslashes are doubled only
    /// before a quote or at the end. For example, C:\a b\ becomes "C:\a b\\" and a"b becomes
    /// "a\"b".
    /// </summary>
    static string Q(string s)
    {
        var b = new System.Text.StringBuilder("\"");
        int slashes = 0;
        foreach (char c in s)
        {
            if (c == '\\') slashes++;
            else if (c == '"') { b.Append('\\', slashes * 2 + 1).Append('"'); slashes = 0; }
            else { b.Append('\\', slashes).Append(c); slashes = 0; }
        }
        b.Append('\\', slashes * 2).Append('"');
        return b.ToString();
    }
}
