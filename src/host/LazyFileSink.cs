/*
 * Writes log events to a file, but creates the underlying Serilog file logger only when the first
 * event arrives, so no file is opened until something is logged. Emit checks without the lock
 * first, then checks again under the lock with ??= so concurrent first calls build only one
 * logger. Dispose does nothing if no event was ever written.
 */
using System;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace host;

public sealed class LazyFileSink : ILogEventSink, IDisposable
{
    private readonly string _path;
    private volatile ILogger _inner;      // created on first Emit
    private readonly object _lock = new();

    public LazyFileSink(string path) => _path = path;

    public void Emit(Serilog.Events.LogEvent logEvent)
    {
        // double-checked lock
        if (_inner is null)
        {
            lock (_lock)
            {
                // The file is limited to 1024 * 1024 * 1024 = 1,073,741,824 bytes with rolling
                // off, so Serilog stops writing to it at that size instead of starting a new file.
                _inner ??= new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.File(
                        _path,
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024,
                        rollOnFileSizeLimit: false,
                        retainedFileCountLimit: 31
                    )
                    .CreateLogger();
            }
        }

        _inner.Write(logEvent);
    }

    public void Dispose() => (_inner as IDisposable)?.Dispose();
}
