/*
 * Declares the native side of the wrapper. It holds the library file name and the export names to
 * look up, and the Cdecl delegate shapes those exports are bound to. It also imports the kernel32
 * functions that load a library, find an export and free it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CryptographyDll
{
    /// <summary>
    /// 
    /// CryptographyDllWrapper
    /// 
    /// This class provides the public interface to cryptography operations implemented
    /// in a dynamically loaded native dll.
    /// 
    /// </summary>
    public partial class CryptographyDllWrapper : IDisposable
    {
        /// <summary>
        /// Appended to the folder from GetDllFullPath to form the path given to LoadLibrary.
        /// </summary>
        static String m_DllName = "secRMM10.dll";
        static String m_stringEncryptionFunctionName = "CryptographyDllEncrypt";
        static String m_stringDecryptionFunctionName = "CryptographyDllDecrypt";
        static String m_stringReleaseUnManagedMemoryFunctionName = "CryptographyDllReleaseUnManagedMemory";
        /// <summary>
        /// The encrypt and decrypt exports share one shape: a pointer to UTF-16 text plus its
        /// length in characters. They return a buffer that must go back through the release export.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CryptographyDllEncrypt(IntPtr pWCHARData_in, Int32 intDataLen_in);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CryptographyDllDecrypt(IntPtr pWCHARData_in, Int32 intDataLen_in);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CryptographyDllReleaseUnManagedMemory(IntPtr pWCHARData_in);
    }

    public static class DynamicDllLoad
    {
        /// <summary>
        /// With the default ANSI character set, the library path is marshalled as ANSI, and
        /// GetProcAddress receives an ANSI export name.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

    }
}
