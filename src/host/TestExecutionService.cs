/*
 * Runs Pester test runs inside a dedicated PowerShell runspace and reports the parsed NUnit
 * results back through a test gRPC service. StartServer builds a self-hosted instance that listens
 * on a free local port and announces that port to the test service. A remote ExecuteTestAsync call
 * records the run, starts the work in the background and releases WaitForTest. WaitForTest bounds
 * both the wait for a request and the run itself, persists a failed result if the run hangs, then
 * shuts the server down. The run resolves the environment into a session state, invokes Pester
 * with a timeout, parses the result XML into a suite tree and sends it on.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;
using UniversalAutomation.Host;
using Universal.Server.Services;
using Grpc.Core;
using ProtoBuf.Grpc.Client;
using PowerShellUniversal.Services;
using UniversalDashboard.Execution;
using UniversalDashboard.Services;
using ProtoBuf.Grpc.Server;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace host
{
     /// <summary>
     /// Serves remote test execution requests; one instance holds the state of a single run, which
     /// is shared between ExecuteTestAsync, the background run and WaitForTest.
     /// </summary>
     [Authorize]
     [Service(typeof(ITestExecutionService), ServiceLifetime.Transient, true)]
     public class TestExecutionService : ITestExecutionService
     {
          /// <summary>
          /// Only set by the self-hosting constructor; it stays null for the dependency-injected
          /// instance, so WaitForTest skips the shutdown step.
          /// </summary>
          private readonly Server _server;
          private readonly Channel _channel;
          /// <summary>
          /// Receives the agent's port at startup and every final result, whether success, failure
          /// or safety-timeout failure.
          /// </summary>
          private readonly ITestGrpcService _testService;
          private readonly IEnvironmentService _environmentService;
          private readonly IClient _universalClient;
          /// <summary>
          /// Cooperative limit for one Pester invocation; WaitForTest adds one minute to it for its
          /// own hard limit, so with the default this is 11 minutes.
          /// </summary>
          public static TimeSpan ExecutionTimeout { get; set; } = TimeSpan.FromMinutes(10);
          /// <summary>
          /// How long WaitForTest waits for an ExecuteTestAsync call before giving up and shutting
          /// down.
          /// </summary>
          public static TimeSpan TestRequestArrivalTimeout { get; set; } = TimeSpan.FromSeconds(60);

          private readonly IHostLogger _logger;
          private readonly string _repositoryDirectory;
          /// <summary>
          /// The background run started by ExecuteTestAsync and awaited by WaitForTest; it is null
          /// until a request arrives.
          /// </summary>
          private Task _testTask;
          /// <summary>
          /// Kept so PersistSafetyTimeoutFailureAsync can copy the run's identity if the background
          /// task never finishes.
          /// </summary>
          private TestRun _currentTestRun;
          /// <summary>
          /// Set by InvokeWithTimeoutAsync when the cooperative timeout fires; the finally block of
          /// ExecuteTestCoreAsync reads it to choose background disposal.
          /// </summary>
          private bool _executionTimedOut;
          /// <summary>
          /// Completed once by ExecuteTestAsync; asynchronous continuations keep WaitForTest's
          /// resumption from running inline inside the gRPC call that sets it.
          /// </summary>
          private readonly TaskCompletionSource<bool> _testStartedSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
          public TestExecutionService()
          {
               
          }

          /// <summary>
          /// Dependency-injected form: it has no server or channel and takes the repository
          /// directory from configuration, which is used to resolve relative test paths and shorten
          /// suite names.
          /// </summary>
          public TestExecutionService(ITestService testService, IEnvironmentService environmentService, IClient universalClient, IConfigurationService configurationService, IHostLogger logger)
               : this()
          {
               _testService = testService;
               _environmentService = environmentService;
               _universalClient = universalClient;
               _repositoryDirectory = configurationService.RepositoryDirectory;
               _logger = logger;
          }

          /// <summary>
          /// Self-hosting form: it opens a gRPC server, connects to the test service and reports
          /// back where it can be reached, blocking until that report is acknowledged.
          /// </summary>
          private TestExecutionService(int testServicePort, int universalPort, IHostLogger logger)
               : this()
          {
               _logger = logger;
               _server = new Server(new[]
               {
                    // Unlimited message size since this service will only ever be internal
                    new ChannelOption("grpc.max_receive_message_length", -1),
                    new ChannelOption("grpc.max_send_message_length", -1)
               })
               {
                    // Port 0 lets the operating system choose a free port; the real number is read
                    // afterwards from BoundPort.
                    Ports = {new ServerPort("localhost", 0, ServerCredentials.Insecure)}
               };

               var factory = ProtoBuf.Grpc.Configuration.ClientFactory.Create(ProtoBuf.Grpc.Configuration.BinderConfiguration.Create(binder: new UniversalServiceBinder()));
               // Registers this exact instance as the code-first service, so incoming
               // ExecuteTestAsync calls update the fields that WaitForTest observes on the same
               // object.
               _server.Services.AddCodeFirst<ITestExecutionService>(this, factory);
               
               _server.Start();

               // The channel goes to the test service's port, not the port this server listens on.
               _channel = new Channel($"localhost:{testServicePort}", ChannelCredentials.Insecure, new[]
               {
                    // Unlimited message size since this service will only ever be internal
                    new ChannelOption("grpc.max_receive_message_length", -1),
                    new ChannelOption("grpc.max_send_message_length", -1)
               });
               _testService = _channel.CreateGrpcService<ITestGrpcService>(factory);
               _universalClient = GrpcUniversalClient.GetClient(universalPort);

               // The test service learns the bound port only here; it cannot send an execution
               // request to this agent until this call completes.
               _testService
                    .SetAgentInformationAsync(new AgentInformation() { Port = _server.Ports.First().BoundPort })
                    .GetAwaiter()
                    .GetResult();
               _logger.LogInformation("Started test execution service on port {0}", _server.Ports.First().BoundPort);
          }

          public static TestExecutionService StartServer(int testServicePort, int universalPort, IHostLogger logger)
          {
               return new TestExecutionService(testServicePort, universalPort, logger);
          }

          /// <summary>
          /// Intended to be awaited by the hosting process after StartServer; it returns only when
          /// the run has finished, been abandoned or never arrived.
          /// </summary>
          public async Task WaitForTest()
          {
               _logger?.LogInformation("Waiting for test to execute.");

               // If no request arrives within TestRequestArrivalTimeout, nothing runs and the
               // method falls through to shutdown.
               if (await Task.WhenAny(_testStartedSignal.Task, Task.Delay(TestRequestArrivalTimeout)) != _testStartedSignal.Task)
               {
                    _logger?.LogError("Did not receive a test execution request within {0}. Exiting.", TestRequestArrivalTimeout);
               }
               else if (_testTask != null)
               {
                    // This hard limit is one minute longer than the cooperative timeout, so
                    // InvokeWithTimeoutAsync normally gets the chance to fail the run itself
                    // first.
                    var safetyTimeoutTask = Task.Delay(ExecutionTimeout + TimeSpan.FromMinutes(1));
                    if (await Task.WhenAny(_testTask, safetyTimeoutTask) == safetyTimeoutTask)
                    {
                         // The cooperative timeout in InvokeWithTimeoutAsync did not bring the run to a
                         // terminal state. Persist a failed result so the test run changes out of a hung
                         // state before exiting.
                         _logger?.LogError("Test execution did not complete within the expected time. Persisting a failed result and exiting.");
                         await PersistSafetyTimeoutFailureAsync();
                    }
                    else
                    {
                         // Awaiting again surfaces any exception from the completed run instead of
                         // leaving it unobserved.
                         await _testTask;
                    }
               }

               if (_server != null) 
                    await _server.ShutdownAsync();
          }

          /// <summary>
          /// Builds a separate TestRun rather than editing _currentTestRun, because the hung
          /// background task still holds that same object and may keep changing it.
          /// </summary>
          private async Task PersistSafetyTimeoutFailureAsync()
          {
               // Without a service or a recorded run there is nothing to report, so the method
               // exits quietly.
               if (_testService == null || _currentTestRun == null)
               {
                    return;
               }

               var endTime = DateTime.UtcNow;
               var failedRun = new TestRun
               {
                    Id = _currentTestRun.Id,
                    Path = _currentTestRun.Path,
                    Environment = _currentTestRun.Environment,
                    Computer = _currentTestRun.Computer,
                    Credential = _currentTestRun.Credential,
                    StartTime = _currentTestRun.StartTime == default(DateTime) ? endTime : _currentTestRun.StartTime,
                    EndTime = endTime,
                    Status = TestResultStatus.Failed,
                    Error = $"Test execution did not complete within {ExecutionTimeout} and could not be stopped cooperatively."
               };

               try
               {
                    var persistTask = _testService.CollectTestResultsAsync(failedRun);
                    // The persist call is limited to 15 seconds so a stalled test service cannot
                    // keep the agent from exiting.
                    if (await Task.WhenAny(persistTask, Task.Delay(TimeSpan.FromSeconds(15))) == persistTask)
                    {
                         await persistTask;
                    }
                    else
                    {
                         _logger?.LogError("Timed out attempting to persist the safety timeout failure for the test run.");
                    }
               }
               catch (Exception ex)
               {
                    _logger?.LogError(ex, "Failed to persist the safety timeout failure for the test run.");
               }
          }

          [Permission("automation.tests", "execute")]
          public Task ExecuteTestAsync(TestRun testRun)
          {
               // The actual Pester work runs after this call returns; results are collected back
               // through the test service held by this instance.
               _currentTestRun = testRun;
               // The task is stored before the signal is set, so WaitForTest already sees a
               // non-null _testTask when it resumes. ExecuteTestCoreAsync runs synchronously up to
               // its first incomplete await before this assignment happens.
               _testTask = ExecuteTestCoreAsync(testRun);
               _testStartedSignal.TrySetResult(true);
               return Task.CompletedTask;
          }

          private async Task ExecuteTestCoreAsync(TestRun testRun)
          {
               if (_testService == null)
               {
                    _logger?.LogError("Test service is not initialized.");
                    return;
               }

               // A random file name in the temp directory receives Pester's NUnit XML output; the
               // finally block deletes it.
               var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");

               _logger?.LogInformation("Executing test run: " + testRun.Path + ". Results in " + tempFile);
               // StartTime is written onto the shared run object, which is also what the
               // safety-timeout path copies.
               testRun.StartTime = DateTime.UtcNow;

               Runspace runspace = null;
               PowerShell powerShell = null;
               
               try
               {
                    // Failures here, such as a missing environment, land in the catch below and
                    // are reported as a failed run.
                    var initialSessionState = await CreateInitialSessionStateAsync(testRun);

                    // Creating a runspace from the created InitialSessionState overload
                    // means that the interactive dashboard host APIs (like AddDashBoard())
                    // can be used inside the runspace.

                    // HostState implements the IPSUExecutionContext and provides the details for an execution context in PowerShell,
                    // providing the dependencies a UDHost would expect to have within a runspace.
                    // No external dependencies are required to be constructed; we only needed a dummy instance of a HostState.
                    
                    var udHost = new UDHost(new HostState(new PSUExecutionContext(_universalClient, null, null))
                    {
                         // This prevents the UDHost runspace from being closed when this
                         // method completes.
                         DisableInteractiveHost = true,
                    });
                    // Passing the UDHost makes the host APIs it provides available to test scripts
                    // in this runspace.
                    runspace = RunspaceFactory.CreateRunspace(udHost, initialSessionState);
                    runspace.Name = nameof(TestExecutionService);
                    runspace.Open();

                    powerShell = PowerShell.Create();
                    powerShell.Runspace = runspace;

                    // The test path becomes absolute against the repository directory when it is
                    // relative; the other variables feed the script's path resolution and filters.
                    powerShell.Runspace.SessionStateProxy.SetVariable("TestRunPath", GetExecutionPath(testRun.Path));
                    powerShell.Runspace.SessionStateProxy.SetVariable("TestResultPath", tempFile);
                    powerShell.Runspace.SessionStateProxy.SetVariable("TagFilter", testRun.TagFilter);
                    powerShell.Runspace.SessionStateProxy.SetVariable("ExcludeTagFilter", testRun.ExcludeTagFilter);
                    powerShell.Runspace.SessionStateProxy.SetVariable("FullNameFilter", testRun.FullNameFilter);
                    // Resolves $TestRunPath into test files: a directory is searched recursively
                    // for *.tests.ps1 and *.test.ps1, a wildcard is expanded, a file is resolved,
                    // and any other value is passed through unchanged. When
                    // New-PesterConfiguration exists it uses the configuration object; otherwise
                    // it falls back to Invoke-Pester parameters and sets each filter only when the
                    // installed command accepts that parameter. Both branches write NUnitXml to
                    // $TestResultPath and throw if Pester is absent or no files are found.
                    powerShell.AddScript(@"$invokePesterCommand = Get-Command Invoke-Pester -ErrorAction SilentlyContinue
if (-not $invokePesterCommand) {
    throw ""Pester is not available in this execution environment. Install Pester in the selected environment.""
}

$resolvedTestPaths = @()
if (Test-Path -LiteralPath $TestRunPath -PathType Container) {
    $resolvedTestPaths = @(Get-ChildItem -LiteralPath $TestRunPath -File -Recurse -Include '*.tests.ps1', '*.test.ps1' | Select-Object -ExpandProperty FullName)
}
elseif ($TestRunPath -like '*[*?]*') {
    $resolvedTestPaths = @(Get-ChildItem -Path $TestRunPath -File -ErrorAction SilentlyContinue | Select-Object -ExpandProperty FullName)
}
elseif (Test-Path -LiteralPath $TestRunPath -PathType Leaf) {
    $resolvedTestPaths = @((Resolve-Path -LiteralPath $TestRunPath).Path)
}
else {
    $resolvedTestPaths = @($TestRunPath)
}

if (-not $resolvedTestPaths -or $resolvedTestPaths.Count -eq 0) {
    throw ""No test files were found for path '$TestRunPath'.""
}

if (Get-Command New-PesterConfiguration -ErrorAction SilentlyContinue) {
    $pesterConfig = New-PesterConfiguration
    if (Get-Command New-PesterContainer -ErrorAction SilentlyContinue) {
        $pesterConfig.Run.Container = @($resolvedTestPaths | ForEach-Object { New-PesterContainer -Path $_ })
    }
    else {
        $pesterConfig.Run.Path = @($resolvedTestPaths)
    }
    $pesterConfig.TestResult.Enabled = $true
    $pesterConfig.TestResult.OutputFormat = 'NUnitXml'
    $pesterConfig.TestResult.OutputPath = $TestResultPath

    if ($TagFilter -and $TagFilter.Count -gt 0) {
        $pesterConfig.Filter.Tag = $TagFilter
    }

    if ($ExcludeTagFilter -and $ExcludeTagFilter.Count -gt 0) {
        $pesterConfig.Filter.ExcludeTag = $ExcludeTagFilter
    }

    if ($FullNameFilter -and $FullNameFilter.Count -gt 0) {
        $pesterConfig.Filter.FullName = $FullNameFilter
    }

    Invoke-Pester -Configuration $pesterConfig -ErrorAction Stop | Out-Null
}
else {
    $pesterParams = @{
        Script = $resolvedTestPaths
        OutputFormat = 'NUnitXml'
        OutputFile = $TestResultPath
        ErrorAction = 'Stop'
    }

    if ($TagFilter -and $TagFilter.Count -gt 0 -and $invokePesterCommand.Parameters.ContainsKey('TagFilter')) {
        $pesterParams.TagFilter = $TagFilter
    }

    if ($ExcludeTagFilter -and $ExcludeTagFilter.Count -gt 0 -and $invokePesterCommand.Parameters.ContainsKey('ExcludeTagFilter')) {
        $pesterParams.ExcludeTagFilter = $ExcludeTagFilter
    }

    if ($FullNameFilter -and $FullNameFilter.Count -gt 0 -and $invokePesterCommand.Parameters.ContainsKey('TestName')) {
        $pesterParams.TestName = $FullNameFilter
    }

    Invoke-Pester @pesterParams | Out-Null
}");
                    // Throws TimeoutException after ExecutionTimeout, which the catch below turns
                    // into a failed run.
                    var invocationOutput = await InvokeWithTimeoutAsync(powerShell, testRun.Path);
                    // Diagnostics are captured now so they can be quoted if the result XML turns
                    // out to be missing.
                    string diagnostics = BuildDiagnostics(invocationOutput, powerShell);
                    
                    // Both conditions must hold; errors in the stream alone do not fail the run.
                    // Each error contributes its exception message, or its text form when that
                    // message is blank, followed by its script stack trace.
                    if (powerShell.HadErrors && powerShell.Streams.Error.Count > 0)
                    {
                         var errors = string.Join(Environment.NewLine, powerShell.Streams.Error
                                   .Select(error =>
                                   {
                                        string message = error.Exception?.Message;
                                        if (string.IsNullOrWhiteSpace(message))
                                             message = error.ToString();

                                        string stackTrace = string.IsNullOrWhiteSpace(error.ScriptStackTrace)
                                             ? string.Empty
                                             : Environment.NewLine + error.ScriptStackTrace;

                                        return message + stackTrace;
                                   }));

                         if (string.IsNullOrWhiteSpace(errors))
                         {
                              errors = $"Unknown PowerShell error. ErrorCount={powerShell.Streams.Error.Count}.";
                         }

                    throw new InvalidOperationException("Pester execution failed: " + errors);
                    }

                    // The result file is parsed only after the pipeline finished without reported
                    // errors.
                    testRun = ProcessTestResultFile(testRun, tempFile, diagnostics);

                    _logger?.LogInformation("Sending test results to Universal.");

                    await _testService.CollectTestResultsAsync(testRun);
               }
               catch (Exception ex)
               {
                    _logger?.LogError(ex, "Error executing test run.");
                    testRun.Error = ex.Message;
                    testRun.Status = TestResultStatus.Failed;
                    testRun.EndTime = DateTime.UtcNow;
                    // Every failure, including a timeout or an unparsable result file, is still
                    // sent as a Failed run so the run leaves its in-progress state.
                    await _testService.CollectTestResultsAsync(testRun);
               }
               finally
               {
                    // Deleted on both success and failure, so repeated runs do not leave XML files
                    // behind.
                    if (File.Exists(tempFile))
                    {
                         _logger?.LogInformation("Deleting temp file: " + tempFile);
                         File.Delete(tempFile);
                    }

                    _logger?.LogInformation("Test run complete.");
                    // After a timeout the pipeline may still be stuck, and disposing it
                    // synchronously could block; detaching lets this method finish and WaitForTest
                    // proceed.
                    if (_executionTimedOut)
                    {
                         // PowerShell.Stop() was requested after the timeout. If the script is still
                         // unresponsive, synchronously disposing it here would block this continuation.
                         // Detach cleanup instead so the already-recorded test result is not held up.
                         DisposeInBackground(powerShell, runspace);
                    }
                    else
                    {
                         powerShell?.Dispose();
                         runspace?.Dispose();
                    }
               }
          }

          /// <summary>
          /// Disposes on the thread pool; each dispose has its own try so a failure in the pipeline
          /// still lets the runspace be disposed, and exceptions are logged rather than surfacing
          /// on an unobserved task.
          /// </summary>
          private void DisposeInBackground(PowerShell powerShell, Runspace runspace)
          {
               Task.Run(() =>
               {
                    try
                    {
                         powerShell?.Dispose();
                    }
                    catch (Exception ex)
                    {
                         _logger?.LogError(ex, "Failed to dispose the timed out test run's PowerShell pipeline.");
                    }

                    try
                    {
                         runspace?.Dispose();
                    }
                    catch (Exception ex)
                    {
                         _logger?.LogError(ex, "Failed to dispose the timed out test run's runspace.");
                    }
               });
          }

          private async Task<Collection<PSObject>> InvokeWithTimeoutAsync(PowerShell powerShell, string testPath)
          {
               // Invoke is blocking, so it runs on the thread pool to let it race against the
               // delay.
               var invocationTask = Task.Run(() => powerShell.Invoke());
               var timeoutTask = Task.Delay(ExecutionTimeout);

               if (await Task.WhenAny(invocationTask, timeoutTask) != invocationTask)
               {
                    // PowerShell.Invoke has no per-call timeout. Ask the pipeline to stop and raise a
                    // timeout so the caller records a failed run instead of leaving it stuck.
                    _executionTimedOut = true;
                    _logger?.LogError("Test run {0} did not complete within {1}. Requesting a stop and abandoning the run.", testPath, ExecutionTimeout);

                    // BeginStop and EndStop are wrapped in a task so the stop request does not
                    // block; a failure to stop is only logged.
                    Task.Factory.FromAsync(powerShell.BeginStop, powerShell.EndStop, null)
                        .ContinueWith(t =>
                        {
                             if (t.Exception != null)
                             {
                                  _logger?.LogError(t.Exception, "Failed to stop the timed out test run.");
                             }
                        }, TaskScheduler.Default);

                    // Attaching a continuation that reads Exception marks a later fault of the
                    // abandoned invocation as observed.
                    invocationTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

                    throw new TimeoutException($"Test execution timed out after {ExecutionTimeout}.");
               }

               // Reached only when the invocation won the race; awaiting it rethrows any exception
               // thrown by Invoke.
               return await invocationTask;
          }

          /// <summary>
          /// The environment service takes priority over the client when both are present; with
          /// neither, or with a non-success response, the config stays null and the run fails.
          /// </summary>
          private async Task<InitialSessionState> CreateInitialSessionStateAsync(TestRun testRun)
          {
               var environmentName = testRun.Environment;
               if (string.IsNullOrWhiteSpace(environmentName))
               {
                    throw new InvalidOperationException("A test execution environment is required.");
               }

               var environment = await GetExecutionEnvironmentAsync(environmentName);
               EnvironmentConfig environmentConfig = null;

               if (_environmentService != null)
               {
                    environmentConfig = await _environmentService.GetEnvironmentConfigAsync(null, environment);
               }
               else if (_universalClient != null)
               {
                    var configResponse = await _universalClient.GetEnvironmentConfig(environment);
                    if (configResponse.Type == ResponseType.Success)
                    {
                         environmentConfig = configResponse.Value;
                    }
               }

               if (environmentConfig == null)
               {
                    throw new InvalidOperationException($"Failed to load environment configuration for test environment '{environmentName}'.");
               }

               // Session state comes from the environment configuration, so the run uses that
               // environment's modules and settings.
               var initialSessionState = EnvironmentConfigService.CreateSessionState(environmentConfig, null);

               if (_universalClient != null)
               {
                    // The same client is exposed under two variable names, plus its instance port,
                    // so scripts can call back into the server.
                    initialSessionState.Variables.Add(new SessionStateVariableEntry("UniversalClient", _universalClient, string.Empty));
                    initialSessionState.Variables.Add(new SessionStateVariableEntry("PSUUniversalClient", _universalClient, string.Empty));
                    initialSessionState.Variables.Add(new SessionStateVariableEntry("PSUIntegratedPort", _universalClient.InstancePort, string.Empty));
               }

               return initialSessionState;
          }

          /// <summary>
          /// Falls back to an environment that carries only the name when there is no client, the
          /// lookup does not succeed or it returns no value.
          /// </summary>
          private async Task<ExecutionEnvironment> GetExecutionEnvironmentAsync(string environmentName)
          {
               if (_universalClient != null)
               {
                    var environmentResponse = await _universalClient.GetEnvironmentByName(new StringRequest
                    {
                         Value = environmentName
                    });

                    if (environmentResponse.Type == ResponseType.Success && environmentResponse.Value != null)
                    {
                         return environmentResponse.Value;
                    }
               }

               return new ExecutionEnvironment
               {
                    Name = environmentName
               };
          }

          /// <summary>
          /// Status is set to Success whenever the file parses; failing tests show up only in the
          /// counts and in the suite tree.
          /// </summary>
          private TestRun ProcessTestResultFile(TestRun testRun, string fileName, string diagnostics)
          {
               _logger?.LogInformation("Processing test result file: {0}", fileName);

               var xmlResult = XDocument.Parse(ReadTestResultFile(fileName, diagnostics));

               var testResult = xmlResult.Descendants("test-results")
                    .FirstOrDefault();

               testRun.EndTime = DateTime.UtcNow;
               testRun.Status = TestResultStatus.Success;
               // The counts come from the root test-results attributes; a missing root element or
               // attribute yields 0 through ToInt.
               testRun.Total = ToInt(testResult?.Attribute("total")?.Value);
               testRun.ErrorCount = ToInt(testResult?.Attribute("errors")?.Value);
               testRun.FailureCount = ToInt(testResult?.Attribute("failures")?.Value);
               testRun.SkippedCount = ToInt(testResult?.Attribute("skipped")?.Value);
               testRun.IgnoredCount = ToInt(testResult?.Attribute("ignored")?.Value);
               testRun.NotRunCount = ToInt(testResult?.Attribute("not-run")?.Value);
               testRun.InvalidCount = ToInt(testResult?.Attribute("invalid")?.Value);
               testRun.TestSuite = ReadSuite(testResult?.Element("test-suite"));

               return testRun;
          }

          /// <summary>
          /// Polls up to 20 times at 100 ms intervals, so it waits about two seconds for a
          /// non-blank file before throwing with the diagnostics.
          /// </summary>
          private static string ReadTestResultFile(string fileName, string diagnostics)
          {
               const int attempts = 20;

               for (var attempt = 0; attempt < attempts; attempt++)
               {
                    string content = File.Exists(fileName) ? File.ReadAllText(fileName) : null;
                    if (!string.IsNullOrWhiteSpace(content))
                         return content;

                    System.Threading.Thread.Sleep(100);
               }

               throw new InvalidOperationException($"Pester did not produce a test result XML file at '{fileName}'. Diagnostics: {diagnostics}");
          }

          /// <summary>
          /// Keeps at most the first 10 non-blank output lines and warning messages, joined with "
          /// | ", to keep the error message short.
          /// </summary>
          private static string BuildDiagnostics(Collection<PSObject> invocationOutput, PowerShell powerShell)
          {
               string[] outputLines = invocationOutput
                    .Select(x => x?.ToString())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Take(10)
                    .ToArray();

               string[] warningLines = powerShell.Streams.Warning
                    .Select(x => x?.Message)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Take(10)
                    .ToArray();

               return $"Output=[{string.Join(" | ", outputLines)}]; Warnings=[{string.Join(" | ", warningLines)}]; HadErrors={powerShell.HadErrors}; ErrorCount={powerShell.Streams.Error.Count}";
          }

          /// <summary>
          /// A relative path is joined to the repository, so "tests/a.tests.ps1" becomes
          /// "&lt;repo&gt;/tests/a.tests.ps1"; blank, rooted or repository-less paths are returned
          /// unchanged.
          /// </summary>
          private string GetExecutionPath(string testRunPath)
          {
               if (string.IsNullOrWhiteSpace(testRunPath) || Path.IsPathRooted(testRunPath) || string.IsNullOrWhiteSpace(_repositoryDirectory))
                    return testRunPath;

               return Path.Combine(_repositoryDirectory, testRunPath);
          }

          private static int ToInt(string value)
          {
               // Missing or non-numeric text becomes 0 instead of throwing.
               return int.TryParse(value, out var result) ? result : 0;
          }

          /// <summary>
          /// Reads one test-suite element and recurses into the nested suites under its results
          /// element; a suite without results keeps whatever TestCases and ChildSuites the
          /// TestSuite type starts with.
          /// </summary>
          private TestSuite ReadSuite(XElement element)
          {
               if (element == null)
                    return null;

               var suite = new TestSuite
               {
                    Name = NormalizeTestSuiteName(element.Attribute("name")?.Value),
                    Success = element.Attribute("success")?.Value == "True",
               };

               var results = element.Element("results");

               if (results != null)
               {
                    suite.TestCases = results.Elements("test-case")
                        .Select(ReadTestCase)
                        .ToList();

                    suite.ChildSuites = results.Elements("test-suite")
                         .Select(ReadSuite)
                         .ToList();
               }

               // The time attribute is read as seconds; when it does not parse, Time keeps its
               // default.
               if (double.TryParse(element.Attribute("time")?.Value, out var time))
               {
                    suite.Time = TimeSpan.FromSeconds(time);
               }

               return suite;
          }

          /// <summary>
          /// Turns an absolute suite path inside the repository into a repository-relative one;
          /// relative names and paths outside the repository are returned as they are.
          /// </summary>
          private string NormalizeTestSuiteName(string name)
          {
               if (string.IsNullOrWhiteSpace(name) || !Path.IsPathRooted(name))
                    return name;

               var repositoryPath = Path.GetFullPath(_repositoryDirectory ?? Directory.GetCurrentDirectory());
               var rootLength = Path.GetPathRoot(repositoryPath)?.Length ?? 0;
               // Trailing separators are trimmed except on a bare root such as "/", which would
               // otherwise become empty.
               if (repositoryPath.Length > rootLength)
                    repositoryPath = repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

               var suitePath = Path.GetFullPath(name);
               var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;

               // Appending a separator before StartsWith stops "/repo2/x" from matching the
               // repository "/repo". Windows paths compare case-insensitively, others ordinally.
               if (suitePath.Equals(repositoryPath, comparison) ||
                   suitePath.StartsWith(repositoryPath + Path.DirectorySeparatorChar, comparison) ||
                   suitePath.StartsWith(repositoryPath + Path.AltDirectorySeparatorChar, comparison))
               {
                    return GetRelativePath(repositoryPath, suitePath);
               }

               return name;
          }

          private static string GetRelativePath(string repositoryPath, string suitePath)
          {
               // The base needs a trailing separator so that Uri treats it as a directory; without
               // one, MakeRelativeUri would resolve against its parent and keep the last folder
               // name in the result.
               var basePath = repositoryPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                              repositoryPath.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? repositoryPath
                    : repositoryPath + Path.DirectorySeparatorChar;

               var baseUri = new Uri(basePath);
               var suiteUri = new Uri(suitePath);

               // MakeRelativeUri escapes characters such as spaces as %20 and uses '/', so the
               // result is unescaped and converted to the local separator.
               return Uri.UnescapeDataString(baseUri.MakeRelativeUri(suiteUri).ToString())
                    .Replace('/', Path.DirectorySeparatorChar);
          }

          private static TestCase ReadTestCase(XElement element)
          {
               var testCase = new TestCase()
               {
                    Name = element.Attribute("name")?.Value,
                    Result = element.Attribute("result")?.Value,
               };

               // Success is set only for a result of "success" in any letter case; other results
               // leave the default.
               if (testCase.Result.EqualsIgnoreCase("success"))
                    testCase.Success = true;

               if (double.TryParse(element.Attribute("time")?.Value, out var time))
               {
                    testCase.Time = TimeSpan.FromSeconds(time);
               }

               return testCase;
          }
     }
}
