using System.Collections.Concurrent;
using System.Threading.Tasks;
using UniversalDashboard.Models;

namespace UniversalDashboard.Services
{
    /// <summary>
    /// Which session each browser connection belongs to.
    /// </summary>
    public class ConnectionManager
    {
        private readonly ConcurrentDictionary<string, Connection> _connections = new ConcurrentDictionary<string, Connection>();

        public void AddConnection(Connection connection)
        {
            _connections[connection.Id] = connection;
        }

        public string GetSessionId(string connectionId)
        {
            if (connectionId == null)
                return null;

            return _connections.TryGetValue(connectionId, out var connection) ? connection.SessionId : null;
        }

        public void RemoveConnection(string connectionId)
        {
            _connections.TryRemove(connectionId, out _);
        }
    }

    /// <summary>
    /// State requested from a browser: a request waits in Get until Set brings its answer.
    /// </summary>
    public class StateRequestService
    {
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _requests = new ConcurrentDictionary<string, TaskCompletionSource<string>>();

        public Task<string> Get(string requestId)
        {
            return _requests.GetOrAdd(requestId, _ => new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }

        public void Set(string requestId, string state)
        {
            if (_requests.TryRemove(requestId, out var request))
            {
                request.TrySetResult(state);
            }
        }
    }

    /// <summary>
    /// Sends to browser connections through the server's dashboard client.
    /// </summary>
    public class DashboardHubProxy
    {
        private readonly PowerShellUniversal.IDashboardClient _client;
        private readonly ConcurrentDictionary<string, string> _connectionIds = new ConcurrentDictionary<string, string>();

        public DashboardHubProxy(PowerShellUniversal.IDashboardClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Maps a dashboard connection id to the hub connection that reaches it.
        /// </summary>
        public void SetConnectionId(string connectionId, string hubConnectionId)
        {
            _connectionIds[connectionId] = hubConnectionId;
        }
    }

    /// <summary>
    /// Finds asset files that dashboards refer to.
    /// </summary>
    public class AssetService
    {
        public static AssetService Instance { get; } = new AssetService();

        /// <summary>
        /// The full path of the file, or null when there is none.
        /// </summary>
        public string FindAsset(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            var fullPath = System.IO.Path.GetFullPath(filePath);
            return System.IO.File.Exists(fullPath) ? fullPath : null;
        }
    }
}
