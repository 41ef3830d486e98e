using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Unity.Entities;
using BepInExLogger = BepInEx.Logging.Logger;

namespace VRHost;

// O runtime dos scripts. Carrega um .dll do disco ou baixado do servidor como uma
// Assembly separada, chama os hooks de cada modulo e isola quem quebrou.
internal static class ModuleRuntime
{
    static readonly List<LoadedModule> _modules = new();
    static readonly Dictionary<string, Assembly> _assemblies = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, ConfigFile> _configs = new(StringComparer.OrdinalIgnoreCase);

    internal static IReadOnlyList<LoadedModule> Modules => _modules;

    static BepInEx.Logging.ManualLogSource Log => HostPlugin.Log;

    static bool _resolveHooked;
    static void HookResolve()
    {
        if (_resolveHooked) return;
        _resolveHooked = true;
        // Quem pede uma assembly pelo nome recebe a que o host registrou por ultimo,
        // ou qualquer uma ja carregada no dominio com o mesmo nome.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var name = new AssemblyName(e.Name).Name ?? "";
            if (_assemblies.TryGetValue(name, out var known)) return known;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == name);
        };
    }

    internal static bool LoadFromServer(ModuleInfo info, byte[] bytes)
    {
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(sha, info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log.LogError($"VRHost: modulo {info.Name} veio corrompido (sha {sha[..12]} != {info.Sha256[..Math.Min(12, info.Sha256.Length)]})");
            return false;
        }

        Assembly asm;
        try
        {
            HookResolve();
            asm = Assembly.Load(bytes);
        }
        catch (Exception e)
        {
            Log.LogError($"VRHost: falha ao carregar {info.Name} v{info.Version}: {e.GetType().Name} {e.Message}{KeptOld(info.Name)}");
            return false;
        }

        var ok = Swap(new LoadedModule
        {
            Name = info.Name, Version = info.Version, Sha256 = sha, Source = "servidor",
            Assembly = asm, Info = info, Bytes = bytes,
        }, info.EntryType, info.ConfigFile);
        if (ok) ReloadDependents(asm);
        return ok;
    }

    // Carrega uma copia .dev do disco. Copia num arquivo novo a cada vez, para nao
    // deixar o arquivo original travado.
    internal static bool LoadFromDisk(string name, string path, string entryType, string configFile)
    {
        try
        {
            HookResolve();
            var dir = Path.Combine(Paths.ConfigPath, "VRHost", "dev-load");
            Directory.CreateDirectory(dir);
            var copy = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.Ticks + ".dll");
            File.Copy(path, copy, true);
            var asm = Assembly.LoadFile(copy);
            var ok = Swap(new LoadedModule
            {
                Name = name, Version = "dev", Source = "local", Assembly = asm,
                DevPath = path, DevStamp = File.GetLastWriteTimeUtc(path),
                Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(copy))).ToLowerInvariant(),
            }, entryType, configFile);
            if (ok) ReloadDependents(asm);
            return ok;
        }
        catch (Exception e)
        {
            Log.LogError($"VRHost: falha ao carregar {name} (dev) de {path}: {e.GetType().Name} {e.Message}{KeptOld(name)}");
            return false;
        }
    }

    static LoadedModule? Find(string name)
        => _modules.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    // So para deixar claro no log o que continua rodando.
    static string KeptOld(string name)
    {
        var old = Find(name);
        return old == null ? "" : $" - mantida a versao {old.Version}";
    }

    // Quem referencia a assembly trocada e recarregado em cima da nova. A dependencia
    // sai do metadado do Assembly, nao do nome do modulo.
    static void ReloadDependents(Assembly changed)
    {
        var name = changed.GetName().Name;
        if (name == null) return;
        foreach (var m in _modules.Where(x => x.Assembly != changed &&
            x.Assembly.GetReferencedAssemblies().Any(r => r.Name == name)).ToList())
        {
            Log.LogInfo($"VRHost: {m.Name} depende de {name}, recarregando");
            if (m.DevPath != null)
                LoadFromDisk(m.Name, m.DevPath, m.EntryType, m.ConfigFile);
            else if (m.Info != null && m.Bytes != null)
                LoadFromServer(m.Info, m.Bytes);
        }
    }

    // Ordem de carregar, descarregar e cair para a versao antiga - a mesma para as duas
    // origens.
    static bool Swap(LoadedModule m, string? entryType, string? configFile)
    {
        // Antes de qualquer efeito: se a versao nova nao serve, a antiga segue no ar
        // INTACTA.
        if (!Prepare(m, entryType, configFile)) return false;

        var old = Find(m.Name);

        // A assembly nova passa a responder pelo nome; a anterior fica guardada para
        // voltar se o Init falhar.
        var name = m.Assembly.GetName().Name;
        Assembly? previous = null;
        if (name != null) { _assemblies.TryGetValue(name, out previous); _assemblies[name] = m.Assembly; }
        var at = old == null ? -1 : _modules.IndexOf(old);

        if (old != null && old.Enabled) Call(old, old.Release, null, "Release");

        // Biblioteca nao tem Init: so fica registrada.
        bool ok;
        if (m.IsLibrary)
        {
            ok = true;
            Log.LogInfo($"VRHost: biblioteca {m.Name} v{m.Version} carregada ({m.Source})");
        }
        // Desligado no painel: o assembly fica carregado, mas o Init nao roda.
        else if (IsSwitchedOff(m.Name))
        {
            m.Enabled = false;
            ok = true;
            Log.LogInfo($"VRHost: modulo {m.Name} v{m.Version} carregado, mas desligado no painel");
        }
        else ok = Call(m, m.Init, m.InitArgs, "Init");
        if (!ok)
        {
            Call(m, m.Release, null, "Release");
            if (name != null)
            {
                if (previous != null) _assemblies[name] = previous; else _assemblies.Remove(name);
            }
            if (old != null && old.Enabled && !Call(old, old.Init, old.InitArgs, "Init")) old.Enabled = false;
            Log.LogError($"VRHost: {m.Name} v{m.Version} falhou no Init{(old != null ? " - mantida a versao " + old.Version : "")}");
            return false;
        }

        if (at >= 0) _modules[at] = m; else _modules.Add(m);
        if (!m.IsLibrary && m.Enabled) Log.LogInfo($"VRHost: modulo {m.Name} v{m.Version} ativo ({m.Source}, {m.Sha256[..12]})");
        return true;
    }

    // Valida o modulo antes de mexer na versao que esta rodando: carrega os tipos,
    // acha o tipo de entrada, le os hooks e monta os parametros do Init. Retorna
    // false (com a mensagem) quando a versao nao serve - e nada foi descarregado.
    static bool Prepare(LoadedModule m, string? entryType, string? configFile)
    {
        m.EntryType = entryType;
        m.ConfigFile = configFile;
        try
        {
            m.Assembly.GetTypes();
        }
        // A causa real esta em LoaderExceptions - e ela que diz qual tipo/metodo nao bateu.
        catch (ReflectionTypeLoadException tle)
        {
            var inner = tle.LoaderExceptions.FirstOrDefault(e => e != null);
            Log.LogError($"VRHost: {m.Name} v{m.Version} invalido: {inner?.Message ?? tle.Message}{KeptOld(m.Name)}");
            return false;
        }
        if (string.IsNullOrEmpty(entryType)) { m.IsLibrary = true; return true; }

        var type = m.Assembly.GetType(entryType);
        if (type == null)
        {
            Log.LogError($"VRHost: tipo {entryType} nao existe em {m.Name} v{m.Version}{KeptOld(m.Name)}");
            return false;
        }

        // Hooks estaticos, publicos ou nao.
        const BindingFlags B = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        m.Init = type.GetMethod("Init", B);
        m.Tick = type.GetMethod("Tick", B);
        m.Draw = type.GetMethod("Draw", B);
        m.OnChat = type.GetMethod("OnChat", B);
        m.Observe = type.GetMethod("ObserveWorld", B);
        m.Release = type.GetMethod("Release", B);

        try
        {
            foreach (var h in new[] { m.Init, m.Tick, m.Draw, m.OnChat, m.Observe, m.Release })
                if (h != null) System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(h.MethodHandle);
        }
        catch (Exception e)
        {
            Log.LogError($"VRHost: {m.Name} v{m.Version} invalido: {e.GetType().Name} {e.Message}{KeptOld(m.Name)}");
            return false;
        }

        // O log passa do modulo velho para o novo; a config e compartilhada por arquivo.
        m.Log = Find(m.Name)?.Log ?? BepInExLogger.CreateLogSource(m.Name);
        m.Config = GetConfig(configFile ?? $"VRHost.{m.Name}.cfg");
        if (m.Init != null)
            m.InitArgs = m.Init.GetParameters().Select(p => (object?)(
                p.ParameterType == typeof(ConfigFile) ? m.Config :
                p.ParameterType == typeof(BepInEx.Logging.ManualLogSource) ? m.Log : null)).ToArray();
        return true;
    }

    // Uma ConfigFile por arquivo, reaproveitada entre recargas.
    static ConfigFile GetConfig(string file)
    {
        var path = Path.Combine(Paths.ConfigPath, Path.GetFileName(file));
        if (!_configs.TryGetValue(path, out var cfg)) _configs[path] = cfg = new ConfigFile(path, true);
        return cfg;
    }

    // Fronteira de cada chamada: uma excecao num modulo e registrada e nao se propaga.
    static bool Call(LoadedModule m, MethodInfo? method, object?[]? args, string what)
    {
        if (method == null) return true;
        try
        {
            method.Invoke(null, args);
            return true;
        }
        catch (Exception e)
        {
            var ex = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            // Cada falha distinta vai ao log uma vez; o historico e limpo passado de 500.
            if (m.Faults.Count > 500) m.Faults.Clear();
            if (m.Faults.Add(what + ex.GetType().FullName + ex.Message))
                Log.LogError($"VRHost: excecao em {m.Name}.{what} -> {ex}");
            return false;
        }
        finally
        {
            // Dono morto nao pode continuar na tela.
            if (what == "Release")
            {
                var ui = HostApi.ModUi;
                if (ui != null && ui.Owner.GetType().Assembly == m.Assembly) HostApi.SetUi(null);
            }
        }
    }

    // O que o dono desligou no painel sobrevive a troca de versao e ao restart
    // (HostPlugin.ScriptsOff).
    static HashSet<string> SwitchedOff()
        => new HashSet<string>((HostPlugin.ScriptsOff.Value ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

    static bool IsSwitchedOff(string name) => SwitchedOff().Contains(name);

    // Liga/desliga pelo painel: grava a lista e roda o Init ou o Release do modulo.
    internal static void SetEnabled(LoadedModule m, bool on)
    {
        if (m.IsLibrary || m.Enabled == on) return;
        var set = SwitchedOff();
        if (on) set.Remove(m.Name); else set.Add(m.Name);
        HostPlugin.ScriptsOff.Value = string.Join(",", set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        if (on)
        {
            // Religar e recomeco limpo: a ficha de erros e zerada.
            m.Faults.Clear();
            m.Enabled = Call(m, m.Init, m.InitArgs, "Init");
        }
        else { Call(m, m.Release, null, "Release"); m.Enabled = false; }
        Log.LogInfo($"VRHost: {m.Name} {(m.Enabled ? "ligado" : "desligado")} no painel");
    }

    internal static void Unload(string name)
    {
        for (var i = _modules.Count - 1; i >= 0; i--)
        {
            if (!string.Equals(_modules[i].Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            if (_modules[i].Enabled) Call(_modules[i], _modules[i].Release, null, "Release");
            _modules.RemoveAt(i);
        }
    }

    internal static void UnloadAll()
    {
        for (var i = _modules.Count - 1; i >= 0; i--)
            if (_modules[i].Enabled) Call(_modules[i], _modules[i].Release, null, "Release");
        _modules.Clear();
        foreach (var cfg in _configs.Values) { try { cfg.Save(); } catch { } }
    }

    // Os .dll de dev sao conferidos no disco uma vez por segundo.
    static float _nextDevCheck;

    internal static void Tick(float now)
    {
        for (var i = 0; i < _modules.Count; i++)
            if (_modules[i].Enabled) Call(_modules[i], _modules[i].Tick, null, "Tick");
        if (now >= _nextDevCheck) { _nextDevCheck = now + 1f; WatchDev(); }
    }

    internal static void Draw()
    {
        for (var i = 0; i < _modules.Count; i++)
            if (_modules[i].Enabled) Call(_modules[i], _modules[i].Draw, null, "Draw");
    }

    internal static void OnChat(string text)
    {
        var args = new object?[] { text };
        for (var i = 0; i < _modules.Count; i++)
            if (_modules[i].Enabled) Call(_modules[i], _modules[i].OnChat, args, "OnChat");
    }

    internal static void ObserveWorld(World world)
    {
        var args = new object?[] { world };
        for (var i = 0; i < _modules.Count; i++)
            if (_modules[i].Enabled) Call(_modules[i], _modules[i].Observe, args, "ObserveWorld");
    }

    // Modulos dev (HostPlugin.DevModules): quando o arquivo muda no disco
    // (LastWriteTime), o modulo e recarregado sozinho, sem restart.
    static void WatchDev()
    {
        foreach (var m in _modules.Where(m => m.DevPath != null).ToList())
        {
            try
            {
                var t = File.GetLastWriteTimeUtc(m.DevPath!);
                if (t == m.DevStamp) continue;
                var spec = DevSpec.Parse(HostPlugin.DevModules.Value).FirstOrDefault(s => s.Name == m.Name);
                if (spec != null)
                {
                    Log.LogInfo($"VRHost: {m.Name} mudou no disco, recarregando");
                    LoadFromDisk(spec.Name, spec.Path, spec.EntryType, spec.ConfigFile);
                }
                else m.DevStamp = t; // sumiu da config: guarda a data para nao tentar de novo
            }
            catch { }
        }
    }
}
