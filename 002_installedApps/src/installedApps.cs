/*
 * Queries a secRMM device portal at a fixed local host for its installed apps and prints them one
 * row per line. Main first asks the server whether a security PIN is needed. If it is, and output
 * goes to a console, ConnectToDevice prompts for the PIN and pairs. An empty pairing result counts
 * as success and leads to the app request; otherwise an error is printed and -1 is returned.
 */
using System;
using secRMMDevicePortal;

namespace installedApps
{
    class installedApps
    {
        private enum ExitCode
        {
            Success = 0,
            Error = -1
        }
        static int Main(string[] args)
        {
            ExitCode exitCode = ExitCode.Success;
            string stringDefaultHost = "127.0.0.1:10080";
            secRMMDevicePortalServer secRMMDevicePortalServer = new secRMMDevicePortalServer();
            string stringResultInfo = string.Empty;
            // From here fConnected means a PIN is required; it is cleared only after a pairing
            // that returned no message.
            bool fConnected = secRMMDevicePortalServer.IsSecurityPinRequired(stringDefaultHost);
            if(fConnected && !System.Console.IsOutputRedirected)
            {
                stringResultInfo = ConnectToDevice(stringDefaultHost, secRMMDevicePortalServer);
                if (string.IsNullOrEmpty(stringResultInfo))
                {
                    fConnected = false;
                }
                else
                {
                    // The pairing failed: its error is printed and no list is requested.
                    System.Console.WriteLine(stringResultInfo);
                }
            }
            // Reached when no PIN is required or the PIN step returned nothing (paired); the app
            // list is then requested.
            if (!fConnected)
            {
                stringResultInfo = secRMMDevicePortalServer.GetInstalledApps();
                if (!string.IsNullOrEmpty(stringResultInfo))
                {
                    // Rows are split on '\n', and TrimEnd strips a trailing '\r', so CRLF output
                    // prints without stray characters. An empty result prints nothing and still
                    // exits 0.
                    string[] stringDeviceInfo = stringResultInfo.Split('\n');
                    foreach (string stringRow in stringDeviceInfo)
                    {
                        System.Console.WriteLine(stringRow.TrimEnd());
                    }
                }
            }
            else
            {
                // The PIN was not asked for, or the pairing failed (its error is printed above).
                exitCode = ExitCode.Error;
                // An empty result here means the PIN step was skipped because output is
                // redirected.
                if (string.IsNullOrEmpty(stringResultInfo))
                {
                    System.Console.WriteLine("Error: " + stringDefaultHost + " requires a security PIN, which is asked for only in a console.");
                }
            }

            return (int)exitCode;
        }

        static string ConnectToDevice(string stringHost_in, secRMMDevicePortalServer secRMMDevicePortalServer_in)
        {
            string stringResultInfo = string.Empty;
            System.Console.WriteLine("Please enter the security PIN for " + stringHost_in);
            string stringPin = System.Console.ReadLine();
            stringPin = stringPin.Trim();
            // A blank PIN skips pairing and returns an empty string, which Main treats like a
            // successful pairing.
            if (!string.IsNullOrEmpty(stringPin))
            {
                System.Console.WriteLine("Remember this computer?(Y/N)");
                // The comparison ignores case, so "y" or "Y" remembers this computer; any other
                // answer does not.
                bool fRemember = (0 == string.Compare(System.Console.ReadLine().Trim(), "Y", true));
                stringResultInfo = secRMMDevicePortalServer_in.ConnectToDevice(stringHost_in, stringPin, fRemember);
            }
            return stringResultInfo;
        }
    }
}
