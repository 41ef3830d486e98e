// Stand-in for the node server that the console program hosts. It reads its configuration file,
// which names the OSC addresses that ask it to reboot or to shut down, and waits until one of them
// arrives or Ctrl+C is pressed.
using System;
using System.IO;
using System.Threading;
using Rug;
using Rug.Osc.Connection;

namespace OscNode.Server
{
    public enum HostLifeCycle
    {
        Error,
        Shutdown,
        ShutdownUnexpected,
        Reboot,
    }

    public class Host : IDisposable
    {
        private readonly IReporter reporter;
        private readonly ServerConnection connection;
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        public HostLifeCycle LifeCycle { get; private set; }

        public Host(IReporter reporter, ServerConnection connection)
        {
            this.reporter = reporter;
            this.connection = connection;
        }

        /// <summary>
        /// Each line is "reboot = address" or "shutdown = address"; blank lines and lines starting
        /// with # are skipped.
        /// </summary>
        public void Load(string configFile)
        {
            foreach (string line in File.ReadAllLines(configFile))
            {
                string text = line.Trim();

                if (text.Length == 0 || text.StartsWith("#"))
                {
                    continue;
                }

                string[] parts = text.Split('=');

                if (parts.Length != 2)
                {
                    throw new FormatException("Invalid line in " + configFile + ": " + text);
                }

                switch (parts[0].Trim())
                {
                    case "reboot":
                        connection.OscAddressManager.Attach(parts[1].Trim(), message => End(HostLifeCycle.Reboot));
                        break;
                    case "shutdown":
                        connection.OscAddressManager.Attach(parts[1].Trim(), message => End(HostLifeCycle.Shutdown));
                        break;
                    default:
                        throw new FormatException("Unknown setting in " + configFile + ": " + text);
                }
            }
        }

        public void Start()
        {
            Console.CancelKeyPress += Console_CancelKeyPress;

            reporter.OnInfo(ReportType.Emphasized, "Host started");
        }

        /// <summary>
        /// Returns once a reboot or a shutdown has been asked for; LifeCycle then says which.
        /// </summary>
        public void Wait()
        {
            ended.Wait();
        }

        private void End(HostLifeCycle lifeCycle)
        {
            LifeCycle = lifeCycle;

            reporter.OnInfo(ReportType.Emphasized, "Host " + lifeCycle);

            ended.Set();
        }

        private void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // The program ends itself after the host, so it can put the console colours back.
            e.Cancel = true;

            End(HostLifeCycle.Shutdown);
        }

        public void Dispose()
        {
            Console.CancelKeyPress -= Console_CancelKeyPress;
            ended.Dispose();
        }
    }
}
