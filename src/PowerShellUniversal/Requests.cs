using ProtoBuf;

namespace PowerShellUniversal
{
    /// <summary>
    /// Wraps a single string so it can travel as a message of its own.
    /// </summary>
    [ProtoContract]
    public class StringRequest
    {
        [ProtoMember(1)]
        public string Value { get; set; }

        public static implicit operator StringRequest(string value) => new StringRequest { Value = value };
    }

    [ProtoContract]
    public class BoolRequest
    {
        [ProtoMember(1)]
        public bool Value { get; set; }

        public static implicit operator BoolRequest(bool value) => new BoolRequest { Value = value };
    }

    [ProtoContract]
    public class LongRequest
    {
        [ProtoMember(1)]
        public long Value { get; set; }
    }

    public enum ResponseType
    {
        Success,
        NotFound,
        Failed,
        Forbidden
    }

    /// <summary>
    /// A value with the outcome of the call that produced it. Value is only set on Success.
    /// </summary>
    [ProtoContract]
    public class Response<T>
    {
        [ProtoMember(1)]
        public ResponseType Type { get; set; }

        [ProtoMember(2)]
        public T Value { get; set; }

        [ProtoMember(3)]
        public string Message { get; set; }
    }

    [ProtoContract]
    public class AgentInformation
    {
        [ProtoMember(1)]
        public int Port { get; set; }
    }

    public enum AgentLogLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }

    [ProtoContract]
    public class AgentLogMessage
    {
        [ProtoMember(1)]
        public AgentLogLevel Level { get; set; }

        [ProtoMember(2)]
        public string Message { get; set; }

        [ProtoMember(3)]
        public string Scope { get; set; }

        [ProtoMember(4)]
        public string Feature { get; set; }
    }

    [ProtoContract]
    public class SecretRequest
    {
        [ProtoMember(1)]
        public string Name { get; set; }
    }

    [ProtoContract]
    public class SecretResponse
    {
        [ProtoMember(1)]
        public string Value { get; set; }
    }

    [ProtoContract]
    public class PSUBreakpoint
    {
        [ProtoMember(1)]
        public long Id { get; set; }

        [ProtoMember(2)]
        public string Script { get; set; }

        [ProtoMember(3)]
        public int Line { get; set; }

        [ProtoMember(4)]
        public bool Enabled { get; set; }
    }

    [ProtoContract]
    public class WebsocketEvent
    {
        [ProtoMember(1)]
        public string Type { get; set; }

        [ProtoMember(2)]
        public string Data { get; set; }
    }

    [ProtoContract]
    public class WebsocketEventResponse
    {
        [ProtoMember(1)]
        public string Data { get; set; }
    }

    [ProtoContract]
    public class Notification
    {
        [ProtoMember(1)]
        public string Title { get; set; }

        [ProtoMember(2)]
        public string Description { get; set; }
    }

    [ProtoContract]
    public class TranslationRequest
    {
        [ProtoMember(1)]
        public string Key { get; set; }
    }

    [ProtoContract]
    public class DashboardPage
    {
        [ProtoMember(1)]
        public long Id { get; set; }

        [ProtoMember(2)]
        public string Name { get; set; }

        [ProtoMember(3)]
        public string Url { get; set; }
    }

    [ProtoContract]
    public class ApiRequest
    {
        [ProtoMember(1)]
        public string Url { get; set; }

        [ProtoMember(2)]
        public string Method { get; set; }

        [ProtoMember(3)]
        public string Body { get; set; }
    }

    [ProtoContract]
    public class ApiResponse
    {
        [ProtoMember(1)]
        public int StatusCode { get; set; }

        [ProtoMember(2)]
        public string Body { get; set; }
    }
}
