/*
 * Uninstalls an app package, named by its full name, through a secRMMDevicePortal server at a
 * fixed local host and port, and reports the outcome as the process exit code. Main reads the name
 * from the arguments and calls PerformUninstall. PerformUninstall asks the server whether a
 * security PIN is needed; if so, ConnectToDevice reads the PIN from the console before the
 * uninstall request is sent. Each helper returns an empty string on success, or error text for its
 * caller to print.
 */
using System;

namespace uninstallApp
{

    class uninstallApp
    {

        /// <summary>
        /// Returned as the process exit code. 0 is success; -1 means no package name was given;
        /// -2 that the device could not be connected to.
        /// </summary>
        enum ExitCode
        {
            Success = 0,
            ErrorPackageFullNameNotPassedIn = -1,
            ErrorDeviceNotConnected = -2
        }

        static int Main(string[] args)
        {
            ExitCode exitCode = ExitCode.Success;

            if (args.Length > 0)
            {
                string stringPackageFullName = args[0].Trim();
                // The case-insensitive check skips a leading "uninstall" word, so "uninstall Pkg"
                // and "Pkg" both name Pkg, while "uninstall" alone is itself taken as the package
                // name.
                if((String.Compare(stringPackageFullName, "uninstall", true)==0)
                   &&(args.Length > 1))
                {
                    stringPackageFullName = args[1].Trim();
                }

                // An argument of only spaces trims to empty and gets the same -1 result as no
                // argument.
                if (!String.IsNullOrEmpty(stringPackageFullName))
                {
                    string stringReturn = PerformUninstall(stringPackageFullName);
                    // Uninstall replies are printed and cleared inside PerformUninstall, so text
                    // left here is a PIN or connection error, which is why it maps to -2.
                    if (!String.IsNullOrEmpty(stringReturn))
                    {
                        Console.WriteLine(stringReturn);
                        exitCode = ExitCode.ErrorDeviceNotConnected;
                    }
                }
                else
                {
                    Console.WriteLine("Error: You must pass in the appx PackageFullName.");
                    exitCode = ExitCode.ErrorPackageFullNameNotPassedIn;
                }
            }
            else
            {
                Console.WriteLine("Error: You must pass in the appx PackageFullName.");
                exitCode = ExitCode.ErrorPackageFullNameNotPassedIn;
            }

            return ((int)exitCode);
        }

        private static string PerformUninstall(string stringPackageFullName_in)
        {
            string stringHost = "127.0.0.1:10080";
            string stringReturn = String.Empty;

            secRMMDevicePortal.secRMMDevicePortalServer secRMMDevicePortalServer = new secRMMDevicePortal.secRMMDevicePortalServer();
            bool bPinRequired = secRMMDevicePortalServer.IsSecurityPinRequired(stringHost);
            // With redirected output there is no prompt, so bPinRequired stays true, the
            // uninstall is skipped and an error is returned to Main for printing.
            if (bPinRequired && !Console.IsOutputRedirected)
            {
                stringReturn = ConnectToDevice(stringHost, secRMMDevicePortalServer);
                if (string.IsNullOrEmpty(stringReturn))
                {
                    // An empty result from ConnectToDevice counts as connected, which lets the
                    // uninstall go ahead below.
                    bPinRequired = false;
                }
            }

            if (!bPinRequired)
            {
                stringReturn = secRMMDevicePortalServer.UninstallApp(stringPackageFullName_in);
                if (!string.IsNullOrEmpty(stringReturn))
                {
                    // Splitting on '\n' and then trimming each part drops a trailing '\r', so CRLF
                    // replies print without stray carriage returns.
                    string[] stringArray = stringReturn.Split('\n');
                    foreach (string s in stringArray)
                    {
                        Console.WriteLine(s.TrimEnd());
                    }
                    // Cleared so Main neither prints the reply again nor reports an error code,
                    // whatever the reply says.
                    stringReturn = String.Empty;

                }
            }
            else if (String.IsNullOrEmpty(stringReturn))
            {
                stringReturn = "Error: " + stringHost + " requires a security PIN, which is asked for only in a console.";
            }
            return stringReturn;
        }

        private static string ConnectToDevice(string stringHost_in, secRMMDevicePortal.secRMMDevicePortalServer secRMMDevicePortalServer_in)
        {
            string stringReturn = String.Empty;

            Console.WriteLine("Please enter the security PIN for " + stringHost_in);
            // ReadLine gives null at end of input; the fallback makes that an empty PIN, so no
            // connection is attempted.
            string stringPin = Console.ReadLine() ?? String.Empty;
            stringPin = stringPin.Trim();
            if (!String.IsNullOrEmpty(stringPin))
            {
                Console.WriteLine("Remember this computer?(Y/N)");
                // Only "Y" or "y" after trimming means remember; any other answer, including end
                // of input, means no.
                bool bRememberConnection = (String.Compare((Console.ReadLine() ?? String.Empty).Trim(), "Y", true) == 0);
                stringReturn = secRMMDevicePortalServer_in.ConnectToDevice(stringHost_in, stringPin, bRememberConnection);
            }

            return stringReturn;

        }
    }
}
