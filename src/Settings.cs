using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Các số cần nhớ giữa hai lần mở (vị trí cửa sổ...), mỗi dòng key=value trong settings.txt.
/// </summary>
static class Settings
{
    static readonly Dictionary<string, int> values = new Dictionary<string, int>();

    static string FilePath
    {
        get { return Path.Combine(Install.DataDir, "settings.txt"); }
    }

    public static void Load()
    {
        values.Clear();
        if (!File.Exists(FilePath)) return;
        foreach (string line in File.ReadAllLines(FilePath))
        {
            int eq = line.IndexOf('=');
            int v;
            // Lines that are not key=number are skipped.
            if (eq > 0 && int.TryParse(line.Substring(eq + 1), out v))
                values[line.Substring(0, eq)] = v;
        }
    }

    public static int Int(string key, int def)
    {
        int v;
        return values.TryGetValue(key, out v) ? v : def;
    }

    public static void Set(string key, int value)
    {
        values[key] = value;
    }

    public static void Save()
    {
        var lines = new List<string>();
        foreach (KeyValuePair<string, int> kv in values) lines.Add(kv.Key + "=" + kv.Value);
        Directory.CreateDirectory(Install.DataDir);
        File.WriteAllLines(FilePath, lines);
    }
}
