using System.Globalization;
using System.Net;
using System.Text;
using Host;
using Rug;
using Rug.Cmd;
using Rug.Osc;
using Xunit;

namespace OscHost.Tests
{
    public class ReporterTests
    {
        private static readonly IPEndPoint Origin = new IPEndPoint(IPAddress.Parse("10.0.0.1"), 9000);

        private readonly Recorder recorder = new Recorder();
        private readonly CmdReporter reporter = new CmdReporter();

        public ReporterTests()
        {
            reporter.Console = new ApplicationConsole { Console = recorder };
        }

        [Theory]
        [InlineData(ReportVerbosity.Verbose, "// debug\n// detail\n// normal\n// emphasized\nerror\n", true, true)]
        [InlineData(ReportVerbosity.Normal, "// normal\n// emphasized\nerror\n", false, true)]
        [InlineData(ReportVerbosity.Emphasized, "// emphasized\nerror\n", false, false)]
        public void VerbosityFiltersReportsAndMessages(ReportVerbosity verbosity, string printed, bool housekeeping, bool plain)
        {
            reporter.ReportVerbosity = verbosity;

            reporter.PrintDebug("debug");
            reporter.PrintDetail("detail");
            reporter.PrintNormal("normal");
            reporter.PrintEmphasized("{0}", "emphasized");
            reporter.PrintError("error");

            Assert.Equal(printed, recorder.ToString());
            Assert.Equal(housekeeping, reporter.ShouldPrintMessage(new OscMessage(Origin, "/$pack")));
            Assert.Equal(housekeeping, reporter.ShouldPrintMessage(new OscMessage(Origin, "/$return")));
            Assert.Equal(plain, reporter.ShouldPrintMessage(new OscMessage(Origin, "/plain")));
        }

        [Fact]
        public void PacketsPrintOneMessageALine()
        {
            reporter.ReportVerbosity = ReportVerbosity.Normal;
            OscPacket bundle = new OscBundle(new OscPacket[]
            {
                new OscMessage(Origin, "/a", 1),
                new OscBundle(new OscPacket[] { new OscMessage(Origin, "/b", "x"), new OscMessage(Origin, "/$pack") }),
            });

            reporter.PrintOscPackets(Direction.In, bundle);
            reporter.PrintOscPackets(Direction.Out, new IPEndPoint(IPAddress.Loopback, 1), new OscMessage(Origin, "/c", 2.5f));

            Assert.Equal("RX 10.0.0.1:9000 /a, 1\nRX 10.0.0.1:9000 /b, \"x\"\nTX 127.0.0.1:1 /c, 2.5f\n", recorder.ToString());
        }

        [Fact]
        public void WriteMessageCutsToTheLineWidth()
        {
            ApplicationConsole console = reporter.Console;

            console.WriteMessage(Direction.In, null, "abcdefghij", 10);
            console.WriteMessage(Direction.Verbose, new OscTimeTag(0), "abcdefghij", 34);
            console.WriteMessage(Direction.Out, null, "abcdefghij", 0);
            console.WriteMessage(Direction.Out, ConsoleColorExt.DarkCyan, "pre", ConsoleColorExt.Gray, "abcdefghij", 12);
            console.WriteMessage(Direction.Out, ConsoleColorExt.DarkCyan, "", ConsoleColorExt.Gray, "abc", 8);

            Assert.Equal(
                "RX abcd...\n" +
                "// 1900-01-01 00:00:00.000 abcd...\n" +
                "TX abcdefghij\n" +
                "TX pre ab ..\n" +
                "TX abc  \n", recorder.ToString());
        }

        [Fact]
        public void FormattingHelpers()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            Assert.Equal("abc...", ApplicationConsole.MaxLength("abcdefgh", 6));
            Assert.Equal("abc", ApplicationConsole.MaxLength("abc", 3));
            Assert.Equal("...", ApplicationConsole.MaxLength("abcdefgh", 1));
            Assert.Equal("ab ..", ApplicationConsole.MaxLengthPadded("abcdef", 5, ' ', " .."));
            Assert.Equal("ab...", ApplicationConsole.MaxLengthPadded("ab", 5, '.', " .."));
            Assert.Equal("0.00KB", ApplicationConsole.GetMemStringFromBytes(0, false));
            Assert.Equal("1.50MB", ApplicationConsole.GetMemStringFromBytes(1572864, false));
            Assert.Equal("999.00 KB", ApplicationConsole.GetMemStringFromBytes(999 * 1024, true));
            Assert.Equal("0.98MB", ApplicationConsole.GetMemStringFromBytes(1000 * 1024, false));
            Assert.Equal("  1.00 GB", ApplicationConsole.GetMemStringFromBytes(1L << 30, 9, true));
        }

        /// <summary>
        /// Keeps the text written, one "\n" a line.
        /// </summary>
        private class Recorder : IConsole
        {
            private readonly StringBuilder text = new StringBuilder();

            public void Write(ConsoleColorExt color, string str) => text.Append(str);

            public void WriteLine(ConsoleColorExt color, string str) => text.Append(str).Append('\n');

            public void WriteLine() => text.Append('\n');

            public override string ToString() => text.ToString();
        }
    }
}
