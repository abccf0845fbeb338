using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using System.IO;

namespace CryptographyDll
{
    /// <summary>
    /// Loads the native cryptography library on the first Encrypt or Decrypt call, finds its three
    /// exports by name, and frees the library again on dispose.
    /// </summary>
    public class CryptographyDllWrapper : IDisposable
    {
        /// <summary>
        /// This file name is appended to the directory from GetDllFullPath. The three export names
        /// below must match the native exports exactly, because GetProcAddress looks them up by
        /// name.
        /// </summary>
        static string m_DllName = "secRMM10.dll";
        static string m_stringEncryptionFunctionName = "CryptographyDllEncrypt";
        static string m_stringDecryptionFunctionName = "CryptographyDllDecrypt";
        static string m_stringReleaseUnManagedMemoryFunctionName = "CryptographyDllReleaseUnManagedMemory";
        private IntPtr m_IntPtrDllHandle = IntPtr.Zero;
        private bool m_boolDllIsLoaded = false;
        private IntPtr m_IntPtrAddressOfCryptographyDllEncrypt = IntPtr.Zero;
        private IntPtr m_IntPtrAddressOfCryptographyDllDecrypt = IntPtr.Zero;
        private IntPtr m_IntPtrAddressOfCryptographyDllReleaseUnManagedMemory = IntPtr.Zero;
        private CryptographyDllEncrypt m_pCryptographyDllEncrypt = null;
        private CryptographyDllDecrypt m_pCryptographyDllDecrypt = null;
        private CryptographyDllReleaseUnManagedMemory m_pCryptographyDllReleaseUnManagedMemory = null;
        /// <summary>
        /// When this is true, the registry lookup is skipped and the library is taken from this
        /// assembly's directory.
        /// </summary>
        private bool m_boolIsSCCMConsoleExtension = false;



        public void SetIsSCCMConsoleExtension(bool boolIsSCCMConsoleExtension_in)
        {
            m_boolIsSCCMConsoleExtension = boolIsSCCMConsoleExtension_in;
        }


        // Create a delegate for encryption function.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CryptographyDllEncrypt(IntPtr pWCHARData_in, int intDataLen_in);


        // Create a delegate for decryption function.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CryptographyDllDecrypt(IntPtr pWCHARData_in, int intDataLen_in);


        // Create a delegate for ReleaseAllocatedMemory function.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CryptographyDllReleaseUnManagedMemory(IntPtr pWCHARData_in);


        /// <summary>
        /// Returns null if the library cannot be loaded or any step throws, because exceptions are
        /// swallowed. The length passed is the count of UTF-16 characters, not bytes: "abc" passes
        /// 3 while the buffer holds 6 bytes plus a terminator. The result is read as ANSI, while
        /// Decrypt reads its result as Unicode, so each read must match what the native side
        /// returns.
        /// </summary>
        public string Encrypt(string stringToEncrypt_in)
        {
            string l_stringOutput = null;

            if (!m_boolDllIsLoaded)
            {
                DynamicallyLoadDll();
            }

            if (m_boolDllIsLoaded)
            {
                try
                {
                    // Allocate Unmanaged memory for the string to be encrypted.
                    IntPtr l_UnmanagedMemoryForInputString = Marshal.StringToHGlobalUni(stringToEncrypt_in);

                    // Call the function in the dll to do encryption.
                    IntPtr ipUnManaged = m_pCryptographyDllEncrypt(l_UnmanagedMemoryForInputString, stringToEncrypt_in.Length);

                    // Set the managed string to the encrypted string.
                    l_stringOutput = Marshal.PtrToStringAnsi(ipUnManaged);
                    var message_byte = System.Text.Encoding.UTF8.GetBytes(l_stringOutput);

                    // Free the memory returned by the dll ( this is unmanaged memory ).
                    Marshal.FreeHGlobal(l_UnmanagedMemoryForInputString);
                    // The returned buffer was allocated by the native library, so it goes back
                    // through that library's own release export and not through FreeHGlobal.
                    m_pCryptographyDllReleaseUnManagedMemory(ipUnManaged);
                }
                catch (Exception)
                {
                }
            }
            return l_stringOutput;
        }

        /// <summary>
        /// Same contract as Encrypt, and the result is read as a Unicode string. A null input
        /// throws at Length inside the try and yields null.
        /// </summary>
        public string Decrypt(string stringToDecrypt_in)
        {
            string l_stringOutput = null;

            if (!m_boolDllIsLoaded)
            {
                DynamicallyLoadDll();
            }

            if (m_boolDllIsLoaded)
            {
                // Any failure in the native call or the marshalling leaves the output null.
                try
                {
                    // Allocate Unmanaged memory for the string to be decrypted.
                    IntPtr l_UnmanagedMemoryForInputString = Marshal.StringToHGlobalUni(stringToDecrypt_in);

                    // Call the function in the dll to do decryption.
                    IntPtr ipUnManaged = m_pCryptographyDllDecrypt(l_UnmanagedMemoryForInputString, stringToDecrypt_in.Length);

                    // Set the managed string to the decrypted string.
                    l_stringOutput = Marshal.PtrToStringUni(ipUnManaged);

                    // Free the memory returned by the dll ( this is unmanaged memory ).
                    Marshal.FreeHGlobal(l_UnmanagedMemoryForInputString);
                    m_pCryptographyDllReleaseUnManagedMemory(ipUnManaged);
                }
                catch (Exception ex)
                {
                    string stringException = ex.Message;
                }
            }
            return l_stringOutput;
        }


        /// <summary>
        /// Returns the directory that holds the native library, with or without a trailing
        /// backslash. It reads ApplicationBase from the snap-in registry key unless running as a
        /// console extension, and otherwise uses the executing assembly's directory.
        /// </summary>
        private string GetDllFullPath()
        {

            string l_stringDllFullPath = null;
            try
            {
                if (!m_boolIsSCCMConsoleExtension)
                {
                    try
                    {
                        string l_stringRegistrySubKeyPath = "SOFTWARE\\Microsoft\\MMC\\SnapIns\\FX:{4bbd4ebc-d808-4efc-b0a6-83c62e4ac931}";
                        string l_stringRegistryValueName = "ApplicationBase";

                        // An empty machine name opens the local hive.
                        RegistryKey l_RegistryKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "");
                        l_RegistryKey = l_RegistryKey.OpenSubKey(l_stringRegistrySubKeyPath);
                        // If the key is missing, OpenSubKey returns null and this line throws. The
                        // inner catch then leaves the path null, so the fallback below runs.
                        l_stringDllFullPath = (string)l_RegistryKey.GetValue(l_stringRegistryValueName);
                    }
                    catch (Exception ex)
                    {
                        string stringException = ex.Message;
                    }
                }


                // Reached both when the value is missing and when this is a console extension.
                if (l_stringDllFullPath == null) // If the rgkey does not exist...
                {
                    l_stringDllFullPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                }
            }
            catch (Exception ex)
            {
                // An outer failure shows a message box, which needs an interactive session, and
                // returns null.
                System.Windows.Forms.MessageBox.Show("ManagedCryptographyDllWrapper, GetDllFullPath\n" + ex.Message);
            }

            return l_stringDllFullPath;
        }


        /// <summary>
        /// Loading is attempted until it succeeds, guarded by the handle still being zero.
        /// </summary>
        private bool DynamicallyLoadDll()
        {
            if (m_IntPtrDllHandle == IntPtr.Zero)
            {
                try
                {
                    string l_stringDllFile = GetDllFullPath();

                    // The registry value may lack a trailing separator. For example, "C:\Prog"
                    // becomes "C:\Prog\secRMM10.dll".
                    if (!l_stringDllFile.EndsWith("\\"))
                    {
                        l_stringDllFile += "\\";
                    }

                    l_stringDllFile += m_DllName;

                    // A full path is passed so LoadLibrary loads this exact file instead of
                    // searching for the name.
                    m_IntPtrDllHandle = DynamicDllLoad.LoadLibrary(l_stringDllFile);
                    if (m_IntPtrDllHandle != IntPtr.Zero)
                    {
                        m_IntPtrAddressOfCryptographyDllEncrypt = DynamicDllLoad.GetProcAddress(m_IntPtrDllHandle, m_stringEncryptionFunctionName);
                        // The delegate type must match the Cdecl signature declared above, or the
                        // call will corrupt the stack.
                        m_pCryptographyDllEncrypt = (CryptographyDllEncrypt)Marshal.GetDelegateForFunctionPointer(m_IntPtrAddressOfCryptographyDllEncrypt, typeof(CryptographyDllEncrypt));


                        m_IntPtrAddressOfCryptographyDllDecrypt = DynamicDllLoad.GetProcAddress(m_IntPtrDllHandle, m_stringDecryptionFunctionName);
                        m_pCryptographyDllDecrypt = (CryptographyDllDecrypt)Marshal.GetDelegateForFunctionPointer(m_IntPtrAddressOfCryptographyDllDecrypt, typeof(CryptographyDllDecrypt));


                        m_IntPtrAddressOfCryptographyDllReleaseUnManagedMemory = DynamicDllLoad.GetProcAddress(m_IntPtrDllHandle, m_stringReleaseUnManagedMemoryFunctionName);
                        m_pCryptographyDllReleaseUnManagedMemory = (CryptographyDllReleaseUnManagedMemory)Marshal.GetDelegateForFunctionPointer(m_IntPtrAddressOfCryptographyDllReleaseUnManagedMemory, typeof(CryptographyDllReleaseUnManagedMemory));


                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("DynamicallyLoadDll: Could not load dll " + l_stringDllFile);
                    }
                    m_boolDllIsLoaded = m_IntPtrDllHandle != IntPtr.Zero;
                }
                catch (Exception)
                {
                }
            }
            return m_boolDllIsLoaded;
        }


        // Implement IDisposable. 
        // Do not make this method virtual. 
        // A derived class should not be able to override this method. 
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method. 
            // Therefore, you should call GC.SupressFinalize to 
            // take this object off the finalization queue 
            // and prevent finalization code for this object 
            // from executing a second time. 
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code. 
        // This destructor will run only if the Dispose method 
        // does not get called. 
        ~CryptographyDllWrapper()
        {
            Dispose(false);
        }

        // Dispose(bool disposing) executes in two distinct scenarios. 
        // If disposing equals true, the method has been called directly 
        // or indirectly by a user's code. 
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer. 
        // In both cases the loaded dll is released.
        protected virtual void Dispose(bool disposing)
        {
            // This runs from both Dispose and the finalizer. It touches only the native handle and
            // no managed objects, as a finalizer requires.
            if (m_IntPtrDllHandle != IntPtr.Zero)
            {
                DynamicDllLoad.FreeLibrary(m_IntPtrDllHandle);
            }
        }

    }// end public class CryptographyDllWrapper

    // UnManagedMethods class
    public static class DynamicDllLoad
    {
        /// <summary>
        /// These are kernel32 exports. LoadLibrary and GetProcAddress return IntPtr.Zero when they
        /// fail.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

    }

}// end namespace
