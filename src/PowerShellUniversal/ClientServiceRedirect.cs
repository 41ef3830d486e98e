/*
 * Implements the client interface by forwarding each call to a gRPC service proxy and returning
 * its result unchanged, so callers can use one object whether or not the client lives in another
 * process. InvokeScript is the one method that reshapes its input: it builds a host request from
 * the job context before sending it. The stored channel and client factory also let GetService
 * create further typed gRPC proxies over the same connection. The port is fixed when the object is
 * built.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grpc.Core;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using IUDRunspace = System.Management.Automation.Runspaces.Runspace;

namespace PowerShellUniversal
{
    public class ClientServiceRedirect : IClient, IClientServiceProvider
    {
        private readonly Channel Channel;
        private readonly IClientGrpc Service;
        private readonly ClientFactory ClientFactory;

        /// <summary>
        /// The client proxy, channel and factory are expected to share one connection; the port is
        /// stored only so callers can read it from InstancePort.
        /// </summary>
        public ClientServiceRedirect(Channel channel, IClientGrpc client, ClientFactory clientFactory, int port)
        {
            Channel = channel;
            Service = client;
            ClientFactory = clientFactory;
            this.InstancePort = port;
        }

        public async Task StartAsync()
        {
            await Service.StartAsync();
        }


        public async Task StopAsync()
        {
            await Service.StopAsync();
        }

        public async ValueTask<PSUBreakpoint> BreakpointHitAsync(PSUBreakpoint breakpoint)
        {
            return await Service.BreakpointHitAsync(breakpoint);
        }

        public async ValueTask<BoolRequest> IsDebuggerAttachedAsync()
        {
            return await Service.IsDebuggerAttachedAsync();
        }

        public async ValueTask UpdateBreakpointAync(PSUBreakpoint breakpoint)
        {
            await Service.UpdateBreakpointAync(breakpoint);
        }

        public async ValueTask<PSUBreakpoint> GetBreakpointAsync(LongRequest id)
        {
            return await Service.GetBreakpointAsync(id);
        }

        public async ValueTask<Response<ExecutionEnvironment>> GetEnvironmentByName(StringRequest name)
        {
            return await Service.GetEnvironmentByName(name);
        }

        public async ValueTask<Response<EnvironmentConfig>> GetEnvironmentConfig(ExecutionEnvironment environment)
        {
            return await Service.GetEnvironmentConfig(environment);
        }

        public async ValueTask<Response<SecretResponse>> GetSecret(SecretRequest request)
        {
            return await Service.GetSecret(request);
        }

        /// <summary>
        /// Returns the proxy's ValueTask directly instead of awaiting it, so any fault surfaces
        /// when the caller awaits.
        /// </summary>
        public ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script)
        {
            return Service.GetScriptParametersForInvocation(script);
        }

        public async ValueTask<InvokeScriptResponse> InvokeScript(JobContext jobContext)
        {
            // The explicit SecurityContextId wins; if it is null the id of the attached
            // SecurityContext is used, and if both are null the request carries no id.
            var request = new HostInvokeScriptRequest
            {
                Request = JobInvocationRequestMapper.ToInvokeScriptRequest(jobContext),
                SecurityContextId = jobContext.SecurityContextId ?? jobContext.SecurityContext?.Id,
            };
            return await Service.InvokeScript(request);
        }

        public async ValueTask SetAgentInformation(AgentInformation agentInformation)
        {
            await Service.SetAgentInformation(agentInformation);
        }

        public async ValueTask Log(AgentLogMessage message)
        {
            await Service.Log(message);
        }

        public async ValueTask<WebsocketEventResponse> SendWebSocketEvent(WebsocketEvent websocketEvent)
        {
            return await Service.SendWebSocketEvent(websocketEvent);
        }

        public async ValueTask SendNotification(Notification notification)
        {
            await Service.SendNotification(notification);
        }

        public async ValueTask<Response<string>> GetTranslation(TranslationRequest request)
        {
            return await Service.GetTranslation(request);
        }

        public async ValueTask<IEnumerable<DashboardPage>> GetDashboardPages(LongRequest dashboardId)
        {
            return await Service.GetDashboardPages(dashboardId);
        }

        public async ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request)
        {
            return await Service.InvokeEndpointAsync(request);
        }

        public async Task SendWebSocketEventVoid(WebsocketEvent websocketEvent)
        {
            await Service.SendWebSocketEventVoid(websocketEvent);
        }

        /// <summary>
        /// Set once in the constructor and never changed.
        /// </summary>
        public int InstancePort { get; }

        /// <summary>
        /// Each call builds a new proxy for T over the stored channel, so callers get separate
        /// proxy instances that share one connection.
        /// </summary>
        public T GetService<T>() where T : class
        {
            return GrpcClientFactory.CreateGrpcService<T>(Channel, ClientFactory);
        }
    }
}
