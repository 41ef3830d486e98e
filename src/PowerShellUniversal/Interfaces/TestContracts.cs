using System.Threading.Tasks;
using PowerShellUniversal.Models.Testing;

namespace PowerShellUniversal.Interfaces
{
    /// <summary>
    /// Served by a test agent: the server hands it a run to execute.
    /// </summary>
    public interface ITestExecutionService
    {
        Task ExecuteTestAsync(TestRun testRun);
    }

    /// <summary>
    /// Served by the server to test agents, over gRPC.
    /// </summary>
    public interface ITestGrpcService
    {
        Task SetAgentInformationAsync(AgentInformation agentInformation);
        Task CollectTestResultsAsync(TestRun testRun);
    }

    /// <summary>
    /// The test service as it is resolved in the server's own process.
    /// </summary>
    public interface ITestService : ITestGrpcService
    {
    }

    public interface IEnvironmentService
    {
        Task<EnvironmentConfig> GetEnvironmentConfigAsync(string computer, ExecutionEnvironment environment);
    }

    public interface IConfigurationService
    {
        string RepositoryDirectory { get; }
    }
}
