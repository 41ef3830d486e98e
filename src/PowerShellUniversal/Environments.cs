using ProtoBuf;

namespace PowerShellUniversal
{
    [ProtoContract]
    public class ExecutionEnvironment
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public bool PersistentRunspace { get; set; }

        [ProtoMember(3)]
        public bool RunspaceRecycling { get; set; }

        [ProtoMember(4)]
        public int MaxRunspaces { get; set; }

        [ProtoMember(5)]
        public bool EnableDebugger { get; set; }

        /// <summary>
        /// A script dot-sourced into each process that starts with this environment.
        /// </summary>
        [ProtoMember(6)]
        public string ProcessStartupScript { get; set; }

        /// <summary>
        /// Modules imported into every runspace of this environment.
        /// </summary>
        [ProtoMember(7)]
        public string[] Modules { get; set; }
    }

    /// <summary>
    /// An environment together with the startup script of what runs in it.
    /// </summary>
    [ProtoContract]
    public class EnvironmentConfig
    {
        [ProtoMember(1)]
        public ExecutionEnvironment Environment { get; set; }

        [ProtoMember(2)]
        public string StartupScript { get; set; }
    }
}
