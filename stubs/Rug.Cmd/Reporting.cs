// Stand-in for the console library's reporting types: the reporter that the libraries report
// through, and the kinds, levels and directions of what they report.
using System;

namespace Rug
{
    /// <summary>
    /// Receives what the libraries report, so the program decides how it is shown.
    /// </summary>
    public interface IReporter
    {
        void OnException(string message, Exception ex);

        void OnInfo(ReportType type, string message);
    }

    public enum ReportType
    {
        Debug,
        Message,
        Detail,
        Verbose,
        Warning,
        Emphasized,
    }

    /// <summary>
    /// Levels from the one that shows most to the one that shows least.
    /// </summary>
    public enum ReportVerbosity
    {
        Verbose,
        Detailed,
        Normal,
        Emphasized,
    }

    /// <summary>
    /// Which way a reported packet travelled, or Verbose for the reporter's own notes.
    /// </summary>
    public enum Direction
    {
        In,
        Out,
        Verbose,
    }
}
