/*
 * Accumulates, per plugin, the real seconds it spent loaded and the seconds it spent active, to be
 * reported in whole seconds per upload window. Loaded registers a module, SetActive flips its
 * active flag, and Tick must be called regularly to add the elapsed time. Collect takes the whole
 * seconds out, and Restore returns them after a failed send. Removed drops a module together with
 * its unsent time.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace VRHost;

/// <summary>
/// Mede quanto tempo cada plugin do host fica carregado e ativo, por janela de envio.
/// </summary>
internal static class UsageTracker
{
    private sealed class Counters
    {
        public double LoadedAccum;   // estava carregado
        public double ActiveAccum;   // e estava com o status Ativo ligado
        public float LastTick;
        public bool Active;
    }

    private static readonly ConcurrentDictionary<string, Counters> _byModule =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A second Loaded for the same name keeps the existing counters.
    /// </summary>
    internal static void Loaded(string module)
        => _byModule.TryAdd(module, new Counters { LastTick = Time.realtimeSinceStartup });

    internal static void Removed(string module) => _byModule.TryRemove(module, out _);

    internal static void SetActive(string module, bool active)
    {
        // Unknown modules are ignored.
        if (_byModule.TryGetValue(module, out var c))
            c.Active = active;
    }

    /// <summary>Conta so o tempo real entre chamadas.</summary>
    internal static void Tick()
    {
        float now = Time.realtimeSinceStartup;
        foreach (var c in _byModule.Values)
        {
            float dt = now - c.LastTick;
            // LastTick moves forward even when the gap is skipped, so a pause is dropped instead
            // of being counted on the next tick.
            c.LastTick = now;
            if (dt <= 0f || dt >= 5f) // quadro travado ou pausa longa, ignora
                continue;
            c.LoadedAccum += dt;
            if (c.Active)
                c.ActiveAccum += dt;
        }
    }

    /// <summary>Entrega o acumulado (segundos inteiros por modulo) e desconta o que foi entregue.</summary>
    internal static List<(string module, long loadedSec, long activeSec)> Collect()
    {
        var list = new List<(string, long, long)>();
        foreach (var kv in _byModule)
        {
            // Only whole seconds leave: with LoadedAccum at 12.7, 12 is returned and 0.7 stays for
            // the next Collect.
            long loaded = (long)kv.Value.LoadedAccum;
            long active = (long)kv.Value.ActiveAccum;
            if (loaded <= 0 && active <= 0)
                continue;
            kv.Value.LoadedAccum -= loaded;
            kv.Value.ActiveAccum -= active;
            list.Add((kv.Key, loaded, active));
        }
        return list;
    }

    /// <summary>Quando um envio falha, o que juntou nao pode ser perdido.</summary>
    internal static void Restore(IEnumerable<(string module, long loadedSec, long activeSec)> usage)
    {
        foreach (var u in usage)
            if (_byModule.TryGetValue(u.module, out var c))
            {
                c.LoadedAccum += u.loadedSec;
                c.ActiveAccum += u.activeSec;
            }
    }

    internal static void Clear() => _byModule.Clear();
}
