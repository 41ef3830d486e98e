using UniversalDashboard.Services;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// The state a <see cref="UDHost"/> hands to the runspaces it hosts.
    /// </summary>
    public class HostState
    {
        public HostState()
        {
        }

        public HostState(PSUExecutionContext executionContext)
        {
            ExecutionContext = executionContext;
        }

        public PSUExecutionContext ExecutionContext { get; }

        public EndpointService EndpointService { get; set; }

        /// <summary>
        /// When set, a script asking the host to exit is ignored, so the runspace stays open for
        /// its owner.
        /// </summary>
        public bool DisableInteractiveHost { get; set; }

        public bool ShouldExit { get; set; }
        public int ExitCode { get; set; }
    }
}
