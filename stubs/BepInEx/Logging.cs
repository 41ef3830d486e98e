/*
 * Stand-in for BepInEx.Logging: every log source writes its lines to the console as
 * "[Level:Source] text".
 */
using System;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private static readonly object Gate = new();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            // Writes straight to the console, where BepInEx raises a log event for its listeners.
            lock (Gate) Console.WriteLine($"[{level}:{SourceName,10}] {data}");
        }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
