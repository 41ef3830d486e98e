/*
 * Keeps the client's account session and its downloaded modules in step with the server, all
 * driven from the game's update loop. Network calls run on background tasks through Run, and their
 * results are queued and applied in Pump on the game thread. A telemetry generation counter goes
 * up on every session change, so late replies from an earlier session find a different value and
 * are dropped. Login, auto-login and the free mode all end in the same step: download everything
 * first, then load it. After that, Pump drives heartbeats, module resyncs that wait for combat to
 * end, and batched telemetry uploads.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BepInEx;
using ProjectM;
using UnityEngine;

namespace VRHost;

/// <summary>
/// Working covers any login, refresh or download in progress. NeedPassword holds a signed-in
/// account until a new password is set. Running means modules are loaded, either for an account or,
/// when IsFree is set, for the free mode.
/// </summary>
internal enum HostState
{
    LoggedOut,
    Working,
    NeedPassword,
    Running,
}

/// <summary>
/// Ciclo do cliente: login, troca de senha temporaria, download autenticado dos modulos, heartbeat
/// com re-sincronizacao transparente e envio de telemetria. Roda no Update, na thread do jogo;
/// o trabalho de rede fica em fundo e o retorno entra por fila.
/// </summary>
internal static class Session
{
    internal static HostState State { get; private set; } = HostState.LoggedOut;
    internal static string Status { get; private set; } = "";
    internal static bool StatusIsError { get; private set; }
    internal static string User { get; private set; } = "";
    internal static bool IsAdmin { get; private set; }
    internal static DateTime? AccountExpires { get; private set; }
    internal static bool IsFree { get; private set; }

    /// <summary>
    /// Created on first use of Api and dropped on logout, so the next session builds a new client
    /// from the current server URL and certificate pin settings.
    /// </summary>
    private static ApiClient? _api;
    /// <summary>
    /// Callbacks queued by background tasks. Pump drains this queue on the game thread, so session
    /// state is updated there and not from network threads.
    /// </summary>
    private static readonly ConcurrentQueue<Action> _main = new();
    private static float _nextBeat;
    private static float _nextTele;
    /// <summary>
    /// Heartbeat interval in seconds. It is replaced by the server's value clamped to 15..600, so a
    /// reply of 5 gives 15 and a reply of 900 gives 600.
    /// </summary>
    private static float _beatEvery = 60f;
    /// <summary>
    /// Counts account heartbeats that failed in a row with an error other than 401. It is reset on
    /// success or at a new login, and five in a row drop the session.
    /// </summary>
    private static int _beatFailures;
    private static bool _beatBusy, _teleBusy;
    /// <summary>
    /// Password typed at login, kept only until the session starts or a password change succeeds,
    /// so a forced change can reuse it as the old password.
    /// </summary>
    private static string _loginPass = "";
    /// <summary>
    /// Realtime at which Pump retries the free mode while logged out; -1 means no retry is
    /// scheduled.
    /// </summary>
    private static float _nextFreeTry = -1f;
    private static string RememberPath => Path.Combine(Paths.ConfigPath, "VRHost", "session.bin");

    private static ApiClient Api =>
        _api ??= new ApiClient(HostPlugin.ServerUrl.Value, HostPlugin.CertPin.Value);

    /// <summary>Cliente de API apenas quando logado (null em modo gratis: modulos gratis nao reportam uso).</summary>
    internal static ApiClient? Client => State == HostState.Running && !IsFree ? _api : null;

    /// <summary>
    /// Reads the stored file on every call, so it reflects a logout or a fatal refresh failure at
    /// once.
    /// </summary>
    internal static bool HasSavedSession => SecretStore.Load(RememberPath) != null;

    /// <summary>
    /// True once the login password has been cleared, which means the password form must ask for
    /// the current password.
    /// </summary>
    internal static bool NeedsOldPassword => _loginPass.Length == 0;

    // ------------------------------------------------------------------ UI

    internal static bool LoginOpen;
    internal static bool LoginBusy => _loginBusy;
    private static bool _loginBusy; // login em andamento durante o modo gratis

    /// <summary>
    /// Each status change is also written to the plugin log, as a warning when it is an error.
    /// </summary>
    private static void SetStatus(string text, bool error = false)
    {
        Status = text;
        StatusIsError = error;
        if (error) HostPlugin.Log.LogWarning("VRHost: " + text);
        else HostPlugin.Log.LogInfo("VRHost: " + text);
    }

    internal static void ShowError(string text) => SetStatus(text, error: true);

    // ------------------------------------------------------------------ main thread

    private static void OnMain(Action a) => _main.Enqueue(a);

    /// <summary>
    /// Same queue as OnMain, exposed so other classes can run code on the game thread during the
    /// next Pump.
    /// </summary>
    internal static void Post(Action a) => _main.Enqueue(a);

    internal static void Background(Func<Task> work) => Run(work);

    /// <summary>
    /// Called every frame with realtime seconds; all timers in this class are compared against that
    /// value.
    /// </summary>
    internal static void Pump(float now)
    {
        // Each callback runs in its own try, so one that throws is logged and the rest of the
        // queue still runs this frame.
        while (_main.TryDequeue(out var a))
        {
            try { a(); }
            catch (Exception e) { HostPlugin.Log.LogError("VRHost: " + e); }
        }

        // The free-mode retry fires once. The sentinel is then restored, so the retry does not
        // repeat until something schedules it again.
        if (State == HostState.LoggedOut && _nextFreeTry >= 0f && now >= _nextFreeTry)
        {
            _nextFreeTry = -1f;
            StartFree();
        }

        // Pending module updates belong to the session that fetched them, so they are dropped
        // whenever no session is running.
        if (State != HostState.Running) { _deferred.Clear(); return; }

        // A pause set by UpdateTelemetry ends here once its UTC time has passed, turning
        // collection back on without waiting for another heartbeat.
        if (_telemetryResumeAt != default && DateTime.UtcNow >= _telemetryResumeAt)
        {
            _telemetryResumeAt = default;
            TelemetryBuffer.Enabled = true;
        }
        UsageTracker.Tick();
        // Deferred updates are rechecked at most every half second, because each check asks
        // ModuleApi which modules are busy.
        if (_deferred.Count > 0 && now >= _nextDeferCheck)
        {
            _nextDeferCheck = now + 0.5f;
            ApplyDeferred();
        }
        // The next slot is set before sending, and _beatBusy prevents overlapping beats, so a slow
        // reply only delays the next beat. A free session uses the device heartbeat instead of the
        // account one.
        if (!_beatBusy && now >= _nextBeat)
        {
            _nextBeat = now + _beatEvery;
            if (IsFree) FreeBeat(); else Beat();
        }
        // Uploads start only while telemetry is enabled and no earlier upload is still running.
        if (TelemetryBuffer.Enabled && !_teleBusy && now >= _nextTele)
        {
            _nextTele = now + HostPlugin.TelemetrySeconds;
            SendTelemetry();
        }
    }

    /// <summary>
    /// Uses the stored refresh token to start an account session without asking for credentials.
    /// Does nothing when no token is saved.
    /// </summary>
    internal static void TryAutoLogin()
    {
        var saved = SecretStore.Load(RememberPath);
        if (saved == null) return;
        State = HostState.Working;
        SetStatus("Entrando com a sessao salva...");
        Run(async () =>
        {
            try
            {
                var res = await Api.Refresh(saved).ConfigureAwait(false);
                AfterAuth(res, remember: true);
            }
            catch (ApiException ex)
            {
                // A fatal error deletes the stored token, so later launches stop retrying it;
                // other errors keep it for the next attempt. In both cases the client falls back
                // to the free mode.
                if (ex.Fatal) SecretStore.Save(RememberPath, null);
                OnMain(() => { State = HostState.LoggedOut; SetStatus(ex.Message, error: true); StartFree(); });
            }
        });
    }

    internal static void Login(string user, string pass, bool remember)
    {
        // Login is allowed from the logged-out state, or from a running free session with no login
        // already in progress. In the second case the free modules keep running, and _loginBusy is
        // used instead of Working.
        var fromFree = State == HostState.Running && IsFree;
        if (State != HostState.LoggedOut)
        {
            if (!(fromFree && !_loginBusy)) return;
        }
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass))
        {
            SetStatus("Preencha usuario e senha", error: true);
            return;
        }
        if (fromFree) _loginBusy = true;
        else State = HostState.Working;
        // Cancels any pending free retry so it cannot start while the credentials are being
        // checked.
        _nextFreeTry = -1f;
        // Kept so a required password change can be submitted without retyping the current
        // password.
        _loginPass = pass;
        SetStatus("Conectando...");
        Run(async () =>
        {
            try
            {
                var res = await Api.Login(user.Trim(), pass, remember).ConfigureAwait(false);
                AfterAuth(res, remember);
            }
            catch (ApiException ex)
            {
                OnMain(() =>
                {
                    _loginPass = "";
                    _loginBusy = false;
                    // When coming from free mode, the free session stays up and only the client
                    // token is cleared. Otherwise the free mode is retried one second later.
                    if (fromFree) { Api.Token = null; SetStatus(ex.Message, error: true); }
                    else
                    {
                        State = HostState.LoggedOut;
                        SetStatus(ex.Message, error: true);
                        _nextFreeTry = Time.realtimeSinceStartup + 1f;
                    }
                });
            }
        });
    }

    // ------------------------------------------------------------------ free mode

    /// <summary>
    /// Baixa e ativa o "Pacote gratis" do servidor, sem login. Roda sozinho ao iniciar (Update) e
    /// volta a tentar a cada 60 s enquanto estiver deslogado.
    /// </summary>
    internal static void StartFree()
    {
        // Skipped while another step is in progress or free mode is already running. Starting
        // bumps the telemetry generation, so replies from the previous session are ignored.
        if (State == HostState.Working || (State == HostState.Running && IsFree)) return;
        ResetTelemetry();
        State = HostState.Working;
        var api = Api;
        // The free endpoints are called without an account token.
        api.Token = null;
        Run(async () =>
        {
            try
            {
                var manifest = await api.FreeManifest().ConfigureAwait(false);
                // Everything is downloaded before any state changes. A failed download therefore
                // leaves the loaded modules untouched and ends in the catch below.
                var downloads = await DownloadAll(manifest, free: true).ConfigureAwait(false);
                OnMain(() =>
                {
                    if (State != HostState.Working) return; // login chegou no meio do caminho
                    ModuleRuntime.UnloadAll();
                    UsageTracker.Clear();
                    IsFree = true;
                    TelemetryBuffer.Enabled = true;
                    var n = 0;
                    foreach (var (info, sha) in downloads)
                        if (ModuleRuntime.LoadFromServer(info, sha))
                        {
                            UsageTracker.Loaded(info.Name);
                            n++;
                        }
                    // Records the free manifest so FreeBeat and Resync can tell what changed.
                    Remember(manifest);
                    User = ""; IsAdmin = false; AccountExpires = null;
                    _loginBusy = false;
                    _beatEvery = 60f;
                    _beatFailures = 0;
                    // The first free heartbeat comes after five seconds rather than after a full
                    // interval.
                    _nextBeat = Time.realtimeSinceStartup + 5f;
                    _nextTele = Time.realtimeSinceStartup + HostPlugin.TelemetrySeconds;
                    State = HostState.Running;
                    // Keeps an error from an earlier failed login or refresh on screen; only a
                    // neutral status is cleared.
                    if (!StatusIsError) SetStatus("");
                });
            }
            catch (Exception ex)
            {
                OnMain(() =>
                {
                    State = HostState.LoggedOut;
                    SetStatus("Acesso sem login indisponivel: " + ex.Message, error: true);
                    // A failure keeps the client logged out and schedules another try 60 seconds
                    // later through Pump.
                    _nextFreeTry = Time.realtimeSinceStartup + 60f;
                });
            }
        });
    }

    /// <summary>
    /// Computed once and cached for the rest of the run.
    /// </summary>
    private static string? _freeId;

    /// <summary>
    /// Identificador estavel do dispositivo no modo gratis: hash salgado do HWID, nunca o HWID bruto
    /// — o valor original nao pode ser recuperado a partir do que e enviado.
    /// </summary>
    private static string FreeId => _freeId ??= Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes("vrhost-free:" + Hwid.Value))).ToLowerInvariant();

    /// <summary>
    /// Device heartbeat for the free mode. It reports enabled module names, game context and usage
    /// since the last beat, and the reply can change the interval, the telemetry permission and the
    /// module set.
    /// </summary>
    private static void FreeBeat()
    {
        _beatBusy = true;
        var api = Api;
        var gen = _telemetryGeneration;
        // Usage is taken out of the tracker now and put back with Restore if the call fails, so
        // each use is counted exactly once.
        var usage = UsageTracker.Collect();
        var body = new
        {
            device_id = FreeId,
            modules = ModuleRuntime.Modules.Where(m => m.Enabled).Select(m => m.Name).ToList(),
            client = HostPlugin.Version,
            character = GameInfo.Character,
            game_server = GameInfo.ServerName,
            game_server_address = GameInfo.ServerAddress,
            usage = usage.Select(u => new { module = u.module, activations = u.activeSec, seconds = u.loadedSec }).ToList(),
        };
        Run(async () =>
        {
            try
            {
                var beat = await api.FreeBeat(body).ConfigureAwait(false);
                // Module names from the reply, sorted ordinally and comma-joined, then compared
                // with _loadedSet to decide whether to resync.
                var set = string.Join(",", beat.Modules.OrderBy(x => x, StringComparer.Ordinal));
                OnMain(() =>
                {
                    if (gen != _telemetryGeneration) return;
                    _beatBusy = false;
                    _beatEvery = Math.Clamp(beat.HeartbeatSeconds, 15, 600);
                    UpdateTelemetry(beat.TelemetryEnabled);
                });
                // If the session changed during the call, the resync is skipped, because its
                // results would belong to the new session.
                if (gen != _telemetryGeneration) return;
                if (set != _loadedSet) await Resync(api, free: true).ConfigureAwait(false);
            }
            catch (ApiException)
            {
                OnMain(() =>
                {
                    if (gen != _telemetryGeneration) return;
                    _beatBusy = false;
                    UsageTracker.Restore(usage); // tentar de novo, sem duplicar nem perder uso
                });
            }
        });
    }

    internal static void SubmitPassword(string oldPass, string newPass, string confirm)
    {
        // Accepted both for a forced change and for a voluntary change from a running session.
        if (State != HostState.NeedPassword && State != HostState.Running) return;
        if (newPass != confirm) { SetStatus("a confirmacao nao confere", error: true); return; }
        // Example: "abc12" has five characters and is rejected before any request is sent.
        if (newPass.Length < 6) { SetStatus("a nova senha precisa de ao menos 6 caracteres", error: true); return; }
        // An empty old password falls back to the one kept from login. Once that has been cleared,
        // the user must type it.
        if (string.IsNullOrEmpty(oldPass)) oldPass = _loginPass;
        if (string.IsNullOrEmpty(oldPass)) { SetStatus("informe a senha atual", error: true); return; }
        SetStatus("Trocando a senha...");
        Run(async () =>
        {
            try
            {
                var res = await Api.ChangePassword(oldPass, newPass).ConfigureAwait(false);
                OnMain(() => _loginPass = "");
                // New tokens are stored only if a session was already saved, which keeps the
                // user's earlier remember choice.
                AfterAuth(res, remember: HasSavedSession);
            }
            catch (ApiException ex)
            {
                OnMain(() => SetStatus(ex.Message, error: true));
            }
        });
    }

    internal static void Logout(string reason = "Sessao encerrada")
    {
        // The old client is kept long enough to send the logout call with its token in the
        // background. _api is then dropped, so the free mode builds a new client.
        var api = _api;
        ResetTelemetry();
        ModuleRuntime.UnloadAll();
        UsageTracker.Clear();
        SecretStore.Save(RememberPath, null); // logout explicito apaga a sessao salva
        State = HostState.LoggedOut;
        _loginPass = "";
        // An empty list resets _loadedSet and _loadedShas, so the next resync treats every module
        // as new.
        Remember(new List<ModuleInfo>());
        User = ""; IsAdmin = false; IsFree = false; LoginOpen = false;
        _loginBusy = false;
        SetStatus(reason);
        if (api?.Token != null) Run(api.Logout);
        _api = null;
        StartFree(); // volta ao modo gratis
    }

    // ------------------------------------------------------------------ pos-login

    private static void AfterAuth(LoginResponse res, bool remember)
    {
        // Runs on the background task that made the auth call. The token is set here so the
        // following calls already use it.
        Api.Token = res.Token;
        // For a forced password change, this queued cleanup stops telemetry and unloads any free
        // modules. The queue is FIFO, so it runs before the state change queued below.
        if (res.MustChangePassword)
        {
            OnMain(() => { ResetTelemetry(); if (IsFree) { ModuleRuntime.UnloadAll(); IsFree = false; } _loginBusy = false; LoginOpen = false; });
        }
        // The refresh token is stored only when remembering was requested and the server returned
        // one; otherwise the stored file is left as it was.
        if (remember && res.RefreshToken != null) SecretStore.Save(RememberPath, res.RefreshToken);
        if (res.MustChangePassword)
        {
            OnMain(() =>
            {
                User = res.User;
                IsAdmin = res.IsAdmin;
                State = HostState.NeedPassword;
                HostPlugin.ShowPanel();
                SetStatus("Defina uma nova senha para continuar");
            });
            return;
        }

        // Otherwise, modules are downloaded and loaded in a separate background task.
        Run(() => Begin(res));
    }

    private static async Task Begin(LoginResponse res)
    {
        // All modules are fetched before the running state is touched. A failed download throws
        // out to Run, which logs and reports it.
        var downloads = await DownloadAll(res.Modules).ConfigureAwait(false);
        OnMain(() =>
        {
            // On the game thread, whatever was loaded before, including a free session, is
            // replaced in one step.
            ResetTelemetry();
            ModuleRuntime.UnloadAll();
            UsageTracker.Clear();
            _loginPass = "";
            User = res.User;
            IsAdmin = res.IsAdmin;
            AccountExpires = res.AccountExpiresAt;
            _beatEvery = Math.Clamp(res.HeartbeatSeconds, 15, 600);
            _beatFailures = 0;
            IsFree = false; LoginOpen = false; _loginBusy = false;
            TelemetryBuffer.Enabled = true;
            var n = 0;
            foreach (var (info, sha) in downloads)
                if (ModuleRuntime.LoadFromServer(info, sha))
                {
                    UsageTracker.Loaded(info.Name);
                    n++;
                }
            // Local modules from the DevModules setting load after the server ones, and only if
            // their file exists. They count toward the number shown but are not part of the
            // remembered set.
            foreach (var spec in DevSpec.Parse(HostPlugin.DevModules.Value))
                if (File.Exists(spec.Path) && ModuleRuntime.LoadFromDisk(spec.Name, spec.Path, spec.EntryType, spec.ConfigFile))
                {
                    UsageTracker.Loaded(spec.Name);
                    n++;
                }
            Remember(res.Modules);
            State = HostState.Running;
            var now = Time.realtimeSinceStartup;
            // The first account heartbeat comes a full interval after login.
            _nextBeat = now + _beatEvery;
            _nextTele = now + HostPlugin.TelemetrySeconds;
            SetStatus($"Conectado como {res.User} - {n} modulo(s) ativo(s)");
            HostPlugin.HidePanelAfterLogin();
        });
    }

    private static async Task<List<(ModuleInfo info, byte[] data)>> DownloadAll(List<ModuleInfo> modules, bool free = false)
    {
        var list = new List<(ModuleInfo, byte[])>();
        // Downloads run one at a time in ascending Order. For example, orders 2, 0 and 1 fetch the
        // order-0 module first. Any failure throws and discards the whole list.
        foreach (var m in modules.OrderBy(m => m.Order))
        {
            OnMain(() => SetStatus("Baixando " + m.Name + "..."));
            // Free modules and account modules come from different endpoints.
            list.Add((m, await (free ? Api.FreeModule(m.Name) : Api.Module(m.Name)).ConfigureAwait(false)));
        }
        return list;
    }

    /// <summary>
    /// Comma-joined key of the current module set, in SetKey format after each Remember.
    /// </summary>
    private static string _loadedSet = "";
    /// <summary>
    /// Replaced as a whole and never edited in place, so Resync on a background thread reads a
    /// consistent snapshot.
    /// </summary>
    private static volatile Dictionary<string, string> _loadedShas = new(); // modulo -> sha carregado (atomizado)
    /// <summary>
    /// Each module becomes its name, "@" and the first 12 characters of its hash, sorted ordinally.
    /// For example, modules b and a give "a@…,b@…" in that order.
    /// </summary>
    private static string SetKey(IEnumerable<ModuleInfo> mods) =>
        string.Join(",", mods.Select(m => m.Name + "@" + m.Sha256[..12]).OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>
    /// Called after every full load or resync, and with an empty list on logout.
    /// </summary>
    private static void Remember(List<ModuleInfo> mods)
    {
        _loadedSet = SetKey(mods);
        _loadedShas = mods.ToDictionary(m => m.Name, m => m.Sha256, StringComparer.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------ heartbeat + resync

    private static void Beat()
    {
        // Account heartbeat. Unlike FreeBeat, it lists every loaded module, enabled or not, and
        // sends no device id.
        _beatBusy = true;
        var api = Api;
        var gen = _telemetryGeneration;
        // Collected now and restored if the call fails, in the same way as the free heartbeat.
        var usage = UsageTracker.Collect();
        var body = new
        {
            character = GameInfo.Character,
            game_server = GameInfo.ServerName,
            game_server_address = GameInfo.ServerAddress,
            modules = ModuleRuntime.Modules.Select(m => m.Name).ToList(),
            usage = usage.Select(u => new { module = u.module, activations = u.activeSec, seconds = u.loadedSec }).ToList(),
        };
        Run(async () =>
        {
            try
            {
                var beat = await api.Beat(body).ConfigureAwait(false);
                OnMain(() =>
                {
                    if (gen != _telemetryGeneration) return;
                    // A successful reply clears the failure count. The account interval is not
                    // changed here, only at login.
                    _beatFailures = 0;
                    _beatBusy = false;
                    UpdateTelemetry(beat.TelemetryEnabled);
                });
            }
            catch (ApiException ex)
            {
                OnMain(() =>
                {
                    if (gen != _telemetryGeneration) return;
                    _beatBusy = false;
                    // A 401 ends the session at once: modules are unloaded, and the client either
                    // refreshes with the saved token or falls back to the free mode.
                    if (ex.Status == 401)
                    {
                        // acesso revogado/bloqueado: descarrega na hora
                        if (State != HostState.Running) return;
                        ModuleRuntime.UnloadAll();
                        State = HostState.LoggedOut;
                        ResetTelemetry();
                        SetStatus("Desconectado: " + ex.Message, error: true);
                        HostPlugin.ShowPanel();
                        if (ex.Status == 401 && HasSavedSession) TryAutoLogin();
                        else StartFree();
                        return;
                    }
                    // Other errors keep the modules and put the usage back. For example, with four
                    // earlier failures, this fifth one unloads everything and retries the free
                    // mode after 60 s.
                    UsageTracker.Restore(usage);
                    if (++_beatFailures >= 5 && State == HostState.Running)
                    {
                        ResetTelemetry();
                        ModuleRuntime.UnloadAll();
                        State = HostState.LoggedOut;
                        SetStatus("Sem contato com o servidor: " + ex.Message, error: true);
                        HostPlugin.ShowPanel();
                        _nextFreeTry = Time.realtimeSinceStartup + 60f; // segue no gratis assim que voltar
                    }
                });
            }
        });
    }

    /// <summary>Compara o conjunto de modulos do servidor com o carregado e baixa o que mudou.</summary>
    private static async Task Resync(ApiClient api, bool free = false)
    {
        // Snapshot of the generation; if the session changes before the results arrive, they are
        // discarded.
        var gen = _telemetryGeneration;
        try
        {
            var fresh = free ? await api.FreeManifest().ConfigureAwait(false) : await api.Manifest().ConfigureAwait(false);
            var loaded = _loadedShas;
            // Modules that are missing from the loaded map, or whose hash differs (compared
            // without case), are downloaded; unchanged ones are skipped.
            var toDownload = fresh.Where(f =>
                !loaded.TryGetValue(f.Name, out var sha) || !string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase)).ToList();
            var downloads = await DownloadAll(toDownload, free).ConfigureAwait(false);
            OnMain(() =>
            {
                // Results apply only to the same session, while it is still running and still in
                // the same mode.
                if (gen != _telemetryGeneration || State != HostState.Running || IsFree != free) return;
                // Server modules that left the manifest are unloaded at once, unlike updates,
                // which wait for combat to end. Modules from other sources are kept.
                foreach (var m in ModuleRuntime.Modules.Where(m => m.Source == "servidor" && fresh.All(f => !f.Name.Equals(m.Name, StringComparison.OrdinalIgnoreCase))).ToList())
                {
                    ModuleRuntime.Unload(m.Name);
                    UsageTracker.Removed(m.Name);
                }
                // Keyed by name, so a newer pending version of a module replaces an older one.
                foreach (var (info, data) in downloads) _deferred[info.Name] = (info, data); // aplica quando estiver ocioso
                // The new manifest is remembered before the updates load, so later beats do not
                // fetch them again.
                Remember(fresh);
                // Tries to apply at once; if any module is busy, Pump retries every half second.
                ApplyDeferred();
            });
        }
        catch (ApiException ex)
        {
            OnMain(() => SetStatus("Falha ao atualizar modulos: " + ex.Message, error: true));
        }
    }

    /// <summary>
    /// Atualizacoes de modulos vindas do servidor esperam todos os modulos carregados sairem de
    /// combate antes de trocar os assemblies.
    /// </summary>
    private static readonly Dictionary<string, (ModuleInfo info, byte[] data)> _deferred = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last waiting message shown, so the same note is not logged again on every check.
    /// </summary>
    private static string _deferNote = "";
    private static float _nextDeferCheck;

    private static void ApplyDeferred()
    {
        if (_deferred.Count == 0) return;
        // Names of the modules that are busy right now; any entry holds back every pending update.
        var busy = ModuleApi.BusyNow();
        if (busy.Count > 0)
        {
            var note = $"Atualizacao pendente ({string.Join(", ", _deferred.Keys)}): aguardando {string.Join(", ", busy)} sair da luta";
            if (note != _deferNote) { _deferNote = note; SetStatus(note); HostPlugin.Log.LogInfo("VRHost: " + note); }
            return;
        }
        // The pending set is copied and cleared before loading, so the queue ends up empty even if
        // a load fails.
        var batch = _deferred.Values.ToList();
        _deferred.Clear();
        _deferNote = "";
        var n = 0;
        foreach (var (info, data) in batch)
            if (!ModuleRuntime.Modules.Any(m => m.DevPath != null && m.Name.Equals(info.Name, StringComparison.OrdinalIgnoreCase)) &&
                ModuleRuntime.LoadFromServer(info, data)) // modulo carregado do disco nao e substituido pelo do servidor
            {
                UsageTracker.Loaded(info.Name);
                n++;
            }
        // Only successful loads are counted and tracked; a failed one is not queued again.
        if (n > 0) SetStatus($"Modulos atualizados pelo servidor ({n})");
    }

    // ------------------------------------------------------------------ telemetria

    private static volatile int _telemetryGeneration;

    /// <summary>
    /// Troca a geracao para que nenhum heartbeat ou envio retardatario reative a telemetria
    /// da sessao anterior.
    /// </summary>
    private static void ResetTelemetry()
    {
        // Every callback captured the old value, so after this step they all return early.
        _telemetryGeneration++;
        TelemetryBuffer.Enabled = false;
        TelemetryBuffer.Clear();
        _telemetryResumeAt = default;
        // The busy flags are cleared so the new session can send beats and uploads without waiting
        // for old calls to finish.
        _teleBusy = _beatBusy = false;
    }

    /// <summary>
    /// UTC time at which a server pause ends; default means no pause.
    /// </summary>
    private static DateTime _telemetryResumeAt;

    /// <summary>Decisao do servidor: desativada vale ate o dia seguinte (UTC); depois volta sozinha.</summary>
    private static void UpdateTelemetry(bool allowed)
    {
        if (!allowed)
        {
            // Example: a refusal at 23:10 UTC pauses telemetry until 00:00 of the next UTC day.
            _telemetryResumeAt = DateTime.UtcNow.Date.AddDays(1);
            TelemetryBuffer.Clear();
        }
        // Permission received while a pause is still running keeps telemetry off; Pump lifts the
        // pause when its time passes.
        TelemetryBuffer.Enabled = allowed && (_telemetryResumeAt == default || DateTime.UtcNow >= _telemetryResumeAt);
    }

    private static void SendTelemetry()
    {
        // Batches are taken out of the buffer here and requeued below if sending fails.
        var batches = TelemetryBuffer.Drain(2000);
        if (batches.Count == 0) return;
        _teleBusy = true;
        var api = Api;
        var gen = _telemetryGeneration; // resposta de uma sessao antiga nao reabre o envio na atual
        // Mode, device and game context are read here on the game thread and reused for every
        // batch in this upload.
        var joinedFree = IsFree;
        var device = FreeId;
        var character = GameInfo.Character;
        var gameServer = GameInfo.ServerName;
        var gameServerAddress = GameInfo.ServerAddress;
        Run(async () =>
        {
            // Batches are sent one at a time, and the loop stops at the first refusal or error.
            for (var i = 0; i < batches.Count; i++)
            {
                if (gen != _telemetryGeneration) break; // sessao trocada: nao reenvia nem requeue
                var batch = batches[i];
                try
                {
                    var body = new
                    {
                        module = batch.Module,
                        device_id = device,
                        character,
                        game_server = gameServer,
                        game_server_address = gameServerAddress,
                        client = HostPlugin.Version,
                        entries = batch.Lines.Select(l => new { ts = l.Ts, source = l.Source, text = l.Text }),
                    };
                    var res = await (joinedFree ? api.FreeTelemetry(body) : api.Telemetry(body)).ConfigureAwait(false);
                    // A refused batch pauses telemetry until the next UTC day and stops the loop.
                    // The batches not yet sent are not requeued.
                    if (!res.Accepted) // servidor recusou: pausa a telemetria
                    {
                        OnMain(() =>
                        {
                            if (gen != _telemetryGeneration) return;
                            UpdateTelemetry(false); // desativada vale ate o dia seguinte (UTC)
                        });
                        break;
                    }
                }
                catch (ApiException ex)
                {
                    // The failed batch and all batches after it go back to the buffer. For
                    // example, with three batches and an error on the second, batches two and
                    // three are requeued.
                    var remaining = batches.Skip(i).ToList();
                    OnMain(() =>
                    {
                        if (gen != _telemetryGeneration) return;
                        foreach (var b in remaining) TelemetryBuffer.Requeue(b);
                        if (ex.Fatal) TelemetryBuffer.Enabled = false; // erro fatal: para de enviar
                    });
                    break;
                }
            }
            // Cleared only for the same session; ResetTelemetry has already cleared it for a new
            // one.
            OnMain(() => { if (gen == _telemetryGeneration) _teleBusy = false; });
        });
    }

    /// <summary>Roda em fundo; qualquer falha volta para a fila principal como aviso, nunca exception.</summary>
    private static void Run(Func<Task> work)
    {
        // Generation at scheduling time, compared before any error is applied.
        var gen = _telemetryGeneration; // sessao trocada durante o trabalho = nada volta aplicavel
        Task.Run(async () =>
        {
            // ApiException is usually handled inside the work itself, so other exceptions are what
            // normally end up here.
            try { await work().ConfigureAwait(false); }
            catch (Exception ex)
            {
                HostPlugin.Log.LogError("VRHost: " + ex);
                OnMain(() =>
                {
                    if (gen != _telemetryGeneration) return;
                    // Only a step still in progress is rolled back to LoggedOut. A running session
                    // stays up, and its busy flags are freed so beats, uploads and logins can resume.
                    if (State == HostState.Working) State = HostState.LoggedOut;
                    _beatBusy = _teleBusy = _loginBusy = false;
                    SetStatus("Erro: " + ex.Message, error: true);
                });
            }
        });
    }
}
