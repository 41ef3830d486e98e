using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace PowerShellUniversal
{
    [ProtoContract]
    public class Script
    {
        [ProtoMember(1)]
        public long Id { get; set; }

        [ProtoMember(2)]
        public string Name { get; set; }

        [ProtoMember(3)]
        public string FullPath { get; set; }
    }

    [ProtoContract]
    public class ScriptParameter
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public string Value { get; set; }

        [ProtoMember(3)]
        public string Type { get; set; }
    }

    [ProtoContract]
    public class SecurityContext
    {
        [ProtoMember(1)]
        public long? Id { get; set; }
    }

    /// <summary>
    /// A job as the host sees it, before it is mapped into the request sent to the server.
    /// </summary>
    public class JobContext
    {
        public Script Script { get; set; }
        public List<ScriptParameter> Parameters { get; set; } = new List<ScriptParameter>();
        public string Environment { get; set; }
        public string Computer { get; set; }
        public long? ParentJobId { get; set; }
        public long? SecurityContextId { get; set; }
        public SecurityContext SecurityContext { get; set; }
    }

    [ProtoContract]
    public class InvokeScriptRequest
    {
        [ProtoMember(1)]
        public long ScriptId { get; set; }

        [ProtoMember(2)]
        public string ScriptFullPath { get; set; }

        [ProtoMember(3)]
        public List<ScriptParameter> Parameters { get; set; } = new List<ScriptParameter>();

        [ProtoMember(4)]
        public string Environment { get; set; }

        [ProtoMember(5)]
        public string Computer { get; set; }

        [ProtoMember(6)]
        public long? ParentJobId { get; set; }
    }

    [ProtoContract]
    public class HostInvokeScriptRequest
    {
        [ProtoMember(1)]
        public InvokeScriptRequest Request { get; set; }

        [ProtoMember(2)]
        public long? SecurityContextId { get; set; }
    }

    [ProtoContract]
    public class InvokeScriptResponse
    {
        [ProtoMember(1)]
        public string Error { get; set; }
    }

    public static class JobInvocationRequestMapper
    {
        public static InvokeScriptRequest ToInvokeScriptRequest(JobContext jobContext)
        {
            return new InvokeScriptRequest
            {
                ScriptId = jobContext.Script?.Id ?? 0,
                ScriptFullPath = jobContext.Script?.FullPath,
                Parameters = jobContext.Parameters?.ToList() ?? new List<ScriptParameter>(),
                Environment = jobContext.Environment,
                Computer = jobContext.Computer,
                ParentJobId = jobContext.ParentJobId
            };
        }
    }
}
