using System;

namespace host
{
    /// <summary>
    /// Logging for the host program. Messages take composite format placeholders.
    /// </summary>
    public interface IHostLogger
    {
        void LogDebug(string message, params object[] args);
        void LogInformation(string message, params object[] args);
        void LogWarning(string message, params object[] args);
        void LogError(string message, params object[] args);
        void LogError(Exception ex, string message, params object[] args);
    }
}
