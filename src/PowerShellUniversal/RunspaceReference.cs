/*
 * Wraps a lent runspace so a using block hands it back: Dispose calls the release callback once
 * with the runspace, and later calls do nothing.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal
{
    /// <summary>
    /// A runspace lent out by a runspace factory. Disposing it hands the runspace back.
    /// </summary>
    public sealed class RunspaceReference : IDisposable
    {
        private readonly Action<Runspace> _release;
        private bool _disposed;

        public RunspaceReference(Runspace runspace, Action<Runspace> release)
        {
            Runspace = runspace;
            _release = release;
        }

        public Runspace Runspace { get; }

        public void SetRunspace(PowerShell powerShell)
        {
            powerShell.Runspace = Runspace;
        }

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so the owner never gets the same runspace
            // back twice.
            if (_disposed)
                return;

            _disposed = true;
            _release?.Invoke(Runspace);
        }
    }
}
