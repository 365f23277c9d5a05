/*
 * Exposes the Win32 SetFocus function from user32.dll to ClashManager code through a nested static
 * class; the call returns the handle of the window that previously had focus.
 */
using System;
using System.Runtime.InteropServices;
using UserControl = System.Windows.Controls.UserControl;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager : UserControl
    {
        internal static class NativeMethods
        {
            [DllImport("user32.dll")]
            public static extern IntPtr SetFocus(IntPtr hWnd);
        }
    }
}
