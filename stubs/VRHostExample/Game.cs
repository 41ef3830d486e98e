/*
 * Plays the part of BepInEx and the game for the plug-in. It writes the server Url and CertPin (and
 * optionally account credentials) into the plug-in's config under Paths.ConfigPath, builds a client
 * world with the chat and session systems, creates HostPlugin and calls Load. Each Frame then
 * updates the world, calls Update on every live behaviour, and calls their OnGUI once per queued
 * input event and once for Repaint, with Event.current set to that event.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Unity.Entities;
using UnityEngine;
using VRHost;

namespace VRHostExample;

public sealed class Game
{
    private const BindingFlags Hooks = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private readonly HostPlugin _plugin;
    private readonly Queue<Event> _events = new();

    public World World { get; }
    public ClientChatSystem Chat { get; }

    public Game(string configPath, string url, string pin, string? user = null, string? pass = null)
    {
        Paths.ConfigPath = configPath;
        var cfg = new ConfigFile(Path.Combine(configPath, HostPlugin.Guid + ".cfg"), true);
        cfg.Bind("Servidor", "Url", "").Value = url;
        cfg.Bind("Servidor", "CertPin", "").Value = pin;
        if (user != null) cfg.Bind("Conta", "Usuario", "").Value = user;
        if (pass != null) cfg.Bind("Conta", "Senha", "").Value = pass;

        World = new World("Client_0");
        var session = World.CreateSystemManaged<ClientSessionSystem>();
        session.Server = new ServerInfo { Name = "Servidor de teste", Address = "127.0.0.1:9876" };
        session.CharacterName = "Viajante";
        Chat = World.CreateSystemManaged<ClientChatSystem>();
        _plugin = new HostPlugin();
    }

    public void Load() => _plugin.Load();

    public bool Unload()
    {
        var ok = _plugin.Unload();
        World.Dispose();
        return ok;
    }

    public void Frame(float now)
    {
        Time.realtimeSinceStartup = now;
        Time.frameCount++;
        World.Update();
        foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
            b.GetType().GetMethod("Update", Hooks)?.Invoke(b, null);
        _events.Enqueue(new Event { type = EventType.Repaint });
        while (_events.TryDequeue(out var e))
        {
            Event.current = e;
            if (e.type == EventType.Repaint) GUI.Painted.Clear();
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                b.GetType().GetMethod("OnGUI", Hooks)?.Invoke(b, null);
        }
    }

    public void Key(KeyCode key, bool shift = false)
    {
        _events.Enqueue(new Event { type = EventType.KeyDown, keyCode = key, shift = shift });
        _events.Enqueue(new Event { type = EventType.KeyUp, keyCode = key, shift = shift });
    }

    public void Type(string text)
    {
        foreach (var c in text)
        {
            var key = char.IsAsciiLetter(c) ? KeyCode.A + (char.ToLowerInvariant(c) - 'a') : KeyCode.None;
            _events.Enqueue(new Event { type = EventType.KeyDown, keyCode = key, character = c, shift = char.IsUpper(c) });
        }
    }

    public void Click(Vector2 at)
    {
        _events.Enqueue(new Event { type = EventType.MouseDown, mousePosition = at });
        _events.Enqueue(new Event { type = EventType.MouseUp, mousePosition = at });
    }

    /// <summary>Clica no meio do controle desenhado por ultimo com esse texto; false se nao ha.</summary>
    public bool Click(string text)
    {
        var hit = GUI.Painted.FindLast(p => p.Text == text && p.Control != "Label");
        if (hit.Text == null) return false;
        Click(new Vector2(hit.Position.x + hit.Position.width / 2, hit.Position.y + hit.Position.height / 2));
        return true;
    }

    public void Drag(Vector2 from, Vector2 to)
    {
        _events.Enqueue(new Event { type = EventType.MouseDown, mousePosition = from });
        _events.Enqueue(new Event { type = EventType.MouseDrag, mousePosition = to, delta = to - from });
        _events.Enqueue(new Event { type = EventType.MouseUp, mousePosition = to });
    }
}
