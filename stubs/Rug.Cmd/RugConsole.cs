// Stand-in for the console library's console: coloured writers, the colour state of the terminal
// and the shared console the program writes to.
using System;
using Rug.Cmd.Colors;

namespace Rug.Cmd
{
    /// <summary>
    /// A console that writes text in a colour.
    /// </summary>
    public interface IConsole
    {
        void Write(ConsoleColorExt color, string str);

        void WriteLine(ConsoleColorExt color, string str);

        void WriteLine();
    }

    /// <summary>
    /// Colours by the values of the console colours of the same name.
    /// </summary>
    public enum ConsoleColorExt
    {
        DarkGreen = 2,
        DarkCyan = 3,
        DarkRed = 4,
        DarkMagenta = 5,
        Gray = 7,
        Blue = 9,
        Green = 10,
        Cyan = 11,
        Red = 12,
        Yellow = 14,
        White = 15,
    }

    public enum ConsoleVerbosity
    {
        Medium,
        Highest,
    }

    /// <summary>
    /// The terminal's foreground and background colours at one moment.
    /// </summary>
    public class ConsoleColorState
    {
        public ConsoleColor Foreground { get; }

        public ConsoleColor Background { get; }

        public ConsoleColorState(ConsoleColor foreground, ConsoleColor background)
        {
            this.Foreground = foreground;
            this.Background = background;
        }
    }

    public static class RugConsole
    {
        public static IConsole Sys { get; set; }

        public static IConsole App { get; set; }

        public static ConsoleVerbosity Verbosity { get; set; }

        public static ConsoleColorTheme Theme { get; set; }

        /// <summary>
        /// Reading takes the terminal's colours; setting puts them back.
        /// </summary>
        public static ConsoleColorState ColorState
        {
            get { return new ConsoleColorState(System.Console.ForegroundColor, System.Console.BackgroundColor); }
            set
            {
                System.Console.ForegroundColor = value.Foreground;
                System.Console.BackgroundColor = value.Background;
            }
        }

        public static void Write(ConsoleColorExt color, string str)
        {
            App.Write(color, str);
        }

        public static void WriteLine(ConsoleColorExt color, string str)
        {
            App.WriteLine(color, str);
        }

        /// <summary>
        /// Writes the exception's message under its id; the stack trace follows at the highest
        /// verbosity.
        /// </summary>
        public static void WriteException(int id, Exception ex)
        {
            App.WriteLine(ConsoleColorExt.Red, "Error " + id + ": " + ex.Message);

            if (Verbosity == ConsoleVerbosity.Highest && string.IsNullOrEmpty(ex.StackTrace) == false)
            {
                App.WriteLine(ConsoleColorExt.DarkRed, ex.StackTrace);
            }
        }
    }
}
