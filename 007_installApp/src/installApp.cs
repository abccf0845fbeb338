namespace installApp
{
    using System;

    internal class installApp
    {
        /// <summary>
        /// This enum class operates similarly to Windows error codes in that each value is mapped to user-defined meanings.
        /// For a list of common error codes, see http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx.
        /// </summary>
        enum ExitCode
        {
            /// <summary>
            /// Negative values are the tool's own argument errors; Main returns them directly as
            /// the process exit code.
            /// </summary>
            Success = 0,
            ErrorAppxNotFound = -1,
            ErrorAppxNotPassedIn = -2
        }

        private static int Main(string[] args)
        {
            ExitCode exitCode = ExitCode.Success;

            //
            // Check on the first argument which would be the appx file name
            //
            if (args.Length > 0)
            {
                if (System.IO.File.Exists(args[0]))
                {
                    // Install errors are printed but the exit code stays Success; only a missing
                    // or absent file argument gives a nonzero code.
                    string errorMessage = PerformInstall(args[0]);

                    //
                    //  This only happens when we did an install, write out the error message, if any
                    //
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Console.WriteLine(errorMessage);
                    }
                }
                else
                {
                    Console.WriteLine(string.Format("Error: Appx file {0} does not exist.", args[0]));
                    exitCode = ExitCode.ErrorAppxNotFound;
                }
            }
            else
            {
                Console.WriteLine("Error: You must pass in the appx filename.");
                exitCode = ExitCode.ErrorAppxNotPassedIn;
            }

            return (int)exitCode;
        }

        /// <summary>
        /// Performs the installation and returns the error message, if any.
        /// </summary>
        /// <param name="stringAppxFileName_in"></param>
        /// <returns></returns>
        private static string PerformInstall(string stringAppxFileName_in)
        {
            // defaults to local host
            string stringHost = "127.0.0.1:10080";
            string errorMessage = string.Empty;
            secRMMDevicePortal.secRMMDevicePortalServer mydev = new secRMMDevicePortal.secRMMDevicePortalServer();

            // Only an interactive console is prompted; with output redirected the PIN step is
            // skipped, the install is not attempted, and an error is returned (the tool still
            // exits with Success, as for install errors).
            bool needSecutiryPIN = mydev.IsSecurityPinRequired(stringHost);
            if (needSecutiryPIN && !Console.IsOutputRedirected)
            {               
                errorMessage = ConnectToDevice(stringHost, mydev);
                if (string.IsNullOrEmpty(errorMessage))
                {
                    // A PIN for Device Portal authentications was entered; no security PIN needed
                    needSecutiryPIN = false;
                }
            }

            if (!needSecutiryPIN)
            {
                // Reached only when no PIN is needed or the connect call returned no error;
                // the install result, like a connect error, is returned and Main prints it.
                errorMessage = mydev.InstallApp(stringAppxFileName_in);
            }
            else if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = "Error: " + stringHost + " requires a security PIN, which is asked for only in a console.";
            }

            return errorMessage;
        }

        /// <summary>
        /// Prompts for Device Portal security PIN and calls into Device Portal authentication routine.
        /// </summary>
        /// <param name="stringHost_in"></param>
        /// <param name="secRMMDevicePortalServer_in"></param>
        /// <returns></returns>
        private static string ConnectToDevice(string stringHost_in, secRMMDevicePortal.secRMMDevicePortalServer secRMMDevicePortalServer_in)
        {
            string errorMessage = string.Empty;

            Console.WriteLine("Please enter the security PIN for " + stringHost_in);
            var stringSecurityPIN_in = Console.ReadLine();
            stringSecurityPIN_in = (stringSecurityPIN_in ?? string.Empty).Trim();
            // An empty or whitespace-only PIN skips the connect call and returns an empty message,
            // which the caller treats as a successful connection and goes on to install.
            if (!string.IsNullOrEmpty(stringSecurityPIN_in))
            {
                Console.WriteLine("Remember this computer?(Y/N)");
                // Case-insensitive compare after trimming, so "y" or " Y " caches the PIN; any
                // other answer, an empty line or end of input means no caching.
                bool bCacheSecurityPIN = string.Compare((Console.ReadLine() ?? string.Empty).Trim(), "Y", true)
                    == 0;

                errorMessage = secRMMDevicePortalServer_in.ConnectToDevice(stringHost_in, stringSecurityPIN_in, bCacheSecurityPIN);
            }

            return errorMessage;

        }

    }
}
