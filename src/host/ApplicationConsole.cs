/*
 * Formats and writes colored console output for the host. Static helpers size byte counts and
 * truncate or pad strings. Instance writers emit errors, info lines, dotted key/value items and
 * TX/RX-tagged message lines through the IConsole held in Console. Every public writer holds
 * syncLock around its whole multi-part write, so a tag, a prefix and a message written as separate
 * colored pieces stay together when several threads report at once. The private _Inner methods
 * take no lock and are called only from writers that already hold it, and ShowFullErrors decides
 * whether exceptions get stack traces and whether detail text is shown.
 */
using System;

using Rug;
using Rug.Cmd;
using Rug.Osc;

namespace Host
{
    class ApplicationConsole
    {
        /// <summary>
        /// When true, exceptions are written with their stack trace, and the detail argument of
        /// WriteInfo and WriteError(message, detail) is shown in brackets; when false only the
        /// message text is written.
        /// </summary>
        public bool ShowFullErrors { get; set; }
        /// <summary>
        /// Destination of all output; the constructor sets it to RugConsole.App and it can be
        /// replaced afterwards.
        /// </summary>
        public IConsole Console { get; set; }

        /// <summary>
        /// Held by each public writer so that its colored pieces are not interleaved with another
        /// thread's output.
        /// </summary>
        private object syncLock = new object();

        public ApplicationConsole()
        {
            this.Console = Rug.Cmd.RugConsole.App;
            this.ShowFullErrors = true;
        }

        #region - Misc. Formatting Methods -

        /// <summary>
        /// Starts in kilobytes and divides by 1024 while the value is 1000 or more, stepping
        /// through the unit names; the threshold of 1000 keeps the integer part to at most three
        /// digits. Example: 1,536,000 bytes gives 1500 KB, which is at least 1000, so it is divided
        /// again to 1.46484375 and formatted with N2 as "1.46" plus "MB". Below 1024 bytes the
        /// result is a fraction of a KB, e.g. 512 bytes gives "0.50KB". Negative counts never enter
        /// the loop, and N2 uses the current culture's separators.
        /// </summary>
        public static string GetMemStringFromBytes(long bytes, bool space)
        {
            decimal number = bytes / (decimal)1024;
            string unitStr = "KB";

            while (number >= 1000)
            {
                if (unitStr == "KB")
                {
                    number = number / (decimal)1024.0;
                    unitStr = "MB";
                }
                else if (unitStr == "MB")
                {
                    number = number / (decimal)1024.0;
                    unitStr = "GB";
                }
                else if (unitStr == "GB")
                {
                    number = number / (decimal)1024.0;
                    unitStr = "TB";
                }
                else if (unitStr == "TB")
                {
                    number = number / (decimal)1024.0;
                    unitStr = "PB";
                }
                else if (unitStr == "PB")
                {
                    number = number / (decimal)1024.0;
                    unitStr = "XB";
                }
                else if (unitStr == "XB")
                {
                    number = number / (decimal)1024.0;
                    unitStr = "ZB";
                }
                else if (unitStr == "ZB")
                {
                    number = number / (decimal)1024.0;
                    unitStr = "YB";
                }
                else if (unitStr == "YB")
                {
                    number = number / (decimal)1024.0;
                    unitStr = "??";
                }
                else
                {
                    // After the last named unit the label stays "??" while the value keeps being
                    // divided.
                    number = number / (decimal)1024.0;
                }
            }

            return number.ToString("N2") + (space ? (" " + unitStr) : unitStr);
        }

        /// <summary>
        /// The unit is glued to the number, then left-padded so that columns of sizes right-align;
        /// PadLeft never truncates, so a longer string comes back as is.
        /// </summary>
        public static string GetMemStringFromBytes(long bytes, int maxLength)
        {
            return GetMemStringFromBytes(bytes, false).PadLeft(maxLength, ' ');
        }

        public static string GetMemStringFromBytes(long bytes, int maxLength, bool space)
        {
            return GetMemStringFromBytes(bytes, space).PadLeft(maxLength, ' ');
        }

        /// <summary>
        /// Truncates to max characters including a trailing "...", e.g. "abcdefgh" with max 5 gives
        /// "ab...". Strings of length max or less are returned unchanged, and when max is below 3
        /// the result is just the three dots, which is longer than max.
        /// </summary>
        public static string MaxLength(string str, int max)
        {
            if (str.Length > max)
            { 
                if (max - 3 < 0)
                {
                    return "...";
                }
                else
                {
                    return str.Substring(0, max - 3) + "...";
                }
            }
            else
            {
                return str;
            }
        }

        /// <summary>
        /// A cut string keeps totalWidth minus appendIfCut.Length characters followed by the
        /// marker, so the result is exactly totalWidth wide; totalWidth must be at least
        /// appendIfCut.Length or Substring throws. Shorter strings are right-aligned with
        /// paddingChar.
        /// </summary>
        public static string MaxLengthLeftPadded(string str, int totalWidth, char paddingChar, string appendIfCut)
        {
            if (str.Length > totalWidth)
            {
                return str.Substring(0, totalWidth - appendIfCut.Length) + appendIfCut;
            }
            else
            {
                return str.PadLeft(totalWidth, paddingChar);
            }
        }

        /// <summary>
        /// Same cut rule as MaxLengthLeftPadded, but short strings are left-aligned by padding on
        /// the right. Example: a 50-character string at width 33 with " .." keeps 30 characters and
        /// ends in " ..".
        /// </summary>
        public static string MaxLengthPadded(string str, int totalWidth, char paddingChar, string appendIfCut)
        {
            if (str.Length > totalWidth)
            {
                return str.Substring(0, totalWidth - appendIfCut.Length) + appendIfCut;
            }
            else
            {
                return str.PadRight(totalWidth, paddingChar);
            }
        }

        #endregion

        #region - Write Modifiers 

        public void Write(ConsoleColorExt color, string str)
        {
            lock (syncLock)
            {
                Console.Write(color, str);
            }
        }

        #endregion

        #region - Error Message Writers -

        public void WriteError(string message)
        {
            lock (syncLock)
            {
                Console.WriteLine(ConsoleColorExt.Red, message);
            }
        }

        /// <summary>
        /// Without full errors this falls back to WriteError, which takes the lock itself, so the
        /// lock is taken here only for the full path.
        /// </summary>
        public void WriteException(Exception ex)
        {
            if (ShowFullErrors == true)
            {
                lock (syncLock)
                {
                    WriteException_Inner(ex);
                }
            }
            else
            {
                WriteError(ex.Message);
            }
        }

        /// <summary>
        /// The caller's message goes first in red, then either the exception message with its stack
        /// trace or the exception message alone in dark red, all under one lock so the lines stay
        /// adjacent.
        /// </summary>
        public void WriteException(string message, Exception ex) 
        {
            lock (syncLock)
            {
                Console.WriteLine(ConsoleColorExt.Red, message);

                if (ShowFullErrors == true)
                {
                    WriteException_Inner(ex);
                }
                else
                {
                    Console.WriteLine(ConsoleColorExt.DarkRed, ex.Message);
                }
            }
        }

        #endregion

        #region - Info Message Writers -

        public void WriteInfo(string message)
        {
            lock (syncLock)
            {
                Console.WriteLine(ConsoleColorExt.Green, message);
            }
        }

        /// <summary>
        /// Detail is shown only when ShowFullErrors is set and detail is non-empty; message and
        /// detail then share one line, in green and white.
        /// </summary>
        public void WriteInfo(string message, string detail)
        {
            lock (syncLock)
            {
                if (ShowFullErrors == true && string.IsNullOrEmpty(detail) == false)
                {
                    Console.Write(ConsoleColorExt.Green, message);
                    Console.WriteLine(ConsoleColorExt.White, " (" + detail + ")");
                }
                else
                {
                    Console.WriteLine(ConsoleColorExt.Green, message);
                }
            }
        }

        #endregion

        #region - Item Writers -

        public void WriteItem(
            ConsoleColorExt color1,
            string str1,
            ConsoleColorExt color2,
            string str2)
        {
            lock (syncLock)
            {
                WriteItem_Inner(color1, str1, color2, str2);
            }
        }

        /// <summary>
        /// Writes str1, fills with dots up to max characters, then ": " and str2 on one line; see
        /// WriteItem_Inner for the layout.
        /// </summary>
        public void WriteItem(
            ConsoleColorExt color1,
            string str1,
            int max,
            ConsoleColorExt dotColor,
            ConsoleColorExt color2, 
            string str2)
        {
            lock (syncLock)
            {
                WriteItem_Inner(color1, str1, max, dotColor, color2, str2);
            }
        }

        #endregion

        #region - WriteLine Methods - 

        public void WriteLine()
        {
            lock (syncLock)
            {
                Console.WriteLine();
            }
        }

        public void WriteLine(
            ConsoleColorExt color,
            string str)
        {
            lock (syncLock)
            {
                Console.WriteLine(color, str);
            }
        }

        /// <summary>
        /// Pads or cuts str to exactly maxLength characters, and cut text ends in " ..".
        /// </summary>
        public void WriteLine(
            ConsoleColorExt color,
            string str,
            int maxLength)
        {
            lock (syncLock)
            {
                Console.WriteLine(color, MaxLengthPadded(str, maxLength, ' ', " .."));
            }
        }
        #endregion

        #region - Message Writers -

        public void WriteMessage(Direction direction, OscTimeTag? timeTag, string message)
        {
            WriteMessage(direction, timeTag, ConsoleColorExt.Gray, message, -1);
        }

        public void WriteMessage(Direction direction, OscTimeTag? timeTag, ConsoleColorExt messageColor, string message)
        {
            WriteMessage(direction, timeTag, messageColor, message, -1);
        }

        public void WriteMessage(Direction direction, OscTimeTag? timeTag, string message, int maxLength)
        {
            WriteMessage(direction, timeTag, ConsoleColorExt.Gray, message, maxLength);
        }

        /// <summary>
        /// written counts the characters that the direction tag and time tag have already put on
        /// the line. With a positive maxLength the message is cut to the width that remains, and
        /// with zero or less it is written whole. Each direction tag is three characters, which is
        /// why written grows by 3.
        /// </summary>
        public void WriteMessage(Direction direction, OscTimeTag? timeTag, ConsoleColorExt messageColor, string message, int maxLength)
        {
            int written = 0;

            lock (syncLock)
            {
                // Directions other than Out, In and Verbose get no tag and add nothing to written.
                switch (direction)
                {
                    case Direction.Out:
                        Console.Write(ConsoleColorExt.DarkGreen, "TX ");
                        written += 3;
                        break;
                    case Direction.In:
                        Console.Write(ConsoleColorExt.DarkRed, "RX ");
                        written += 3;
                        break;
                    case Direction.Verbose:
                        Console.Write(ConsoleColorExt.DarkMagenta, "// ");
                        written += 3;
                        break;
                    default:
                        break;
                }

                if (timeTag.HasValue == true)
                {
                    // The nullable's ToString gives the time tag's own text; the trailing space
                    // separates it from the message and is counted in written.
                    var timeString = timeTag.ToString() + " ";

                    Console.Write(ConsoleColorExt.White, timeString);

                    written += timeString.Length;
                }

                // Unlike the prefix overload, the message is only cut here, not padded; if the
                // tags leave fewer than three columns, the cut leaves just "...".
                if (maxLength > 0)
                    Console.WriteLine(messageColor, MaxLength(message, maxLength - written));
                else
                    Console.WriteLine(messageColor, message);
            }
        }

        public void WriteMessage(Direction direction, ConsoleColorExt prefixColor, string prefix, ConsoleColorExt messageColor, string message)
        {
            WriteMessage(direction, prefixColor, prefix, messageColor, message, -1);
        }

        /// <summary>
        /// Same tag handling as the time-tag overload, but the text before the message is an
        /// optional prefix plus a space, and the message is padded as well as cut to the remaining
        /// width. Example: direction In writes "RX " (3) and prefix "dev" adds 4, so with maxLength
        /// 40 the message fills exactly 33 columns.
        /// </summary>
        public void WriteMessage(Direction direction, ConsoleColorExt prefixColor, string prefix, ConsoleColorExt messageColor, string message, int maxLength)
        {
            int written = 0;

            lock (syncLock)
            {
                switch (direction)
                {
                    case Direction.Out:
                        Console.Write(ConsoleColorExt.DarkGreen, "TX ");
                        written += 3;
                        break;
                    case Direction.In:
                        Console.Write(ConsoleColorExt.DarkRed, "RX ");
                        written += 3;
                        break;
                    case Direction.Verbose:
                        Console.Write(ConsoleColorExt.DarkMagenta, "// ");
                        written += 3;
                        break;
                    default:
                        break;
                }

                // A null or empty prefix writes nothing and adds nothing to written;
                // CmdReporter.Print passes "" this way to print a line with only the direction
                // tag.
                if (string.IsNullOrEmpty(prefix) == false)
                {
                    Console.Write(prefixColor, prefix + " ");
                    written += prefix.Length + 1;
                }
               

                if (maxLength > 0)
                    Console.WriteLine(messageColor, MaxLengthPadded(message, maxLength - written, ' ', " .."));
                else
                    Console.WriteLine(messageColor, message);
            }
        }

        #endregion


        /// <summary>
        /// Error counterpart of WriteInfo(message, detail): detail follows in dark red brackets on
        /// the same line only when ShowFullErrors is set.
        /// </summary>
        internal void WriteError(string message, string detail)
        {
            lock (syncLock)
            {
                if (ShowFullErrors == true && string.IsNullOrEmpty(detail) == false)
                {
                    Console.Write(ConsoleColorExt.Red, message);
                    Console.WriteLine(ConsoleColorExt.DarkRed, " (" + detail + ")");
                }
                else
                {
                    Console.WriteLine(ConsoleColorExt.Red, message);
                }
            }
        }

        #region - Inner Methods -

        /// <summary>
        /// Callers must already hold syncLock.
        /// </summary>
        private void WriteException_Inner(Exception ex)
        {
            Console.WriteLine(ConsoleColorExt.Red, ex.Message);
            WriteStackTrace_Inner(ex.StackTrace);
        }

        /// <summary>
        /// Assumes the caller holds syncLock; str1 and str2 go on one line, each in its own color.
        /// </summary>
        private void WriteItem_Inner(
            ConsoleColorExt color1, 
            string str1,
            ConsoleColorExt color2, 
            string str2)
        {
            Console.Write(color1, str1);
            Console.WriteLine(color2, str2);
                
        }

        /// <summary>
        /// Example: str1 "Port" with max 10 writes "Port", six dots in dotColor, then ": " and
        /// str2. When str1 has max characters or more, no dots are written and nothing is cut.
        /// </summary>
        private void WriteItem_Inner(
            ConsoleColorExt color1, 
            string str1,
            int max,
            ConsoleColorExt dotColor   ,
            ConsoleColorExt color2, 
            string str2)
        {
            Console.Write(color1, str1);                   
            
            if (str1.Length < max)
                Console.Write(dotColor, "".PadLeft(max - str1.Length, '.'));

            Console.Write(color1, ": "); 
            Console.WriteLine(color2, str2);
        }

        /// <summary>
        /// Null or empty traces, as for an exception that was never thrown, print nothing. Each
        /// line is indented two spaces, the first by the leading "  " and the rest by replacing
        /// every "\n", and the block is framed by two 80-character rules.
        /// </summary>
        private void WriteStackTrace_Inner(string trace)
        {
            if (string.IsNullOrEmpty(trace) == false)
            {
                Console.WriteLine(ConsoleColorExt.DarkRed, new string('=', 80));
                Console.WriteLine(ConsoleColorExt.Cyan, "  " + trace.Replace("\n", "\n  "));
                Console.WriteLine();
                Console.WriteLine(ConsoleColorExt.DarkRed, new string('=', 80));
                Console.WriteLine();
            }
        }

        #endregion
    }
}
