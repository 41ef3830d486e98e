/*
 * Runs each endpoint script on a runspace borrowed from the factory. The script is parsed first to
 * learn its declared parameters. The request's variables, headers, cookies and roles are then set
 * in the runspace, and each request parameter is either bound to the script or set as a variable.
 * Errors left in the error stream are appended to the caller's list and, when enabled, sent to the
 * server as a notification. Disposing the service disposes the factory as well.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Threading.Tasks;
using PowerShellUniversal;
using UniversalDashboard.Interfaces;
using UniversalDashboard.Models;
using UniversalDashboard.Services;

namespace UniversalDashboard.Execution
{
    /// <summary>
    /// Runs endpoint scripts in runspaces from the dashboard's runspace factory.
    /// </summary>
    public class PowerShellExecutionService : IExecutionService, IDisposable
    {
        private readonly DashboardHubProxy _hubProxy;
        private readonly StateRequestService _stateRequestService;
        private readonly UDRunspaceFactory _runspaceFactory;
        private readonly EndpointService _endpointService;
        private readonly bool _notifyOnError;
        private readonly long _dashboardId;
        private readonly IClient _universalClient;

        public PowerShellExecutionService(DashboardHubProxy hubProxy, StateRequestService stateRequestService, UDRunspaceFactory runspaceFactory, EndpointService endpointService, bool notifyOnError, long dashboardId, IClient universalClient)
        {
            _hubProxy = hubProxy;
            _stateRequestService = stateRequestService;
            _runspaceFactory = runspaceFactory;
            _endpointService = endpointService;
            _notifyOnError = notifyOnError;
            _dashboardId = dashboardId;
            _universalClient = universalClient;
        }

        /// <summary>
        /// Sets the context's variables, passes the parameters the script's param block declares
        /// (the others become variables) and returns the output. Non-terminating errors are added
        /// to the list; a terminating one is thrown.
        /// </summary>
        public async Task<Collection<PSObject>> ExecuteEndpoint(PowerShellUniversal.ExecutionContext context, AbstractEndpoint endpoint, List<string> nonTerminatingErrors)
        {
            var script = ((Endpoint)endpoint).ScriptBlock;
            var scriptAst = ScriptBlock.Create(script).Ast as ScriptBlockAst;
            // Names from the param block, without the $; for example, param($Name, $Id) gives
            // ["Name", "Id"], and a script with no param block gives an empty list.
            var declared = scriptAst?.ParamBlock?.Parameters.Select(m => m.Name.VariablePath.UserPath).ToList() ?? new List<string>();

            // The inner PowerShell is disposed before the reference, so the runspace returns to
            // the factory only after the pipeline is gone, even when Invoke throws.
            using (var runspaceReference = _runspaceFactory.GetRunspace())
            using (var powerShell = PowerShell.Create())
            {
                runspaceReference.SetRunspace(powerShell);
                var sessionState = runspaceReference.Runspace.SessionStateProxy;

                foreach (var variable in context.Variables)
                {
                    sessionState.SetVariable(variable.Key, variable.Value);
                }
                // These are set after the context's variables, so they replace any variable with
                // the same name.
                sessionState.SetVariable("Headers", context.Headers);
                sessionState.SetVariable("Cookies", context.Cookies);
                sessionState.SetVariable("Roles", context.Roles);

                var parameters = new Dictionary<string, object>();
                foreach (var parameter in context.Parameters)
                {
                    // Matching ignores case, as PowerShell parameter names do; for example, with
                    // param($Name), parameters Name=a and Id=5 bind -Name a and set $Id to 5.
                    if (declared.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        parameters[parameter.Key] = parameter.Value;
                    }
                    else if (!context.Variables.ContainsKey(parameter.Key))
                    {
                        // A parameter named like a context variable is dropped, so the variable
                        // keeps its value.
                        sessionState.SetVariable(parameter.Key, parameter.Value);
                    }
                }

                powerShell.AddScript(script);
                if (parameters.Count > 0)
                {
                    powerShell.AddParameters(parameters);
                }

                // Invoke blocks, so it runs on a thread-pool thread while the caller awaits it.
                var output = await Task.Run(() => powerShell.Invoke());

                foreach (var error in powerShell.Streams.Error)
                {
                    nonTerminatingErrors.Add(error.ToString());
                }

                // The count covers the whole list, including any entries the caller put there
                // beforehand.
                if (_notifyOnError && nonTerminatingErrors.Count > 0 && _universalClient != null)
                {
                    await _universalClient.SendNotification(new Notification
                    {
                        Title = $"Dashboard {_dashboardId}: endpoint {endpoint.Name} failed",
                        Description = string.Join(Environment.NewLine, nonTerminatingErrors)
                    });
                }

                return output;
            }
        }

        public void Dispose()
        {
            _runspaceFactory.Dispose();
        }
    }
}
