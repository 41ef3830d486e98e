using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Host;
using Xunit;

// Program writes to the one process console, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OscHost.Tests
{
    public class ProgramTests
    {
        private static readonly IPEndPoint Target = new IPEndPoint(IPAddress.Loopback, 7888);
        private static readonly string Config = Path.Combine(AppContext.BaseDirectory, "OscHost.config");

        [Fact]
        public void ArgumentsAreCheckedBeforeTheHostStarts()
        {
            Assert.Contains("Missing configuration file argument", Run());
            Assert.Contains("Usage: OscHost <Configuration file> [-V <Verbosity>]", Run("-?"));
            Assert.Contains("Error 199: 'Loud' is not a Verbosity value", Run(Config, "-V", "Loud"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PrintsEveryPacketNothingHandles(bool verbose)
        {
            int port = 0;
            string output = RunHost(verbose ? new[] { Config, "-V", "Verbose" } : new[] { Config }, (udp, printed) =>
            {
                port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                Send(udp, Message("/test", 1, 2.5f, "hello"));
                Send(udp, Bundle(Message("/a", 1), Bundle(Message("/b", "x")), Message("/$pack", 2)));
                Send(udp, Message("/$return", "r"));
                Send(udp, Message("/host/shutdown"));
            });

            string rx = "RX 127.0.0.1:" + port + " ";
            Assert.Contains(rx + "/test, 1, 2.5f, \"hello\"", output);
            Assert.Contains(rx + "/a, 1", output);
            Assert.Contains(rx + "/b, \"x\"", output);
            Assert.Equal(verbose, output.Contains(rx + "/$pack, 2"));
            Assert.Equal(verbose, output.Contains(rx + "/$return, \"r\""));
            Assert.DoesNotContain("/host/shutdown", output);
        }

        [Fact]
        public void RebootStartsAgainAndShutdownEnds()
        {
            Console.ForegroundColor = ConsoleColor.Magenta;

            string output = RunHost(new[] { Config }, (udp, printed) =>
            {
                Send(udp, Message("/host/reboot"));
                SendUntilPrinted(udp, printed, "/after");
                Send(udp, Message("/host/shutdown"));
            });

            Assert.Equal(2, output.Split("Host started").Length - 1);
            Assert.True(output.IndexOf("Host Reboot") < output.IndexOf("/after"));
            Assert.EndsWith("Host Shutdown" + Environment.NewLine, output);
            Assert.Equal(ConsoleColor.Magenta, Console.ForegroundColor);

            Assert.Contains("Error 0: Could not find file", Run(Path.Combine(AppContext.BaseDirectory, "missing.config")));
        }

        private static string RunHost(string[] args, Action<UdpClient, Output> act)
        {
            Output output = new Output();
            Thread main = new Thread(() => Run(output, args));
            main.Start();

            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                try
                {
                    SendUntilPrinted(udp, output, "/probe");
                    act(udp, output);
                }
                finally
                {
                    // Ends the program also when a step above failed.
                    for (int i = 0; i < 50 && main.Join(200) == false; i++)
                    {
                        Send(udp, Message("/host/shutdown"));
                    }
                }
            }

            Assert.False(main.IsAlive);
            return output.ToString();
        }

        private static void SendUntilPrinted(UdpClient udp, Output output, string address)
        {
            for (int i = 0; i < 100 && output.ToString().Contains(address) == false; i++)
            {
                Send(udp, Message(address));
                Thread.Sleep(100);
            }
        }

        private static string Run(params string[] args)
        {
            Output output = new Output();
            Run(output, args);
            return output.ToString();
        }

        private static void Run(Output output, string[] args)
        {
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(Cmd).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        private static void Send(UdpClient udp, byte[] packet)
        {
            udp.Send(packet, packet.Length, Target);
        }

        private static byte[] Padded(string str)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(str);
            Array.Resize(ref bytes, (bytes.Length + 4) & ~3);
            return bytes;
        }

        private static byte[] BigEndian(byte[] bytes)
        {
            Array.Reverse(bytes);
            return bytes;
        }

        private static byte[] Message(string address, params object[] args)
        {
            string tags = ",";
            List<byte> data = new List<byte>();

            foreach (object arg in args)
            {
                if (arg is int)
                {
                    tags += "i";
                    data.AddRange(BigEndian(BitConverter.GetBytes((int)arg)));
                }
                else if (arg is float)
                {
                    tags += "f";
                    data.AddRange(BigEndian(BitConverter.GetBytes((float)arg)));
                }
                else
                {
                    tags += "s";
                    data.AddRange(Padded((string)arg));
                }
            }

            return Padded(address).Concat(Padded(tags)).Concat(data).ToArray();
        }

        private static byte[] Bundle(params byte[][] packets)
        {
            List<byte> data = new List<byte>(Padded("#bundle"));
            data.AddRange(BigEndian(BitConverter.GetBytes(1UL)));

            foreach (byte[] packet in packets)
            {
                data.AddRange(BigEndian(BitConverter.GetBytes(packet.Length)));
                data.AddRange(packet);
            }

            return data.ToArray();
        }

        /// <summary>
        /// Console output that can be read while the program's threads write to it.
        /// </summary>
        private class Output : TextWriter
        {
            private readonly StringBuilder text = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (text) text.Append(value);
            }

            public override void Write(string value)
            {
                lock (text) text.Append(value);
            }

            public override string ToString()
            {
                lock (text) return text.ToString();
            }
        }
    }
}
