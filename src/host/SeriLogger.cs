/*
 * Builds a Serilog logger from environment variables, sets it as the global Log.Logger, and passes
 * each logging call through to it with the same template and arguments.
 */
using System;
using Serilog;
using Serilog.Events;
namespace host;

public class SeriLogger : IHostLogger
{
    private readonly Serilog.ILogger _logger;

    public SeriLogger()
    {
        string logPath = Environment.GetEnvironmentVariable("PSU_Agent_LogPath");
        string logLevel = Environment.GetEnvironmentVariable("PSU_Agent_LogLevel");
        
        // The PSU_Agent_ variables take precedence over the PSU_Host ones for both the path and
        // the level.
        if(logPath == null)
            logPath = Environment.GetEnvironmentVariable("PSU_HostLogPath");
        
        if (logLevel == null)
            logLevel = Environment.GetEnvironmentVariable("PSU_HostLogLevel");
        
        if (logPath == null)
        {
            // The default file name includes the process id and the current time as a file time,
            // so each host process writes to its own file.
            logPath =
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "PowerShellUniversal", "Logs", "PowerShellHost",
                    $"host-{System.Diagnostics.Process.GetCurrentProcess().Id}-{DateTime.Now.ToFileTime()}.txt"
                );
        }

        if (logLevel == null)
        {
            logLevel = "Information";
        }

        // The level name is matched without regard to case, so "debug" gives Debug; an unknown
        // name falls back to Information.
        if (!Enum.TryParse<LogEventLevel>(logLevel, ignoreCase: true, out var level))
            level = LogEventLevel.Information;

        var cfg = new LoggerConfiguration()
            .MinimumLevel.Is(level);              // set global minimum  
        
        // Expands %NAME% environment references in the path before it is passed to the sink.
        var expanded = Environment.ExpandEnvironmentVariables(logPath);
        _logger = cfg
            // one instance, no file I/O yet
            .WriteTo.Sink(new LazyFileSink(expanded))
            .Enrich.FromLogContext()
            .CreateLogger();

        // Replaces the global logger, so whichever instance was built last serves the static Log
        // calls.
        Log.Logger = _logger;
    }

    public void LogDebug(string message, params object[] args)
    {
        _logger.Debug(message, args);
    }

    public void LogInformation(string message, params object[] args)
    {
        _logger.Information(message, args);
    }

    public void LogError(String message, params object[] args)
    {
        _logger.Error(message, args);
    }

    public void LogWarning(string message, params object[] args)
    {
        _logger.Warning(message, args);
    }

    public void LogError(Exception ex, string message, params object[] args)
    {
        _logger.Error(ex, message, args);
    }
}
