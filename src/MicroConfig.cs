using System;
using System.IO;
using System.Xml;

/// <summary>
/// Writes the emulator's own settings (user.home/.microemulator/config2.xml) for one tab before
/// java starts. Other settings in the file are kept.
/// </summary>
static class MicroConfig
{
    // Xa ngoài màn hình để không thấy cửa sổ java nháy lên trước khi nhúng
    const int Offscreen = -32000;

    public static void PlaceOffscreen(string home)
    {
        Edit(home, "windows/main/x", Offscreen.ToString());
        Edit(home, "windows/main/y", Offscreen.ToString());
    }

    public static void BlockProxyStatusLog(string home)
    {
        Edit(home, "proxy/statusLog", "false");
    }

    static void Edit(string home, string path, string value)
    {
        string dir = Path.Combine(home, ".microemulator");
        string file = Path.Combine(dir, "config2.xml");
        Directory.CreateDirectory(dir);
        var doc = new XmlDocument();
        if (File.Exists(file))
        {
            try { doc.Load(file); }
            catch (XmlException) { doc = new XmlDocument(); }
        }
        if (doc.DocumentElement == null) doc.AppendChild(doc.CreateElement("config"));
        XmlNode node = doc.DocumentElement;
        foreach (string name in path.Split('/'))
        {
            XmlNode next = node.SelectSingleNode(name);
            if (next == null) next = node.AppendChild(doc.CreateElement(name));
            node = next;
        }
        node.InnerText = value;
        doc.Save(file);
    }
}
