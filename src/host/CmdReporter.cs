/*
 * Turns report calls into formatted console lines. Print methods check the call's level against
 * ReportVerbosity, build text with string.Format only when arguments are given, and pass it to
 * ApplicationConsole.WriteMessage with a direction tag, a dark cyan prefix and a color chosen by
 * the method. OSC packets are unpacked recursively, and each message passes through
 * OscMessageFilter, which starts as the reporter itself, before it is printed. Errors, exceptions
 * and OnInfo calls print whatever ReportVerbosity is set to.
 */
using System;
using System.Net;

using Rug;
using Rug.Cmd;
using Rug.Osc;

namespace Host
{
    class CmdReporter : IReporter, IOscMessageFilter
    {
        /// <summary>
        /// Shared instance that Cmd forwards to; other instances can be built, but Cmd does not
        /// reach them.
        /// </summary>
        public static readonly CmdReporter Instance = new CmdReporter();

        /// <summary>
        /// Each reporter gets its own ApplicationConsole, and with it its own output lock.
        /// </summary>
        public ApplicationConsole Console { get; set; } = new ApplicationConsole();

        /// <summary>
        /// Consulted by PrintOscMessage; when null, every message is printed.
        /// </summary>
        public IOscMessageFilter OscMessageFilter { get; set; }

        /// <summary>
        /// Threshold compared in ShouldPrint.
        /// </summary>
        public ReportVerbosity ReportVerbosity { get; set; }

        /// <summary>
        /// Only OnException takes this lock; the console writers take their own.
        /// </summary>
        private object syncLock = new object();

        public CmdReporter()
        {
            // By default OSC messages are filtered by this reporter's own ShouldPrintMessage, so
            // OSC output follows ReportVerbosity.
            this.OscMessageFilter = this;
        }

        /// <summary>
        /// The message and the exception details are written together by
        /// ApplicationConsole.WriteException.
        /// </summary>
        public void OnException(string message, Exception ex)
        {
            lock (syncLock)
            {
                Console.WriteException(message, ex);
            }
        }

        /// <summary>
        /// Maps the report type to a color and writes the message as a plain line. There is no
        /// verbosity check here, and types other than the listed ones print nothing.
        /// </summary>
        public void OnInfo(ReportType type, string message)
        {
            switch (type)
            {
                case ReportType.Debug:
                    Console.WriteLine(ConsoleColorExt.Cyan, message);
                    break;

                case ReportType.Message:
                    Console.WriteLine(ConsoleColorExt.Gray, message);
                    break;

                case ReportType.Detail:
                    Console.WriteLine(ConsoleColorExt.White, message);
                    break;

                case ReportType.Verbose:
                    Console.WriteLine(ConsoleColorExt.DarkMagenta, message);
                    break;

                case ReportType.Warning:
                    Console.WriteLine(ConsoleColorExt.DarkRed, message);
                    break;

                case ReportType.Emphasized:
                    Console.WriteLine(ConsoleColorExt.Green, message);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same color mapping, but the line carries the "// " tag and ident as a dark cyan prefix.
        /// </summary>
        public void OnInfo(ReportType type, string ident, string message)
        {
            switch (type)
            {
                case ReportType.Debug:
                    Console.WriteMessage(Direction.Verbose, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.Cyan, message);
                    break;

                case ReportType.Message:
                    Console.WriteMessage(Direction.Verbose, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.Gray, message);
                    break;

                case ReportType.Detail:
                    Console.WriteMessage(Direction.Verbose, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.White, message);
                    break;

                case ReportType.Verbose:
                    Console.WriteMessage(Direction.Verbose, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.DarkMagenta, message);
                    break;

                case ReportType.Warning:
                    Console.WriteMessage(Direction.Verbose, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.DarkRed, message);
                    break;

                case ReportType.Emphasized:
                    Console.WriteMessage(Direction.Verbose, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.Green, message);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same as the ident overload, except that the caller's direction picks the TX, RX or "//"
        /// tag.
        /// </summary>
        public void OnInfo(Direction direction, ReportType type, string ident, string message)
        {
            switch (type)
            {
                case ReportType.Debug:
                    Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.Cyan, message);
                    break;

                case ReportType.Message:
                    Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.Gray, message);
                    break;

                case ReportType.Detail:
                    Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.White, message);
                    break;

                case ReportType.Verbose:
                    Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.DarkMagenta, message);
                    break;

                case ReportType.Warning:
                    Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.DarkRed, message);
                    break;

                case ReportType.Emphasized:
                    Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.Green, message);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes a line with no text when the level passes.
        /// </summary>
        public void PrintBlankLine(ReportVerbosity verbosity)
        {
            if (ShouldPrint(verbosity) == false)
                return;

            Console.WriteLine(ConsoleColorExt.Cyan, "");
        }

        /// <summary>
        /// Debug output is gated at the Verbose level and shown in blue.
        /// </summary>
        public void PrintDebug(string format, params object[] args)
        {
            Print(format, args, ReportVerbosity.Verbose, ConsoleColorExt.Blue);
        }

        public void PrintDebug(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            Print(direction, endPoint?.ToString(), format, args, ReportVerbosity.Verbose, ConsoleColorExt.Blue);
        }

        public void PrintDebug(Direction direction, string ident, string format, params object[] args)
        {
            Print(direction, ident, format, args, ReportVerbosity.Verbose, ConsoleColorExt.Blue);
        }

        public void PrintDetail(string format, params object[] args)
        {
            Print(format, args, ReportVerbosity.Detailed, ConsoleColorExt.White);
        }

        public void PrintDetail(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            Print(direction, endPoint?.ToString(), format, args, ReportVerbosity.Detailed, ConsoleColorExt.White);
        }

        public void PrintDetail(Direction direction, string ident, string format, params object[] args)
        {
            Print(direction, ident, format, args, ReportVerbosity.Detailed, ConsoleColorExt.White);
        }

        public void PrintEmphasized(string format, params object[] args)
        {
            Print(format, args, ReportVerbosity.Emphasized, ConsoleColorExt.Cyan);
        }

        public void PrintEmphasized(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            Print(direction, endPoint?.ToString(), format, args, ReportVerbosity.Emphasized, ConsoleColorExt.Cyan);
        }

        public void PrintEmphasized(Direction direction, string ident, string format, params object[] args)
        {
            Print(direction, ident, format, args, ReportVerbosity.Emphasized, ConsoleColorExt.Cyan);
        }

        /// <summary>
        /// No verbosity check, so errors always reach the console. With no arguments, format is
        /// written literally, so braces in it are not parsed as placeholders.
        /// </summary>
        public void PrintError(string format, params object[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(ConsoleColorExt.DarkRed, format);
            }
            else
            {
                Console.WriteLine(ConsoleColorExt.DarkRed, string.Format(format, args));
            }   
        }

        /// <summary>
        /// origin must not be null, because it is converted with ToString directly, unlike the
        /// Print overloads that use "?.".
        /// </summary>
        public void PrintError(Direction direction, IPEndPoint origin, string format, params object[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, origin.ToString(), ConsoleColorExt.DarkRed, format);
            }
            else
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, origin.ToString(), ConsoleColorExt.DarkRed, string.Format(format, args));
            }
        }

        public void PrintError(Direction direction, string ident, string format, params object[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.DarkRed, format);
            }
            else
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.DarkRed, string.Format(format, args));
            }
        }

        /// <summary>
        /// With no arguments, format is used as the message text as is; ApplicationConsole decides
        /// how much of ex to show.
        /// </summary>
        public void PrintException(Exception ex, string format, params object[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteException(format, ex);
            }
            else
            {
                Console.WriteException(string.Format(format, args), ex);
            }              
        }

        public void PrintNormal(string format, params object[] args)
        {
            Print(format, args, ReportVerbosity.Normal, ConsoleColorExt.White);
        }

        public void PrintNormal(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            Print(direction, endPoint?.ToString(), format, args, ReportVerbosity.Normal, ConsoleColorExt.White);
        }

        public void PrintNormal(Direction direction, string ident, string format, params object[] args)
        {
            Print(direction, ident, format, args, ReportVerbosity.Normal, ConsoleColorExt.White);
        }

        /// <summary>
        /// Messages print directly. Bundles are walked and each entry is passed back in, so bundles
        /// nested to any depth are flattened, and packets of any other type are skipped.
        /// </summary>
        public void PrintOscPackets(Direction direction, params OscPacket[] packets)
        {
            foreach (var packet in packets)
            {
                if (packet is OscMessage)
                {
                    PrintOscMessage(direction, packet as OscMessage);
                }
                else if (packet is OscBundle)
                {
                    foreach (var message in packet as OscBundle)
                    {
                        PrintOscPackets(direction, message);
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as above, with endPoint carried down to every message.
        /// </summary>
        public void PrintOscPackets(Direction direction, IPEndPoint endPoint, params OscPacket[] packets)
        {
            foreach (var packet in packets)
            {
                if (packet is OscMessage)
                {
                    PrintOscMessage(direction, endPoint, packet as OscMessage);
                }
                else if (packet is OscBundle)
                {
                    foreach (var message in packet as OscBundle)
                    {
                        PrintOscPackets(direction, endPoint, message);
                    }
                }
            }
        }

        /// <summary>
        /// Shown in yellow and gated by the verbosity the caller passes rather than a fixed level.
        /// </summary>
        public void PrintWarning(ReportVerbosity verbosity, string format, params object[] args)
        {
            if (ShouldPrint(verbosity) == false)
                return;

            if (args.Length == 0)
            {
                Console.WriteLine(ConsoleColorExt.Yellow, format);
            }
            else
            {
                Console.WriteLine(ConsoleColorExt.Yellow, string.Format(format, args));
            }
        }

        /// <summary>
        /// endPoint must not be null here, because its ToString is called directly.
        /// </summary>
        public void PrintWarning(ReportVerbosity verbosity, Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            if (ShouldPrint(verbosity) == false)
                return;

            if (args.Length == 0)
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, endPoint.ToString(), ConsoleColorExt.Yellow, format);
            }
            else
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, endPoint.ToString(), ConsoleColorExt.Yellow, string.Format(format, args));
            }
        }

        public void PrintWarning(ReportVerbosity verbosity, Direction direction, string ident, string format, params object[] args)
        {
            if (ShouldPrint(verbosity) == false)
                return;

            if (args.Length == 0)
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.Yellow, format);
            }
            else
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, ConsoleColorExt.Yellow, string.Format(format, args));
            }
        }

        /// <summary>
        /// Lines with no target use the "//" tag and an empty prefix, which WriteMessage omits, so
        /// only the tag precedes the message.
        /// </summary>
        private void Print(string format, object[] args, ReportVerbosity reportVerbosity, ConsoleColorExt color)
        {
            if (ShouldPrint(reportVerbosity) == false)
                return;

            if (args.Length == 0)
            {
                Console.WriteMessage(Direction.Verbose, ConsoleColorExt.DarkCyan, "", color, format);
            }
            else
            {
                Console.WriteMessage(Direction.Verbose, ConsoleColorExt.DarkCyan, "", color, string.Format(format, args));
            }
        }

        /// <summary>
        /// A null ident, as passed by the endpoint overloads when endPoint is null, is treated like
        /// an empty prefix by WriteMessage.
        /// </summary>
        private void Print(Direction direction, string ident, string format, object[] args, ReportVerbosity reportVerbosity, ConsoleColorExt color)
        {
            if (ShouldPrint(reportVerbosity) == false)
                return;

            if (args.Length == 0)
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, color, format);
            }
            else
            {
                Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, ident, color, string.Format(format, args));
            }
        }


        /// <summary>
        /// With a null filter the "?." yields null, which is not equal to false, so the message
        /// prints; only an explicit false suppresses it. The prefix is the message's own Origin.
        /// </summary>
        private void PrintOscMessage(Direction direction, OscMessage oscMessage)
        {
            if (this.OscMessageFilter?.ShouldPrintMessage(oscMessage) == false)
                return;

            Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, oscMessage.Origin.ToString(), ConsoleColorExt.Gray, oscMessage.ToString());
        }

        /// <summary>
        /// Same filtering, but the prefix comes from endPoint rather than the message's Origin.
        /// </summary>
        private void PrintOscMessage(Direction direction, IPEndPoint endPoint, OscMessage oscMessage)
        {
            if (this.OscMessageFilter?.ShouldPrintMessage(oscMessage) == false)
                return;

            Console.WriteMessage(direction, ConsoleColorExt.DarkCyan, endPoint.ToString(), ConsoleColorExt.Gray, oscMessage.ToString());
        }

        /// <summary>
        /// A level passes when it compares at or above the configured ReportVerbosity, so lowering
        /// ReportVerbosity lets more levels through.
        /// </summary>
        private bool ShouldPrint(ReportVerbosity verbosity)
        {
            return (this.ReportVerbosity <= verbosity);
        }

        /// <summary>
        /// OSC messages print only when Normal passes. When Verbose does not pass, messages
        /// addressed exactly "/$pack" or "/$return" are also hidden, while every other address
        /// still prints.
        /// </summary>
        public bool ShouldPrintMessage(OscMessage message)
        {
            if (ShouldPrint(ReportVerbosity.Normal) == false)
                return false;

            if (ShouldPrint(ReportVerbosity.Verbose) == false)
            {
                if (message.Address == "/$pack")
                {
                    return false;
                }
                else if (message.Address == "/$return")
                {
                    return false;
                }
            }

            return true;
        }
    }
}
