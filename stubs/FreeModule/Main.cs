/*
 * A small module for the stand-in server's free package. It marks itself active on its first
 * frame, writes what it does to its log and to the host's telemetry through the VRHost.Log slot,
 * shows a line on screen, and reports the chat messages and the first update of each world that
 * reach it. Built with -p:DefineConstants=FALHAR its Init throws, to see the host keep the version
 * already running when this build replaces the one in the server's folder.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Entities;
using UnityEngine;

namespace FreeModule
{
    public static class Main
    {
        private const string Name = "FreeModule";
        private static ManualLogSource? _log;
        private static Action<string, string, string>? _telemetry;
        private static readonly HashSet<string> _worlds = new();
        private static int _ticks;

        public static void Init(ManualLogSource log)
        {
#if FALHAR
            throw new InvalidOperationException("versao quebrada de proposito (FALHAR)");
#endif
            _log = log;
            _telemetry = AppDomain.CurrentDomain.GetData("VRHost.Log") as Action<string, string, string>;
            Say("iniciado");
        }

        public static void Tick()
        {
            // Ativo a partir do primeiro quadro; uma linha a cada 600 quadros, cerca de 10 s.
            if (++_ticks == 1) (AppDomain.CurrentDomain.GetData("VRHost.Active") as Action<string, bool>)?.Invoke(Name, true);
            if (_ticks % 600 == 0) Say($"{_ticks} quadros");
        }

        public static void Draw() => GUI.Label(new Rect(10f, 10f, 300f, 20f), "FreeModule ativo", null);

        public static void OnChat(string text) => Say("chat: " + text);

        public static void ObserveWorld(World world)
        {
            if (_worlds.Add(world.Name)) Say("mundo: " + world.Name);
        }

        public static void Release()
        {
            Say("liberado");
            _worlds.Clear();
        }

        private static void Say(string text)
        {
            _log?.LogInfo(text);
            _telemetry?.Invoke(Name, text, "log");
        }
    }
}
