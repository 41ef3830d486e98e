  using Rug;
using Rug.Cmd;

using System;


internal sealed class CmdReporter : IReporter
{
    /// <summary>
    /// Shared reporter passed to the plugin loader, the connection and every host instance, so all
    /// output goes through one console.
    /// </summary>
    public static readonly CmdReporter Instance = new CmdReporter();

    public ConsoleExt Console { get; set; }

    #region Constructor

    public CmdReporter()
    {
        // Binds to whatever RugConsole.Sys holds at construction; Main reassigns its inner console
        // after setting up the system console.
        Console = RugConsole.Sys;
    }

    #endregion

    #region IReporter Members

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="title">Message title</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteError(ReportVerbosity verbosity, int index, string title, string format, params object[] arg)
    {
       // The escape prefix plus the report type's numeric value picks the theme colour for the
       // title and for the detail text.
       RugConsole.WriteErrorLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Error,
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.ErrorDetail,
            String.Format("Error {0,2} [ {1}", index, title),
            format,
            arg);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="exception">The exception</param>
    public void WriteError(ReportVerbosity verbosity, int index, Exception exception)
    {
        // The verbosity argument plays no part in the output; every error is written whatever
        // level was chosen.
        RugConsole.WriteException(index, exception);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="exception">The exception</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteError(ReportVerbosity verbosity, int index, Exception exception, string format, params object[] arg)
    {
        RugConsole.WriteException(index, exception, format, arg);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="exception">The exception</param>
    /// <param name="format">Message</param>
    public void WriteError(ReportVerbosity verbosity, int index, Exception exception, string format)
    {
        RugConsole.WriteException(index, exception, format);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="title">Message title</param>
    /// <param name="exception">The exception</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteException(ReportVerbosity verbosity, int index, string title, Exception exception, string format, params object[] arg)
    {
       // Writes the titled header first, then the exception, so the detail appears beneath the
       // title it belongs to.
       RugConsole.WriteErrorLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Error,
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.ErrorDetail,
            String.Format("Error {0,2} [ {1}", index, title),
            format,
            arg);

        RugConsole.WriteException(index, exception);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="title">Message title</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteMessage(ReportVerbosity verbosity, int index, string title, string format, params object[] arg)
    {
        // Titled overloads pad the index to two columns, e.g. index 3 and title "Net" give " 3
        // Net".
        RugConsole.WriteLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Message,
            String.Format("{0,2} {1}", index, title),
            format,
            arg);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteMessage(ReportVerbosity verbosity, int index, string format, params object[] arg)
    {
        // Untitled overloads use "Host" as the title with no padding, e.g. index 3 gives "3, Host
        // ".
        RugConsole.WriteLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Message,
            String.Format("{0}, Host ", index),
            format,
            arg);

    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="title">Message title</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteAction(ReportVerbosity verbosity, int index, string title, string format, params object[] arg)
    {
        RugConsole.WriteLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Action,
            String.Format("{0,2} {1}", index, title),
            format,
            arg);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteAction(ReportVerbosity verbosity, int index, string format, params object[] arg)
    {
       // Same layout as the untitled WriteMessage; only the colour differs.
       RugConsole.WriteLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Action,
            String.Format("{0}, Host ", index),
            format,
            arg);

    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="title">Message title</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteDebug(ReportVerbosity verbosity, int index, string title, string format, params object[] arg)
    {
        RugConsole.WriteLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Debug,
            String.Format("{0,2} {1}", index, title),
            format,
            arg);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteDebug(ReportVerbosity verbosity, int index, string format, params object[] arg)
    {
        // Same layout as the untitled WriteMessage, in the debug colour.
        RugConsole.WriteLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Debug,
            String.Format("{0}, Host ", index),
            format,
            arg);

    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="title">Message title</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteWarning(ReportVerbosity verbosity, int index, string title, string format, params object[] arg)
    {
        RugConsole.WriteLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Warning,
            String.Format("{0,2} {1}", index, title), 
            format, 
            arg);
    }

    /// <summary>
    /// Write a message.
    /// </summary>
    /// <param name="verbosity">Report verbosity</param>
    /// <param name="index">Instance index (for threaded processes)</param>
    /// <param name="format">Message</param>
    /// <param name="arg">Message args</param>
    public void WriteWarning(ReportVerbosity verbosity, int index, string format, params object[] arg)
    {
        // Same layout as the untitled WriteMessage, in the warning colour.
        RugConsole.WriteLine(
            ConsoleColorSchemaCommon.Escape + (byte)ReportType.Warning,
            String.Format("{0}, Host ", index), 
            format, 
            arg);
    }

    #endregion
}
