using System;
using System.Collections.Concurrent;
using UniversalDashboard.Models;

namespace UniversalDashboard.Services
{
    /// <summary>
    /// The endpoints of a dashboard, global ones and those of single sessions.
    /// </summary>
    public class EndpointService
    {
        public ConcurrentDictionary<string, AbstractEndpoint> Endpoints { get; } = new ConcurrentDictionary<string, AbstractEndpoint>(StringComparer.OrdinalIgnoreCase);

        public SessionManager SessionManager { get; } = new SessionManager();

        public ScheduledEndpointManager ScheduledEndpointManager { get; set; }

        /// <summary>
        /// Registers the endpoint for the given session, or globally when there is no such session.
        /// </summary>
        public void Register(AbstractEndpoint endpoint, string sessionId = null)
        {
            if (sessionId != null && SessionManager.Sessions.TryGetValue(sessionId, out var session))
            {
                session.Endpoints[endpoint.Name] = endpoint;
            }
            else
            {
                Endpoints[endpoint.Name] = endpoint;
            }
        }

        public void Unregister(string id)
        {
            Endpoints.TryRemove(id, out _);
        }

        public void Unregister(string id, string sessionId)
        {
            if (SessionManager.Sessions.TryGetValue(sessionId, out var session))
            {
                session.Endpoints.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// The session's endpoint of that id, else the global one, else null.
        /// </summary>
        public AbstractEndpoint Get(string id, string sessionId)
        {
            if (sessionId != null && SessionManager.Sessions.TryGetValue(sessionId, out var session) && session.Endpoints.TryGetValue(id, out var sessionEndpoint))
            {
                return sessionEndpoint;
            }

            Endpoints.TryGetValue(id, out var endpoint);
            return endpoint;
        }
    }

    public class SessionManager
    {
        public ConcurrentDictionary<string, Session> Sessions { get; } = new ConcurrentDictionary<string, Session>();

        /// <summary>
        /// Starts the session, or touches it when it is already running.
        /// </summary>
        public void StartSession(string id, System.Security.Claims.ClaimsPrincipal claimsPrincipal, string appToken, string apiUrl)
        {
            var session = Sessions.GetOrAdd(id, key => new Session { Id = key });
            session.ClaimsPrincipal = claimsPrincipal;
            session.AppToken = appToken;
            session.ApiUrl = apiUrl;
            session.LastTouched = DateTime.UtcNow;
        }

        public void EndSession(string id)
        {
            Sessions.TryRemove(id, out _);
        }

        public bool SessionExists(string id)
        {
            return id != null && Sessions.ContainsKey(id);
        }
    }
}
