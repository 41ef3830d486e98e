using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PowerShellUniversal;
using UniversalAutomation.Host;
using Xunit;

namespace AgentHost.Tests
{
    public class DashboardTests
    {
        private class RecordingDashboardClient : IDashboardClient
        {
            public List<string> Log { get; } = new List<string>();

            public ValueTask LogInfo(string message) { Log.Add(message); return default; }
            public ValueTask LogError(string message) { Log.Add(message); return default; }
            public ValueTask StartupComplete() { Log.Add("complete"); return default; }
            public ValueTask StartupError(string message) { Log.Add("error"); return default; }
        }

        private const string StartupScript = @"function Get-Greeting($Name) { ""Hello $Name"" }
$EndpointService.Register([UniversalDashboard.Models.Endpoint]@{ Name = 'admin'; ScriptBlock = 'Get-Greeting admin'; Role = @('Admin') }, $null)
$Visitor = 'Visitor'
$EndpointService.Register([UniversalDashboard.Models.Endpoint]@{ Name = 'greet'; ScriptBlock = 'Get-Greeting $Visitor' }, $null)
@{ type = 'page'; title = 'Home' }";

        private static async Task<(UniversalDashboardService, RecordingDashboardClient)> StartAsync(string startupScript, bool authenticated = false)
        {
            var client = new RecordingDashboardClient();
            var dashboard = new UniversalDashboardService(client, null);
            await dashboard.StartupInfo(new DashboardStartup
            {
                Authenticated = authenticated,
                Environment = new EnvironmentConfig { Environment = new ExecutionEnvironment { Name = "Default" }, StartupScript = Fixtures.WriteScript(startupScript) }
            });
            await dashboard.StartDashboard();
            return (dashboard, client);
        }

        private static DashboardExecuteEndpointRequest Inline(string content, params (string Key, string Value)[] parameters)
        {
            var request = new DashboardExecuteEndpointRequest { Content = content, ConnectionId = "c1" };
            request.Parameters.AddRange(parameters.Select(m => new DashboardParameter { Key = m.Key, Value = m.Value }));
            return request;
        }

        [Fact]
        public async Task DashboardStartsAndServesItsSession()
        {
            var (dashboard, client) = await StartAsync(StartupScript);

            var layout = JObject.Parse((await dashboard.GetDashboard(new DashboardInfo { SessionId = "s1" })).Value);
            Assert.Equal("Home", (string)layout["title"]);
            await dashboard.SetSessionId(new DashboardSetSessionId { ConnectionId = "c1", SessionId = "s1" });

            var greeting = await dashboard.ExecuteEndpoint(Inline("param($Name) @{ Greeting = Get-Greeting $Name }", ("Name", "World")));
            Assert.Equal(ExecutionResultType.Success, greeting.Type);
            Assert.Equal("[{\"Greeting\":\"Hello World\"}]", greeting.Data);
            Assert.Equal(ExecutionResultType.NotFound, (await dashboard.ExecuteEndpoint(new DashboardExecuteEndpointRequest { EndpointId = "unknown" })).Type);
            Assert.Equal("Hello Visitor", (await dashboard.ExecuteEndpoint(new DashboardExecuteEndpointRequest { EndpointId = "greet", ConnectionId = "c1" })).Data);

            var diagnostics = await dashboard.GetDiagnostics();
            Assert.Equal("s1", diagnostics.Sessions.Single().Id);
            Assert.Contains(diagnostics.Endpoints, m => m.Id == "admin");
            await dashboard.OnDisconnect("c1");
            Assert.False((await dashboard.SessionExists("s1")).Value);
            Assert.Contains("complete", client.Log);
        }

        [Fact]
        public async Task EndpointsCheckRolesParseTheBodyAndShapeTheirResults()
        {
            var (dashboard, client) = await StartAsync(StartupScript, authenticated: true);

            var forbidden = new DashboardExecuteEndpointRequest { EndpointId = "admin", Roles = { "User" } };
            Assert.Equal(ExecutionResultType.Forbidden, (await dashboard.ExecuteEndpoint(forbidden)).Type);
            var allowed = await dashboard.ExecuteEndpoint(new DashboardExecuteEndpointRequest { EndpointId = "admin", Roles = { "ADMIN" } });
            Assert.Equal("Hello admin", allowed.Data);

            Assert.Equal("[5]", (await dashboard.ExecuteEndpoint(Inline("$EventData.a", ("body", "{\"a\":5}")))).Data);
            Assert.Equal("true", (await dashboard.ExecuteEndpoint(Inline("$EventData", ("body", "true")))).Data);
            Assert.Equal("[1,2]", (await dashboard.ExecuteEndpoint(Inline("1, 2"))).Data);

            var failed = await dashboard.ExecuteEndpoint(Inline("throw 'bad'"));
            Assert.Equal((ExecutionResultType.Failed, "bad"), (failed.Type, failed.ExtendedErrorMessage));
            var partly = await dashboard.ExecuteEndpoint(Inline("Write-Error 'oops'; 1"));
            Assert.Equal((ExecutionResultType.Success, "[1]"), (partly.Type, partly.Data));
            Assert.Equal("oops", partly.NonTerminatingErrors.Single());
            Assert.Contains("oops", client.Log);
        }

        [Fact]
        public async Task StartupScriptWithoutDashboardIsReported()
        {
            var (dashboard, client) = await StartAsync("$null");

            Assert.Contains("Failed to get dashboard. Dashboard was null. Make sure to return a dashboard from your script.", client.Log);
            Assert.Equal(string.Empty, (await dashboard.GetDashboard(new DashboardInfo { SessionId = "s1" })).Value);
        }
    }
}
