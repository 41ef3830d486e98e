using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UniversalDashboard.Interfaces;
using UniversalDashboard.Models;

namespace UniversalDashboard.Services
{
    /// <summary>
    /// Runs the endpoints that have a schedule, each at its interval.
    /// </summary>
    public class ScheduledEndpointManager
    {
        private readonly IExecutionService _executionService;
        private readonly EndpointService _endpointService;
        private readonly int _timeout;
        private readonly ConcurrentDictionary<string, DateTime> _lastRun = new ConcurrentDictionary<string, DateTime>();
        private CancellationTokenSource _stop;
        private Task _loop;

        /// <param name="timeout">Seconds a run may take before it is abandoned. Zero means no limit.</param>
        public ScheduledEndpointManager(IExecutionService executionService, EndpointService endpointService, int timeout)
        {
            _executionService = executionService;
            _endpointService = endpointService;
            _timeout = timeout;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _loop = Task.Run(() => RunAsync(_stop.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _stop?.Cancel();
            if (_loop != null)
            {
                await _loop;
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var now = DateTime.UtcNow;
                var due = _endpointService.Endpoints.Values
                    .Where(m => m.Schedule.HasValue && now - _lastRun.GetOrAdd(m.Name, now) >= m.Schedule.Value)
                    .ToList();

                foreach (var endpoint in due)
                {
                    _lastRun[endpoint.Name] = now;
                    var run = _executionService.ExecuteEndpoint(new PowerShellUniversal.ExecutionContext(), endpoint, new List<string>());
                    try
                    {
                        if (_timeout > 0)
                        {
                            await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(_timeout)));
                        }
                        else
                        {
                            await run;
                        }
                    }
                    catch (Exception)
                    {
                        // A failed run waits for its next turn.
                    }
                }

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }
    }
}
