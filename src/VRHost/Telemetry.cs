/*
 * Collects log lines per plugin in capped, case-insensitive queues and hands them out in batches
 * for upload. Add only records while Enabled is set. Drain removes up to a batch size per module
 * on each call, and Requeue puts a batch back when sending it fails. Each queue keeps at most
 * 20000 lines, dropping the oldest once it goes over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VRHost;

/// <summary>Uma linha de log de um plugin, com carimbo e por onde entrou.</summary>
internal sealed class TeleLine
{
    public DateTime Ts { get; set; }
    public string Source { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>Um bloco de linhas de um plugin para envio.</summary>
internal sealed class TeleBatch
{
    public string Module { get; set; } = "";
    public List<TeleLine> Lines { get; set; } = new();
}

/// <summary>
/// Fila de telemetria: o host guarda aqui as linhas dos plugins, separadas por plugin (Module),
/// e as entrega em blocos para envio.
/// </summary>
internal static class TelemetryBuffer
{
    private const int MaxLinesPerModule = 20000;

    private static readonly ConcurrentDictionary<string, ConcurrentQueue<TeleLine>> _byModule =
        new(StringComparer.OrdinalIgnoreCase);

    internal static bool Enabled { get; set; }

    internal static void Add(string module, string text, string source)
    {
        if (!Enabled || string.IsNullOrEmpty(text))
            return;

        // Blank or whitespace module names share the "geral" queue; other names are trimmed, and
        // the dictionary ignores case, so " Foo " and "foo" land in the same queue.
        var q = _byModule.GetOrAdd(string.IsNullOrWhiteSpace(module) ? "geral" : module.Trim(), _ => new());
        // Text longer than 8000 characters is cut to its first 8000.
        q.Enqueue(new TeleLine { Ts = DateTime.UtcNow, Text = text.Length > 8000 ? text.Substring(0, 8000) : text, Source = source });
        while (q.Count > MaxLinesPerModule)
            q.TryDequeue(out _);
    }

    internal static void Clear() => _byModule.Clear();

    /// <summary>Monta os blocos para envio (um por modulo) e libera as linhas entregues.</summary>
    internal static List<TeleBatch> Drain(int maxLinesPerBatch = 2000)
    {
        var batches = new List<TeleBatch>();
        foreach (var kv in _byModule)
        {
            var lines = new List<TeleLine>();
            // With the default of 2000, a module holding 2500 lines yields a batch of 2000 now and
            // the remaining 500 on the next call.
            while (lines.Count < maxLinesPerBatch && kv.Value.TryDequeue(out var line))
                lines.Add(line);
            // Modules with nothing queued produce no batch, so an empty buffer returns an empty
            // list.
            if (lines.Count > 0)
                batches.Add(new TeleBatch { Module = kv.Key, Lines = lines });
        }
        return batches;
    }

    internal static void Requeue(TeleBatch batch)
    {
        var q = _byModule.GetOrAdd(batch.Module, _ => new());
        // The batch goes back ahead of the lines queued since it was drained.
        var newer = new List<TeleLine>();
        while (q.TryDequeue(out var line)) newer.Add(line);
        foreach (var line in batch.Lines.Concat(newer)) q.Enqueue(line);
        while (q.Count > MaxLinesPerModule)
            q.TryDequeue(out _);
    }
}
