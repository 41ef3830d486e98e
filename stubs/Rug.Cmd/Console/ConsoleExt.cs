// Stand-in for the console library's system console: writes to the real terminal in the colours
// of the current theme.
using System;
using Rug.Cmd.Colors;

namespace Rug.Cmd.Console
{
    public static class ConsoleExt
    {
        public static readonly IConsole SystemConsole = new SystemConsoleWriter();

        private class SystemConsoleWriter : IConsole
        {
            public void Write(ConsoleColorExt color, string str)
            {
                SetColor(color);
                System.Console.Write(str);
            }

            public void WriteLine(ConsoleColorExt color, string str)
            {
                SetColor(color);
                System.Console.WriteLine(str);
            }

            public void WriteLine()
            {
                System.Console.WriteLine();
            }

            private static void SetColor(ConsoleColorExt color)
            {
                ConsoleColorTheme theme = RugConsole.Theme;

                System.Console.ForegroundColor = theme != null ? theme[color] : (ConsoleColor)color;
            }
        }
    }
}
