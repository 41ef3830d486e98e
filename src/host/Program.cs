/*
 * Runs the host from the command line: wires up the console, reads a required configuration file
 * path and an optional verbosity switch, caches loadable types, loads plugins, then runs the host.
 * Each pass of the main loop builds a new server connection and host from the same file and runs
 * them until the host stops. A reboot starts another pass, while error or shutdown ends the
 * program. Console colors saved at start are restored on every exit path.
 */
using Rug;
using Rug.Cmd;
using Rug.Cmd.Colors;
using Rug.Cmd.Console;
using Rug.Loading;
using Rug.Osc;
using Rug.Osc.Connection;

using System;
using System.Net;
using System.Reflection;
using System.Threading;
using OscNode.Server;
using ArgumentParser = Rug.Cmd.ArgumentParser;

namespace Host
{
    class Program
    {
        static void Main(string[] args)
        {
            // The system console is set up before anything is written, and the shared reporter is
            // pointed at it, so reporter output and direct writes go to one console.
            RugConsole.Sys = ConsoleExt.SystemConsole;
            RugConsole.App = RugConsole.Sys;

            CmdReporter.Instance.Console.Console = RugConsole.App;

            // store current working console state to restore later
            ConsoleColorState state = RugConsole.ColorState;

            try
            {

                RugConsole.Verbosity = ConsoleVerbosity.Medium;
                RugConsole.Theme = ConsoleColorTheme.Load(ConsoleColorDefaultThemes.Cool);

                AssemblyName name = typeof(Program).Assembly.GetName();

                string title = String.Format("{0} v{1}.{2}", name.Name, name.Version.Major, name.Version.Minor);

                // parse command line

                ArgumentParser parser = new ArgumentParser(name.Name, title);

                parser.AboutTitleText = title;


                StringArgument configArg = new StringArgument("Configuration file", "The configuration file for the host", "The configuration file for the host");


                EnumSwitch verbositySwitch = new EnumSwitch("Verbosity", "Console output verbosity.", typeof(ReportVerbosity));


                parser.FirstArgument = configArg;

                parser.Add("-", "V", "Verbosity", verbositySwitch);

                ReportVerbosity verbosity = ReportVerbosity.Normal;
                string configFile = null;

                try
                {
                    parser.Parse(args);

                    // Help output ends the run before the configuration check, so no missing-file
                    // error follows it; returning here still runs the outer finally.
                    if (parser.HelpMode)
                    {
                        return;
                    }

                    if (configArg.Defined == false)
                    {
                        Cmd.PrintError("Missing configuration file argument");
                        return;
                    }

                    if (verbositySwitch.Defined)
                    {
                        verbosity = (ReportVerbosity)verbositySwitch.Value;
                    }

                    configFile = configArg.Value;
                }
                catch (Exception ex)
                {
                    // Parse failures are reported under index 199 and end the program.
                    RugConsole.WriteException(199, ex);
                    return;
                }

                Thread.CurrentThread.Name = title;

                // Cmd reads this static setting when printing packets, so it is set before the
                // host starts.
                Cmd.ReportVerbosity = verbosity;

                if (verbosity == ReportVerbosity.Verbose)
                {
                    RugConsole.Verbosity = ConsoleVerbosity.Highest;
                }
                else
                {
                    RugConsole.Verbosity = ConsoleVerbosity.Medium;
                }


                RugConsole.WriteLine(Colors.Normal, title);
                RugConsole.WriteLine(ConsoleColorExt.Yellow, "Configuration File: " + configFile);



                // cache reloadable types

                Loader.CacheLoadables(typeof(LoadContext).Assembly);
                Loader.CacheLoadables(typeof(Program).Assembly);
                Loader.CacheLoadables(typeof(OscNode.Server.Host).Assembly);


                // load plugins


                PluginLoader.LoadPlugins(new LoadContext(CmdReporter.Instance));
                

                Boolean done = false;

                while (done == false)
                {

                    // The connection listens on any local address and uses the broadcast address,
                    // with ports 7888 and 8888.
                    using (ServerConnection connection = new ServerConnection(CmdReporter.Instance, new NetworkConnectionInfo(title, IPAddress.Any, IPAddress.Broadcast, 7888, 8888)))
                    {

                        using (OscNode.Server.Host host = new OscNode.Server.Host(CmdReporter.Instance, connection))
                        {
                            // The unknown-address handler is attached after loading but before
                            // Connect and Start, so packets with unmatched addresses are printed
                            // from the start.
                            host.Load(configFile);

                            connection.OscAddressManager.UnknownAddress += Listener_UnknownAddress;

                            connection.Connect();
                            host.Start();

                            host.Wait();

                            // Reboot leaves done false, so the loop builds a new connection and
                            // host and reloads the file; any lifecycle not listed throws and is
                            // caught below.
                            switch (host.LifeCycle)
                            {
                                case HostLifeCycle.Error:
                                case HostLifeCycle.Shutdown:
                                case HostLifeCycle.ShutdownUnexpected:
                                    done = true;
                                    break;
                                case HostLifeCycle.Reboot:
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            connection.OscAddressManager.UnknownAddress -= Listener_UnknownAddress;
                            // Joining the current thread waits out the 2000 ms timeout, pausing
                            // before the host and connection are disposed.
                            Thread.CurrentThread.Join(2000);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RugConsole.WriteException(0, ex);
            }
            finally
            {
                RugConsole.ColorState = state;
            }
        }

        private static void Listener_UnknownAddress(object sender, UnknownAddressEventArgs e)
        {
            Cmd.PrintOscPackets(Direction.In, new[] { e.Packet });
        }
    }
}
