/*
 * Computes a hash of one file named on the command line and prints it as uppercase hex followed by
 * a colon and the algorithm name. Main reads the arguments: the path, an optional algorithm word
 * that defaults to md5, and an optional logging switch. ShouldLog turns that switch into the
 * shared log path m_stringLoggingFile, and it has to run before the first Log call or the early
 * messages are dropped. Failures go only to the log, so a caller sees nothing printed.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;

namespace GetFileHash
{
    class Program
    {
        /// <summary>
        /// Stays null unless the third argument enables logging; while it is null, Log writes
        /// nothing.
        /// </summary>
        static String m_stringLoggingFile = null;

        static void Main(string[] args)
        {

            String stringFileName = null;
            String stringFileHash = null;

            ShouldLog(args);
            Log("secRMM GetFileHash entered...");

            if (args.Length != 0)
            {
                stringFileName = args[0];
                Log("secRMM GetFileHash file name: <" + stringFileName + ">");

                if (args.Length > 1)
                {
                    stringFileHash = args[1];
                    Log("secRMM GetFileHash algorithm: <" + stringFileHash + ">");
                }
            }

            // A missing second argument falls back to MD5.
            if (null == stringFileHash) stringFileHash = "md5";


            if (stringFileName != null) {
                // Convert to network path
                stringFileName = stringFileName.Replace(@"\Device\Mup\", @"\\");
                Log("secRMM GetFileHash file name(2): <" + stringFileName + ">");

                // Check file exist
                if (System.IO.File.Exists(stringFileName))
                {
                    byte[] hashValue = null;
                    String stringAlgorithm = null;

                    try
                    {
                        // First argument is a full path:
                        FileStream fileStream = new FileStream(stringFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 16 * 1024 * 1024);
                        Log("secRMM GetFileHash created FileStream...");

                        // Matching is by substring with the case ignored, so "MD5" or "hmacmd5"
                        // both pick MD5, and the md5 test runs before the SHA ones.
                        if (stringFileHash.IndexOf("md5", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            // Use MD5
                            System.Security.Cryptography.MD5CryptoServiceProvider hasher = new MD5CryptoServiceProvider();
                            hashValue = hasher.ComputeHash(fileStream);
                            stringAlgorithm = "MD5";
                            Log("secRMM GetFileHash created algorithm: " + stringAlgorithm);
                        }
                        else if (stringFileHash.IndexOf("sha256", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            // Use SHA256
                            System.Security.Cryptography.SHA256Managed hasher = new SHA256Managed();
                            hashValue = hasher.ComputeHash(fileStream);
                            stringAlgorithm = "SHA256";
                            Log("secRMM GetFileHash created algorithm: " + stringAlgorithm);
                        }
                        else if (stringFileHash.IndexOf("sha384", StringComparison.CurrentCultureIgnoreCase) != -1)
                        {
                            // Use SHA384
                            System.Security.Cryptography.SHA384Managed hasher = new SHA384Managed();
                            hashValue = hasher.ComputeHash(fileStream);
                            stringAlgorithm = "SHA384";
                            Log("secRMM GetFileHash created algorithm: " + stringAlgorithm);
                        }
                        
                        // A word matching none of the three algorithms leaves hashValue null, so
                        // nothing is printed.
                        if (hashValue != null)
                        {
                            // BitConverter gives "AB-01-FF" for bytes 0xAB 0x01 0xFF; removing the
                            // dashes yields "AB01FF:MD5".
                            String stringResult = String.Format("{0}{1}{2}", BitConverter.ToString(hashValue).Replace("-", String.Empty), ":", stringAlgorithm);

                            Log("secRMM GetFileHash writing result: " + stringResult);
                            // Sets the console output encoding to UTF-16 before the result line is
                            // written.
                            Console.OutputEncoding = Encoding.Unicode;
                            Console.WriteLine(stringResult);
                        }
                        else
                        {
                            Log("secRMM GetFileHash algorithm output (byteArray) is null");
                        }
                    }
                    catch (Exception e) 
                    {
                        // Any failure while opening or hashing is only logged, so the process ends
                        // with no output.
                        Log("secRMM GetFileHash Exception: " + e.Message);
                    }
                }
                else
                {
                    Log("secRMM GetFileHash file name: <" + stringFileName + "> does not exist.");
                    return;
                }
            }
            else
            {
                Log("secRMM GetFileHash file name is null.");
            }
        }

        private static void Log(String stringData_in)
        {
            // The else below belongs to the inner File.Exists test, so both the create and append
            // branches run only when a log path is set.
            if (m_stringLoggingFile != null)
            if (!File.Exists(m_stringLoggingFile))
            {
                // Create a new file     
                using (StreamWriter sw = File.CreateText(m_stringLoggingFile))
                {
                    // "G" is the general date and time pattern of the current culture.
                    sw.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                }
            }
            else
            {
                // This text is always added, making the file longer over time
                // if it is not deleted.
                using (StreamWriter sw = File.AppendText(m_stringLoggingFile))
                {
                    sw.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                }
            }

        }

        private static Boolean ShouldLog(String[] args)
        {
            Boolean should = false;

            // Logging needs a third argument that is anything other than "0".
            if ((args.Length > 2) && (args[2] != "0"))
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                // The log sits beside the executable; CodeBase is a file URI, so escapes such as
                // %20 are decoded before the directory is taken.
                m_stringLoggingFile = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)) + @"\GetFileHash.log";
                should = true;
            }
            return should;
        }

    }
}
