using System;
using System.Collections.Generic;
using System.Security.Claims;
using ProtoBuf;

namespace PowerShellUniversal
{
    [ProtoContract]
    public class DashboardStartup
    {
        [ProtoMember(1)]
        public long DashboardId { get; set; }

        [ProtoMember(2)]
        public EnvironmentConfig Environment { get; set; }

        [ProtoMember(3)]
        public bool Debug { get; set; }

        [ProtoMember(4)]
        public bool DisableStartupLog { get; set; }

        [ProtoMember(5)]
        public bool Authenticated { get; set; }

        [ProtoMember(6)]
        public bool NotifyOnError { get; set; }

        /// <summary>
        /// Seconds a scheduled endpoint may run. Zero means no limit.
        /// </summary>
        [ProtoMember(7)]
        public int Timeout { get; set; }
    }

    [ProtoContract]
    public class DashboardInfo
    {
        [ProtoMember(1)]
        public string SessionId { get; set; }

        [ProtoMember(2)]
        public string AppToken { get; set; }

        [ProtoMember(3)]
        public string ApiUrl { get; set; }

        public ClaimsPrincipal ClaimsPrincipal { get; set; }
    }

    [ProtoContract]
    public class DashboardSetSessionId
    {
        [ProtoMember(1)]
        public string ConnectionId { get; set; }

        [ProtoMember(2)]
        public string SessionId { get; set; }
    }

    [ProtoContract]
    public class DashboardRequestStateResponse
    {
        [ProtoMember(1)]
        public string RequestId { get; set; }

        [ProtoMember(2)]
        public string State { get; set; }
    }

    [ProtoContract]
    public class DashboardUnregisterEvent
    {
        [ProtoMember(1)]
        public string ConnectionId { get; set; }

        [ProtoMember(2)]
        public string EventId { get; set; }
    }

    [ProtoContract]
    public class DashboardParameter
    {
        [ProtoMember(1)]
        public string Key { get; set; }

        [ProtoMember(2)]
        public string Value { get; set; }
    }

    [ProtoContract]
    public class DashboardUpload
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public Upload Value { get; set; }
    }

    [ProtoContract]
    public class DashboardExecuteEndpointRequest
    {
        [ProtoMember(1)]
        public string EndpointId { get; set; }

        /// <summary>
        /// Inline script to run instead of a registered endpoint.
        /// </summary>
        [ProtoMember(2)]
        public string Content { get; set; }

        [ProtoMember(3)]
        public string ConnectionId { get; set; }

        [ProtoMember(4)]
        public string UserName { get; set; }

        /// <summary>
        /// Base64 of the UTF-8 JSON of a <see cref="PowerShellUniversal.Location"/>.
        /// </summary>
        [ProtoMember(5)]
        public string Location { get; set; }

        [ProtoMember(6)]
        public List<string> Roles { get; set; } = new List<string>();

        [ProtoMember(7)]
        public List<DashboardParameter> Parameters { get; set; } = new List<DashboardParameter>();

        [ProtoMember(8)]
        public List<DashboardParameter> Variables { get; set; } = new List<DashboardParameter>();

        [ProtoMember(9)]
        public List<DashboardParameter> Headers { get; set; } = new List<DashboardParameter>();

        [ProtoMember(10)]
        public List<DashboardParameter> Cookies { get; set; } = new List<DashboardParameter>();

        [ProtoMember(11)]
        public List<DashboardUpload> Uploads { get; set; } = new List<DashboardUpload>();

        public ClaimsPrincipal ClaimsPrincipal { get; set; }
    }

    public enum ExecutionResultType
    {
        Success,
        NotFound,
        Forbidden,
        Failed
    }

    [ProtoContract]
    public class DashboardExecuteEndpointResponse
    {
        [ProtoMember(1)]
        public ExecutionResultType Type { get; set; }

        /// <summary>
        /// The endpoint's output as JSON.
        /// </summary>
        [ProtoMember(2)]
        public string Data { get; set; }

        [ProtoMember(3)]
        public string ExtendedErrorMessage { get; set; }

        [ProtoMember(4)]
        public List<string> NonTerminatingErrors { get; set; } = new List<string>();
    }

    [ProtoContract]
    public class DashboardEndpoint
    {
        [ProtoMember(1)]
        public string Id { get; set; }

        [ProtoMember(2)]
        public int AverageExecutionTime { get; set; }
    }

    [ProtoContract]
    public class Session
    {
        [ProtoMember(1)]
        public string Id { get; set; }

        [ProtoMember(2)]
        public string UserName { get; set; }

        [ProtoMember(3)]
        public DateTime LastTouched { get; set; }

        [ProtoMember(4)]
        public List<DashboardEndpoint> Endpoints { get; set; } = new List<DashboardEndpoint>();
    }

    [ProtoContract]
    public class DashboardDiagnostics
    {
        [ProtoMember(1)]
        public List<DashboardEndpoint> Endpoints { get; set; } = new List<DashboardEndpoint>();

        [ProtoMember(2)]
        public List<Session> Sessions { get; set; } = new List<Session>();

        [ProtoMember(3)]
        public long Memory { get; set; }
    }

    [ProtoContract]
    public class Upload
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public string ContentType { get; set; }

        [ProtoMember(3)]
        public string FileName { get; set; }
    }

    /// <summary>
    /// The page location of the browser that called an endpoint.
    /// </summary>
    public class Location
    {
        public string Href { get; set; }
        public string PathName { get; set; }
        public string Search { get; set; }
        public string Hash { get; set; }
    }

    /// <summary>
    /// What an endpoint runs with: its variables, parameters and the caller's request data.
    /// </summary>
    public class ExecutionContext
    {
        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Cookies { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Upload> Files { get; } = new Dictionary<string, Upload>(StringComparer.OrdinalIgnoreCase);
        public ClaimsPrincipal ClaimsPrincipal { get; set; }
        public string[] Roles { get; set; }
        public string SessionId { get; set; }
        public string ConnectionId { get; set; }
    }
}
