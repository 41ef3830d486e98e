/*
 * Gives any code a static way to print through the single shared CmdReporter.Instance without
 * holding a reference to it. Every member passes its arguments on unchanged, so verbosity gating,
 * colors, formatting and OSC filtering are all decided by CmdReporter. Setting ReportVerbosity or
 * OscMessageFilter here changes them for every caller in the process.
 */
using System;
using System.Net;
using Rug;
using Rug.Osc;

namespace Host
{
    static class Cmd
    {
        /// <summary>
        /// Replacing this swaps the filter consulted before each OSC message is printed. The
        /// reporter starts with itself as the filter, and null lets every message through.
        /// </summary>
        public static IOscMessageFilter OscMessageFilter
        {
            get { return CmdReporter.Instance.OscMessageFilter; }
            set { CmdReporter.Instance.OscMessageFilter = value; }
        }

        /// <summary>
        /// Threshold shared by all Print calls; a call prints only when its level passes
        /// CmdReporter's comparison against this value.
        /// </summary>
        public static ReportVerbosity ReportVerbosity
        {
            get { return CmdReporter.Instance.ReportVerbosity; }
            set { CmdReporter.Instance.ReportVerbosity = value; }
        }

        /// <summary>
        /// Prints an empty line only when verbosity passes the threshold.
        /// </summary>
        public static void PrintBlankLine(ReportVerbosity verbosity)
        {
            CmdReporter.Instance.PrintBlankLine(verbosity);
        }

        public static void PrintDebug(string format, params object[] args)
        {
            CmdReporter.Instance.PrintDebug(format, args);
        }

        public static void PrintDebug(Direction direction, string ident, string format, params object[] args)
        {
            CmdReporter.Instance.PrintDebug(direction, ident, format, args);
        }

        /// <summary>
        /// The endpoint overloads print endPoint's text as the prefix before the message, in place
        /// of ident.
        /// </summary>
        public static void PrintDebug(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            CmdReporter.Instance.PrintDebug(direction, endPoint, format, args);
        }

        public static void PrintDetail(string format, params object[] args)
        {
            CmdReporter.Instance.PrintDetail(format, args);
        }

        public static void PrintDetail(Direction direction, string ident, string format, params object[] args)
        {
            CmdReporter.Instance.PrintDetail(direction, ident, format, args);
        }

        public static void PrintDetail(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            CmdReporter.Instance.PrintDetail(direction, endPoint, format, args);
        }

        public static void PrintEmphasized(string format, params object[] args)
        {
            CmdReporter.Instance.PrintEmphasized(format, args);
        }

        public static void PrintEmphasized(Direction direction, string ident, string format, params object[] args)
        {
            CmdReporter.Instance.PrintEmphasized(direction, ident, format, args);
        }

        public static void PrintEmphasized(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            CmdReporter.Instance.PrintEmphasized(direction, endPoint, format, args);
        }

        /// <summary>
        /// Errors are not gated by ReportVerbosity and print at any setting.
        /// </summary>
        public static void PrintError(string format, params object[] args)
        {
            CmdReporter.Instance.PrintError(format, args);
        }

        public static void PrintError(Direction direction, string ident, string format, params object[] args)
        {
            CmdReporter.Instance.PrintError(direction, ident, format, args);
        }

        public static void PrintError(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            CmdReporter.Instance.PrintError(direction, endPoint, format, args);
        }

        /// <summary>
        /// The formatted text is written before the exception, whose stack trace shows only when
        /// full errors are enabled on the reporter's console.
        /// </summary>
        public static void PrintException(Exception ex, string format, params object[] args)
        {
            CmdReporter.Instance.PrintException(ex, format, args);
        }

        public static void PrintNormal(string format, params object[] args)
        {
            CmdReporter.Instance.PrintNormal(format, args);
        }

        public static void PrintNormal(Direction direction, string ident, string format, params object[] args)
        {
            CmdReporter.Instance.PrintNormal(direction, ident, format, args);
        }

        public static void PrintNormal(Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            CmdReporter.Instance.PrintNormal(direction, endPoint, format, args);
        }

        /// <summary>
        /// Bundles are flattened, so each message they contain prints on its own line.
        /// </summary>
        public static void PrintOscPackets(Direction direction, params OscPacket[] packets)
        {
            CmdReporter.Instance.PrintOscPackets(direction, packets);
        }

        /// <summary>
        /// The given endPoint replaces each message's own origin in the prefix.
        /// </summary>
        public static void PrintOscPackets(Direction direction, IPEndPoint endPoint, params OscPacket[] packets)
        {
            CmdReporter.Instance.PrintOscPackets(direction, endPoint, packets);
        }

        /// <summary>
        /// Unlike the other Print methods, warnings take their level from the caller rather than a
        /// fixed one.
        /// </summary>
        public static void PrintWarning(ReportVerbosity verbosity, string format, params object[] args)
        {
            CmdReporter.Instance.PrintWarning(verbosity, format, args);
        }

        public static void PrintWarning(ReportVerbosity verbosity, Direction direction, string ident, string format, params object[] args)
        {
            CmdReporter.Instance.PrintWarning(verbosity, direction, ident, format, args);
        }

        public static void PrintWarning(ReportVerbosity verbosity, Direction direction, IPEndPoint endPoint, string format, params object[] args)
        {
            CmdReporter.Instance.PrintWarning(verbosity, direction, endPoint, format, args);
        }
    }
}
