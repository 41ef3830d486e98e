/*
 * Holds per-module state: assembly, reflected entry points, config and logger, hot-reload path and
 * timestamp, raw bytes and identity fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace VRHost
{
    internal sealed class LoadedModule
    {
        internal Assembly Assembly = null!;
        /// <summary>
        /// Nullable because a module may define only some of these entry points.
        /// </summary>
        internal MethodInfo? Init, Tick, Draw, OnChat, Observe, Release;
        internal ConfigFile? Config;
        internal ManualLogSource? Log;
        internal string? DevPath;
        internal DateTime DevStamp;
        internal object?[] InitArgs = null!;
        internal string EntryType = null!, ConfigFile = null!;
        internal ModuleInfo Info = null!;
        internal byte[] Bytes = null!;
        internal bool IsLibrary;
        internal string Name = "", Version = "", Sha256 = "", Source = "";
        /// <summary>
        /// A set, so the same fault key is stored once however often it recurs.
        /// </summary>
        internal readonly HashSet<string> Faults = new HashSet<string>();
        internal bool Enabled = true;          // desligado pelo switch do painel SCRIPTS
    }
}
