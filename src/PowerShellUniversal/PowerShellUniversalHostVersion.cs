using System;

namespace PowerShellUniversal
{
    public static class PowerShellUniversalHostVersion
    {
        /// <summary>
        /// The version of the host assembly.
        /// </summary>
        public static Version Current { get; } = typeof(PowerShellUniversalHostVersion).Assembly.GetName().Version;
    }
}
