/*
 * Runs Pester through the agent's TestExecutionService against a temporary repository that holds
 * one passing and one failing test file, with a real in-process server from Fixtures. One path
 * goes over gRPC: the agent reports its port and its results to the server. The other path calls
 * the service directly, with a RecordingTestService collecting the single TestRun. WaitForTest is
 * awaited after each request so the run has finished before its results are read.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using host;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using Xunit;

namespace AgentHost.Tests
{
    public class TestExecutionTests : IDisposable
    {
        private readonly Server _server;
        private readonly CentralServer.ServerService _service;
        private readonly int _port;
        /// <summary>
        /// xUnit creates one instance of the class per test, so each test gets its own repository
        /// folder.
        /// </summary>
        private readonly string _repository = Fixtures.NewFolder();

        public TestExecutionTests()
        {
            (_server, _service, _port) = Fixtures.StartServer();
            Fixtures.WriteFiles(Path.Combine(_repository, "tests"),
                ("passing.tests.ps1", "Describe 'Passing' { It 'adds' { 1 + 1 | Should -Be 2 } }"),
                ("failing.tests.ps1", "Describe 'Failing' { It 'compares' { 'a' | Should -Be 'b' } }"));
        }

        public void Dispose()
        {
            // Blocks until the gRPC server has stopped, so the next test starts with a server of
            // its own.
            _server.ShutdownAsync().Wait();
        }

        [Fact]
        public async Task AgentRunsPesterAndReportsToTheServer()
        {
            var logger = new RecordingLogger();
            // The agent is given the server's port for both arguments and announces its own
            // listening port to the server; the test awaits that port through AgentPort.
            var agent = TestExecutionService.StartServer(_port, _port, logger);
            var channel = new Channel($"localhost:{await _service.AgentPort.Task}", ChannelCredentials.Insecure);
            // The test path is absolute here, unlike the relative paths that RunAsync uses.
            await channel.CreateGrpcService<ITestExecutionService>(Fixtures.Factory)
                .ExecuteTestAsync(new TestRun { Path = Path.Combine(_repository, "tests"), Environment = "Default" });
            await agent.WaitForTest();

            var run = await _service.TestResults.Task;
            // Status reports that execution completed, not that every test passed, since one of
            // the two tests fails.
            Assert.Equal(TestResultStatus.Success, run.Status);
            Assert.Equal(2, run.Total);
            Assert.Equal(1, run.FailureCount);
            Assert.Equal(2, run.TestSuite.ChildSuites.Count);
            // The agent logs the report path after "Results in", and the report file is deleted
            // once it has been read.
            var resultFile = logger.Messages.Single(m => m.Contains("Results in ")).Split("Results in ")[1];
            Assert.False(File.Exists(resultFile));
        }

        private async Task<TestRun> RunAsync(TestRun testRun)
        {
            var testService = new RecordingTestService();
            // The service is built directly with a repository directory, so relative test paths
            // resolve against the temp repository; the client points at the test server.
            var agent = new TestExecutionService(testService, null, GrpcUniversalClient.GetClient(_port), new Configuration { RepositoryDirectory = _repository }, new RecordingLogger());
            await agent.ExecuteTestAsync(testRun);
            await agent.WaitForTest();
            return testService.Runs.Single();
        }

        [Fact]
        public async Task ResultsAreReadFromTheReportWithSuitesRelativeToTheRepository()
        {
            var run = await RunAsync(new TestRun { Path = "tests", Environment = "Default" });

            Assert.Equal("Pester", run.TestSuite.Name);
            var files = run.TestSuite.ChildSuites.ToDictionary(m => m.Name);
            // Child suite names are file paths relative to the repository, with one suite per
            // file.
            var failing = files[Path.Combine("tests", "failing.tests.ps1")];
            var passing = files[Path.Combine("tests", "passing.tests.ps1")];
            Assert.False(failing.Success);
            Assert.True(passing.Success);
            // Test case names join the Describe and It names with a dot.
            Assert.Equal(("Failing.compares", "Failure", false), (failing.ChildSuites[0].TestCases[0].Name, failing.ChildSuites[0].TestCases[0].Result, failing.ChildSuites[0].TestCases[0].Success));
            Assert.True(passing.ChildSuites[0].TestCases[0].Success);
        }

        [Theory]
        [InlineData("", "tests", "A test execution environment is required.")]
        [InlineData("Unknown", "tests", "Failed to load environment configuration for test environment 'Unknown'.")]
        [InlineData("Default", "missing/tests", "Pester execution failed: Cannot find path")]
        public async Task FailedRunCarriesItsMessage(string environment, string path, string error)
        {
            // Each bad input (no environment, an unknown environment, or a missing path) still
            // yields one reported run, marked Failed, with an error message and a set end time.
            var run = await RunAsync(new TestRun { Path = path, Environment = environment });

            Assert.Equal(TestResultStatus.Failed, run.Status);
            Assert.StartsWith(error, run.Error);
            Assert.NotEqual(default, run.EndTime);
        }

        [Fact]
        public async Task TimeoutsEndTheWaitAndFailTheRun()
        {
            Fixtures.WriteFiles(Path.Combine(_repository, "slow"), ("slow.tests.ps1", "Describe 'Slow' { It 'sleeps' { Start-Sleep -Seconds 60 } }"));
            // The timeouts are static, so they are shortened for this test only and restored in
            // finally.
            TestExecutionService.TestRequestArrivalTimeout = TimeSpan.FromMilliseconds(100);
            TestExecutionService.ExecutionTimeout = TimeSpan.FromSeconds(3);
            try
            {
                var testService = new RecordingTestService();
                var logger = new RecordingLogger();
                // No request is ever sent, so WaitForTest returns after the 100 ms arrival
                // timeout, with a log message and no run.
                await new TestExecutionService(testService, null, null, new Configuration(), logger).WaitForTest();
                Assert.Empty(testService.Runs);
                Assert.Contains(logger.Messages, m => m.StartsWith("Did not receive a test execution request"));

                var run = await RunAsync(new TestRun { Path = "slow", Environment = "Default" });
                Assert.Equal(TestResultStatus.Failed, run.Status);
                // The test sleeps for 60 s, but the 3 s execution timeout fails the run first; the
                // message prints the TimeSpan as 00:00:03.
                Assert.Equal("Test execution timed out after 00:00:03.", run.Error);
            }
            finally
            {
                TestExecutionService.TestRequestArrivalTimeout = TimeSpan.FromSeconds(60);
                TestExecutionService.ExecutionTimeout = TimeSpan.FromMinutes(10);
            }
        }
    }
}
