// The jobs as a player meets them: the plug-in loaded in the stand-in game against the stand-in
// server, driven frame by frame; loading with credentials and unloading run the example program.
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace VRHost.Tests;

[Collection("host")]
public sealed class JobTests(Host host)
{
    [Fact]
    public void FreeModeLoadsThePackageBeatsAndUploadsTelemetry()
    {
        Assert.True(Session.IsFree);
        var module = Assert.Single(ModuleRuntime.Modules);
        Assert.Equal(("FreeModule", "1.0"), (module.Name, module.Version));
        // Um download corrompido e recusado antes de carregar.
        var bytes = File.ReadAllBytes(Path.Combine(Host.Folder, "FreeModule.dll"));
        Assert.False(ModuleRuntime.LoadFromServer(new ModuleInfo { Name = "FreeModule", Version = "2.0", Sha256 = Host.Sha(bytes), EntryType = "FreeModule.Main" }, bytes[..^1]));
        Assert.Same(module, Assert.Single(ModuleRuntime.Modules));

        // From the second beat on, the server's 15 s interval applies instead of the plug-in's 60 s
        // (the range leaves room for replies that arrive a few frames late).
        int beats = host.Server.Beats;
        host.Until(() => host.Server.Beats >= beats + 2, 0.5f);
        var since = host.Now;
        host.Until(() => host.Server.Beats >= beats + 3, 0.5f);
        Assert.InRange(host.Now - since, 10f, 25f);

        ((Action<string, string, string>)AppDomain.CurrentDomain.GetData("VRHost.Log")!)("FreeModule", "linha do job 1", "log");
        host.Until(() => host.Server.Telemetry.Contains(("FreeModule", "linha do job 1")), 1f);
    }

    [Fact]
    public void PanelKeyLoginIsRefusedAndFreeModulesKeepRunning()
    {
        var game = host.Game;
        HostBehaviour.PanelVisible = true;
        host.Frame();
        Assert.True(host.Shows("Entrar"));
        game.Key(KeyCode.Insert);
        host.Frame();
        Assert.False(host.Shows("Entrar"));
        game.Key(KeyCode.Insert);
        host.Frame();
        Assert.True(game.Click("Entrar"));
        host.Frame();
        Assert.True(game.Click("OK"));
        host.Frame();
        Assert.Equal(("Preencha usuario e senha", true), (Session.Status, host.Shows("Preencha usuario e senha")));

        game.Key(KeyCode.Tab);
        game.Type("admin");
        game.Key(KeyCode.Tab);
        game.Type("segredo");
        host.Frame();
        Assert.True(host.Shows("admin") && host.Shows("*******") && !host.Shows("segredo"));
        int refused = host.Server.Refused;
        Assert.True(game.Click("OK"));
        host.Until(() => host.Server.Refused > refused && !Session.LoginBusy);
        host.Frame();
        Assert.Contains("recusado", Session.Status);
        Assert.True(host.Shows(Session.Status));
        Assert.True(Session.IsFree && Session.State == HostState.Running);
        Assert.Single(ModuleRuntime.Modules);

        Assert.True(game.Click("Voltar"));
        host.Frame();
        Assert.True(host.Shows("Entrar"));
    }

    [Fact]
    public void ConfigCredentialsAreRefusedAtLoadThenFreeModeRuns()
    {
        var output = RunExample("wait 5\nquit\n", "--user", "admin", "--pass", "segredo");
        int refused = output.IndexOf("Acesso com conta recusado"), active = output.IndexOf("modulo FreeModule v1.0 ativo");
        Assert.True(refused >= 0 && active > refused, output);
    }

    [Fact]
    public void DraggingAWindowByItsTitleMovesItAndSavesThePosition()
    {
        HostBehaviour.PanelVisible = true;
        host.Frame();
        var title = GUI.Painted.Last(p => p.Text == "VRHost").Position;
        host.Game.Drag(new Vector2(title.x + 20, title.y), new Vector2(title.x - 280, title.y + 200));
        host.Frame();
        Assert.Contains($"vrhost.emergencia={title.x - 300},{title.y - 8 + 200}", HostPlugin.WindowPositions.Value);
        Assert.Equal(new Vector2(title.x - 300, title.y + 200), GUI.Painted.Last(p => p.Text == "VRHost").Position.position);
    }

    [Fact]
    public void InitFailureKeepsTheRunningVersionAndChatAndWorldReachModules()
    {
        var old = Assert.Single(ModuleRuntime.Modules);
        var broken = BrokenModule();
        Assert.False(ModuleRuntime.LoadFromServer(new ModuleInfo { Name = "FreeModule", Version = "2.0", Sha256 = Host.Sha(broken), EntryType = "Quebrado.Main" }, broken));
        Assert.Same(old, Assert.Single(ModuleRuntime.Modules));
        Assert.True(old.Enabled);

        host.Game.Chat.Receive("ola do job 5");
        using var world = new World("Outro");
        world.CreateSystemManaged<ClientSessionSystem>();
        world.Update();
        host.Until(() => host.Server.Telemetry.Contains(("FreeModule", "chat: ola do job 5")) &&
            host.Server.Telemetry.Contains(("FreeModule", "mundo: Outro")), 1f);
    }

    [Fact]
    public void UnloadReleasesModulesRemovesPatchesAndDestroysTheHost()
    {
        var output = RunExample("wait 2\nquit\n");
        Assert.Contains("[Info   :FreeModule] liberado", output);
        Assert.Contains("objeto do host destruido, 0 patch(es) aplicados", output);
    }

    private string RunExample(string input, params string[] extra)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VRHostExample.dll"));
        foreach (var a in new[] { host.Server.Url, host.Server.Pin, "--config", Path.Combine(Host.Root, Guid.NewGuid().ToString("N")) }.Concat(extra))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(30000));
        return output.Result;
    }

    /// <summary>Um modulo cujo Init lanca excecao.</summary>
    private static byte[] BrokenModule()
    {
        var asm = new PersistedAssemblyBuilder(new AssemblyName("Quebrado"), typeof(object).Assembly);
        var type = asm.DefineDynamicModule("Quebrado").DefineType("Quebrado.Main", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        var il = type.DefineMethod("Init", MethodAttributes.Public | MethodAttributes.Static).GetILGenerator();
        il.Emit(OpCodes.Ldstr, "Init quebrado");
        il.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor([typeof(string)])!);
        il.Emit(OpCodes.Throw);
        type.CreateType();
        using var ms = new MemoryStream();
        asm.Save(ms);
        return ms.ToArray();
    }
}
