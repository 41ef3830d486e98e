/*
 * Holds small helpers for a mod host that share no state with each other. DevSpec turns one
 * setting string into a list of entries. Hwid builds a lowercase hex identity string once and
 * reuses it. SecretStore keeps a secret in a file, running its bytes through Transform before
 * writing and after reading. Scroll lets IMGUI menus page through fixed-height rows and breaks
 * text into lines of a set width.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;


namespace VRHost
{
    internal sealed class DevSpec
    {
        internal string Name = "", Path = "";
        internal string EntryType, ConfigFile;

        /// <summary>
        /// Entries are split on ';' and fields on '|'. For example "A|mods/a|Main" gives Name A,
        /// Path mods/a, EntryType Main and a null ConfigFile. An entry with fewer than three fields
        /// is dropped without notice, and fields after the fourth are ignored.
        /// </summary>
        internal static List<DevSpec> Parse(string value)
        {
            var list = new List<DevSpec>();
            foreach (var part in (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var f = part.Split('|');
                if (f.Length >= 3)
                {
                    list.Add(new DevSpec { Name = f[0].Trim(), Path = f[1].Trim(), EntryType = f[2].Trim(), ConfigFile = f.Length > 3 ? f[3].Trim() : null });
                }
            }
            return list;
        }
    }

    // Hardware identity: SHA-256 of Windows MachineGuid, machine name and user name.
    internal static class Hwid
    {
        static string _value;
        /// <summary>
        /// The hash is computed on the first read and cached, so later reads skip both the registry
        /// access and the hashing.
        /// </summary>
        internal static string Value => _value ?? (_value = Compute());

        static string Compute()
        {
            string guid = "";
            try
            {
                using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // If the key or value is missing, or the read throws, guid stays empty and the
                // hash is still built from the remaining parts.
                guid = k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            var raw = $"vrhost|{guid}|{Environment.MachineName}|{Environment.UserName}";
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
        }
    }

    // DPAPI-protected at-rest storage for a secret.
    internal static partial class SecretStore
    {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct Blob { public int Size; public IntPtr Data; }

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool CryptProtectData(ref Blob input, string desc, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool CryptUnprotectData(ref Blob input, IntPtr desc, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr mem);
        const int UiForbidden = 0x1;

        internal static void Save(string path, string secret)
        {
            try
            {
                // A null or empty secret clears the stored value by deleting the file rather than
                // writing an empty one.
                if (string.IsNullOrEmpty(secret))
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                var cipher = Transform(Encoding.UTF8.GetBytes(secret), protect: true);
                // When Transform returns null, the function returns before writing, so any
                // existing file is left as it was.
                if (cipher == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, cipher);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is absent, when Transform yields null, or when any step
        /// throws, so callers get no error detail.
        /// </summary>
        internal static string Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var plain = Transform(File.ReadAllBytes(path), protect: false);
                return plain == null ? null : Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }
    }

    internal static class Scroll
    {
        internal const float BarWidth = 18f;

        // Rows that fit in r; optional down/up buttons on the right edge plus
        // mouse wheel. Sets `first`. Fixed-height rows assumed.
        internal static int Rows(Rect r, int count, float rowH, ref int first)
        {
            // With r.height 100 and rowH 20, fit is 5, and with count 12, max is 7. At least one
            // row always fits, even when the rectangle is shorter than a row.
            int fit = Mathf.Max(1, (int)(r.height / rowH));
            int max = Mathf.Max(0, count - fit);
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && r.Contains(e.mousePosition))
            {
                // The wheel moves one row at a time, while the arrow buttons below move a whole
                // page of fit rows.
                first += e.delta.y > 0 ? 1 : -1;
                e.Use();
            }
            if (count > fit)
            {
                float bx = r.x + r.width - BarWidth;
                if (GUI.Button(new Rect(bx, r.y, BarWidth, 20), "▲", HostBehaviour.Btn)) first -= fit;
                if (GUI.Button(new Rect(bx, r.y + r.height - 20, BarWidth, 20), "▼", HostBehaviour.Btn)) first += fit;
                // The label is capped at max before the clamp below, so an overshoot from a button
                // press never shows a number past the last page.
                GUI.Label(new Rect(bx, r.y + r.height / 2 - 10, BarWidth, 20), $"{Mathf.Min(first, max) + 1}", HostBehaviour.Dim);
            }
            // Clamping last also repairs a first that was out of range on input, such as after
            // count shrinks.
            first = Mathf.Clamp(first, 0, max);
            return fit;
        }

        internal static List<string> Wrap(string text, int maxChars)
        {
            var lines = new List<string>();
            foreach (var para in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var w in para.Split(' '))
                {
                    // A word longer than maxChars still goes on a line of its own, so that line
                    // can exceed the limit. For example "aa bb cc" with maxChars 5 gives "aa bb"
                    // and "cc".
                    if (line.Length > 0 && line.Length + 1 + w.Length > maxChars)
                    {
                        lines.Add(line);
                        line = "";
                    }
                    line = line.Length == 0 ? w : line + " " + w;
                }
                // Each paragraph adds at least one line, so blank lines in the input are kept as
                // empty entries.
                lines.Add(line);
            }
            return lines;
        }
    }
}
