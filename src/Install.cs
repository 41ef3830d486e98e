using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

/// <summary>
/// The runtime (java, the emulator and the game jar) travels inside the exe as the runtime.zip
/// resource. Each package gets its own folder named from its hash, so a newer exe never runs on
/// files an older one unpacked.
/// </summary>
static class Install
{
    const string Package = "runtime.zip";

    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HuyenThoai");
    public static readonly string RuntimeDir = Path.Combine(DataDir, "runtime_" + PackageHash());
    public static readonly string Javaw = Path.Combine(RuntimeDir, "jre", "bin", "javaw.exe");
    public static readonly string MicroJar = Path.Combine(RuntimeDir, "microemulator.jar");
    public static readonly string GameJar = Path.Combine(RuntimeDir, "game.jar");

    static Stream OpenPackage()
    {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Package);
        if (s == null) throw new InvalidOperationException("exe không mang gói " + Package);
        return s;
    }

    /// <summary>
    /// The first 16 hex digits of the package's SHA-256.
    /// </summary>
    static string PackageHash()
    {
        using (Stream s = OpenPackage())
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(s), 0, 8).Replace("-", "").ToLowerInvariant();
    }

    public static bool Ready()
    {
        return File.Exists(Javaw) && File.Exists(MicroJar) && File.Exists(GameJar);
    }

    /// <summary>
    /// Unpacks into a side folder and moves it into place, so an interrupted run never leaves a
    /// half-filled runtime folder behind.
    /// </summary>
    public static void Extract()
    {
        string part = RuntimeDir + ".part";
        if (Directory.Exists(part)) Directory.Delete(part, true);
        using (Stream s = OpenPackage())
        using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
            zip.ExtractToDirectory(part);
        if (Directory.Exists(RuntimeDir)) Directory.Delete(RuntimeDir, true);
        Directory.Move(part, RuntimeDir);
        if (!Ready()) throw new InvalidDataException("gói " + Package + " thiếu tệp chạy game");
    }

    public static void CleanOldRuntimes()
    {
        foreach (string dir in Directory.GetDirectories(DataDir, "runtime_*"))
        {
            if (string.Equals(dir, RuntimeDir, StringComparison.OrdinalIgnoreCase)) continue;
            // A runtime still used by another copy of the launcher cannot be deleted; it goes on
            // a later start.
            try { Directory.Delete(dir, true); Log.Write("xóa runtime cũ " + Path.GetFileName(dir)); }
            catch (IOException e) { Log.Write("chưa xóa được " + dir + ": " + e.Message); }
            catch (UnauthorizedAccessException e) { Log.Write("chưa xóa được " + dir + ": " + e.Message); }
        }
    }
}
