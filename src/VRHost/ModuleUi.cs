/*
 * Turns an arbitrary object that supplies a module's interface into typed delegates. Each delegate
 * is found by reflection on public instance members with exact names and parameter types. Bind
 * resolves everything up front and throws if any member is absent, so an incomplete interface is
 * rejected as a whole instead of failing mid-frame. HostBehaviour then calls BeginGui and EndGui
 * around each OnGUI event, and the remaining delegates serve the host's drawing calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;

namespace VRHost
{
    internal sealed class ModuleUi
    {
        /// <summary>
        /// The source object; every delegate below is bound to this instance.
        /// </summary>
        internal readonly object Owner;
        internal System.Action BeginGui, EndGui, PanelHidden, ClearTextFocus;
        internal System.Func<GUIStyle?> Box, Title, Label, Error, Dim, Button;
        /// <summary>
        /// The parameter list must match the module's method exactly, because M&lt;T&gt; looks it
        /// up by these types.
        /// </summary>
        internal delegate string TextFieldFn(Rect r, string value, int max, char mask, string key, string hint, string file, int line);
        internal TextFieldFn TextField = null!;
        internal System.Func<bool> TextFocused = null!, Dragging = null!;
        /// <summary>
        /// The ref parameter becomes a by-ref type in the lookup, so the module's method must also
        /// declare ref int.
        /// </summary>
        internal delegate int ScrollFn(Rect r, int count, float rowH, ref int first);
        internal ScrollFn ScrollRows = null!;
        internal System.Func<float> ScrollBarWidth = null!, WindowHeaderHeight = null!;
        internal System.Func<string, int, List<string>> WrapText = null!;
        internal System.Action<Rect> BlockInput, Panel;
        internal System.Func<Vector2, bool> PanelContains;
        internal System.Func<string, Rect, Rect> Window;

        private ModuleUi(object owner) { Owner = owner; }

        internal static ModuleUi Bind(object o)
        {
            return new ModuleUi(o)
            {
                BeginGui = M<System.Action>(o, "BeginGui"),
                EndGui = M<System.Action>(o, "EndGui"),
                PanelHidden = M<System.Action>(o, "PanelHidden"),
                ClearTextFocus = M<System.Action>(o, "ClearTextFocus"),
                Box = P<GUIStyle?>(o, "Box"),
                Title = P<GUIStyle?>(o, "Title"),
                Label = P<GUIStyle?>(o, "Label"),
                Error = P<GUIStyle?>(o, "Error"),
                Dim = P<GUIStyle?>(o, "Dim"),
                Button = P<GUIStyle?>(o, "Button"),
                TextField = M<TextFieldFn>(o, "TextField"),
                TextFocused = P<bool>(o, "TextFocused"),
                Dragging = P<bool>(o, "Dragging"),
                ScrollRows = M<ScrollFn>(o, "ScrollRows"),
                ScrollBarWidth = P<float>(o, "ScrollBarWidth"),
                WindowHeaderHeight = P<float>(o, "WindowHeaderHeight"),
                WrapText = M<System.Func<string, int, List<string>>>(o, "WrapText"),
                BlockInput = M<System.Action<Rect>>(o, "BlockInput"),
                Panel = M<System.Action<Rect>>(o, "Panel"),
                PanelContains = M<System.Func<Vector2, bool>>(o, "PanelContains"),
                Window = M<System.Func<string, Rect, Rect>>(o, "Window"),
            };
        }

        private static T M<T>(object o, string name) where T : System.Delegate
        {
            // The parameter types come from the delegate's Invoke, so overload lookup matches
            // exactly. Example: Func<string, Rect, Rect> gives [string, Rect] for Window. The
            // return type is not checked here; CreateDelegate throws if it does not fit.
            var ps = System.Array.ConvertAll(typeof(T).GetMethod("Invoke")!.GetParameters(), p => p.ParameterType);
            var m = o.GetType().GetMethod(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                null, ps, null)
                ?? throw new System.MissingMethodException(o.GetType().FullName, name);
            // The delegate is bound to o, so every call runs on that module object.
            return (T)System.Delegate.CreateDelegate(typeof(T), o, m);
        }

        private static System.Func<T> P<T>(object o, string name)
        {
            // Only a public getter is accepted; a property without one counts as missing.
            var g = o.GetType().GetProperty(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetGetMethod()
                ?? throw new System.MissingMemberException(o.GetType().FullName, name);
            return (System.Func<T>)System.Delegate.CreateDelegate(typeof(System.Func<T>), o, g);
        }
    }
}
