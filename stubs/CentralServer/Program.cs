// Stand-in for the central server: serves the agent's calls over gRPC on a local port and does
// the server's part of a test run, a dashboard or a terminal session.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PowerShellUniversal;
using PowerShellUniversal.Host.Terminal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using Universal.Server.Services;
using UniversalAutomation.Host;

namespace CentralServer
{
    public static class Program
    {
        private const string Usage = "Usage: CentralServer test <folder> [environment] | dashboard <startup.ps1> | terminal";
        private const string EnvironmentName = "Default";

        public static async Task<int> Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "test" when args.Length >= 2:
                    return await RunTestAsync(args[1], args.Length >= 3 ? args[2] : EnvironmentName);
                case "dashboard" when args.Length >= 2:
                    return await RunDashboardAsync(args[1]);
                case "terminal":
                    return await RunTerminalAsync();
                default:
                    Console.Error.WriteLine(Usage);
                    return 1;
            }
        }

        private static ClientFactory Factory { get; } = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));

        private static (Server, ServerService) StartServer()
        {
            var service = new ServerService(new EnvironmentConfig { Environment = new ExecutionEnvironment { Name = EnvironmentName } });
            var server = new Server
            {
                Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
            };
            server.Services.AddCodeFirst<IClientGrpc>(service, Factory);
            server.Services.AddCodeFirst<ITestGrpcService>(service, Factory);
            server.Start();
            Console.WriteLine($"[server] listening on port {server.Ports.First().BoundPort}");
            return (server, service);
        }

        /// <summary>
        /// Starts the agent host with this server's port for both of its services, and once it has
        /// told its own port, has it run the tests of the folder.
        /// </summary>
        private static async Task<int> RunTestAsync(string path, string environment)
        {
            var (server, service) = StartServer();
            var port = server.Ports.First().BoundPort;

            var agentStart = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "AgentHost.dll"), port.ToString(), port.ToString() },
                UseShellExecute = false
            };
            agentStart.Environment["PSModulePath"] = Path.Combine(AppContext.BaseDirectory, "Modules") + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath");
            using var agent = Process.Start(agentStart);

            var agentPort = await service.AgentPort.Task.WaitAsync(TimeSpan.FromSeconds(60));
            var channel = new Channel($"localhost:{agentPort}", ChannelCredentials.Insecure);
            var testExecution = channel.CreateGrpcService<ITestExecutionService>(Factory);
            var fullPath = string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path);
            await testExecution.ExecuteTestAsync(new TestRun { Id = 1, Path = fullPath, Environment = environment });

            var testRun = await service.TestResults.Task.WaitAsync(TimeSpan.FromMinutes(12));
            Console.WriteLine($"[server] test run {testRun.Id}: {testRun.Status}, Total {testRun.Total}, FailureCount {testRun.FailureCount}, ErrorCount {testRun.ErrorCount}, SkippedCount {testRun.SkippedCount}");
            if (!string.IsNullOrEmpty(testRun.Error))
            {
                Console.WriteLine($"[server] error: {testRun.Error}");
            }
            PrintSuite(testRun.TestSuite, "  ");

            await agent.WaitForExitAsync();
            await channel.ShutdownAsync();
            await server.ShutdownAsync();
            return testRun.Status == TestResultStatus.Success ? 0 : 2;
        }

        private static void PrintSuite(TestSuite suite, string indent)
        {
            if (suite == null)
                return;

            Console.WriteLine($"{indent}{suite.Name} ({(suite.Success ? "passed" : "failed")}, {suite.Time.TotalSeconds:0.###} s)");
            foreach (var testCase in suite.TestCases ?? Enumerable.Empty<TestCase>())
            {
                Console.WriteLine($"{indent}  {testCase.Name}: {testCase.Result}");
            }
            foreach (var child in suite.ChildSuites ?? Enumerable.Empty<TestSuite>())
            {
                PrintSuite(child, indent + "  ");
            }
        }

        /// <summary>
        /// Starts a dashboard from the startup script and makes each of the server's calls on it once,
        /// then executes each endpoint that the dashboard registered.
        /// </summary>
        private static async Task<int> RunDashboardAsync(string startupScript)
        {
            var (server, _) = StartServer();
            var universalClient = GrpcUniversalClient.GetClient(server.Ports.First().BoundPort);
            var dashboard = new UniversalDashboardService(new DashboardClient(), universalClient);

            await dashboard.StartupInfo(new DashboardStartup
            {
                DashboardId = 1,
                Environment = new EnvironmentConfig
                {
                    Environment = new ExecutionEnvironment { Name = EnvironmentName },
                    StartupScript = Path.GetFullPath(startupScript)
                }
            });
            await dashboard.StartDashboard();

            Print("GetDashboard", (await dashboard.GetDashboard(new DashboardInfo { SessionId = "session-1" })).Value);
            await dashboard.SetSessionId(new DashboardSetSessionId { ConnectionId = "connection-1", SessionId = "session-1" });

            var inline = new DashboardExecuteEndpointRequest
            {
                ConnectionId = "connection-1",
                Content = "param($Name) @{ Greeting = \"Hello $Name\"; Time = (Get-Date).ToString('o') }",
                Parameters = { new DashboardParameter { Key = "Name", Value = "World" } }
            };
            Print("ExecuteEndpoint (inline)", JsonConvert.SerializeObject(await dashboard.ExecuteEndpoint(inline), new StringEnumConverter()));
            Print("ExecuteEndpoint (unknown id)", JsonConvert.SerializeObject(await dashboard.ExecuteEndpoint(new DashboardExecuteEndpointRequest { ConnectionId = "connection-1", EndpointId = "unknown" }), new StringEnumConverter()));
            var diagnostics = await dashboard.GetDiagnostics();
            Print("GetDiagnostics", JsonConvert.SerializeObject(diagnostics));
            foreach (var endpoint in diagnostics.Endpoints)
            {
                Print($"ExecuteEndpoint ({endpoint.Id})", JsonConvert.SerializeObject(await dashboard.ExecuteEndpoint(new DashboardExecuteEndpointRequest { ConnectionId = "connection-1", EndpointId = endpoint.Id }), new StringEnumConverter()));
            }

            await dashboard.OnDisconnect("connection-1");
            Print("SessionExists after OnDisconnect", (await dashboard.SessionExists("session-1")).Value.ToString());

            await server.ShutdownAsync();
            return 0;
        }

        private static void Print(string call, string answer)
        {
            Console.WriteLine($"[server] {call}: {answer}");
        }

        /// <summary>
        /// Runs each line of standard input in the terminal and prints its output.
        /// </summary>
        private static async Task<int> RunTerminalAsync()
        {
            var (server, _) = StartServer();
            var universalClient = GrpcUniversalClient.GetClient(server.Ports.First().BoundPort);
            using var terminal = new TerminalProxy(new EnvironmentConfig { Environment = new ExecutionEnvironment { Name = EnvironmentName } }, universalClient);
            await terminal.StartAsync();

            Console.WriteLine("Each line runs in the terminal. '#complete <text>' lists completions, '#history' prints the history. End with Ctrl+D.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith("#complete "))
                {
                    foreach (var completion in await terminal.CompleteCommandAsync(line.Substring("#complete ".Length)))
                    {
                        Console.WriteLine(completion);
                    }
                }
                else if (line == "#history")
                {
                    foreach (var entry in await terminal.GetHistory())
                    {
                        Console.WriteLine(entry.TrimEnd());
                    }
                }
                else
                {
                    Console.Write(await terminal.ExecuteCommandAsync(line));
                }
            }

            await server.ShutdownAsync();
            return 0;
        }
    }

    /// <summary>
    /// The server's side of a dashboard's calls: prints each.
    /// </summary>
    public class DashboardClient : IDashboardClient
    {
        public ValueTask LogInfo(string message)
        {
            Console.WriteLine($"[dashboard] info: {message}");
            return default;
        }

        public ValueTask LogError(string message)
        {
            Console.WriteLine($"[dashboard] error: {message}");
            return default;
        }

        public ValueTask StartupComplete()
        {
            Console.WriteLine("[dashboard] startup complete");
            return default;
        }

        public ValueTask StartupError(string message)
        {
            Console.WriteLine($"[dashboard] startup error: {message}");
            return default;
        }
    }
}
