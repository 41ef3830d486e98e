/*
 * Connects host and modules through AppDomain data slots, so modules can reach host functions by
 * string key without referencing host types. Install publishes the log and active-state callbacks
 * and the VRHost.Ui slot through which a module hands in its interface (see HostApi).
 * BusyNow reads a name-to-tick dictionary kept under the VRHost.Busy key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace VRHost
{
    internal static class ModuleApi
    {
        internal static List<string> BusyNow()
        {
            var list = new List<string>();
            try
            {
                if (AppDomain.CurrentDomain.GetData("VRHost.Busy") is Dictionary<string, int> b)
                {
                    // The dictionary itself is the lock, so any writer must lock the same object.
                    lock (b)
                    {
                        // TickCount is in milliseconds, and entries stamped within the last 5000
                        // ms are listed. Example: now=12000 and a value of 8000 give 4000, so that
                        // entry is listed. Unchecked int subtraction keeps this right across
                        // TickCount wraparound.
                        int now = Environment.TickCount;
                        foreach (var x in b)
                            if (now - x.Value < 5000) list.Add(x.Key);
                    }
                }
            }
            catch { }
            return list;
        }

        internal static void Install()
        {
            // Exceptions are swallowed so a logging call never throws back into the module.
            AppDomain.CurrentDomain.SetData("VRHost.Log", (Action<string, string, string>)((module, text, source) =>
            {
                try { TelemetryBuffer.Add(module, text, source); } catch { }
            }));
            AppDomain.CurrentDomain.SetData("VRHost.Active", (Action<string, bool>)((module, active) =>
            {
                try { UsageTracker.SetActive(module, active); } catch { }
            }));
            AppDomain.CurrentDomain.SetData("VRHost.Ui", (Action<string, object?>)HostApi.Claim);
        }
    }
}
