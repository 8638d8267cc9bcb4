using System;
using System.Runtime.InteropServices;

namespace SelvaLin.Client.AddIn.Common.Host
{
    /// <summary>
    /// Script object "eventForwarder": lets the page drag its borderless window, as a title bar
    /// would. Moving the window goes through user32, so off Windows the call does nothing.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class EventForwarder
    {
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;
        private readonly IntPtr hwnd;

        public EventForwarder(IntPtr hwnd)
        {
            this.hwnd = hwnd;
        }

        /// <summary>
        /// Called by the page on mouse down in its drag area: Windows then moves the window with
        /// the mouse until the button is released.
        /// </summary>
        public void MouseDownDrag()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            ReleaseCapture();
            SendMessage(this.hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
