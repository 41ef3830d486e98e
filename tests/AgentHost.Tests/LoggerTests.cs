/*
 * Checks the two host loggers. SeriLogger takes its file path and minimum level from environment
 * variables that are set before each instance is created, and it creates the file only when it
 * first writes. ConsoleLogger sends information to standard output and sends errors, followed by
 * the exception text, to standard error.
 */
using System;
using System.IO;
using host;
using Xunit;

namespace AgentHost.Tests
{
    public class LoggerTests
    {
        private static string Read(string path)
        {
            // FileShare.ReadWrite lets the file be read while the logger still holds it open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void SeriLoggerCreatesItsFileOnTheFirstEventWithFallbacks()
        {
            var folder = Fixtures.NewFolder();
            var agentPath = Path.Combine(folder, "agent.txt");
            var hostPath = Path.Combine(folder, "host.txt");
            Environment.SetEnvironmentVariable("PSU_Agent_LogPath", agentPath);
            Environment.SetEnvironmentVariable("PSU_HostLogPath", hostPath);
            Environment.SetEnvironmentVariable("PSU_HostLogLevel", "Warning");
            try
            {
                var logger = new SeriLogger();
                logger.LogInformation("info {0}", 1);
                // Information is below the Warning minimum, so nothing is written and the file
                // does not exist yet.
                Assert.False(File.Exists(agentPath));
                logger.LogWarning("warn {0}", 2);
                Assert.Contains("[WRN] warn 2", Read(agentPath));
                Assert.DoesNotContain("info", Read(agentPath));

                // With the agent path cleared, the logger falls back to PSU_HostLogPath, and the
                // unrecognised level Loud still lets Information through.
                Environment.SetEnvironmentVariable("PSU_Agent_LogPath", null);
                Environment.SetEnvironmentVariable("PSU_HostLogLevel", "Loud");
                new SeriLogger().LogInformation("info {0}", 3);
                Assert.Contains("[INF] info 3", Read(hostPath));
            }
            finally
            {
                // Environment variables are process-wide, so they are cleared even when an
                // assertion fails.
                Environment.SetEnvironmentVariable("PSU_Agent_LogPath", null);
                Environment.SetEnvironmentVariable("PSU_HostLogPath", null);
                Environment.SetEnvironmentVariable("PSU_HostLogLevel", null);
            }
        }

        [Fact]
        public void ConsoleLoggerWritesErrorsToStandardError()
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var (oldOutput, oldError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                var logger = new ConsoleLogger();
                logger.LogInformation("started on {0}", 5);
                logger.LogError(new InvalidOperationException("broken"), "failed on {0}", 6);
            }
            finally
            {
                // The console writers are restored before asserting, so a failed assertion does
                // not leave later output captured.
                Console.SetOut(oldOutput);
                Console.SetError(oldError);
            }

            Assert.Equal("started on 5" + Environment.NewLine, output.ToString());
            // The error line is followed by the exception's text, which starts with its type name.
            Assert.StartsWith("failed on 6" + Environment.NewLine + "System.InvalidOperationException: broken", error.ToString());
        }
    }
}
