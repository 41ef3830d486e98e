/*
 * Adds a Set-Variable command to the pipeline without running it; the caller must call Invoke.
 */
using System.Management.Automation;

namespace host;

public static class PowerShellExtensions
{

    public static void SetVariable(this PowerShell powerShell, string name, object value)
    {
        powerShell.AddCommand("Set-Variable").AddParameter("Name", name).AddParameter("Value", value);
    }
}
