using System;
using System.Windows.Forms;

namespace SelvaLin.Client.AddIn.Common.AddIn
{
    /// <summary>
    /// An <see cref="IWin32Window"/> wrapper for window handles.
    /// </summary>
    public class Win32Window : IWin32Window
    {
        /// <summary>
        /// Gets the <see cref="T:System.IntPtr"/> to the window handle represented by this wrapper.
        /// </summary>
        /// <value>The window handle to wrap.</value>
        /// <returns>An <see cref="T:System.IntPtr"/> that represents the window handle represented by this wrapper.</returns>
        public IntPtr Handle
        {
            get
            {
                return windowHandle;
            }
        }

        // Define the WindowHandle variable.
        private IntPtr windowHandle;

        /// <summary>
        /// Initializes a new instance of the <see cref="Win32Window"/> class to wrap the specified window handle.
        /// </summary>
        /// <param name="windowHandle">The window handle to wrap.</param>
        public Win32Window(Int32 windowHandle)
        {
            // Widens a 32-bit handle as stored by Office window properties.
            this.windowHandle = new IntPtr(windowHandle);
        }
    }
}
