using System;
using System.Runtime.InteropServices;
namespace secRMMSafeCopy
{
    /// <summary>
    /// User32 empty class - user32 library is for working with the user interface.
    /// Wraps external WIN32 functions of user32.dll.
    /// </summary>
    public class User32
    {
        /// <summary>
        /// The DestroyIcon function destroys an icon and frees any memory the icon occupied.
        /// Icons do not have separate counters, so calling DestroyIcon can result in Windows
        /// destroying an icon even though other applications may still be using it.
        /// </summary>
        /// <param name="hIcon">Handle to the icon to destroy. The icon must not be in use.</param>
        /// <returns>
        /// If the function succeeds, the return value is nonzero.
        /// If the function fails, the return value is zero. To get extended error information,
        /// call GetLastError.
        /// This function fails if the icon specified by the hIcon parameter is still in use.
        /// </returns>
        [DllImport("User32.dll")]
        public static extern int DestroyIcon(IntPtr hIcon);
    }

}
