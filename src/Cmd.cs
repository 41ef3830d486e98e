/*
 * Prints OSC packets to the console for debugging, in a color that marks them as sent or received.
 * PrintOscPackets is the entry point. Below Normal verbosity it opens a bracketed list and hands
 * each packet to PrintOscMessage or PrintOscBundle, and PrintOscBundle calls itself for nested
 * bundles. The static ReportVerbosity property is shared state that each method reads, so it
 * should be set before packets arrive.
 */
using Rug;
using Rug.Cmd;
using Rug.Cmd.Colors;
using Rug.Osc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Host;


static partial class Cmd
{
    /// <summary>
    /// Console report verbosity
    /// </summary>
    public static ReportVerbosity ReportVerbosity { get; set; }

    /// <summary>
    /// Expects at least one packet, since packets[0].Address is read on every path. At Normal
    /// verbosity only that first address is printed, even when more packets were passed.
    /// </summary>
    public static void PrintOscPackets(Direction direction, IList<OscPacket> packets)
    {
        if (ReportVerbosity == ReportVerbosity.Normal)
        {
            RugConsole.WriteLine((direction == Direction.Outbound ? Colors.Transmit : Colors.Receive), packets[0].Address);
        }
        else
        {
            if (packets.Count > 1)
            {
                // For three packets addressed /a this prints "/a (3 Packets)"; the format numbers
                // its arguments so the address comes first.
                RugConsole.Write((direction == Direction.Outbound ? Colors.Transmit : Colors.Receive), "{1} ({0} Packets)", packets.Count, packets[0].Address);
            }
            else
            {
                RugConsole.Write((direction == Direction.Outbound ? Colors.Transmit : Colors.Receive), "{0}", packets[0].Address);
            }

            RugConsole.WriteLine(Colors.Normal, " [");

            foreach (OscPacket packet in packets)
            {
                if (packet is OscMessage)
                {
                    PrintOscMessage((OscMessage)packet);
                }
                else
                {
                    // Any packet that is not a message is taken to be a bundle.
                    PrintOscBundle((OscBundle)packet);
                }
            }

            RugConsole.Write(Colors.Normal, "]\n");
        }
    }

    #region OSC Message / Bundle Debug Prints



    private static void PrintOscBundle(OscBundle packet)
    {
        if (ReportVerbosity == ReportVerbosity.Normal)
        {
            RugConsole.Write(Colors.Normal, "#bundle {0}, ", packet.Timestamp);
        }
        else
        {
            RugConsole.Write(Colors.Normal, " {0}, ", packet.Timestamp);
        }

        RugConsole.WriteLine(Colors.Normal, "[");
        // Entries that are neither a message nor a bundle are skipped without output.
        foreach (object value in packet)
        {
            if (value is OscMessage)
            {
                PrintOscMessage((OscMessage)value);
            }
            else if (value is OscBundle)
            {
                PrintOscBundle((OscBundle)value);
            }
        }

        RugConsole.Write(Colors.Normal, "]\n");
    }

    private static void PrintOscMessage(OscMessage message)
    {
        if (ReportVerbosity == ReportVerbosity.Normal)
        {
            RugConsole.Write(Colors.Normal, "       {0} ", message.Address);
        }
        else
        {
            RugConsole.Write(Colors.Normal, "         {0} ", message.Address);
        }

        // Each argument is printed with a type prefix chosen from the type tag at the same index.
        for (int i = 0; i < message.Count; i++)
        {
            switch (message.TypeTag[i])
            {
                case OscMessage.Int32Tag:
                    RugConsole.Write(Colors.Normal, "(int){0} ", message[i]);
                    break;
                case OscMessage.FloatTag:
                    RugConsole.Write(Colors.Normal, "(float){0} ", message[i]);
                    break;
                case OscMessage.BlobTag:

                    Byte[] data = (byte[])message[i];

                    RugConsole.Write(Colors.Normal, "(byte[{0}]) ", data.Length);

                    // At most ten bytes are shown as two-digit hex: a 25-byte blob prints
                    // "(byte[25]) ", ten bytes, then "... ".
                    int columns = Math.Min(10, data.Length);

                    for (int column = 0; column < columns; column++)
                    {
                        RugConsole.Write(Colors.Normal, "{0:x2} ", data[column]);
                    }

                    if (data.Length > columns)
                    {
                        RugConsole.Write(Colors.Normal, "... ");
                    }

                    break;
                case OscMessage.StringTag:

                    string text = (string)message[i];

                    // A 300-character string prints its first 256 characters then "... (44 more
                    // characters)"; the closing quote is added after either branch.
                    if (text.Length > 256)
                    {
                        RugConsole.Write(Colors.Normal, "(string) \"{0} ... ({1} more characters)", text.Substring(0, 256), text.Length - 256);
                    }

                    else
                    {
                        RugConsole.Write(Colors.Normal, "(string) \"{0}", text);
                    }

                    RugConsole.Write(Colors.Normal, "\" ");
                    break;
                case OscMessage.MidiTag:
                    OscMidiMessage midiMessage = (OscMidiMessage)message[i];

                    RugConsole.Write(
                        Colors.Normal,
                           "(MIDI) Port ID: {0}, Status Byte: {1}, Data 1: {2}, Data 2: {3} ",
                           midiMessage.PortId,
                           midiMessage.StatusByte,
                           midiMessage.Data1,
                           midiMessage.Data2);
                    break;
                case OscMessage.TimeTag:
                    RugConsole.Write(Colors.Normal, "(DateTime){0} ", (DateTime)message[i]);
                    break;

                default:
                    // Unrecognised tags still print the value, marked with "?".
                    RugConsole.Write(Colors.Normal, "({0})? ", message[i]);
                    break;
            }
        }

        // Ends the message's line once all arguments are written.
        RugConsole.WriteLine(Colors.Normal, "");
    }

    #endregion
}
