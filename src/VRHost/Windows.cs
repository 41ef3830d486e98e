/*
 * Draws draggable host windows whose positions are kept in the WindowPositions setting as "id=x,y"
 * pairs joined by ";". Positions are parsed lazily on first use and cached until Reload. Window
 * must be called for every IMGUI event. MouseDown on the title strip starts a drag, MouseDrag
 * moves the window, and MouseUp ends the drag and saves. On Repaint, the window's rect is added to
 * the click blocker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace VRHost;

/// <summary>
/// Janelas flutuantes do host: cada uma e arrastavel pela faixa de titulo e o lugar fica salvo.
/// </summary>
internal static class Windows
{
    internal const float HeaderHeight = 30f;  // faixa onde se agarra e arrasta
    internal const float HeaderButtons = 40f; // espaco reservado para os botoes do canto (— ✕)

    private static Dictionary<string, Vector2>? _pos;
    private static string? _dragId;
    private static Vector2 _dragOffset;

    private static Dictionary<string, Vector2> Positions
    {
        get
        {
            if (_pos != null) return _pos;
            _pos = new Dictionary<string, Vector2>();
            foreach (var part in (HostPlugin.WindowPositions.Value ?? "").Split(';'))
            {
                var kv = part.Split('=');
                // Malformed pairs or numbers are skipped silently, and a later duplicate id
                // overwrites an earlier one.
                if (kv.Length != 2) continue;
                var p = kv[1].Split(',');
                if (p.Length == 2
                    && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    _pos[kv[0]] = new Vector2(x, y);
            }
            return _pos;
        }
    }

    private static void Save()
    {
        var parts = new List<string>();
        foreach (var kv in Positions)
            parts.Add($"{kv.Key}={kv.Value.x.ToString("0", CultureInfo.InvariantCulture)},{kv.Value.y.ToString("0", CultureInfo.InvariantCulture)}");
        HostPlugin.WindowPositions.Value = string.Join(";", parts);
    }

    /// <summary>Descarta as posicoes lidas do config e solta o arrasto; o proximo uso rele
    /// WindowPositions.</summary>
    internal static void Reload()
    {
        _pos = null;
        _dragId = null;
    }

    /// <summary>Se alguma janela esta sendo arrastada.</summary>
    internal static bool Dragging => _dragId != null;

    internal static Rect Window(string id, Rect initial)
    {
        var r = initial;
        if (Positions.TryGetValue(id, out var p)) r.position = p;

        var ev = Event.current;
        // The rightmost HeaderButtons width of the title strip is left out so the buttons there
        // can still be clicked.
        var header = new Rect(r.x, r.y, r.width - HeaderButtons, HeaderHeight);

        if (ev.type == EventType.MouseDown && ev.button == 0 && header.Contains(ev.mousePosition))
        {
            _dragId = id;
            _dragOffset = ev.mousePosition - r.position;
            ev.Use();
        }
        else if (_dragId == id && ev.type == EventType.MouseDrag)
        {
            r.position = ev.mousePosition - _dragOffset;
            ev.Use();
        }
        else if (_dragId == id && (ev.type == EventType.MouseUp || ev.rawType == EventType.MouseUp))
        {
            // Checking rawType as well ends the drag even when the release event was already
            // marked as used.
            _dragId = null;
            Save();
            ev.Use();
        }

        // Mantem dentro da tela (nao perde a janela no canto).
        r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - r.width));
        // At least HeaderButtons pixels, or the whole window if it is shorter, stay on screen: on
        // a 1080-pixel-high screen, a 300-pixel window stops at y = 1040.
        r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - Mathf.Min(r.height, HeaderButtons)));

        // Clamped or dragged positions are stored in memory only when they differ, and they reach
        // the setting at the next Save.
        if (Positions.TryGetValue(id, out var stored) ? stored != r.position : r.position != initial.position)
            Positions[id] = r.position;

        // Fundo da janela.
        GUI.Box(r, GUIContent.none, HostBehaviour.Box);
        // So no Repaint: o rect da janela entra no bloqueio de clique deste quadro.
        if (ev.type == EventType.Repaint)
            UiBlocker.Add(r);
        return r;
    }
}
