/*
 * PowerShell host for runspaces that run with no one at a console. Output written through its UI
 * is dropped, and every prompt or read throws NotSupportedException, so a script asking for input
 * fails instead of waiting. An exit request is recorded in the shared HostState, where the owner
 * can read ShouldExit and ExitCode, unless that state disables it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using PowerShellUniversal;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// Host for runspaces with no console: dashboards and test runs. Its private data is the host
    /// state's execution context, so scripts can reach the server through $Host.PrivateData.
    /// </summary>
    public class UDHost : PSHost
    {
        /// <summary>
        /// One UI object per host, returned on every UI access.
        /// </summary>
        private readonly UDHostUserInterface _ui = new UDHostUserInterface();

        public UDHost(HostState hostState)
        {
            HostState = hostState;
            // Wrapping the context in a PSObject lets scripts read its members from
            // $Host.PrivateData; with no context, PrivateData stays null.
            PrivateData = hostState.ExecutionContext == null ? null : PSObject.AsPSObject(hostState.ExecutionContext);
        }

        public HostState HostState { get; }

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;

        /// <summary>
        /// Set once when the host is created, so every call on this host returns the same id.
        /// </summary>
        public override Guid InstanceId { get; } = Guid.NewGuid();

        public override string Name => "UniversalDashboard";

        public override PSHostUserInterface UI => _ui;

        public override Version Version => PowerShellUniversalHostVersion.Current;

        public override PSObject PrivateData { get; }

        /// <summary>
        /// Nested prompts need an interactive user, so entering and leaving one does nothing here.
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
            // Returning early leaves ShouldExit and ExitCode as they were, so a script's exit call
            // has no effect.
            if (HostState.DisableInteractiveHost)
                return;

            // The host stops nothing itself; whoever owns the HostState must check these values.
            HostState.ShouldExit = true;
            HostState.ExitCode = exitCode;
        }
    }

    /// <summary>
    /// Host output goes nowhere and nothing can be read, since no one sits at this host.
    /// </summary>
    internal class UDHostUserInterface : PSHostUserInterface
    {
        /// <summary>
        /// Raw console operations go to a separate raw UI object that is kept for the host's life.
        /// </summary>
        private readonly AutomationHostRawUserInterface _rawUI = new AutomationHostRawUserInterface();

        public override PSHostRawUserInterface RawUI => _rawUI;

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            // Throwing makes a prompt, such as one for a missing mandatory parameter, end as an
            // error in the script rather than wait for input.
            throw new NotSupportedException("This host cannot prompt.");
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            throw new NotSupportedException("This host cannot prompt.");
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            throw new NotSupportedException("This host cannot prompt.");
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw new NotSupportedException("This host cannot prompt.");
        }

        public override string ReadLine()
        {
            throw new NotSupportedException("This host cannot read input.");
        }

        public override SecureString ReadLineAsSecureString()
        {
            throw new NotSupportedException("This host cannot read input.");
        }

        /// <summary>
        /// Write-Host and other host output is discarded; output sent down the pipeline is
        /// unaffected.
        /// </summary>
        public override void Write(string value)
        {
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
        }

        public override void WriteDebugLine(string message)
        {
        }

        public override void WriteErrorLine(string value)
        {
        }

        public override void WriteLine(string value)
        {
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
        }

        public override void WriteVerboseLine(string message)
        {
        }

        public override void WriteWarningLine(string message)
        {
        }
    }
}
