/*
 * Checks that a runspace factory dot-sources an environment's process startup script into the
 * runspaces it hands out. It also checks that errors from that script are reported through the
 * client as Error-level log messages. Scripts are written to temp files, and the client is a
 * ClientRecorder whose captured messages are read back through a cast.
 */
using System;
using System.Linq;
using System.Management.Automation;
using host;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using UniversalAutomation.Host;
using UniversalDashboard.Execution;
using Xunit;

namespace AgentHost.Tests
{
    public class HostExtensionsTests
    {
        private static UDRunspaceFactory NewFactory() => new UDRunspaceFactory(EnvironmentConfigService.CreateSessionState(null), null, new UDHost(new HostState()), new ExecutionEnvironment());

        private static EnvironmentConfig WithStartupScript(string script) => new EnvironmentConfig { Environment = new ExecutionEnvironment { ProcessStartupScript = Fixtures.WriteScript(script) } };

        [Fact]
        public void StartupScriptIsDotSourcedIntoTheFactorysRunspace()
        {
            using var factory = NewFactory();
            var client = ClientRecorder.Create();
            // The second call has no startup script configured; it must leave the first script's
            // variable in place and log nothing.
            factory.RunStartupScript(WithStartupScript("$started = 'yes'"), client);
            factory.RunStartupScript(new EnvironmentConfig(), client);

            using var reference = factory.GetRunspace();
            using var powerShell = PowerShell.Create();
            reference.SetRunspace(powerShell);
            powerShell.SetVariable("other", 5);
            // SetVariable queues exactly one command, and the script is added as a separate
            // statement so that it runs after the variable is set.
            Assert.Single(powerShell.Commands.Commands);
            powerShell.AddStatement().AddScript("\"$started $other\"");
            Assert.Equal("yes 5", powerShell.Invoke().Single().ToString());
            // The cast goes through object because the proxy made by DispatchProxy derives from
            // ClientRecorder but is typed as IClient.
            Assert.Empty(((ClientRecorder)(object)client).Messages);

            if (!OperatingSystem.IsWindows())
                Assert.Null(EnvironmentVariableService.GetWinPsModulePath());
        }

        [Theory]
        [InlineData("Write-Error 'soft failure'", "soft failure")]
        [InlineData("throw 'hard failure'", "hard failure")]
        public void StartupScriptErrorsAreLogged(string script, string expected)
        {
            using var factory = NewFactory();
            var client = ClientRecorder.Create();
            // Both a non-terminating Write-Error and a terminating throw yield exactly one
            // message, at Error level.
            factory.RunStartupScript(WithStartupScript(script), client);

            var message = ((ClientRecorder)(object)client).Messages.Single();
            Assert.Equal(AgentLogLevel.Error, message.Level);
            Assert.Contains(expected, message.Message);
        }
    }
}
