/*
 * Draws hand-made IMGUI text fields that manage their own focus, typing, paste, masking and Tab
 * cycling. Init must build the styles before any Field call. On each pass, BeginEvent swaps the
 * ids drawn in the previous pass into _order and checks that the focused id is still drawn. Each
 * Field then records its id, reacts to the current event and returns the edited text, which the
 * caller has to keep. Focus is a single shared id, so only one field across all windows is focused
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace VRHost;

/// <summary>
/// Campo de texto do host desenhado a mao: move o foco com Tab e aceita caracteres com acento.
/// </summary>
internal static class TextInput
{
    internal static GUIStyle Style         = null!;
    internal static GUIStyle Focused      = null!;
    internal static GUIStyle Hint         = null!;
    private static List<string> _order = new();   // ordem dos campos no quadro anterior
    /// <summary>
    /// Ids of fields drawn since the last BeginEvent; this list becomes _order at the next call.
    /// </summary>
    private static List<string> _seen  = new();

    internal static void Init()
    {
        // Campo = fundo escuro + borda clara.
        Style   = MakeStyle(new Color(0.12f, 0.11f, 0.14f), new Color(0.35f, 0.33f, 0.38f));
        Focused = MakeStyle(new Color(0.15f, 0.14f, 0.18f), new Color(0.91f, 0.72f, 0.29f));
        Hint = new GUIStyle
        {
            fontSize  = 12,
            fontStyle = FontStyle.Italic,
            alignment = TextAnchor.MiddleLeft,
            clipping  = TextClipping.Clip,
            normal    = { textColor = new Color(0.50f, 0.48f, 0.46f) }
        };
    }

    private static GUIStyle MakeStyle(Color fill, Color border)
    {
        // Um pixel com borda: o Box estica pelas bordas definidas aqui (border) e mantem fino.
        var tex = new Texture2D(3, 3) { hideFlags = HideFlags.HideAndDontSave };
        for (int x = 0; x < 3; x++)
        for (int y = 0; y < 3; y++)
            tex.SetPixel(x, y, (x == 1 && y == 1) ? fill : border);
        tex.Apply();

        return new GUIStyle
        {
            fontSize  = 13,
            alignment = TextAnchor.MiddleLeft,
            clipping  = TextClipping.Clip,
            padding   = new RectOffset { left = 6, right = 6, top = 2, bottom = 2 },
            border    = new RectOffset { left = 1, right = 1, top = 1, bottom = 1 },
            normal    = { background = tex, textColor = new Color(0.95f, 0.93f, 0.9f) }
        };
    }

    internal static bool HasFocus => _focus != null;

    internal static void Unfocus()
    {
        _focus = null;
    }

    /// <summary>Chamar so onde o foco da janela deveria existir (ela aberta, sem arrastar).</summary>
    internal static void BeginEvent(bool grabTab)
    {
        // When no field was drawn since the last call, _seen is empty and the previous _order is
        // kept instead of being emptied.
        if (_seen.Count > 0)
            (_order, _seen) = (_seen, _order);
        _seen.Clear();
        if (_focus != null && !_order.Contains(_focus))
            _focus = null;

        // Foco preso: o campo focado nao e desenhado ha mais de tres quadros.
        if (_focus != null && Time.frameCount - _focusSeenFrame > 3)
            _focus = null;

        var ev = Event.current;
        // With nothing focused, Tab focuses the first field drawn in the previous pass and
        // consumes the key.
        if (grabTab && _focus == null && ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Tab && _order.Count > 0)
        {
            _focus = _order[0];
            ev.Use();
        }
    }

    private static string _focus;
    // Ultimo quadro em que o campo focado foi desenhado.
    // Se o foco ficar preso num campo que parou de ser usado (janela fechada no meio, troca de
    // tela sem limpar), ele passaria a engolir tudo o que se digitasse depois.
    private static int _focusSeenFrame;

    private static void FocusNext(string id, bool back)
    {
        // Tab so percorre os campos do MESMO arquivo de origem.
        string window = id.Substring(0, id.LastIndexOf(':', id.LastIndexOf(':') - 1) + 1);
        var same = _order.FindAll(f => f.StartsWith(window));
        int i = same.IndexOf(id);
        // Focus wraps in both directions: going back from index 0 over 3 fields gives (0 - 1 + 3)
        // % 3 = 2. Focus is dropped if the id was not drawn in the previous pass or if it is the
        // only field of its file.
        _focus = (i < 0 || same.Count < 2) ? null : same[(i + (back ? -1 : 1) + same.Count) % same.Count];
    }

    internal static string Field(Rect r, string value, int max, char mask = '\0', string key = "", string hint = "",
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        value ??= "";
        // Chave propria do campo: sem ela dois campos na mesma linha trocariam o foco.
        var id = file + ":" + line + ":" + key;
        // A field called in a loop from one source line needs a distinct key, or all its copies
        // share the same focus.
        _seen.Add(id);

        var ev = Event.current;
        if (ev.type == EventType.MouseDown)
        {
            // Clicking inside takes focus and consumes the click; clicking elsewhere only releases
            // focus if this field held it.
            if (r.Contains(ev.mousePosition))
            {
                _focus = id;
                ev.Use();
            }
            else if (_focus == id)
            {
                _focus = null;
            }
        }

        bool focused = _focus == id;
        if (focused)
            _focusSeenFrame = Time.frameCount;
        if (focused && ev.type == EventType.KeyDown)
        {
            if (ev.keyCode == KeyCode.Backspace)
            {
                if (value.Length > 0)
                    value = value.Substring(0, value.Length - 1);
                ev.Use();
            }
            else if (ev.keyCode == KeyCode.Tab)
            {
                FocusNext(id, ev.shift);
                ev.Use();
            }
            else if (ev.keyCode == KeyCode.Escape)
            {
                _focus = null;
                ev.Use();
            }
            else if (ev.keyCode == KeyCode.V && (ev.control || ev.command))
            {
                // Paste appends the whole clipboard, and the max cut below then trims the result.
                try { value += GUIUtility.systemCopyBuffer; } catch { }
                ev.Use();
            }
            else if (ev.character != '\0' && !char.IsControl(ev.character) && !ev.control)
            {
                // Printable characters, accented ones included, are appended unless Ctrl is held.
                value += ev.character;
                ev.Use();
            }

            // The length cap is applied only after a key press on the focused field, so a longer
            // value passed in is returned unchanged until then.
            if (value.Length > max)
                value = value.Substring(0, max);
        }

        string shown = mask != '\0' ? new string(mask, value.Length) : value;
        // The caret blinks in half-second steps: at 1.3 s, (int)2.6 = 2 is even, so it shows; at
        // 1.6 s, the value 3 hides it.
        if (focused && (int)(Time.realtimeSinceStartup * 2f) % 2 == 0)
            shown += "|";

        GUI.Box(r, shown, focused ? Focused : Style);

        // Orientacao quando o campo esta vazio.
        if (value.Length == 0 && !focused && hint.Length > 0)
            GUI.Label(new Rect(r.x + 6, r.y, r.width - 8, r.height), hint, Hint);

        return value;
    }
}
