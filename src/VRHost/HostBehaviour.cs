/*
 * Runs the host's per-frame loop and its built-in IMGUI. Update advances the session, reads server
 * info while Running and ticks modules. OnGUI picks either a module-supplied interface or the
 * built-in input handling, draws modules, then the panel on top. Panel visibility and typed
 * credentials sit in static fields that HostPlugin also reads and writes. A module interface gets
 * BeginGui before drawing and EndGui after it; if either throws, it is dropped and the built-in
 * toggle key, text input and input blocker take over.
 */
using System;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace VRHost
{
    internal sealed class HostBehaviour : MonoBehaviour
    {
        /// <summary>
        /// IL2CPP-injected types need this pointer constructor so the runtime can wrap the native
        /// object.
        /// </summary>
        public HostBehaviour(IntPtr ptr) : base(ptr) { }

        private static bool _uiInit;
        /// <summary>
        /// Set by the first failure in any built-in interface step. It limits error logging to that
        /// first failure and makes the login panel show a config-file hint instead of text fields.
        /// </summary>
        private static bool _fieldsBroken;
        /// <summary>
        /// Shared with HostPlugin, which clears it after login and sets it again in ShowPanel.
        /// </summary>
        internal static bool PanelVisible = true;
        private static string _user = "";
        private static string _pass = "";
        /// <summary>
        /// New password and its confirmation for the change form; they are cleared together with
        /// _pass after each submit.
        /// </summary>
        private static string _newPass = "";
        private static string _confirmPass = "";
        private static bool _remember = true;

        internal static GUIStyle? Box, Title, Label, Error, Dim, Btn;
        /// <summary>
        /// Remembers that the toggle key is down, so OS key repeat while it is held toggles the
        /// panel only once.
        /// </summary>
        private static bool _keyHeld;

        private void Update()
        {
            // realtimeSinceStartup ignores time scale, so session and module timers keep advancing
            // while the game is paused or slowed.
            var now = Time.realtimeSinceStartup;
            Session.Pump(now);
            // Errors from reading server info are swallowed so they never stop ModuleRuntime.Tick
            // on the same frame.
            try { if (Session.State == HostState.Running) GameInfo.ReadServer(now); } catch { }
            ModuleRuntime.Tick(now);
        }

        private void OnGUI()
        {
            // Captured before any drawing, because controls that call Use() change the event's
            // type to Used.
            bool repaint = Event.current.type == EventType.Repaint;

            // Interface do módulo: só com a sessão em Running.
            var ui = Session.State == HostState.Running ? HostApi.ModUi : null;

            // InitStyles runs on every event but does its work only once. A throw is logged once
            // through _fieldsBroken.
            try { InitStyles(); }
            catch (Exception ex) { if (!_fieldsBroken) HostPlugin.Log.LogError("VRHost: interface falhou: " + ex.Message); _fieldsBroken = true; }

            // If BeginGui throws, ui becomes null, so this same event falls through to the
            // built-in input handling below.
            if (ui != null)
                try { ui.BeginGui(); }
                catch (Exception ex) { DropUi(ui, ex); ui = null; }

            // With no module interface, the host handles input itself. Blocker rects are reset on
            // Repaint, and the toggle key is checked. Text input is captured only while the panel
            // is visible and the session is either not Running or has the login open.
            if (ui == null)
            {
                if (repaint) UiBlocker.Clear();
                try
                {
                    HandleToggleKey();
                    TextInput.BeginEvent(PanelVisible && (Session.State != HostState.Running || Session.LoginOpen));
                }
                catch (Exception ex) { if (!_fieldsBroken) HostPlugin.Log.LogError("VRHost: interface falhou: " + ex.Message); _fieldsBroken = true; }
            }

            // Modules draw on every event and before the panel, and later IMGUI calls render on
            // top, so the panel appears over module drawing.
            ModuleRuntime.Draw();
            if (PanelVisible)
                try { DrawPanel(); }
                catch (Exception ex) { if (!_fieldsBroken) HostPlugin.Log.LogError("VRHost: painel falhou: " + ex.Message); _fieldsBroken = true; }
            // EndGui runs only if the same interface is still installed after drawing. If it was
            // replaced or dropped meanwhile, the built-in blocker rects are applied instead, and
            // only on Repaint.
            if (ui != null && HostApi.ModUi == ui)
                try { ui.EndGui(); } catch (Exception ex) { DropUi(ui, ex); }
            else if (repaint)
                UiBlocker.Apply();
        }

        // Interface do módulo que falhou em Begin/EndGui: avisa e volta à embutida.
        private static void DropUi(ModuleUi ui, Exception ex)
        {
            HostPlugin.Log.LogError($"VRHost: interface do modulo falhou ({ex.GetType().Name}: {ex.Message}); usando a embutida.");
            // The interface is cleared only if it is still the current one, so a newer interface
            // set meanwhile is kept.
            if (HostApi.ModUi == ui) HostApi.SetUi(null);
        }

        private static void HandleToggleKey()
        {
            var e = Event.current;
            // Events for any other key, including their KeyUp, leave _keyHeld untouched.
            if (e.keyCode != HostPlugin.PanelKey.Value) return;
            if (e.type == EventType.KeyDown)
            {
                if (!_keyHeld)
                {
                    if (PanelVisible) Hide();
                    else PanelVisible = true;
                }
                _keyHeld = true;
                // Consuming the KeyDown marks it Used, so later GUI code this event does not act
                // on the hotkey.
                e.Use();
            }
            else if (e.type == EventType.KeyUp) _keyHeld = false;
        }

        private static void InitStyles()
        {
            if (_uiInit) return;
            // The flag is set before any work, so a failure partway is never retried and later
            // styles may stay null.
            _uiInit = true;
            // The login field starts prefilled from the config, which HidePanelAfterLogin keeps up
            // to date.
            _user = HostPlugin.Username.Value ?? "";
            _remember = HostPlugin.Remember.Value;

            // A 1x1 texture is stretched as a solid panel background. HideAndDontSave keeps it out
            // of scene saves and unloads.
            var panelBg = new Texture2D(1, 1);
            panelBg.hideFlags = HideFlags.HideAndDontSave;
            panelBg.SetPixel(0, 0, new Color(0.06f, 0.05f, 0.08f, 0.96f));
            panelBg.Apply();
            Box = new GUIStyle { normal = { background = panelBg } };

            Title = new GUIStyle { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.91f, 0.72f, 0.29f) } };
            Label = new GUIStyle { fontSize = 13, wordWrap = true, normal = { textColor = new Color(0.9f, 0.88f, 0.85f) } };
            Error = new GUIStyle { fontSize = 12, wordWrap = true, normal = { textColor = new Color(1f, 0.42f, 0.38f) } };
            Dim = new GUIStyle { fontSize = 11, wordWrap = true, normal = { textColor = new Color(0.65f, 0.63f, 0.6f) } };
            // GUI.skin is read here because this runs inside OnGUI; Btn simply reuses the skin's
            // default button.
            Btn = GUI.skin.button;
            TextInput.Init();
        }

        private static void DrawPanel()
        {
            // NeedPassword shows the change form. Running with a free session and the login open
            // shows the login. Any other Running case draws the fallback only when no module owns
            // the main panel. Every other state, such as Working, shows the login, whose button
            // then reads "Aguarde...".
            switch (Session.State)
            {
                case HostState.NeedPassword: DrawPasswordChange(); break;
                case HostState.Running when Session.IsFree && Session.LoginOpen:
                    DrawLogin();
                    break;
                case HostState.Running:
                    if (string.IsNullOrEmpty(HostApi.MainPanelOwner)) DrawFallback();
                    break;
                default: DrawLogin(); break;
            }
        }

        /// <summary>
        /// Before Running, windows go through Windows.Window; once Running, they go through
        /// HostApi.Window. Example: w=340 and h=268 on 1920x1080 give x=(1920-340)/2=790 and
        /// y=(1080-268)/2=406. A given top replaces only the vertical centering.
        /// </summary>
        private static Rect Center(string id, float w, float h, float? top = null) => Session.State != HostState.Running
            ? Windows.Window(id, new Rect((Screen.width - w) / 2f, top ?? (Screen.height - h) / 2f, w, h))
            : HostApi.Window(id, new Rect((Screen.width - w) / 2f, top ?? (Screen.height - h) / 2f, w, h));

        private static void DrawLogin()
        {
            bool free = Session.IsFree;
            const float pw = 340f;
            // A free session adds exactly 32 px for the "Voltar" button: 268-236, which matches
            // the y += 32 below.
            float ph = free ? 268f : 236f;
            var area = Center("vrhost.login", pw, ph);
            float x = area.x, y = area.y + 8f;

            GUI.Label(new Rect(x, y, pw, 24f), "VRHost", free ? HostApi.TitleStyle : Title);
            y += 34f;

            // While busy, the button shows a wait text and both click and Enter are ignored.
            bool busy = Session.State == HostState.Working || Session.LoginBusy;
            // With broken fields only the hint is drawn; the early return also skips the status
            // line.
            if (_fieldsBroken)
            {
                GUI.Label(new Rect(x + 14f, y, pw - 28f, 70f),
                    "Campos de texto indisponiveis. Preencha Usuario e Senha em\n" +
                    "BepInEx\\config\\meldara.vrising.vrhost.cfg e reinicie.", Label);
                return;
            }

            GUI.Label(new Rect(x + 14f, y + 3f, 70f, 20f), "Usuario", Label);
            // A free session uses HostApi.TextField; otherwise it uses the host's own TextInput.
            // Both cap input at 64 characters.
            _user = free
                ? HostApi.TextField(new Rect(x + 88f, y, pw - 102f, 24f), _user, 64, '\0', "login.user", "", "/src/Host/HostBehaviour.cs", 170)
                : TextInput.Field(new Rect(x + 88f, y, pw - 102f, 24f), _user, 64);
            y += 32f;
            GUI.Label(new Rect(x + 14f, y + 3f, 70f, 20f), "Senha", Label);
            _pass = free
                ? HostApi.TextField(new Rect(x + 88f, y, pw - 102f, 24f), _pass, 128, '*', "login.pass", "", "/src/Host/HostBehaviour.cs", 173)
                : TextInput.Field(new Rect(x + 88f, y, pw - 102f, 24f), _pass, 128, '*');
            y += 32f;
            _remember = GUI.Toggle(new Rect(x + 88f, y, pw - 102f, 20f), _remember, " Lembrar neste PC");
            y += 28f;

            // Enter on KeyDown submits as well. The non-short-circuit | makes GUI.Button run on
            // every event even when Enter was pressed, so the button is still drawn and handled.
            bool enter = Event.current.type == EventType.KeyDown &&
                (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            if ((GUI.Button(new Rect(x + 88f, y, pw - 102f, 28f), busy ? "Aguarde..." : "OK", Btn) | enter) && !busy)
            {
                // The remember choice is saved to the config before the login starts.
                HostPlugin.Remember.Value = _remember;
                Session.Login(_user, _pass, _remember);
                // The password is cleared once it has been handed to Session.Login, so it is not
                // kept in the field.
                _pass = "";
            }
            y += 34f;
            if (free && GUI.Button(new Rect(x + 88f, y, pw - 102f, 26f), "Voltar", Btn))
            {
                // Closing the login clears focus in both text systems, so keystrokes no longer go
                // to hidden fields.
                Session.LoginOpen = false;
                TextInput.Unfocus();
                HostApi.ClearTextFocus();
            }
            if (free) y += 32f;
            // Only error statuses are shown on the login; normal progress text is not.
            if (Session.StatusIsError)
                GUI.Label(new Rect(x + 14f, y, pw - 28f, 20f), Session.Status, Error);
        }

        private static void DrawPasswordChange()
        {
            // When the old password is needed, a "Senha atual" row is added, making the form 32 px
            // taller (242 vs 210).
            bool needOld = Session.NeedsOldPassword;
            var area = Center("vrhost.senha", 360f, needOld ? 242f : 210f);
            float x = area.x, y = area.y + 8f;
            GUI.Label(new Rect(x, y, 360f, 24f), "Trocar senha", Title);
            y += 30f;
            GUI.Label(new Rect(x + 14f, y, 332f, 20f), "Primeiro acesso: defina sua senha.", Dim);
            y += 26f;
            if (needOld)
            {
                GUI.Label(new Rect(x + 14f, y + 3f, 110f, 20f), "Senha atual", Label);
                _pass = TextInput.Field(new Rect(x + 130f, y, 216f, 24f), _pass, 128, '*');
                y += 32f;
            }
            GUI.Label(new Rect(x + 14f, y + 3f, 110f, 20f), "Nova senha", Label);
            _newPass = TextInput.Field(new Rect(x + 130f, y, 216f, 24f), _newPass, 128, '*');
            y += 32f;
            GUI.Label(new Rect(x + 14f, y + 3f, 110f, 20f), "Confirmar", Label);
            _confirmPass = TextInput.Field(new Rect(x + 130f, y, 216f, 24f), _confirmPass, 128, '*');
            y += 34f;
            if (GUI.Button(new Rect(x + 130f, y, 216f, 28f), "Salvar", Btn))
            {
                // Focus is dropped before submitting, then all three fields are wiped by the
                // chained assignment.
                TextInput.Unfocus();
                Session.SubmitPassword(_pass, _newPass, _confirmPass);
                _pass = _confirmPass = _newPass = "";
            }
            y += 34f;
            GUI.Label(new Rect(x + 14f, y, 332f, 24f), Session.Status, Session.StatusIsError ? Error : Dim);
        }

        private static void DrawFallback()
        {
            // top=40 pins this window near the top of the screen instead of centering it
            // vertically.
            var area = Center("vrhost.emergencia", 360f, 150f, 40f);
            float x = area.x, y = area.y + 8f;
            GUI.Label(new Rect(x, y, 360f, 24f), "VRHost", Title);
            y += 30f;
            GUI.Label(new Rect(x + 14f, y, 332f, 20f), Session.IsFree ? "Sem login" : "Conta: " + Session.User, Label);
            y += 22f;
            GUI.Label(new Rect(x + 14f, y, 332f, 36f), "Painel de scripts indisponivel (VRHost.Core nao carregou). " +
                "Veja o LogOutput.log.", Dim);
            y += 40f;
            if (Session.IsFree)
            {
                if (GUI.Button(new Rect(x + 14f, y, 150f, 26f), "Entrar", Btn)) HostApi.ShowLogin();
            }
            else if (GUI.Button(new Rect(x + 14f, y, 150f, 26f), "Sair", Btn)) Session.Logout("Voce saiu");
            // The close button is right-aligned: x+360-164 with a width of 150 leaves the same 14
            // px margin as the left side. Its label shows the configured key.
            if (GUI.Button(new Rect(x + 360f - 164f, y, 150f, 26f), $"Fechar ({HostPlugin.PanelKey.Value})", Btn)) Hide();
        }

        internal static void Hide()
        {
            PanelVisible = false;
            TextInput.Unfocus();
            // The module interface is told the panel was hidden. Its exceptions are swallowed so
            // hiding always completes.
            try { HostApi.ModUi?.PanelHidden(); } catch { }
        }
    }
}
