/*
 * Named console colors for the host's output, kept as constants so callers pick colors by role.
 * Cmd.PrintOscPackets uses Transmit or Receive by direction and Normal for packet contents, and
 * Program prints its title in Normal.
 */
using Rug.Cmd;
using Rug.Cmd.Colors;

namespace Host
{
    /// <summary>
    /// Utility colors
    /// </summary>
    internal static class Colors
    {
        /// <summary>
        /// Used for emphasizing a line of text
        /// </summary>
        public const ConsoleColorExt Emphasized = ConsoleColorExt.Cyan;

        public const ConsoleColorExt UserInput = ConsoleColorExt.DarkCyan;

        public const ConsoleColorExt Ident = ConsoleColorExt.DarkCyan;

        public const ConsoleColorExt Normal = ConsoleColorExt.White;

        public const ConsoleColorExt Success = ConsoleColorExt.Green;

        public const ConsoleColorExt Error = ConsoleColorExt.Red;

        public const ConsoleColorExt ErrorDetail = ConsoleColorExt.DarkRed;

        /// <summary>
        /// Receive uses the same DarkRed as ErrorDetail, so received packets and error details
        /// share a color.
        /// </summary>
        public const ConsoleColorExt Transmit = ConsoleColorExt.DarkGreen;

        public const ConsoleColorExt Receive = ConsoleColorExt.DarkRed;

        public const ConsoleColorExt Message = ConsoleColorExt.Gray;

        public const ConsoleColorExt Action = ConsoleColorExt.DarkMagenta;

        public const ConsoleColorExt Debug = ConsoleColorExt.Blue;

        public const ConsoleColorExt Warning = ConsoleColorExt.Yellow;
    }
}
