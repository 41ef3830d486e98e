// Stand-in for the OSC library's packets: OSC 1.0 messages (int, float, string and blob arguments)
// and bundles, read from received datagrams.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace Rug.Osc
{
    public abstract class OscPacket
    {
        /// <summary>
        /// Reads the message or bundle held in count bytes of data from index.
        /// </summary>
        public static OscPacket Read(byte[] data, int index, int count, IPEndPoint origin)
        {
            int end = index + count;

            if (count >= 16 && Encoding.ASCII.GetString(data, index, 8) == "#bundle\0")
            {
                List<OscPacket> packets = new List<OscPacket>();

                // The time tag after the bundle's name is skipped; each element is a size and a packet.
                int position = index + 16;

                while (position < end)
                {
                    int size = ReadInt32(data, position, end);

                    packets.Add(Read(data, position + 4, size, origin));
                    position += 4 + size;
                }

                // The time tag is dropped, so a bundle here has no timestamp, unlike the library's
                // bundle, which keeps it.
                return new OscBundle(packets);
            }

            int pos = index;
            string address = ReadString(data, ref pos, end);
            List<object> arguments = new List<object>();

            if (pos < end)
            {
                string tags = ReadString(data, ref pos, end);

                if (tags.StartsWith(",") == false)
                {
                    throw new FormatException("The type tags of " + address + " do not start with ','");
                }

                foreach (char tag in tags.Substring(1))
                {
                    switch (tag)
                    {
                        case 'i':
                            arguments.Add(ReadInt32(data, pos, end));
                            pos += 4;
                            break;
                        case 'f':
                            arguments.Add(BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(pos, end - pos)));
                            pos += 4;
                            break;
                        case 's':
                            arguments.Add(ReadString(data, ref pos, end));
                            break;
                        case 'b':
                            int size = ReadInt32(data, pos, end);
                            arguments.Add(data.AsSpan(pos + 4, Math.Min(size, end - pos - 4)).ToArray());
                            pos += 4 + ((size + 3) & ~3);
                            break;
                        default:
                            // Only the OSC 1.0 types i, f, s and b are read; the library also
                            // reads types such as T, F, N, d and h, which throw here.
                            throw new FormatException("Unknown argument type '" + tag + "' in " + address);
                    }
                }
            }

            return new OscMessage(origin, address, arguments.ToArray());
        }

        private static int ReadInt32(byte[] data, int pos, int end)
        {
            return BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos, end - pos));
        }

        /// <summary>
        /// Reads a string up to its terminating zero and moves pos past the padding to 4 bytes.
        /// </summary>
        private static string ReadString(byte[] data, ref int pos, int end)
        {
            int zero = Array.IndexOf(data, (byte)0, pos, end - pos);

            if (zero < 0)
            {
                throw new FormatException("A string is not terminated");
            }

            string str = Encoding.UTF8.GetString(data, pos, zero - pos);

            pos += ((zero - pos) + 4) & ~3;

            return str;
        }
    }

    public class OscMessage : OscPacket
    {
        public IPEndPoint Origin { get; }

        public string Address { get; }

        public object[] Arguments { get; }

        public OscMessage(IPEndPoint origin, string address, params object[] arguments)
        {
            this.Origin = origin;
            this.Address = address;
            this.Arguments = arguments;
        }

        /// <summary>
        /// The address and then the arguments, e.g. /test, 1, 2.5f, "text", { 01 02 }.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(Address);

            foreach (object argument in Arguments)
            {
                sb.Append(", ");

                if (argument is float)
                {
                    sb.Append(((float)argument).ToString(CultureInfo.InvariantCulture) + "f");
                }
                else if (argument is string)
                {
                    sb.Append("\"" + argument + "\"");
                }
                else if (argument is byte[])
                {
                    sb.Append("{ " + BitConverter.ToString((byte[])argument).Replace('-', ' ') + " }");
                }
                else
                {
                    sb.Append(Convert.ToString(argument, CultureInfo.InvariantCulture));
                }
            }

            return sb.ToString();
        }
    }

    public class OscBundle : OscPacket, IEnumerable<OscPacket>
    {
        private readonly List<OscPacket> packets;

        public OscBundle(IEnumerable<OscPacket> packets)
        {
            this.packets = new List<OscPacket>(packets);
        }

        public IEnumerator<OscPacket> GetEnumerator()
        {
            return packets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// An OSC time: seconds since 1900 in the upper 32 bits, the fraction of a second in the lower.
    /// </summary>
    public struct OscTimeTag
    {
        public ulong Value { get; }

        public OscTimeTag(ulong value)
        {
            this.Value = value;
        }

        public override string ToString()
        {
            DateTime time = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddSeconds((Value >> 32) + (Value & 0xFFFFFFFF) / 4294967296.0);

            return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Decides whether a message is printed.
    /// </summary>
    public interface IOscMessageFilter
    {
        bool ShouldPrintMessage(OscMessage message);
    }
}
