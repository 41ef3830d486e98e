using System;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// One game tab: its number, the panel that holds the game window, its button in the strip and
/// the java process.
/// </summary>
class Tab
{
    public int No;
    public Panel Host;
    public Button Btn;
    public Process Proc;
    public IntPtr Hwnd;
    // Set once the tab is being closed, so its process exit and late embedding are ignored.
    public volatile bool Closing;
}
