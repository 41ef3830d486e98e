using System;
using System.Collections.Concurrent;
using System.Security.Claims;

namespace UniversalDashboard.Models
{
    /// <summary>
    /// A user's visit to a dashboard, with the endpoints registered for that visit only.
    /// </summary>
    public class Session
    {
        public string Id { get; set; }
        public ClaimsPrincipal ClaimsPrincipal { get; set; }
        public string AppToken { get; set; }
        public string ApiUrl { get; set; }
        public DateTime LastTouched { get; set; }
        public ConcurrentDictionary<string, AbstractEndpoint> Endpoints { get; } = new ConcurrentDictionary<string, AbstractEndpoint>(StringComparer.OrdinalIgnoreCase);
    }

    public class Connection
    {
        public string Id { get; set; }
        public string SessionId { get; set; }
    }
}
