/*
 * Pools opened runspaces built from one InitialSessionState and one shared host. GetRunspace takes
 * an idle runspace or opens a new one and wraps it in a RunspaceReference. Disposing that
 * reference calls Release, which either returns the runspace to the idle bag or disposes it. An
 * optional semaphore bounds how many runspaces are lent at once. GenerateInitialSessionState
 * copies the state a startup script built into a new session state for later runspaces.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using PowerShellUniversal;
using UniversalAutomation.Host;

namespace UniversalDashboard.Execution
{
    /// <summary>
    /// Lends out runspaces opened from one session state. A runspace handed back is kept for the
    /// next caller; with runspace recycling its variables are reset first.
    /// </summary>
    public class UDRunspaceFactory : IUDRunspaceFactory, IDisposable
    {
        private readonly InitialSessionState _sessionState;
        private readonly IClient _universalClient;
        private readonly UDHost _host;
        private readonly ExecutionEnvironment _environment;
        /// <summary>
        /// Opened runspaces that are not lent out; ConcurrentBag lets GetRunspace and Release run
        /// on different threads.
        /// </summary>
        private readonly ConcurrentBag<Runspace> _idle = new ConcurrentBag<Runspace>();
        /// <summary>
        /// Null when MaxRunspaces is zero or less, which leaves the number lent out unbounded.
        /// </summary>
        private readonly SemaphoreSlim _limit;
        private bool _disposed;

        public UDRunspaceFactory(InitialSessionState sessionState, IClient universalClient, UDHost host, ExecutionEnvironment environment)
        {
            _sessionState = sessionState;
            _universalClient = universalClient;
            _host = host;
            _environment = environment ?? new ExecutionEnvironment();
            if (_environment.MaxRunspaces > 0)
            {
                _limit = new SemaphoreSlim(_environment.MaxRunspaces);
            }
        }

        /// <summary>
        /// A startup runspace keeps what its script defined when it is handed back, even with
        /// runspace recycling.
        /// </summary>
        public RunspaceReference GetRunspace(bool startup = false)
        {
            // With MaxRunspaces set to 2, a third caller blocks here until one of the two
            // references is disposed.
            _limit?.Wait();
            if (!_idle.TryTake(out var runspace))
            {
                runspace = RunspaceFactory.CreateRunspace(_host, _sessionState);
                runspace.Open();
            }

            // The lambda captures startup, so the reference remembers how the runspace was lent
            // when it is handed back.
            return new RunspaceReference(runspace, r => Release(r, startup));
        }

        private void Release(Runspace runspace, bool startup)
        {
            // After Dispose, or for a runspace that is broken or closed, the runspace is disposed
            // instead of pooled.
            if (_disposed || runspace.RunspaceStateInfo.State != RunspaceState.Opened)
            {
                runspace.Dispose();
            }
            else
            {
                // The reset runs only when recycling is on, persistence is off and the runspace
                // was not lent for startup.
                if (_environment.RunspaceRecycling && !_environment.PersistentRunspace && !startup)
                {
                    runspace.ResetRunspaceState();
                }
                _idle.Add(runspace);
            }
            // The slot is freed on both paths, so even a disposed runspace lets a waiting caller
            // proceed.
            _limit?.Release();
        }

        /// <summary>
        /// Builds a session state holding the modules, functions and variables that a startup
        /// script left in its runspace, so runspaces opened from it start where the script ended.
        /// </summary>
        public static InitialSessionState GenerateInitialSessionState(SessionStateProxy sessionStateProxy, IClient universalClient, bool disableStartupLog)
        {
            var initialSessionState = InitialSessionState.CreateDefault2();

            // Modules without a path on disk are skipped, since each module is imported again by
            // its path.
            var modules = sessionStateProxy.InvokeCommand.InvokeScript("Get-Module")
                .Select(m => m.BaseObject).OfType<PSModuleInfo>()
                .Where(m => !string.IsNullOrEmpty(m.Path))
                .ToList();
            foreach (var module in modules)
            {
                initialSessionState.ImportPSModule(module.Path);
            }

            var functionCount = 0;
            foreach (var function in sessionStateProxy.InvokeProvider.ChildItem.Get("function:", false).Select(m => m.BaseObject).OfType<FunctionInfo>())
            {
                // Module functions come back with their module import, and a name already in the
                // session state, whether a default or added earlier, is skipped.
                if (!string.IsNullOrEmpty(function.ModuleName) || initialSessionState.Commands[function.Name].Count > 0)
                    continue;

                initialSessionState.Commands.Add(new SessionStateFunctionEntry(function.Name, function.Definition));
                functionCount++;
            }

            var variableCount = 0;
            foreach (var variable in sessionStateProxy.InvokeProvider.ChildItem.Get("variable:", false).Select(m => m.BaseObject).OfType<PSVariable>())
            {
                // Constant, read-only and all-scope variables, automatic variables and names
                // already present are not copied.
                if ((variable.Options & (ScopedItemOptions.Constant | ScopedItemOptions.ReadOnly | ScopedItemOptions.AllScope)) != 0 ||
                    AutomaticVariables.Contains(variable.Name, StringComparer.OrdinalIgnoreCase) ||
                    initialSessionState.Variables[variable.Name].Count > 0)
                    continue;

                initialSessionState.Variables.Add(new SessionStateVariableEntry(variable.Name, variable.Value, variable.Description));
                variableCount++;
            }

            // The client is added unless the startup script left a variable with that name, which
            // was copied above.
            if (universalClient != null && initialSessionState.Variables["UniversalClient"].Count == 0)
            {
                initialSessionState.Variables.Add(new SessionStateVariableEntry("UniversalClient", universalClient, string.Empty));
            }

            if (!disableStartupLog)
            {
                EnvironmentConfigService.LogAction?.Invoke($"Generated session state with {modules.Count} modules, {functionCount} functions and {variableCount} variables.");
            }

            return initialSessionState;
        }

        /// <summary>
        /// Variables PowerShell sets itself in every scope or pipeline; they are not carried over.
        /// </summary>
        private static readonly string[] AutomaticVariables =
        {
            "$", "^", "?", "_", "args", "input", "MyInvocation", "PSBoundParameters", "PSCmdlet", "PSItem",
            "foreach", "switch", "this", "Error", "LASTEXITCODE", "StackTrace", "PWD", "Matches",
            "PSScriptRoot", "PSCommandPath", "ExecutionContext", "NestedPromptLevel", "null"
        };

        public void Dispose()
        {
            _disposed = true;
            // Only idle runspaces are disposed here; runspaces still lent out are disposed when
            // their references are disposed, since _disposed is now set.
            while (_idle.TryTake(out var runspace))
            {
                runspace.Dispose();
            }
        }
    }
}
