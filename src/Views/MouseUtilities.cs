/*
 * The pointer's position on the screen, read through Win32 GetCursorPos; the profile cards place
 * their windows by it.
 */
using System.Runtime.InteropServices;

namespace BrireNex.Views
{
    public static class MouseUtilities
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetCursorPos(ref Win32Point pt);

        /// <summary>
        /// The pointer's screen position in pixels.
        /// </summary>
        public static System.Windows.Point CorrectGetAbsolutePosition()
        {
            Win32Point pt = new Win32Point();
            GetCursorPos(ref pt);
            return new System.Windows.Point(pt.X, pt.Y);
        }
    }
}
