/*
 * Sets the process's PSModulePath in a static constructor, which the runtime runs before any start
 * method here executes, so every role starts with the adjusted path. Each start method then hands
 * its ports and parent process id to one role's entry point.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using PowerShellUniversal.Host;
using Serilog;

namespace UniversalHost
{
    public static class AgentService
    {
        static AgentService()
        {
            var assemblyDirectory = new FileInfo(typeof(AgentService).Assembly.Location).DirectoryName;
            var existing = Environment.GetEnvironmentVariable("PSModulePath") ?? "";
            var modulePath = Path.Combine(assemblyDirectory, "Modules");

            // When no Modules folder exists beside the assembly, the parent folder's Modules path
            // is used instead.
            if (!Directory.Exists(modulePath))
            {
                modulePath = Path.Combine(Directory.GetParent(assemblyDirectory).FullName, "Modules");
            }

            // Example: existing "A;B" on Windows becomes "M;A;B;", with M searched first. An empty
            // variable splits to one empty entry, giving "M;;".
            var split = existing.Split(Path.PathSeparator).ToList();
            split.Insert(0, modulePath);
            
            existing = string.Join(Path.PathSeparator.ToString(), split) + Path.PathSeparator;

            // Only under the classic shell are the three standard Windows module folders put ahead
            // of everything, with %ProgramFiles% and %SystemRoot% expanded first.
            if (Process.GetCurrentProcess().ProcessName.Equals("powershell", StringComparison.OrdinalIgnoreCase))
            {
                existing = Environment.ExpandEnvironmentVariables(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\WindowsPowerShell\\Modules;%ProgramFiles%\\WindowsPowerShell\\Modules;%SystemRoot%\\system32\\WindowsPowerShell\\v1.0\\Modules;") + existing;
            }

            // Only the process-level value changes; user and machine values stay as they were.
            Environment.SetEnvironmentVariable("PSModulePath", existing, EnvironmentVariableTarget.Process);
        }

        public static void StartDashboard(int port, int parentProcessId, int universalPort)
        {
            UniversalDashboard.Startup.Start(port, parentProcessId, universalPort);
        }

        public static void StartJob(int port, int parentProcessId, bool debug, int universalPort)
        {
            // This entry point takes the parent process id before the port, unlike the API entry
            // point.
            var entry = new UniversalAutomation.Host.EntryPoint();
            entry.Start(parentProcessId, port, debug, universalPort);
        }

        public static void StartSecurity(int port, int parentProcessId, int universalPort)
        {
            Security.Startup.Start(port, parentProcessId, universalPort);
        }

        public static void StartApi(int port, int parentProcessId, int universalPort)
        {
            var entry = new UniversalAutomation.Host.ApiEntryPoint();
            entry.Start(port, parentProcessId, universalPort);
        }

        public static void StartModuleDiscovery(string environment, int universalPort)
        {
            var entry = new UniversalAutomation.Host.ModuleEntryPoint();
            entry.Start(environment, universalPort);
        }

        public static void StartTerminal(int port, int parentProcessId, int universalPort)
        {
            TerminalEntryPoint.Start(port, parentProcessId, universalPort);
        }
    }

    public class JobCancelledException : Exception
    {
        public JobCancelledException()
        {

        }
    }
}
