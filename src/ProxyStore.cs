using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// One proxy, written as host:port or host:port:user:pass, with http:// in front for an HTTP
/// proxy (SOCKS5 otherwise).
/// </summary>
class ProxyItem
{
    public string Host;
    public int Port;
    public bool Http;
    public string User = "";
    public string Pass = "";

    /// <summary>
    /// Names the proxy without its password; a tab's choice is stored under this name.
    /// </summary>
    public string Label
    {
        get { return (Http ? "http://" : "") + Host + ":" + Port + (User.Length > 0 ? ":" + User : ""); }
    }

    public string Line
    {
        get { return User.Length > 0 ? Label + ":" + Pass : Label; }
    }

    /// <summary>
    /// Returns null for a line it cannot read: empty, without a port, a port outside 1-65535 or
    /// more than four parts.
    /// </summary>
    public static ProxyItem Parse(string line)
    {
        string s = line.Trim();
        var p = new ProxyItem();
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) { p.Http = true; s = s.Substring(7); }
        else if (s.StartsWith("socks5://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(9);
        string[] parts = s.Split(':');
        if (parts.Length != 2 && parts.Length != 4) return null;
        p.Host = parts[0];
        if (p.Host.Length == 0 || p.Host.IndexOf(' ') >= 0) return null;
        if (!int.TryParse(parts[1], out p.Port) || p.Port < 1 || p.Port > 65535) return null;
        if (parts.Length == 4)
        {
            p.User = parts[2];
            p.Pass = parts[3];
        }
        return p;
    }
}

/// <summary>
/// Danh sách proxy (proxies.txt) và proxy của từng số tab (proxy_tabs.txt, dòng so=nhãn) trong
/// thư mục dữ liệu.
/// </summary>
static class ProxyStore
{
    public static readonly List<ProxyItem> Items = new List<ProxyItem>();
    static readonly Dictionary<int, string> tabs = new Dictionary<int, string>();

    static string ListFile { get { return Path.Combine(Install.DataDir, "proxies.txt"); } }
    static string TabFile { get { return Path.Combine(Install.DataDir, "proxy_tabs.txt"); } }

    public static void Load()
    {
        Items.Clear();
        tabs.Clear();
        if (File.Exists(ListFile))
            foreach (string line in File.ReadAllLines(ListFile))
            {
                ProxyItem p = ProxyItem.Parse(line);
                if (p != null) Items.Add(p);
            }
        if (File.Exists(TabFile))
            foreach (string line in File.ReadAllLines(TabFile))
            {
                int eq = line.IndexOf('=');
                int no;
                if (eq > 0 && int.TryParse(line.Substring(0, eq), out no)) tabs[no] = line.Substring(eq + 1);
            }
    }

    /// <summary>
    /// The proxy chosen for the tab number, or null for a direct connection. A choice whose
    /// proxy has left the list is direct.
    /// </summary>
    public static ProxyItem ForTab(int no)
    {
        string label;
        if (!tabs.TryGetValue(no, out label)) return null;
        foreach (ProxyItem p in Items) if (p.Label == label) return p;
        return null;
    }

    /// <summary>
    /// Replaces the list and the choices of the given tabs (null = direct) and writes both files.
    /// Choices of other tab numbers are kept.
    /// </summary>
    public static void Save(List<ProxyItem> items, Dictionary<int, ProxyItem> choices)
    {
        Items.Clear();
        Items.AddRange(items);
        foreach (KeyValuePair<int, ProxyItem> c in choices)
        {
            if (c.Value == null) tabs.Remove(c.Key);
            else tabs[c.Key] = c.Value.Label;
        }
        var list = new List<string>();
        foreach (ProxyItem p in Items) list.Add(p.Line);
        var chosen = new List<string>();
        foreach (KeyValuePair<int, string> t in tabs) chosen.Add(t.Key + "=" + t.Value);
        Directory.CreateDirectory(Install.DataDir);
        File.WriteAllLines(ListFile, list);
        File.WriteAllLines(TabFile, chosen);
    }
}
