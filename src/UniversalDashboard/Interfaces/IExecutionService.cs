using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Threading.Tasks;
using UniversalDashboard.Models;

namespace UniversalDashboard.Interfaces
{
    public interface IExecutionService
    {
        Task<Collection<PSObject>> ExecuteEndpoint(PowerShellUniversal.ExecutionContext context, AbstractEndpoint endpoint, List<string> nonTerminatingErrors);
    }
}
