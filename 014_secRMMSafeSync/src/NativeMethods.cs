/*
 * Declares two user32 functions: one enables or disables input to a window, the other brings a
 * window to the front.
 */
using System;
using System.Runtime.InteropServices;

namespace secRMMSafeSync
{
    internal static class NativeMethods
    {
        [DllImport("user32")]
        internal static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("user32")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
