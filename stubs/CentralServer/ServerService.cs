// Stand-in for the central server's gRPC services: knows one environment, prints what the agent
// logs and sends, and records the agent's port and its test results.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;

namespace CentralServer
{
    public class ServerService : IClientGrpc, ITestGrpcService
    {
        private readonly Dictionary<string, EnvironmentConfig> _environments = new Dictionary<string, EnvironmentConfig>(StringComparer.OrdinalIgnoreCase);

        public ServerService(params EnvironmentConfig[] environments)
        {
            foreach (var environment in environments)
            {
                _environments[environment.Environment.Name] = environment;
            }
        }

        public TaskCompletionSource<int> AgentPort { get; } = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<TestRun> TestResults { get; } = new TaskCompletionSource<TestRun>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task StartAsync() => Task.CompletedTask;

        public Task StopAsync() => Task.CompletedTask;

        public ValueTask<BoolRequest> IsDebuggerAttachedAsync() => new ValueTask<BoolRequest>(false);

        public ValueTask<Response<ExecutionEnvironment>> GetEnvironmentByName(StringRequest name)
        {
            return new ValueTask<Response<ExecutionEnvironment>>(_environments.TryGetValue(name.Value ?? string.Empty, out var config)
                ? new Response<ExecutionEnvironment> { Type = ResponseType.Success, Value = config.Environment }
                : new Response<ExecutionEnvironment> { Type = ResponseType.NotFound });
        }

        public ValueTask<Response<EnvironmentConfig>> GetEnvironmentConfig(ExecutionEnvironment environment)
        {
            return new ValueTask<Response<EnvironmentConfig>>(_environments.TryGetValue(environment.Name ?? string.Empty, out var config)
                ? new Response<EnvironmentConfig> { Type = ResponseType.Success, Value = config }
                : new Response<EnvironmentConfig> { Type = ResponseType.NotFound });
        }

        public ValueTask SetAgentInformation(AgentInformation agentInformation)
        {
            return new ValueTask(SetAgentInformationAsync(agentInformation));
        }

        public Task SetAgentInformationAsync(AgentInformation agentInformation)
        {
            Console.WriteLine($"[server] agent listens on port {agentInformation.Port}");
            AgentPort.TrySetResult(agentInformation.Port);
            return Task.CompletedTask;
        }

        public Task CollectTestResultsAsync(TestRun testRun)
        {
            TestResults.TrySetResult(testRun);
            return Task.CompletedTask;
        }

        public ValueTask Log(AgentLogMessage message)
        {
            Console.WriteLine($"[server] log {message.Level} {message.Scope}/{message.Feature}: {message.Message}");
            return default;
        }

        public ValueTask SendNotification(Notification notification)
        {
            Console.WriteLine($"[server] notification {notification.Title}: {notification.Description}");
            return default;
        }

        public ValueTask<PSUBreakpoint> BreakpointHitAsync(PSUBreakpoint breakpoint) => throw Unimplemented();
        public ValueTask UpdateBreakpointAync(PSUBreakpoint breakpoint) => throw Unimplemented();
        public ValueTask<PSUBreakpoint> GetBreakpointAsync(LongRequest id) => throw Unimplemented();
        public ValueTask<Response<SecretResponse>> GetSecret(SecretRequest request) => throw Unimplemented();
        public ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script) => throw Unimplemented();
        public ValueTask<InvokeScriptResponse> InvokeScript(HostInvokeScriptRequest request) => throw Unimplemented();
        public ValueTask<WebsocketEventResponse> SendWebSocketEvent(WebsocketEvent websocketEvent) => throw Unimplemented();
        public ValueTask<Response<string>> GetTranslation(TranslationRequest request) => throw Unimplemented();
        public ValueTask<IEnumerable<DashboardPage>> GetDashboardPages(LongRequest dashboardId) => throw Unimplemented();
        public ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request) => throw Unimplemented();
        public Task SendWebSocketEventVoid(WebsocketEvent websocketEvent) => throw Unimplemented();

        /// <summary>
        /// Debugging, secrets, jobs, websockets, translations, pages and APIs are not kept here.
        /// </summary>
        private static RpcException Unimplemented() => new RpcException(new Status(StatusCode.Unimplemented, "Not kept by this stand-in."));
    }
}
