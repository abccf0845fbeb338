/*
 * Loads a native cryptography library at run time and exposes its encrypt and decrypt exports as
 * string-to-string methods. Encrypt and Decrypt load the library on first use through
 * DynamicallyLoadDll. That method builds the path from GetDllFullPath and binds three exports to
 * delegates, which stay as shared instance state until Dispose frees the library. Each call copies
 * the input into unmanaged UTF-16 memory and passes it with its character count. It then reads the
 * returned buffer into a managed string and hands the buffer back to the library's release export.
 * A failed load, or an exception before the result is read, leaves the return value null.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;


namespace CryptographyDll
{
    public partial class CryptographyDllWrapper : IDisposable
    {
        /// <summary>
        /// Set only by DynamicallyLoadDll: true once a nonzero library handle was obtained and the
        /// exports were bound. Encrypt and Decrypt check it to decide whether to try loading.
        /// </summary>
        private bool m_boolDllIsLoaded;
        /// <summary>
        /// These delegates are bound to the library's exports and assigned only after LoadLibrary
        /// returns a handle, so they are null while m_boolDllIsLoaded is false.
        /// </summary>
        private CryptographyDllEncrypt m_pCryptographyDllEncrypt;
        private CryptographyDllDecrypt m_pCryptographyDllDecrypt;
        private CryptographyDllReleaseUnManagedMemory m_pCryptographyDllReleaseUnManagedMemory;
        /// <summary>
        /// When true, GetDllFullPath skips the registry and uses this assembly's folder. Set it
        /// before the library is first loaded, because the path is not resolved again once a handle
        /// exists.
        /// </summary>
        private bool m_boolIsSCCMConsoleExtension = false;


        public void SetIsSCCMConsoleExtension(bool boolIsSCCMConsoleExtension_in)
        {
            m_boolIsSCCMConsoleExtension = boolIsSCCMConsoleExtension_in;
        }

        public String Encrypt(String stringToEncrypt_in)
        {
            String stringEncryptedString = null;
            if (!m_boolDllIsLoaded)
            {
                // The return value is ignored; the flag is checked again below instead.
                DynamicallyLoadDll();
            }
            if (m_boolDllIsLoaded)
            {
                try
                {
                    IntPtr intPtrToEncrypt;
                    // Copies the string into unmanaged memory as null-terminated UTF-16. The
                    // length passed next is a character count (5 for "hello"), not a byte count.
                    intPtrToEncrypt = Marshal.StringToHGlobalUni(stringToEncrypt_in);

                    IntPtr intPtrEncrypted;
                    intPtrEncrypted = m_pCryptographyDllEncrypt(intPtrToEncrypt, stringToEncrypt_in.Length);

                    // The encrypted buffer is read as a null-terminated single-byte string, while
                    // Decrypt reads its result as UTF-16.
                    stringEncryptedString = Marshal.PtrToStringAnsi(intPtrEncrypted);
                    byte[] stringByteArray = Encoding.UTF8.GetBytes(stringEncryptedString);


                    // The input buffer goes back to the Marshal allocator that made it. The output
                    // buffer belongs to the native library and is released through its own export.
                    Marshal.FreeHGlobal(intPtrToEncrypt);
                    m_pCryptographyDllReleaseUnManagedMemory(intPtrEncrypted);

                }
                catch( Exception )
                {
                }
            }
            // Null when the library could not be loaded or the call threw before the result was
            // read.
            return stringEncryptedString;
        }

        public String Decrypt(String stringToDecrypt_in)
        {
            String stringDecryptedString = null;
            if (!m_boolDllIsLoaded)
            {
                DynamicallyLoadDll();
            }
            if (m_boolDllIsLoaded)
            {
                try
                {
                    IntPtr intPtrToDecrypt;
                    intPtrToDecrypt = Marshal.StringToHGlobalUni(stringToDecrypt_in);

                    IntPtr intPtrDecrypted;
                    intPtrDecrypted = m_pCryptographyDllDecrypt(intPtrToDecrypt, stringToDecrypt_in.Length);

                    // The decrypted result is read as UTF-16 characters up to the first null.
                    stringDecryptedString = Marshal.PtrToStringUni(intPtrDecrypted);
                    Marshal.FreeHGlobal(intPtrToDecrypt);
                    m_pCryptographyDllReleaseUnManagedMemory(intPtrDecrypted);

                }
                catch( Exception exception1 )
                {
                    String stringMessage = exception1.Message;

                }
            }
            return stringDecryptedString;
        }

        /// <summary>
        /// Returns the folder that should hold the library. It normally comes from the
        /// ApplicationBase value of a snap-in key under HKLM, and otherwise from this assembly's
        /// folder. It is null only if even the fallback throws, after a message box is shown.
        /// </summary>
        private String GetDllFullPath()
        {
            String stringDllFullPath = null;

            try
            {
                //-------------------
                //
                // determine the path to the secRMM10.dll
                //
                //-------------------

                if( !m_boolIsSCCMConsoleExtension )
                {
                    //
                    // see if we can get the secRMM10.dll path...
                    //
                    try
                    {
                        String stringSecRMMKey = "SOFTWARE\\Microsoft\\MMC\\SnapIns\\FX:{4bbd4ebc-d808-4efc-b0a6-83c62e4ac931}";
                        String stringSecRMM10DLLKeyValue = "ApplicationBase";

                        // An empty machine name opens the local hive. If the subkey is missing,
                        // OpenSubKey yields null and GetValue throws; the inner catch turns that
                        // into the fallback below, as it does a non-string value.
                        RegistryKey registrykeySecRMM = RegistryKey.OpenRemoteBaseKey( RegistryHive.LocalMachine, "" ).OpenSubKey( stringSecRMMKey );
                        stringDllFullPath = ( String )registrykeySecRMM.GetValue( stringSecRMM10DLLKeyValue );
                    }
                    catch( Exception  )
                    {
                        
                    }
                }

                // Reached when the console-extension flag is set, and also when the registry
                // lookup failed or found no value.
                if( stringDllFullPath == null )
                {
                    stringDllFullPath = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
                }


            }
            catch (Exception exception1)
            {
                MessageBox.Show( "ManagedCryptographyDllWrapper, GetDllFullPath\n" + exception1.Message );
            }
            return stringDllFullPath;
        }

        /// <summary>
        /// Loading is attempted until it succeeds; the handle check keeps repeated calls
        /// from loading it again.
        /// </summary>
        private bool DynamicallyLoadDll()
        {
            if (m_IntPtrDllHandle == IntPtr.Zero)
            {
                try
                {
                    String stringDllFullPath = GetDllFullPath();
                    // A null path from GetDllFullPath throws here and is swallowed, leaving the
                    // handle zero so the next Encrypt or Decrypt tries again. A folder D becomes
                    // D\ followed by m_DllName.
                    if (!stringDllFullPath.EndsWith("\\"))
                    {
                        stringDllFullPath += "\\";
                    }
                    stringDllFullPath += m_DllName;

                    // LoadLibrary reports failure by returning IntPtr.Zero rather than throwing.
                    m_IntPtrDllHandle = DynamicDllLoad.LoadLibrary( stringDllFullPath );
                    if( m_IntPtrDllHandle != IntPtr.Zero )
                    {
                        //
                        // create function pointers to the native code in the cryptography dll
                        //
                        m_IntPtrAddressOfCryptographyDllEncrypt = DynamicDllLoad.GetProcAddress( m_IntPtrDllHandle, m_stringEncryptionFunctionName );
                        // Each export is looked up by its static name and wrapped in a delegate
                        // with the matching Cdecl signature.
                        m_pCryptographyDllEncrypt = ( CryptographyDllEncrypt )Marshal.GetDelegateForFunctionPointer( m_IntPtrAddressOfCryptographyDllEncrypt, typeof( CryptographyDllEncrypt ) );

                        m_IntPtrAddressOfCryptographyDllDecrypt = DynamicDllLoad.GetProcAddress( m_IntPtrDllHandle, m_stringDecryptionFunctionName );
                        m_pCryptographyDllDecrypt = ( CryptographyDllDecrypt )Marshal.GetDelegateForFunctionPointer( m_IntPtrAddressOfCryptographyDllDecrypt, typeof( CryptographyDllDecrypt ) );

                        m_IntPtrAddressOfCryptographyDllReleaseUnManagedMemory = DynamicDllLoad.GetProcAddress( m_IntPtrDllHandle, m_stringReleaseUnManagedMemoryFunctionName );
                        m_pCryptographyDllReleaseUnManagedMemory = ( CryptographyDllReleaseUnManagedMemory )Marshal.GetDelegateForFunctionPointer( m_IntPtrAddressOfCryptographyDllReleaseUnManagedMemory, typeof( CryptographyDllReleaseUnManagedMemory ) );
                    }
                    else
                    {
                        MessageBox.Show( "DynamicallyLoadDll: Could not load dll " + stringDllFullPath );
                    }
                    // The flag mirrors the handle so later Encrypt and Decrypt calls skip loading.
                    m_boolDllIsLoaded = m_IntPtrDllHandle != IntPtr.Zero;
                }
                catch (Exception)
                {
                }
            }

            return m_boolDllIsLoaded;
        }

        #region IDisposable Members

        /// <summary cref="Dispose()">
        /// IMPLEMENTATION of IDisponse.Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            // The library is already freed at this point, so the finalizer is told not to run.
            System.GC.SuppressFinalize( this );
        }

        ~CryptographyDllWrapper()
        {
            Dispose( false );
        }

        protected virtual void Dispose( bool disposing )
        {
            // Both the explicit and the finalizer path free the handle; disposing is not consulted
            // because the handle is unmanaged.
            if( m_IntPtrDllHandle != IntPtr.Zero )
            {
                DynamicDllLoad.FreeLibrary( m_IntPtrDllHandle );
            }
        }
        /// <summary>
        /// Zero until LoadLibrary succeeds. This handle, not m_boolDllIsLoaded, decides whether
        /// DynamicallyLoadDll attempts a load.
        /// </summary>
        private IntPtr m_IntPtrDllHandle = IntPtr.Zero;
        /// <summary>
        /// The raw export addresses are kept beside the delegates made from them.
        /// </summary>
        private IntPtr m_IntPtrAddressOfCryptographyDllEncrypt = IntPtr.Zero;
        private IntPtr m_IntPtrAddressOfCryptographyDllDecrypt = IntPtr.Zero;
        private IntPtr m_IntPtrAddressOfCryptographyDllReleaseUnManagedMemory = IntPtr.Zero;
        #endregion


    }

}
