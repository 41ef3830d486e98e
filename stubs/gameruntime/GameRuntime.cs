// Stand-in for the packaged game runtime (javaw with the emulator jar and the game jar): the
// package carries it as jre/bin/javaw.exe. It reads the command line the launcher builds and the
// emulator settings under user.home, and opens one window of the device size plus the 22-px menu
// strip, showing what it was given.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

static class GameRuntime
{
    const int MenuH = 22;

    [STAThread]
    static int Main(string[] args)
    {
        var props = new Dictionary<string, string>();
        string jar = null, appJar = null, midlet = null;
        int w = 240, h = 320;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            int eq = a.IndexOf('=');
            if (a.StartsWith("-D") && eq > 2) props[a.Substring(2, eq - 2)] = a.Substring(eq + 1);
            else if (a == "-jar" && i + 1 < args.Length) jar = args[++i];
            else if (a == "--resizableDevice" && i + 2 < args.Length) { w = int.Parse(args[++i]); h = int.Parse(args[++i]); }
            else if (a == "--appclasspath" && i + 2 < args.Length) { appJar = args[++i]; midlet = args[++i]; }
        }
        if (jar == null || !File.Exists(jar))
        {
            Console.Error.WriteLine("Error: Unable to access jarfile " + jar);
            return 1;
        }

        string home;
        if (!props.TryGetValue("user.home", out home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var config = new XmlDocument();
        string configFile = Path.Combine(Path.Combine(home, ".microemulator"), "config2.xml");
        if (File.Exists(configFile)) config.Load(configFile);

        var form = new Form
        {
            Text = midlet ?? "MicroEmulator",
            FormBorderStyle = FormBorderStyle.None,
            ClientSize = new Size(w, h + MenuH),
            StartPosition = FormStartPosition.CenterScreen,
        };
        XmlNode x = config.SelectSingleNode("/config/windows/main/x"), y = config.SelectSingleNode("/config/windows/main/y");
        if (x != null && y != null)
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(int.Parse(x.InnerText), int.Parse(y.InnerText));
        }
        XmlNode statusLog = config.SelectSingleNode("/config/proxy/statusLog");
        string proxy;
        if (!props.TryGetValue("mer.proxy.enabled", out proxy) || proxy != "true") proxy = "direct";
        else proxy = Get(props, "mer.proxy.type") + " " + Get(props, "mer.proxy.host") + ":" + Get(props, "mer.proxy.port") +
            (props.ContainsKey("mer.proxy.user") ? " user " + props["mer.proxy.user"] : "");
        if (statusLog == null || statusLog.InnerText != "false") Console.WriteLine("proxy: " + proxy);

        form.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(20, 60, 40),
            ForeColor = Color.White,
            Font = new Font(FontFamily.GenericMonospace, 14, GraphicsUnit.Pixel),
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "slot " + Get(props, "mer.slot") + "\n" + midlet + " from " + Path.GetFileName(appJar) + " on " + Path.GetFileName(jar) +
                "\ndevice " + w + "x" + h + "\nproxy " + proxy + "\nuser.home " + home +
                "\nwindow " + (x != null ? x.InnerText + "," + y.InnerText : "centred") +
                ", proxy status log " + (statusLog != null && statusLog.InnerText == "false" ? "off" : "on"),
        });
        var menu = new MenuStrip { Dock = DockStyle.Top, AutoSize = false, Height = MenuH };
        menu.Items.Add("File");
        menu.Items.Add("Options");
        menu.Items.Add("Help");
        form.Controls.Add(menu);
        Application.Run(form);
        return 0;
    }

    static string Get(Dictionary<string, string> props, string key)
    {
        string v;
        return props.TryGetValue(key, out v) ? v : "";
    }
}
