/*
 * Stands in for a console screen buffer where there is none. Colors, sizes, cursor, window
 * position and title keep whatever value is assigned. KeyAvailable is false and both maximum sizes
 * are a zero Size. The buffer and input methods do nothing. ReadKey returns a default KeyInfo, and
 * GetBufferContents returns null.
 */
using System;
using System.Management.Automation.Host;

namespace UniversalAutomation.Host
{
    class AutomationHostRawUserInterface : PSHostRawUserInterface
    {
        public AutomationHostRawUserInterface()
        {
        }

        public override ConsoleColor BackgroundColor { get; set; }

        public override Size BufferSize { get; set; }

        public override Coordinates CursorPosition { get; set; }

        public override int CursorSize { get; set; }

        public override ConsoleColor ForegroundColor { get; set; }

        public override bool KeyAvailable => false;

        public override Size MaxPhysicalWindowSize => default(Size);

        public override Size MaxWindowSize => default(Size);

        public override Coordinates WindowPosition { get; set; }

        public override Size WindowSize { get; set; }

        public override string WindowTitle { get; set; }

        public override void FlushInputBuffer()
        {
        }

        /// <summary>
        /// Returns null rather than an empty array, so a caller that reads the buffer must handle
        /// null.
        /// </summary>
        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            return null;
        }

        /// <summary>
        /// Returns at once instead of waiting for input.
        /// </summary>
        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            return default(KeyInfo);
        }

        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
        }

        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
        }

        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
        }
    }
}
