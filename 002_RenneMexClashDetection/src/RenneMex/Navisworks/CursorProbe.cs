using System;
using System.Runtime.InteropServices;
using RenneMex.Clash_Detection.Support_Classes;

namespace RenneMex.Navisworks
{
    /// <summary>Where the mouse is over the 3D view, in client pixels from its top-left corner.</summary>
    internal static class CursorProbe
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
        [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr window, ref POINT point);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out RECT rect);

        /// <summary>The cursor over the active 3D view; null when it is outside the view or there is none.</summary>
        public static PinHoverCursor Sample()
        {
            try
            {
                IntPtr window = Autodesk.Navisworks.Api.Application.ActiveDocument?.ActiveView?.Handle ?? IntPtr.Zero;
                if (window == IntPtr.Zero || !GetCursorPos(out POINT point) || !ScreenToClient(window, ref point) ||
                    !GetClientRect(window, out RECT client)) return null;
                int width = client.Right - client.Left, height = client.Bottom - client.Top;
                if (point.X < 0 || point.Y < 0 || point.X >= width || point.Y >= height) return null;
                return new PinHoverCursor { ClientX = point.X, ClientY = point.Y, ClientW = width, ClientH = height };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
