/*
 * Runs interactive terminal commands in one PowerShell runspace that is opened on first use, and
 * returns their output as text with ANSI colour codes. ExecuteCommandAsync and
 * CompleteCommandAsync each open the runspace from the environment config if needed, may set
 * $SecurityContext, then run either the command piped to Out-String or TabExpansion2. The command
 * text and its output go into a history list that GetHistory returns as-is. A pushed runspace
 * changes only what the Runspace property reports; both methods always run on the runspace created
 * here. The async methods do their work synchronously.
 */
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading.Tasks;
using UniversalAutomation.Host;

namespace PowerShellUniversal.Host.Terminal;
public class TerminalProxy : System.Management.Automation.Host.PSHost, IHostSupportsInteractiveSession, ITerminalProxy, IDisposable
{
    /// <summary>
    /// Read only when the runspace is first created.
    /// </summary>
    private EnvironmentConfig environment;
    /// <summary>
    /// Each command is added before it runs and its output after it succeeds, so a failed command
    /// leaves an entry with no output after it; 2000 is the starting capacity, not a cap.
    /// </summary>
    private readonly List<string> _history;
    private Runspace _runspace = null;
    private Runspace _pushedRunspace = null;
    private readonly PSObject _privateData;

    public TerminalProxy(EnvironmentConfig environment, IClient universalClient)
    {
        this.environment = environment;
        _history = new List<string>(2000);
        // Exposed as $Host.PrivateData, which gives scripts an execution context that wraps the
        // client.
        _privateData = PSObject.AsPSObject(new PSUExecutionContext(universalClient, null, null));
        InstanceId = Guid.NewGuid();
    }

    public bool IsRunspacePushed { get { return _pushedRunspace != null; } }

    /// <summary>
    /// A pushed runspace takes precedence over the one this host created.
    /// </summary>
    public Runspace Runspace { get { return _pushedRunspace ?? _runspace; } }

    public override CultureInfo CurrentCulture
    {
        get { return CultureInfo.CurrentCulture; }
    }

    public override CultureInfo CurrentUICulture
    {
        get { return CultureInfo.CurrentUICulture; }
    }

    public override Guid InstanceId
    {
        get;
    }

    public override string Name
    {
        get { return "PSU Terminal"; }
    }

    public override PSHostUserInterface UI
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        get
        {
            // No user interface object is supplied; text reaches the caller only through the
            // Out-String result and the error handler in ExecuteCommandAsync.
            return null;
        }
    }

    public override System.Version Version
    {
        get { return PowerShellUniversalHostVersion.Current; }
    }

    public override PSObject PrivateData
    {
        get { return _privateData; }
    }

    public async Task StartAsync()
    {
        await Task.CompletedTask;
    }

    public async Task<string> ExecuteCommandAsync(string command, string securityContext = null)
    {
        // The check lowercases the command, so "[Environment]::Exit(0)" matches and is dropped
        // without running; a space before the bracket, as in "exit (0)", does not match.
        if (command.ToLower().Contains("exit("))
        {
            return string.Empty;
        }

        // A plain exit returns nothing and does not open a runspace.
        if (StringExtensions.EqualsIgnoreCase(command, "exit"))
        {
            return string.Empty;
        }

        await Task.CompletedTask;
        try
        {
            // The runspace is opened only once; the script below runs only then, and on PowerShell
            // 7 or later it makes formatted output keep its ANSI colour sequences.
            if (_runspace == null)
            {
                var sessionState = EnvironmentConfigService.CreateSessionState(environment);
                _runspace = RunspaceFactory.CreateRunspace(this, sessionState);
                _runspace.Name = "Terminal";
                _runspace.Open();
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = _runspace;
                    powerShell.AddScript("if ($PSVersionTable.PSVersion.Major -ge 7) {   $PSStyle.OutputRendering = 'Ansi';   $env:TERM = 'xterm-256color' }");
                    powerShell.Invoke();
                }
            }

            var output = new StringBuilder();
            var powerShellInstance = PowerShell.Create();
            try
            {
                _history.Add(command);
                powerShellInstance.Runspace = _runspace;
                // Set-Variable runs in its own invocation and is cleared afterwards, so it is not
                // piped into the user's command.
                if (securityContext != null)
                {
                    powerShellInstance.AddCommand("Set-Variable")
                        .AddParameter("Name", "SecurityContext")
                        .AddParameter("Value", securityContext);
                    powerShellInstance.Invoke();
                    powerShellInstance.Commands.Clear();
                }

                // The script's output is piped into Out-String, which turns the whole result into
                // one formatted string.
                powerShellInstance.AddScript(command);
                powerShellInstance.AddCommand("Out-String");

                // Progress records are read and dropped, so they never appear in the result.
                powerShellInstance.Streams.Progress.DataAdded += (sender, args) =>
                {
                    _ = ((PSDataCollection<ProgressRecord>)sender)[args.Index];
                };

                // Streams.Error is always standard output, with some colors
                powerShellInstance.Streams.Error.DataAdded += (sender, args) =>
                {
                    var error = ((PSDataCollection<ErrorRecord>)sender)[args.Index];
                    // This handler fires during Invoke, so error lines are written before the
                    // Out-String text that follows.
                    output.AppendLine($"\x1b[31m[ERROR] {error}\x1b[0m");
                };

                // Out-String is not called with -Stream, so the first item holds all of the
                // formatted output.
                output.Append(powerShellInstance.Invoke<string>().First());

                // Only Environment.NewLine is replaced: on Linux each "\n" becomes "\r\n", and on
                // Windows the text is already "\r\n".
                var normalizedOutput = output.ToString().Replace(Environment.NewLine, "\r\n");
                _history.Add(normalizedOutput);
                return normalizedOutput;

            }
            finally
            {
                powerShellInstance?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a failure to open the runspace, is returned as red text
            // instead of being thrown.
            return "\x1b[31m[ERROR] " + ex.Message + "\x1b[0m";
        }
    }

    public async Task<IEnumerable<string>> CompleteCommandAsync(string command, string securityContext = null)
    {
        await Task.CompletedTask;
        try
        {
            // The runspace is opened here without the ANSI setup script; ExecuteCommandAsync runs
            // that script only when it creates the runspace itself, so it is skipped if completion
            // ran first.
            if (_runspace == null)
            {
                var sessionState = EnvironmentConfigService.CreateSessionState(environment);
                _runspace = RunspaceFactory.CreateRunspace(this, sessionState);
                _runspace.Name = "Terminal";
                _runspace.Open();
            }

            using (var powerShell = PowerShell.Create())
            {
                powerShell.Runspace = _runspace;

                if (securityContext != null)
                {
                    powerShell.AddCommand("Set-Variable")
                        .AddParameter("Name", "SecurityContext")
                        .AddParameter("Value", securityContext);
                    powerShell.Invoke();
                    powerShell.Commands.Clear();
                }

                // TabExpansion2 completes at the end of the input, because no cursor column is
                // passed.
                powerShell.AddCommand("TabExpansion2").AddParameter("InputScript", command);

                var completionResults = powerShell.Invoke<CommandCompletion>();
                var completionResult = completionResults.FirstOrDefault();
                if (completionResult == null)
                {
                    return Array.Empty<string>();
                }

                var replacementIndex = completionResult.ReplacementIndex;
                var replacementLength = completionResult.ReplacementLength;

                // The indices are clamped to the command so Substring cannot throw: for a
                // 6-character command, an index of 8 becomes 6 and the length becomes 0.
                if (replacementIndex < 0) replacementIndex = 0;
                else if (replacementIndex > command.Length) replacementIndex = command.Length;

                if (replacementLength < 0) replacementLength = 0;
                else if (replacementIndex + replacementLength > command.Length)
                    replacementLength = command.Length - replacementIndex;

                var prefix = command.Substring(0, replacementIndex);
                var suffix = command.Substring(replacementIndex + replacementLength);

                // Each result is the full command line with the completion spliced in: for "gci
                // C:\Pro" with index 4 and length 6, a match "C:\Program Files" gives "gci
                // C:\Program Files".
                return completionResult.CompletionMatches
                    .Select(m => prefix + m.CompletionText + suffix);
            }
        }
        catch
        {
            // Any failure gives an empty list instead of an error.
            return Array.Empty<string>();
        }
    }

    public async Task<IEnumerable<string>> GetHistory()
    {
        await Task.CompletedTask;
        // Returns the live list, so later commands show up in a list that was already returned.
        return _history;
    }

    /// <summary>
    /// Only clears the field; the pushed runspace is not closed or disposed.
    /// </summary>
    public void PopRunspace()
    {
        _pushedRunspace = null;
    }

    /// <summary>
    /// Only records the runspace; it is not opened, and commands keep running on the host's own
    /// runspace.
    /// </summary>
    public void PushRunspace(Runspace runspace)
    {
        _pushedRunspace = runspace;
    }

    /// <summary>
    /// Nested prompts, application notices and exit requests are accepted but do nothing in this
    /// host.
    /// </summary>
    public override void EnterNestedPrompt()
    {
    }

    public override void ExitNestedPrompt()
    {
    }

    public override void NotifyBeginApplication()
    {
    }

    public override void NotifyEndApplication()
    {
    }

    public override void SetShouldExit(int exitCode)
    {
    }

    /// <summary>
    /// Also disposes a pushed runspace, even though this host did not create it.
    /// </summary>
    public void Dispose()
    {
        _runspace?.Dispose();
        _pushedRunspace?.Dispose();
    }
}
