using System.Management.Automation;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Uses reflection to read the Windows PowerShell module path
/// </summary>
public static class EnvironmentVariableService
{
    /// <summary>
    /// Looks up a non-public static method by name. If the method is absent in the loaded
    /// PowerShell version, this returns null instead of throwing.
    /// </summary>
    public static string GetWinPsModulePath()
    {
        var method = typeof(ModuleIntrinsics).GetMethod("GetWindowsPowerShellModulePath", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        if (method != null)
        {
            return method.Invoke(null, null) as string;
        }
        return null;
    }
}
