using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// What a host asks of the central server. Hosts reach it through <see cref="ClientServiceRedirect"/>.
    /// </summary>
    public interface IClient
    {
        Task StartAsync();
        Task StopAsync();
        ValueTask<PSUBreakpoint> BreakpointHitAsync(PSUBreakpoint breakpoint);
        ValueTask<BoolRequest> IsDebuggerAttachedAsync();
        ValueTask UpdateBreakpointAync(PSUBreakpoint breakpoint);
        ValueTask<PSUBreakpoint> GetBreakpointAsync(LongRequest id);
        ValueTask<Response<ExecutionEnvironment>> GetEnvironmentByName(StringRequest name);
        ValueTask<Response<EnvironmentConfig>> GetEnvironmentConfig(ExecutionEnvironment environment);
        ValueTask<Response<SecretResponse>> GetSecret(SecretRequest request);
        ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script);
        ValueTask<InvokeScriptResponse> InvokeScript(JobContext jobContext);
        ValueTask SetAgentInformation(AgentInformation agentInformation);
        ValueTask Log(AgentLogMessage message);
        ValueTask<WebsocketEventResponse> SendWebSocketEvent(WebsocketEvent websocketEvent);
        ValueTask SendNotification(Notification notification);
        ValueTask<Response<string>> GetTranslation(TranslationRequest request);
        ValueTask<IEnumerable<DashboardPage>> GetDashboardPages(LongRequest dashboardId);
        ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request);
        Task SendWebSocketEventVoid(WebsocketEvent websocketEvent);
        int InstancePort { get; }
    }

    /// <summary>
    /// The server's side of <see cref="IClient"/> as it is carried over gRPC.
    /// </summary>
    public interface IClientGrpc
    {
        Task StartAsync();
        Task StopAsync();
        ValueTask<PSUBreakpoint> BreakpointHitAsync(PSUBreakpoint breakpoint);
        ValueTask<BoolRequest> IsDebuggerAttachedAsync();
        ValueTask UpdateBreakpointAync(PSUBreakpoint breakpoint);
        ValueTask<PSUBreakpoint> GetBreakpointAsync(LongRequest id);
        ValueTask<Response<ExecutionEnvironment>> GetEnvironmentByName(StringRequest name);
        ValueTask<Response<EnvironmentConfig>> GetEnvironmentConfig(ExecutionEnvironment environment);
        ValueTask<Response<SecretResponse>> GetSecret(SecretRequest request);
        ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script);
        ValueTask<InvokeScriptResponse> InvokeScript(HostInvokeScriptRequest request);
        ValueTask SetAgentInformation(AgentInformation agentInformation);
        ValueTask Log(AgentLogMessage message);
        ValueTask<WebsocketEventResponse> SendWebSocketEvent(WebsocketEvent websocketEvent);
        ValueTask SendNotification(Notification notification);
        ValueTask<Response<string>> GetTranslation(TranslationRequest request);
        ValueTask<IEnumerable<DashboardPage>> GetDashboardPages(LongRequest dashboardId);
        ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request);
        Task SendWebSocketEventVoid(WebsocketEvent websocketEvent);
    }

    public interface IClientServiceProvider
    {
        T GetService<T>() where T : class;
    }

    /// <summary>
    /// The calls the server makes on a dashboard host.
    /// </summary>
    public interface IDashboardServer
    {
        ValueTask StartDashboard();
        ValueTask StartupInfo(DashboardStartup request);
        ValueTask SetSessionId(DashboardSetSessionId request);
        ValueTask RequestStateResponse(DashboardRequestStateResponse request);
        ValueTask UnregisterEvent(DashboardUnregisterEvent request);
        ValueTask<StringRequest> GetDashboard(DashboardInfo request);
        ValueTask<DashboardExecuteEndpointResponse> ExecuteEndpoint(DashboardExecuteEndpointRequest request);
        ValueTask OnDisconnect(StringRequest request);
        ValueTask<StringRequest> FindAsset(StringRequest message);
        ValueTask<BoolRequest> SessionExists(StringRequest id);
        ValueTask<DashboardDiagnostics> GetDiagnostics();
    }

    /// <summary>
    /// The calls a dashboard host makes back on the server.
    /// </summary>
    public interface IDashboardClient
    {
        ValueTask LogInfo(string message);
        ValueTask LogError(string message);
        ValueTask StartupComplete();
        ValueTask StartupError(string message);
    }

    public interface ITerminalProxy
    {
        Task StartAsync();
        Task<string> ExecuteCommandAsync(string command, string securityContext = null);
        Task<IEnumerable<string>> CompleteCommandAsync(string command, string securityContext = null);
        Task<IEnumerable<string>> GetHistory();
    }

    public interface IUDRunspaceFactory
    {
        RunspaceReference GetRunspace(bool startup = false);
    }
}
