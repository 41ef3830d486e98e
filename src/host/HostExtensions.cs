/*
 * Runs the environment's process startup script by dot-sourcing it into a runspace, either one
 * taken from a factory or one given as a reference. Both overloads do nothing when no script is
 * set. Script errors and exceptions are sent to the client's log instead of being thrown to the
 * caller.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using PowerShellUniversal;
using IUDRunspace = System.Management.Automation.Runspaces.Runspace;

namespace host
{
    public static class HostExtensions
    {
    
        /// <summary>
        /// A null factory is skipped silently, and the runspace reference taken here is disposed
        /// when the method returns.
        /// </summary>
        public static void RunStartupScript(this IUDRunspaceFactory runspaceFactory, PowerShellUniversal.EnvironmentConfig environment, IClient universalClient)
        {
            if (!ShouldRunStartupScript(environment) || runspaceFactory is null)
            {
                return;
            }

            using var runspaceRef = runspaceFactory.GetRunspace();
            runspaceRef.RunStartupScript(environment, universalClient);
        }

        public static void RunStartupScript(this RunspaceReference runspaceRef, PowerShellUniversal.EnvironmentConfig environment, IClient universalClient)
        {
            if (!ShouldRunStartupScript(environment))
            {
                return;
            }

            // Reached only when a script is configured, so a missing runspace is an error only in
            // that case.
            if (runspaceRef is null)
            {
                throw new Exception("Failed to acquire runspace.");
            }

            using var powerShell = PowerShell.Create();
            runspaceRef.SetRunspace(powerShell);
            // Single quotes are doubled so the path stays inside a single-quoted literal:
            // C:\it's\start.ps1 becomes . 'C:\it''s\start.ps1'; dot-sourcing keeps what the script
            // defines in the runspace.
            var startupScript = environment.Environment.ProcessStartupScript.Replace("'", "''");
            powerShell.AddScript($". '{startupScript}'");

            try
            {
                powerShell.Invoke();
                // Errors that do not stop the script are gathered, each with its script stack
                // trace, into one log message.
                if (powerShell.HadErrors)
                {
                    var builder = new StringBuilder();
                    foreach (var error in powerShell.Streams.Error)
                    {
                        builder.AppendLine(error.ToString());
                        builder.AppendLine(error.ScriptStackTrace);
                    }
                    universalClient.Log(new PowerShellUniversal.AgentLogMessage() { Level = AgentLogLevel.Error, Message = builder.ToString(), Scope = "User", Feature = "Api" });
                }
            }
            catch (Exception ex)
            {
                universalClient.Log(new PowerShellUniversal.AgentLogMessage() { Level = AgentLogLevel.Error, Message = ex.Message, Scope = "User", Feature = "Api" });
            }
        }

        /// <summary>
        /// Returns false for a null config, a null Environment or an empty script path.
        /// </summary>
        private static bool ShouldRunStartupScript(PowerShellUniversal.EnvironmentConfig environment)
        {
            return environment?.Environment != null && environment.Environment.ProcessStartupScript.IsNotNullOrEmpty();
        }
    }
}
