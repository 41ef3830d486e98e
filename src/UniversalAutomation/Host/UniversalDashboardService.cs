/*
 * Runs the PowerShell side of one dashboard behind the IDashboardServer calls. StartupInfo stores
 * the startup message, and StartDashboard runs the startup script in a runspace. StartDashboard
 * keeps the returned hashtable as JSON and builds the execution service and scheduler around one
 * shared EndpointService. After that, the connection calls map connection ids to session ids in
 * the ConnectionManager. ExecuteEndpoint builds an execution context from the request, finds the
 * endpoint for the caller's session, checks roles, runs the endpoint and serializes its output.
 * The remaining calls end sessions, unregister events, find assets and report diagnostics, using
 * the same EndpointService and ConnectionManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PowerShellUniversal;
using StackExchange.Profiling;
using UniversalAutomation.Common;
using UniversalAutomation.Host;
using UniversalDashboard;
using UniversalDashboard.Execution;
using UniversalDashboard.Interfaces;
using UniversalDashboard.Models;
using UniversalDashboard.Services;
using UniversalDashboard.Utilities;
using IDashboardClient = PowerShellUniversal.IDashboardClient;

namespace UniversalAutomation.Host
{
    public class UniversalDashboardService : IDashboardServer
    {
        /// <summary>
        /// Maps connection ids to session ids. SetSessionId fills it, OnDisconnect empties it, and
        /// it is exposed to endpoints as UDConnectionManager.
        /// </summary>
        private ConnectionManager _connectionManager;
        private StateRequestService _stateRequestService;
        private DashboardHubProxy _dashboardHubProxy;
        private PowerShellExecutionService _executionService;
        private EndpointService _endpointService;
        private AutoResetEvent startInfoSent;

        /// <summary>
        /// The latest startup message. StartDashboard and the role check in ExecuteEndpoint read it
        /// without a null check, so StartupInfo must have run first.
        /// </summary>
        private DashboardStartup startupInfoMessage = null;
        private ScheduledEndpointManager _scheduledEndpointManager;
        private readonly IDashboardClient _client;

        /// <summary>
        /// The dashboard hashtable serialized to JSON at startup, which GetDashboard returns.
        /// </summary>
        private string _dashboard;
        /// <summary>
        /// Becomes true once the startup script has been invoked, even if it failed. From then on,
        /// each StartupInfo call restarts the dashboard.
        /// </summary>
        private bool _isStarted = false;
        private readonly IClient _universalClient;

        public UniversalDashboardService(IDashboardClient client, IClient universalClient)
        {
            _client = client;   
            startInfoSent = new AutoResetEvent(false);
            _universalClient = universalClient;
        }

        /// <summary>
        /// Builds the dashboard from startupInfoMessage. This method handles both the first start
        /// and each restart.
        /// </summary>
        public async ValueTask StartDashboard()
        {
            await Task.CompletedTask;
            // A new EndpointService on every start, so endpoints and sessions registered by a
            // previous run are dropped.
            _endpointService = new EndpointService();
            // On a restart, these lines dispose the previous execution service and stop the
            // previous scheduler, blocking until it stops, before any replacement is built. A full
            // garbage collection then runs.
            _executionService?.Dispose();
            _executionService = null;
            _scheduledEndpointManager?.StopAsync(CancellationToken.None).Wait();
            _scheduledEndpointManager = null;
            GC.Collect();
            if (!startupInfoMessage.DisableStartupLog)
            {
                EnvironmentConfigService.LogAction = (message) => _client.LogInfo(message);
            }

            try
            {
                if (!startupInfoMessage.DisableStartupLog)
                {
                    await _client.LogInfo("Creating services.");
                }
                
                _stateRequestService = new StateRequestService();
                _connectionManager = new ConnectionManager();
                _dashboardHubProxy = new DashboardHubProxy(_client);

                // Scripts can see the endpoint service, the dashboard client (as CacheClient) and
                // the universal client as session variables.
                var sessionState = EnvironmentConfigService.CreateSessionState(startupInfoMessage.Environment);
                sessionState.Variables.Add(new SessionStateVariableEntry(Constants.EndpointService, _endpointService, string.Empty));
                sessionState.Variables.Add(new SessionStateVariableEntry("CacheClient", _client, string.Empty));
                sessionState.Variables.Add(new SessionStateVariableEntry("UniversalClient", _universalClient, string.Empty));

                var sourceEnvironment = startupInfoMessage.Environment.Environment;
                // Only these four settings are copied from the configured environment.
                var environment = new ExecutionEnvironment()
                {
                    PersistentRunspace = sourceEnvironment.PersistentRunspace,
                    RunspaceRecycling = sourceEnvironment.RunspaceRecycling,
                    MaxRunspaces = sourceEnvironment.MaxRunspaces,
                    EnableDebugger = sourceEnvironment.EnableDebugger
                };

                var host = new UDHost(new HostState()
                {
                    EndpointService = _endpointService,
                });

                var runspaceFactory = new UDRunspaceFactory(
                    sessionState,
                    _universalClient,
                    host,
                    environment
                );

                // GetRunspace(true) supplies the runspace the startup script runs in. Making it
                // the thread's default runspace lets script blocks created during startup bind to
                // it.
                using (var runspaceReference = runspaceFactory.GetRunspace(true))
                {
                    var runspace = runspaceReference.Runspace;
                    Runspace.DefaultRunspace = runspace;
                    using (var ps = System.Management.Automation.PowerShell.Create())
                    {
                        ps.Runspace = runspace;
                        if (startupInfoMessage.Debug)
                        {
                            ps.AddScript("$DebugPreference = 'Continue'");
                        }

                        if (string.IsNullOrEmpty(startupInfoMessage.Environment.StartupScript))
                        {
                            ps.AddStatement().AddScript(startupInfoMessage.Environment.StartupScript);
                        }
                        else
                        {
                            // A non-empty StartupScript is treated as a path and dot-sourced
                            // inside single quotes, so any quote in it is escaped first.
                            ps.AddStatement().AddScript($". '{CodeGeneration.EscapeSingleQuotedStringContent(startupInfoMessage.Environment.StartupScript)}'");
                        }

                        // Only the first output is taken as the dashboard. It is null when the
                        // script returned nothing.
                        var dashboard = ps.Invoke<Hashtable>().FirstOrDefault();

                        _isStarted = true;

                        // Script errors are only logged here. Startup still continues if a
                        // dashboard was returned.
                        if (ps.HadErrors)
                        {
                            foreach (var error in ps.Streams.Error)
                            {
                                await _client.LogError("Startup: " + error.ToString());
                                await _client.LogError("Startup: " + error.ScriptStackTrace);
                                if (error.Exception != null)
                                {
                                    await _client.LogError("Startup: " + error.Exception.StackTrace);
                                }
                                
                            }
                        }

                        // This return is inside the try. So neither StartupComplete nor
                        // StartupError is sent, the final "configuration complete" log is skipped,
                        // and the execution service stays null.
                        if (dashboard == null)
                        {
                            await _client.LogError("Failed to get dashboard. Dashboard was null. Make sure to return a dashboard from your script.");
                            runspaceFactory.Dispose();

                            return;
                        }

                        if (!startupInfoMessage.Environment.Environment.PersistentRunspace)
                        {
                            // Stop the startup runspace and use the generated one. This will speed up execution on the first request.
                            var initialSessionState = UDRunspaceFactory.GenerateInitialSessionState(runspace.SessionStateProxy, _universalClient, startupInfoMessage.DisableStartupLog);
                            runspaceFactory.Dispose();
                            runspaceFactory =
                                new UDRunspaceFactory(initialSessionState, _universalClient, host, environment);
                        }

                        // GetDashboard later serves this JSON string as it is.
                        _dashboard = JsonConvert.SerializeObject(dashboard, Formatting.None, new JsonSerializerSettings()
                        {
                            ContractResolver = new CustomContractResolver()
                        });
                    }
                }

                // Uses the regenerated runspace factory when the runspace is not persistent, and
                // the startup factory otherwise.
                _executionService = new PowerShellExecutionService(_dashboardHubProxy, _stateRequestService, runspaceFactory, _endpointService, startupInfoMessage.NotifyOnError, startupInfoMessage.DashboardId, _universalClient);
                _scheduledEndpointManager = new ScheduledEndpointManager(_executionService, _endpointService, startupInfoMessage.Timeout);
                
                if (!startupInfoMessage.DisableStartupLog)
                {
                    await _client.LogInfo("Starting scheduler.");
                }

                // Blocks until the scheduler has started. The token comes from a new
                // CancellationTokenSource that nothing here cancels.
                _scheduledEndpointManager.StartAsync(new CancellationTokenSource().Token).Wait();

                // The scheduler is attached to the endpoint service only after it has started.
                _endpointService.ScheduledEndpointManager = _scheduledEndpointManager;
                await _client.StartupComplete();
            }
            catch (ActionPreferenceStopException ex)
            {
                await _client.LogError($"Failed to get dashboard. ");
                await _client.LogError(ex.ErrorRecord.ToString());
                await _client.LogError(ex.ErrorRecord.ScriptStackTrace);
                await _client.StartupError(string.Empty);
            }
            catch (Exception ex)
            {
                // Only the message and the type names of the exception and its inner exception are
                // logged, not the stack traces.
                await _client.LogError($"Failed to get dashboard. {ex.Message} {ex.GetType()?.ToString()}");
                await _client.LogError($"Inner Exception: {ex.InnerException?.GetType()?.ToString()}");
                await _client.StartupError(string.Empty);
            }

            // Reached after success or after a caught exception, but not after the early return
            // for a null dashboard.
            if (!startupInfoMessage.DisableStartupLog)
            {
                await _client.LogInfo("Dashboard configuration complete.");
            }
        }

        /// <summary>
        /// Stores the message first, so a restart triggered here runs with the new settings.
        /// </summary>
        public async ValueTask StartupInfo(DashboardStartup request)
        {
            await Task.CompletedTask;
            startupInfoMessage = request;
            startInfoSent.Set();
            if (_isStarted)
            {
                await StartDashboard();
            }
        }

        public async ValueTask SetSessionId(DashboardSetSessionId request)
        {
            await Task.CompletedTask;
            // Links the browser connection to its session, so later calls from that connection
            // resolve session-scoped endpoints.
            _connectionManager.AddConnection(new Connection()
            {
                Id = request.ConnectionId,
                SessionId = request.SessionId
            });
            _dashboardHubProxy.SetConnectionId(request.ConnectionId, request.ConnectionId);
        }

        public async ValueTask RequestStateResponse(DashboardRequestStateResponse request)
        {
            await Task.CompletedTask;
            // Passes the state a client sent back to whatever is waiting on that request id.
            _stateRequestService.Set(request.RequestId, request.State);
        }

        public async ValueTask UnregisterEvent(DashboardUnregisterEvent request)
        {
            await Task.CompletedTask;
            // A known connection unregisters the event from its own session. An unknown one
            // unregisters it globally.
            var sessionId = _connectionManager.GetSessionId(request.ConnectionId);

            if (sessionId != null)
            {
                _endpointService.Unregister(request.EventId, sessionId);
            }
            else
            {
                _endpointService.Unregister(request.EventId);
            }
        }

        /// <summary>
        /// Starts, or refreshes, a session for the caller on every call, then returns the cached
        /// JSON. An empty string means the dashboard was never built.
        /// </summary>
        public async ValueTask<StringRequest> GetDashboard(DashboardInfo request)
        {
            await Task.CompletedTask;
            _endpointService.SessionManager.StartSession(request.SessionId, request.ClaimsPrincipal, request.AppToken, request.ApiUrl);
            return string.IsNullOrEmpty(_dashboard) ? string.Empty : _dashboard;
        }

        /// <summary>
        /// Runs one endpoint with the caller's data. Returns NotFound for an unknown or missing id,
        /// Forbidden when roles do not match, and Failed when execution throws.
        /// </summary>
        public async ValueTask<DashboardExecuteEndpointResponse> ExecuteEndpoint(DashboardExecuteEndpointRequest request)
        {
            var endpointId = request.EndpointId;

            // Inline script content becomes a temporary endpoint with a random GUID name. It is
            // registered globally and then looked up like any other endpoint.
            if (!string.IsNullOrEmpty(request.Content))
            {
                var inlineEndpoint = new Endpoint { Name = Guid.NewGuid().ToString() };
                endpointId = inlineEndpoint.Name;
                inlineEndpoint.ScriptBlock = request.Content;
                _endpointService.Register(inlineEndpoint);
            }

            var context = new PowerShellUniversal.ExecutionContext();

            using (MiniProfiler.Current.Step("DashboardService.SetupExecutionContext"))
            {
                if (!string.IsNullOrEmpty(request.UserName))
                {
                    context.Variables.Add("user", request.UserName);
                }

                if (!string.IsNullOrEmpty(request.Location))
                {
                    // Location arrives as Base64 of UTF-8 JSON and is decoded before
                    // deserializing.
                    var location =
                        JsonConvert.DeserializeObject<Location>(Encoding.UTF8.GetString(
                            Convert.FromBase64String(request.Location)));

                    context.Variables.Add("Location", location);
                }

                context.Variables.Add("UDConnectionManager", _connectionManager);

                if (request.ClaimsPrincipal != null)
                {
                    context.ClaimsPrincipal = request.ClaimsPrincipal;
                }

                // Only upload metadata (name, content type and file name) is copied. For a
                // repeated upload name, the first one wins. An upload named "body", in any case,
                // is also filed under EventData.
                foreach (var upload in request.Uploads)
                {
                    if (!context.Files.ContainsKey(upload.Name))
                    {
                        var file = new Upload()
                        {
                            Name = upload.Value.Name,
                            ContentType = upload.Value.ContentType,
                            FileName = upload.Value.FileName,
                        };

                        context.Files.Add(upload.Name, file);

                        if (upload.Name.Equals("body", StringComparison.OrdinalIgnoreCase))
                        {
                            context.Files.Add("EventData", file);
                        }
                    }
                }


                // Parameters, variables, headers and cookies all skip keys already present. So the
                // variables added above (user, Location, UDConnectionManager) win over request
                // variables with the same key.
                foreach (var param in request.Parameters)
                {
                    if (!context.Parameters.ContainsKey(param.Key))
                    {
                        context.Parameters.Add(param.Key, param.Value);
                    }
                }

                foreach (var variable in request.Variables)
                {
                    if (!context.Variables.ContainsKey(variable.Key))
                    {
                        context.Variables.Add(variable.Key, variable.Value);
                    }
                }

                foreach (var header in request.Headers)
                {
                    if (!context.Headers.ContainsKey(header.Key))
                    {
                        context.Headers.Add(header.Key, header.Value);
                    }
                }

                foreach (var cookie in request.Cookies)
                {
                    if (!context.Cookies.ContainsKey(cookie.Key))
                    {
                        context.Cookies.Add(cookie.Key, cookie.Value);
                    }
                }

                // This lookup is case-sensitive, so only a parameter named exactly "body" becomes
                // EventData.
                var body = request.Parameters.FirstOrDefault(m => m.Key.Equals("body"));

                if (body != null)
                {
                    // A body of "true" or "false", in any letter case, becomes a bool EventData.
                    // Any other body goes through ConvertFrom-Json.
                    try
                    {
                        // See if the value is a Boolean (from e.g. a multipart/form-data POST request)
                        if (Boolean.TryParse(body.Value, out var paramValue))
                        {
                            context.Variables.Add("EventData", paramValue);
                        }
                        else
                        {
                            using (MiniProfiler.Current.Step("DashboardService.DeserializeBody"))
                            {
                                using (var ps = System.Management.Automation.PowerShell.Create())
                                {
                                    // EventData ends up as the whole output collection of
                                    // ConvertFrom-Json. For example, a body of {"a":1} gives a
                                    // collection holding one object with property a.
                                    ps.AddCommand("ConvertFrom-Json").AddParameter("InputObject", body.Value);
                                    var objectsFromJson = ps.Invoke();
                                    foreach (var jsonObject in objectsFromJson)
                                    {
                                        foreach (var prop in jsonObject.Properties)
                                        {
                                            // Only top-level property values are inspected. A
                                            // nested object carrying the Upload type marker is
                                            // replaced by an Upload built from its ContentType,
                                            // FileName and Name. Deeper levels are left as parsed.
                                            if (prop.Value is PSObject pso)
                                            {
                                                // This could be an Upload
                                                if (pso.Properties.Any(m => m.Name == "$type") &&
                                                    pso.Properties["$type"].Value.ToString() == "PowerShellUniversal.Upload, PowerShellUniversal")
                                                {
                                                    // This is an Upload
                                                    prop.Value = new Upload()
                                                    {
                                                        ContentType = pso.Properties["ContentType"].Value.ToString(),
                                                        FileName = pso.Properties["FileName"].Value.ToString(),
                                                        Name = pso.Properties["Name"].Value.ToString(),
                                                    };
                                                }

                                            }
                                        }

                                        // Clean up the $type
                                        if (jsonObject.Properties.Any(m => m.Name == "$type"))
                                        {
                                            // The $type marker is removed only from top-level
                                            // objects, not from nested ones.
                                            jsonObject.Properties.Remove("$type");
                                        }
                                    }

                                    context.Variables.Add("EventData", objectsFromJson);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any parsing failure falls back to the raw body string. This includes an
                        // EventData key that already exists, which the raw body then replaces.
                        context.Variables["EventData"] = body.Value;
                    }
                }
            }


            AbstractEndpoint endpoint = null;

            if (!string.IsNullOrEmpty(endpointId))
            {
                using (MiniProfiler.Current.Step("DashboardService.LocateEndpoint"))
                {
                    var sessionId = _connectionManager.GetSessionId(request.ConnectionId);
                    // The lookup uses the caller's session id, which is null for a connection that
                    // was never given one.
                    endpoint = _endpointService.Get(endpointId, sessionId);

                    if (endpoint == null)
                    {
                        return new DashboardExecuteEndpointResponse()
                        {
                            Type = ExecutionResultType.NotFound
                        };
                    }

                    context.SessionId = sessionId;
                    // For inline content, this is the request's own EndpointId, not the generated
                    // GUID name.
                    context.Variables.Add("EventId", request.EndpointId);
                }
            }
            else
            {
                // Reached when neither an endpoint id nor inline content was supplied.
                return new DashboardExecuteEndpointResponse()
                {
                    Type = ExecutionResultType.NotFound
                };
            }

            context.Roles = request.Roles.ToArray();

            using (MiniProfiler.Current.Step("DashboardService.ValidateRoles"))
            {
                // Roles are enforced only when the dashboard is authenticated and the endpoint has
                // a role list. Empty role entries do not count.
                if (startupInfoMessage.Authenticated && endpoint.Role != null)
                {
                    // If the endpoint requires any roles
                    if (endpoint.Role.Any(m => !string.IsNullOrEmpty(m)))
                    {
                        // The comparison ignores case and passes on any overlap. For example, user
                        // roles ["Admin"] against endpoint roles ["admin", "Operator"] intersect
                        // on "admin" and run, while ["Reader"] gets Forbidden.
                        if (context.Roles?.Select(m => m.ToLower()).Intersect(endpoint.Role.Select(m => m.ToLower()))
                            .Any() == false)
                        {
                            return new DashboardExecuteEndpointResponse()
                            {
                                Type = ExecutionResultType.Forbidden
                            };
                        }
                    }
                }
            }

            context.ConnectionId = request.ConnectionId;

            try
            {
                var nonTerminatingErrors = new List<string>();
                // Only endpoint execution is timed. The moving average is updated only when
                // execution does not throw.
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                var result = await _executionService.ExecuteEndpoint(context, endpoint, nonTerminatingErrors);
                endpoint.AverageExecutionTime =
                    endpoint.MovingAverage.NextValue(stopwatch.ElapsedMilliseconds);

                using (MiniProfiler.Current.Step("DashboardService.PrepareResponse"))
                {     // This is JSON and we serialized it on the backend
                    // A string as the first output is taken as JSON already serialized by the
                    // endpoint and is returned unchanged. Any further outputs are then ignored.
                    var val = result.FirstOrDefault()?.BaseObject as string;

                    if (val == null)
                    {
                        // Nulls are dropped and the PowerShell wrappers are unwrapped before
                        // serializing.
                        var filtered = result.Where(m => m != null).Select(m => m.BaseObject).ToList();

                        // Output needs to be unrolled from PowerShell
                        if (filtered.Count == 1 && bool.TryParse(filtered[0].ToString(), out var res))
                        {
                            // A single output whose text parses as a bool is sent as bare true or
                            // false instead of a one-element array. For example, $true gives
                            // "true", while outputs 1 and 2 give "[1,2]".
                            val = JsonConvert.SerializeObject(res, Formatting.None, new JsonSerializerSettings()
                            {
                                ContractResolver = new CustomContractResolver(),
                                NullValueHandling = NullValueHandling.Ignore
                            });
                        }
                        else
                        {
                            val = JsonConvert.SerializeObject(filtered, Formatting.None, new JsonSerializerSettings()
                            {
                                ContractResolver = new CustomContractResolver(),
                                NullValueHandling = NullValueHandling.Ignore
                            });
                        }
                    }

                    var response = new DashboardExecuteEndpointResponse
                    {
                        Data = val,
                        Type = ExecutionResultType.Success,
                    };

                    // Non-terminating errors do not change the Success result. Each one is logged
                    // and also returned to the caller.
                    foreach (var error in nonTerminatingErrors)
                    {
                        await _client.LogError(error);
                        response.NonTerminatingErrors.Add(error);
                    }


                    return response;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the caller.
                return new DashboardExecuteEndpointResponse()
                {
                    ExtendedErrorMessage = ex.Message,
                    Type = ExecutionResultType.Failed
                };
            }
            finally
            {
                // Removes the temporary inline endpoint once execution has run, whether it
                // succeeded or threw.
                if (!string.IsNullOrEmpty(request.Content))
                {
                    using (MiniProfiler.Current.Step("DashboardService.UnregisterEndpoint"))
                    {
                        _endpointService.Unregister(endpointId);
                    }
                }
            }
        }

        public async ValueTask OnDisconnect(StringRequest request)
        {
            await Task.CompletedTask;
            // The session is ended before the connection is removed, because the session id is
            // found through that connection.
            var sessionId = _connectionManager.GetSessionId(request.Value);

            if (sessionId != null)
            {
                _endpointService.SessionManager.EndSession(sessionId);
            }

            _connectionManager.RemoveConnection(request.Value);
        }

        public async ValueTask<StringRequest> FindAsset(StringRequest message)
        {
            await Task.CompletedTask;
            // An asset that is not found comes back as an empty string rather than null.
            var path = AssetService.Instance.FindAsset(message.Value);

            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            return path;
        }

        public async ValueTask<BoolRequest> SessionExists(StringRequest id)
        {
            await Task.CompletedTask;
            return _endpointService.SessionManager.SessionExists(id.Value);
        }

        /// <summary>
        /// Reports global endpoints and each session's own endpoints separately. Average times are
        /// truncated to whole milliseconds.
        /// </summary>
        public async ValueTask<DashboardDiagnostics> GetDiagnostics()
        {
            await Task.CompletedTask;

            var model = new DashboardDiagnostics();

            foreach (var endpoint in _endpointService.Endpoints.Values)
            {
                model.Endpoints.Add(new DashboardEndpoint()
                {
                    Id = endpoint.Name,
                    AverageExecutionTime = (int)endpoint.AverageExecutionTime
                });
            }

            foreach (var session in _endpointService.SessionManager.Sessions.Values)
            {
                var userSession = new PowerShellUniversal.Session()
                {
                    Id = session.Id, 
                };

                if (!string.IsNullOrEmpty(session.ClaimsPrincipal?.Identity?.Name))
                {
                    userSession.UserName = session.ClaimsPrincipal?.Identity?.Name;
                }

                userSession.LastTouched = session.LastTouched;

                foreach (var endpoint in session.Endpoints.Values)
                {
                    userSession.Endpoints.Add(new DashboardEndpoint()
                    {
                        Id = endpoint.Name,
                        AverageExecutionTime = (int)endpoint.AverageExecutionTime
                    });
                }

                model.Sessions.Add(userSession);
            }

            // The process working set, in bytes.
            model.Memory = Process.GetCurrentProcess().WorkingSet64;

            return model;
        }
    }
}
