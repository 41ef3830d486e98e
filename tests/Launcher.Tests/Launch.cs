using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs Program.Main on its own thread, as the exe does, with the data folder under a temporary
/// XDG_DATA_HOME. Dispose closes the launcher (answering its question) and ends what is left.
/// </summary>
sealed class Launch : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly string Xdg = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Process.GetCurrentProcess().Id);

    static Launch()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Xdg);
    }

    public static string Dir { get { return Install.DataDir; } }

    public static void Wipe()
    {
        if (Directory.Exists(Xdg)) Directory.Delete(Xdg, true);
    }

    readonly Thread thread;
    Exception error;
    readonly List<Process> seen = new List<Process>();
    public readonly MainForm Form;

    public Launch()
    {
        thread = new Thread(delegate()
        {
            try { typeof(Program).GetMethod("Main", Any).Invoke(null, null); }
            catch (TargetInvocationException e) { error = e.InnerException; }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Until(() => error != null || Find(f => f is MainForm && f.IsHandleCreated) != null);
        if (error != null) throw error;
        Form = (MainForm)Find(f => f is MainForm);
        Until(() => Embedded(1));
    }

    public static Form Find(Func<Form, bool> match)
    {
        try { foreach (Form f in Application.OpenForms) if (match(f)) return f; }
        catch (InvalidOperationException) { }
        return null;
    }

    public static void Until(Func<bool> done, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException();
            Thread.Sleep(100);
        }
    }

    public T On<T>(Func<T> f) { return (T)Form.Invoke(f); }

    /// <summary>
    /// Calls a parameterless MainForm method on the UI thread without waiting, so the dialogs it
    /// opens can be answered with When.
    /// </summary>
    public void Click(string method)
    {
        MethodInfo m = typeof(MainForm).GetMethod(method, Any, null, Type.EmptyTypes, null);
        Form.BeginInvoke((Action)(() => m.Invoke(Form, null)));
    }

    /// <summary>
    /// Once a form matching the test opens, runs act on it on its thread.
    /// </summary>
    public static Thread When(Func<Form, bool> match, Action<Form> act)
    {
        var t = new Thread(delegate()
        {
            Form f = null;
            try { Until(() => (f = Find(x => x.Visible && match(x))) != null); }
            catch (TimeoutException) { return; }
            f.Invoke(act, f);
        }) { IsBackground = true };
        t.Start();
        return t;
    }

    public static Thread Answer(DialogResult r)
    {
        // Tag marks a box already answered, which may stay visible for a moment while it closes.
        return When(f => f.GetType().Name == "MessageBoxForm" && f.Tag == null, f => { f.Tag = r; f.DialogResult = r; });
    }

    public object Field(string name) { return On(() => typeof(MainForm).GetField(name, Any).GetValue(Form)); }

    public List<Tab> Tabs
    {
        get
        {
            var tabs = On(() => new List<Tab>((List<Tab>)typeof(MainForm).GetField("tabs", Any).GetValue(Form)));
            foreach (Tab t in tabs) if (t.Proc != null && !seen.Contains(t.Proc)) seen.Add(t.Proc);
            return tabs;
        }
    }

    public bool Embedded(int count)
    {
        List<Tab> tabs = Tabs;
        return tabs.Count == count && tabs.TrueForAll(t => t.Hwnd != IntPtr.Zero);
    }

    public bool Ended { get { return !thread.IsAlive; } }

    public void Dispose()
    {
        if (thread.IsAlive)
        {
            Answer(DialogResult.Yes);
            try { Form.BeginInvoke((Action)Form.Close); } catch (InvalidOperationException) { }
            thread.Join(20000);
        }
        foreach (Process p in seen)
            try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
    }
}
