/*
 * Shared helpers for the agent host tests: an in-process gRPC server that hosts one ServerService
 * behind both the client and test contracts, temporary folders and script files, and recording
 * fakes for the logger, test service, configuration and client. A test starts a server with
 * StartServer, points an agent at the returned port, and reads back what the service received. The
 * fakes keep everything they receive in public lists that tests assert on. The assembly attribute
 * runs tests one at a time, so environment variables and static settings that one test changes are
 * not seen by another test running at the same moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CentralServer;
using Grpc.Core;
using host;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using Universal.Server.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentHost.Tests
{
    public static class Fixtures
    {
        /// <summary>
        /// One code-first client factory, built with the Universal service binder, is used both to
        /// register the server's services and to create test clients, so both sides map the
        /// contracts the same way.
        /// </summary>
        public static ClientFactory Factory { get; } = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));

        static Fixtures()
        {
            // Pester is copied beside the tests from the stand-in's output.
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(AppContext.BaseDirectory, "Modules") + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath"));
        }

        public static (Server, ServerService, int) StartServer()
        {
            var service = new ServerService(new EnvironmentConfig { Environment = new ExecutionEnvironment { Name = "Default" } });
            // Port 0 lets the system pick a free port; the real port is known only after Start,
            // through BoundPort.
            var server = new Server { Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) } };
            // The same service instance backs both contracts, so a test can read agent callbacks
            // and test results from one object.
            server.Services.AddCodeFirst<IClientGrpc>(service, Factory);
            server.Services.AddCodeFirst<ITestGrpcService>(service, Factory);
            server.Start();
            return (server, service, server.Ports.First().BoundPort);
        }

        public static string WriteFiles(string folder, params (string Name, string Content)[] files)
        {
            // This succeeds if the folder already exists, and files with the same name are
            // overwritten.
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(folder, file.Name), file.Content);
            }
            return folder;
        }

        /// <summary>
        /// Returns a unique path under the temp folder without creating it; WriteFiles creates the
        /// folder when it is first used.
        /// </summary>
        public static string NewFolder() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Each call writes script.ps1 into a new folder, so scripts from separate calls land in
        /// separate folders.
        /// </summary>
        public static string WriteScript(string content) => Path.Combine(WriteFiles(NewFolder(), ("script.ps1", content)), "script.ps1");
    }

    public class RecordingLogger : IHostLogger
    {
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// Messages are formatted with string.Format when they are logged, so tests assert on the
        /// final text.
        /// </summary>
        public void LogDebug(string message, params object[] args) => Messages.Add(string.Format(message, args));
        public void LogInformation(string message, params object[] args) => Messages.Add(string.Format(message, args));
        public void LogWarning(string message, params object[] args) => Messages.Add(string.Format(message, args));
        public void LogError(string message, params object[] args) => Messages.Add(string.Format(message, args));
        /// <summary>
        /// The exception is dropped and only the formatted message is kept.
        /// </summary>
        public void LogError(Exception ex, string message, params object[] args) => Messages.Add(string.Format(message, args));
    }

    public class RecordingTestService : ITestService
    {
        public List<TestRun> Runs { get; } = new List<TestRun>();

        /// <summary>
        /// Agent information is accepted and ignored; only collected runs are recorded.
        /// </summary>
        public Task SetAgentInformationAsync(AgentInformation agentInformation) => Task.CompletedTask;

        public Task CollectTestResultsAsync(TestRun testRun)
        {
            Runs.Add(testRun);
            return Task.CompletedTask;
        }
    }

    public class Configuration : IConfigurationService
    {
        public string RepositoryDirectory { get; set; }
    }

    /// <summary>
    /// An IClient that records what is logged through it and answers nothing else.
    /// </summary>
    public class ClientRecorder : DispatchProxy
    {
        public List<AgentLogMessage> Messages { get; } = new List<AgentLogMessage>();

        public static IClient Create() => DispatchProxy.Create<IClient, ClientRecorder>();

        /// <summary>
        /// Every IClient call arrives here. A call whose first argument is an AgentLogMessage is
        /// recorded. A call that returns ValueTask completes at once with a default ValueTask, and
        /// any other return type gets null.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (args?.FirstOrDefault() is AgentLogMessage message)
                Messages.Add(message);
            return targetMethod.ReturnType == typeof(ValueTask) ? default(ValueTask) : null;
        }
    }
}
