using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal
{
    /// <summary>
    /// Builds the session state that runspaces of an environment start from.
    /// </summary>
    public static class EnvironmentConfigService
    {
        /// <summary>
        /// Receives what is done while a session state is built. Nothing is logged while it is null.
        /// </summary>
        public static Action<string> LogAction { get; set; }

        public static InitialSessionState CreateSessionState(EnvironmentConfig environment)
        {
            return CreateSessionState(environment, null);
        }

        /// <summary>
        /// Starts from the default session state, imports the environment's modules and adds the
        /// given variables.
        /// </summary>
        public static InitialSessionState CreateSessionState(EnvironmentConfig environment, IDictionary<string, object> variables)
        {
            var sessionState = InitialSessionState.CreateDefault2();
            var modules = environment?.Environment?.Modules;
            if (modules != null)
            {
                foreach (var module in modules)
                {
                    if (string.IsNullOrWhiteSpace(module))
                        continue;

                    LogAction?.Invoke($"Importing module {module}.");
                    sessionState.ImportPSModule(module);
                }
            }

            if (variables != null)
            {
                foreach (var variable in variables)
                {
                    sessionState.Variables.Add(new SessionStateVariableEntry(variable.Key, variable.Value, string.Empty));
                }
            }

            LogAction?.Invoke($"Created session state for environment {environment?.Environment?.Name}.");
            return sessionState;
        }
    }
}
