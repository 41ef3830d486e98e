using System;
using System.IO;

/// <summary>
/// Nhật ký: mỗi dòng một mốc giờ, ghi nối vào log.txt trong thư mục dữ liệu.
/// </summary>
static class Log
{
    static readonly object gate = new object();
    static string path;

    public static void Init()
    {
        Directory.CreateDirectory(Install.DataDir);
        path = Path.Combine(Install.DataDir, "log.txt");
    }

    public static void Write(string s)
    {
        // Lines written before Init have nowhere to go and are dropped.
        if (path == null) return;
        lock (gate)
        {
            try { File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + s + Environment.NewLine); }
            catch (IOException) { }
        }
    }
}
