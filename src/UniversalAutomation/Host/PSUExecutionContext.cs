using PowerShellUniversal;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// What a script running in a host can reach of the server: its client, and the job and
    /// security context it runs for, when there is one.
    /// </summary>
    public class PSUExecutionContext
    {
        public PSUExecutionContext(IClient client, JobContext job, string securityContext)
        {
            Client = client;
            Job = job;
            SecurityContext = securityContext;
        }

        public IClient Client { get; }
        public JobContext Job { get; }
        public string SecurityContext { get; }
    }
}
