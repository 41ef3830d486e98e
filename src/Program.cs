/*
 * Keeps one launcher per session. A named mutex detects an earlier instance, and a later start
 * only signals a named event so the running window restores itself. The first instance sets up
 * logging, unpacks the runtime behind a splash window when it is not ready, and loads settings and
 * proxies. It then runs the main form, while a background thread turns each signal on the event
 * into a RestoreFromBubble call on the UI thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        Win32.DpiAware();
        // The Local prefix scopes the mutex and event to the current session.
        string key = @"Local\NST_PC_HuyenThoai";
        bool first;
        // first is true only when this call created the mutex.
        using (new Mutex(true, key, out first))
        {
            // Auto-reset means each Set wakes the waiting thread once.
            var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, key + "_show");
            if (!first)
            {
                // Đã mở rồi: gọi cửa sổ sẵn có quay về, không mở bản thứ hai
                showEvent.Set();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Log.Init();
            Log.Write("mở HuyenThoai gói c560a9a1bccee646");
            // Unpacking happens only when the install is not ready, and a failed unpack ends the
            // program.
            if (!Install.Ready() && !ExtractWithSplash())
                return;
            Install.CleanOldRuntimes();

            Settings.Load();
            ProxyStore.Load();

            Icon icon = null;
            try { icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }
            var form = new MainForm(icon);

            new Thread(delegate()
            {
                // Bản thứ hai được mở: gọi cửa sổ đang có quay về
                while (showEvent.WaitOne())
                {
                    // Once the form's handle is gone, BeginInvoke throws and the thread stops.
                    try { form.BeginInvoke((Action)form.RestoreFromBubble); }
                    catch (InvalidOperationException) { break; }
                }
            }) { IsBackground = true }.Start();

            Application.Run(form);
        }
    }

    /// <summary>
    /// Runs Install.Extract on a thread started from Shown, so the splash paints and its marquee
    /// moves. The thread then closes the splash through BeginInvoke, which ends Application.Run,
    /// and any exception is caught and read afterwards.
    /// </summary>
    static bool ExtractWithSplash()
    {
        var splash = new Form
        {
            Text = "HuyenThoai",
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new System.Drawing.Size(360, 90),
            BackColor = System.Drawing.Color.FromArgb(30, 37, 51),
            ControlBox = false,
        };
        splash.Controls.Add(new Label
        {
            Text = "Đang chuẩn bị lần đầu, chờ chút...",
            ForeColor = System.Drawing.Color.White,
            Font = new System.Drawing.Font("Segoe UI", 14, GraphicsUnit.Pixel),
            Dock = DockStyle.Top,
            Height = 50,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        });
        splash.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Bottom, Height = 18 });
        Exception error = null;
        splash.Shown += delegate
        {
            new Thread(delegate()
            {
                try { Install.Extract(); }
                catch (Exception e) { error = e; }
                splash.BeginInvoke((Action)splash.Close);
            }) { IsBackground = true }.Start();
        };
        Application.Run(splash);
        if (error != null)
        {
            Log.Write("bung gói lỗi " + error);
            MessageBox.Show("Không chuẩn bị được HuyenThoai:\n" + error.Message,
                "HuyenThoai", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        Log.Write("bung gói xong");
        return true;
    }
}
