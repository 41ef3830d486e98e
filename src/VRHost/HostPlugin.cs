/*
 * Serves as the BepInEx IL2CPP entry point. Load binds every config entry into static properties
 * that other classes read directly. It then publishes the module callbacks, registers
 * HostBehaviour with IL2CPP, applies Harmony patches and attaches the behaviour to a hidden,
 * persistent GameObject. Finally it starts a session from a saved token, from config credentials
 * or in free mode. Unload undoes this in reverse: modules first, then patches, then the host
 * object.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using UnityEngine;

namespace VRHost
{
    [BepInPlugin(Guid, "VRHost", Version)]
    public sealed class HostPlugin : BasePlugin
    {
        public const string Guid = "meldara.vrising.vrhost";
        public const string Version = "1.7.1";
        /// <summary>
        /// Default for the Url entry; Config.Bind writes it only when the key is not yet in the
        /// config file.
        /// </summary>
        private const string DefaultServer = "https://203.0.113.10:47120";

        // SHA-256 do certificado do servidor TLS do VRHost.
        private const string DefaultPin = "9979efd952fe139a0ee4135889c03273ba6d3ce582f8343a2efbea75920939e4";

        private Harmony? _harmony;
        private GameObject? _host;

        /// <summary>
        /// Assigned at the start of Load; until then it is null, so nothing may log before Load.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;
        internal static ConfigEntry<string> ServerUrl { get; private set; } = null!;
        internal static ConfigEntry<string> CertPin { get; private set; } = null!;
        internal static ConfigEntry<string> Username { get; private set; } = null!;
        internal static ConfigEntry<string> Password { get; private set; } = null!;
        internal static ConfigEntry<bool> Remember { get; private set; } = null!;
        internal static ConfigEntry<KeyCode> PanelKey { get; private set; } = null!;
        internal static ConfigEntry<string> DevModules { get; private set; } = null!;
        internal static ConfigEntry<string> ScriptsOff { get; private set; } = null!;
        internal static ConfigEntry<string> WindowPositions { get; private set; } = null!;
        internal static ConfigEntry<float> TelemetryInterval { get; private set; } = null!;

        /// <summary>
        /// Clamped to 30..600 seconds. Examples: 10 becomes 30, 900 becomes 600, and an unbound
        /// entry gives 120.
        /// </summary>
        internal static float TelemetrySeconds => Mathf.Clamp(TelemetryInterval?.Value ?? 120f, 30f, 600f);

        public override void Load()
        {
            Log = base.Log;
            ServerUrl = Config.Bind("Servidor", "Url", DefaultServer, "Endereco do servidor VRHost.");
            CertPin = Config.Bind("Servidor", "CertPin", DefaultPin,
                "SHA-256 do certificado do servidor (vrhost-admin pin). Varios separados por virgula. Vazio = validacao normal por CA (so com dominio e certificado publico).");
            Username = Config.Bind("Conta", "Usuario", "", "Usuario (preenchido sozinho depois do primeiro login).");
            Password = Config.Bind("Conta", "Senha", "", "Opcional: login automatico sem a janela. Depois de entrar com 'Lembrar' ligado a senha e apagada daqui e fica so o token cifrado (config\\VRHost\\session.bin).");
            Remember = Config.Bind("Conta", "Lembrar", true, "Guardar sessao (30 dias, so neste PC/usuario do Windows).");
            PanelKey = Config.Bind("Interface", "TeclaPainel", KeyCode.Insert, "Mostra/esconde o painel do VRHost.");
            WindowPositions = Config.Bind("Interface", "PosicoesJanelas", "", "Posicao de cada janela arrastada (id=x,y;...). Apague para voltar ao padrao.");
            ScriptsOff = Config.Bind("Interface", "ScriptsDesligados", "", "Scripts desligados no painel SCRIPTS (nomes separados por virgula).");
            DevModules = Config.Bind("Desenvolvimento", "ModulosLocais", "",
                "Modulos locais com hot reload, carregados SO depois do login. Formato: Nome|C:\\caminho\\Logica.dll|Namespace.Tipo[|arquivo.cfg] ; separados por ';'");
            TelemetryInterval = Config.Bind("Telemetria", "IntervaloSegundos", 120f,
                "A cada quantos segundos os logs dos modulos sao enviados, sem login e com conta.");

            // Installed first so the module log and active callbacks exist before any session or
            // module can start.
            ModuleApi.Install();

            // The type must be registered with IL2CPP before AddComponent<HostBehaviour> below can
            // succeed.
            ClassInjector.RegisterTypeInIl2Cpp<HostBehaviour>();
            _harmony = new Harmony(Guid);
            // PatchAll applies every Harmony patch class found in this assembly.
            _harmony.PatchAll(typeof(HostPlugin).Assembly);

            // HideAndDontSave plus DontDestroyOnLoad keeps the host object alive across scene
            // loads and out of the hierarchy.
            _host = new GameObject("VRHostBehaviour")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            Object.DontDestroyOnLoad(_host);
            _host.AddComponent<HostBehaviour>();

            Log.LogInfo($"VRHost {Version} carregado. Servidor: {ServerUrl.Value}");

            // The saved session wins. Config credentials are used only when both username and
            // password are set. Otherwise the session starts free.
            if (Session.HasSavedSession)
                Session.TryAutoLogin();
            else if (!string.IsNullOrEmpty(Username.Value) && !string.IsNullOrEmpty(Password.Value))
                Session.Login(Username.Value, Password.Value, Remember.Value);
            else
                Session.StartFree();
        }

        internal static void HidePanelAfterLogin()
        {
            HostBehaviour.PanelVisible = false;
            // Com sessão salva a senha não fica em claro na config: a partir daqui
            // o login é o token cifrado. Sem sessão salva (Remember desligado) a senha fica.
            if (Remember.Value && Session.HasSavedSession && !string.IsNullOrEmpty(Password.Value))
                Password.Value = "";
            // Writing the username back lets InitStyles prefill the login field on the next start.
            if (!string.IsNullOrEmpty(Session.User)) Username.Value = Session.User;
        }

        internal static void ShowPanel() => HostBehaviour.PanelVisible = true;

        public override bool Unload()
        {
            // Modules are unloaded before patches are removed and the behaviour is destroyed, so
            // module teardown still runs with the host in place.
            ModuleRuntime.UnloadAll();
            _harmony?.UnpatchAll(Guid);
            if (_host != null) Object.Destroy(_host);
            _host = null;
            return true;
        }
    }
}
