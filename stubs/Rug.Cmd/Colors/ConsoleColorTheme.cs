// Stand-in for the console library's colour themes: a theme gives the terminal colour that each
// colour is shown in.
using System;

namespace Rug.Cmd.Colors
{
    public enum ConsoleColorDefaultThemes
    {
        Cool,
    }

    public class ConsoleColorTheme
    {
        private readonly ConsoleColor[] colors = new ConsoleColor[16];

        public ConsoleColor this[ConsoleColorExt color]
        {
            get { return colors[(int)color]; }
        }

        public static ConsoleColorTheme Load(ConsoleColorDefaultThemes theme)
        {
            ConsoleColorTheme result = new ConsoleColorTheme();

            // The cool theme shows every colour as the terminal colour of the same name.
            for (int i = 0; i < result.colors.Length; i++)
            {
                result.colors[i] = (ConsoleColor)i;
            }

            return result;
        }
    }
}
