/*
 * Drives a TerminalProxy with PowerShell commands and checks its output, error coloring, handling
 * of exit attempts, tab completion and history.
 */
using System.Linq;
using System.Threading.Tasks;
using PowerShellUniversal;
using PowerShellUniversal.Host.Terminal;
using Xunit;

namespace AgentHost.Tests
{
    public class TerminalTests
    {
        private static TerminalProxy NewTerminal() => new TerminalProxy(new EnvironmentConfig { Environment = new ExecutionEnvironment { Name = "Default" } }, null);

        [Fact]
        public async Task TerminalRunsCompletesAndKeepsHistory()
        {
            using var terminal = NewTerminal();

            Assert.Contains("2001", await terminal.ExecuteCommandAsync("Get-Date -Year 2001 -Format yyyy"));
            var error = await terminal.ExecuteCommandAsync("Write-Error 'bad'");
            // Errors come back with an [ERROR] prefix, wrapped in ANSI red color codes.
            Assert.StartsWith("\x1b[31m[ERROR] bad\x1b[0m", error);
            // Both exit forms return empty output and leave the terminal usable, as the completion
            // call after them shows.
            Assert.Equal(string.Empty, await terminal.ExecuteCommandAsync("EXIT"));
            Assert.Equal(string.Empty, await terminal.ExecuteCommandAsync("[Environment]::Exit(1)"));
            Assert.Contains("Get-ChildItem", await terminal.CompleteCommandAsync("Get-ChildI"));

            var history = (await terminal.GetHistory()).ToList();
            // There are four entries: the first is the command text and the second holds that
            // command's output.
            Assert.Equal(4, history.Count);
            Assert.Equal("Get-Date -Year 2001 -Format yyyy", history[0]);
            Assert.Contains("2001", history[1]);
        }

        [Fact]
        public async Task CompletionSpanIsClampedIntoTheCommand()
        {
            using var terminal = NewTerminal();
            await terminal.ExecuteCommandAsync(@"function global:TabExpansion2 {
    $results = [System.Collections.ObjectModel.Collection[System.Management.Automation.CompletionResult]]::new()
    $results.Add([System.Management.Automation.CompletionResult]::new('X'))
    [System.Management.Automation.CommandCompletion]::new($results, -1, 50, 99)
}");

            // The stub returns replacement index 50 and length 99 for the 3-character input. These
            // are clamped to index 3 and length 0, so X is appended, giving abcX.
            Assert.Equal(new[] { "abcX" }, await terminal.CompleteCommandAsync("abc"));
        }
    }
}
