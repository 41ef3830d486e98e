// One stand-in server and one loaded plug-in for the whole run: the plug-in keeps its state in
// statics, so every test in the collection shares them and none runs in parallel.
using System.Security.Cryptography;
using UnityEngine;
using VRHostExample;
using VRHostServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VRHost.Tests;

public sealed class Host : IAsyncLifetime
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "vrhost-tests-" + Environment.ProcessId);
    internal static readonly string Folder = Path.Combine(Root, "free");
    internal StandInServer Server = null!;
    internal Game Game = null!;
    /// <summary>Relogio virtual dos quadros: os testes avancam o tempo sem esperar por ele.</summary>
    internal float Now = 1f;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "FreeModule.dll"), Path.Combine(Folder, "FreeModule.dll"), true);
        File.WriteAllText(Path.Combine(Folder, "pacote.json"), "[{\"name\":\"FreeModule\",\"version\":\"1.0\",\"entry_type\":\"FreeModule.Main\"}]");
        Server = await StandInServer.StartAsync(Folder, beatSeconds: 15, quiet: true);
        Game = new Game(Path.Combine(Root, "config"), Server.Url, Server.Pin);
        Game.Load();
        Until(() => Session.State == HostState.Running);
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    internal static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Roda quadros, o relogio andando step por quadro, ate a condicao valer.</summary>
    internal void Until(Func<bool> done, float step = 0.05f)
    {
        var limit = DateTime.UtcNow.AddSeconds(15);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < limit, "tempo esgotado");
            Frame(step);
            Thread.Sleep(5);
        }
    }

    internal void Frame(float step = 0.05f) => Game.Frame(Now += step);

    internal bool Shows(string text) => GUI.Painted.Any(p => p.Text.StartsWith(text));
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<Host> { }
