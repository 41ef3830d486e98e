/*
 * Writes host log messages to the console: information and warnings go to standard output, errors
 * to standard error, and debug messages are dropped.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using Newtonsoft.Json;
using ProtoBuf.Grpc.Client;
using Newtonsoft.Json.Linq;
using System.Management.Automation.Runspaces;
using Grpc.Core;
using ProtoBuf.Grpc.Configuration;
using System.Management.Automation.Language;
using Serilog;
using Serilog.Events;
using IUDRunspace = System.Management.Automation.Runspaces.Runspace;

namespace host;

public class ConsoleLogger : IHostLogger
{
    public void LogDebug(string message, params object[] args)
    {
        
    }

    public void LogInformation(string message, params object[] args)
    {
        // The message is used as a .NET composite format string with args, so a placeholder such
        // as "{0}" with no args, or a named one such as "{Name}", throws FormatException.
        Console.WriteLine(message, args);
    }

    public void LogError(String message, params object[] args)
    {
        Console.Error.WriteLine(message, args);
    }

    public void LogWarning(string message, params object[] args)
    {
        Console.WriteLine(message, args);
    }

    public void LogError(Exception ex, string message, params object[] args)
    {
        Console.Error.WriteLine(message, args);
        // The full exception text, including its stack trace, is written on its own line after the
        // message.
        Console.Error.WriteLine(ex.ToString());
    }
}
