using System;
using System.Collections.Generic;
using ProtoBuf;

namespace PowerShellUniversal.Models.Testing
{
    public enum TestResultStatus
    {
        Running,
        Success,
        Failed
    }

    [ProtoContract]
    public class TestRun
    {
        [ProtoMember(1)]
        public long Id { get; set; }

        [ProtoMember(2)]
        public string Path { get; set; }

        [ProtoMember(3)]
        public string Environment { get; set; }

        [ProtoMember(4)]
        public string Computer { get; set; }

        [ProtoMember(5)]
        public string Credential { get; set; }

        [ProtoMember(6)]
        public DateTime StartTime { get; set; }

        [ProtoMember(7)]
        public DateTime EndTime { get; set; }

        [ProtoMember(8)]
        public TestResultStatus Status { get; set; }

        [ProtoMember(9)]
        public string Error { get; set; }

        [ProtoMember(10)]
        public string[] TagFilter { get; set; }

        [ProtoMember(11)]
        public string[] ExcludeTagFilter { get; set; }

        [ProtoMember(12)]
        public string[] FullNameFilter { get; set; }

        [ProtoMember(13)]
        public int Total { get; set; }

        [ProtoMember(14)]
        public int ErrorCount { get; set; }

        [ProtoMember(15)]
        public int FailureCount { get; set; }

        [ProtoMember(16)]
        public int SkippedCount { get; set; }

        [ProtoMember(17)]
        public int IgnoredCount { get; set; }

        [ProtoMember(18)]
        public int NotRunCount { get; set; }

        [ProtoMember(19)]
        public int InvalidCount { get; set; }

        [ProtoMember(20)]
        public TestSuite TestSuite { get; set; }
    }

    [ProtoContract]
    public class TestSuite
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public bool Success { get; set; }

        [ProtoMember(3)]
        public TimeSpan Time { get; set; }

        [ProtoMember(4)]
        public List<TestCase> TestCases { get; set; } = new List<TestCase>();

        [ProtoMember(5)]
        public List<TestSuite> ChildSuites { get; set; } = new List<TestSuite>();
    }

    [ProtoContract]
    public class TestCase
    {
        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public string Result { get; set; }

        [ProtoMember(3)]
        public bool Success { get; set; }

        [ProtoMember(4)]
        public TimeSpan Time { get; set; }
    }
}
