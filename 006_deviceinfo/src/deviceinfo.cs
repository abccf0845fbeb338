using System;
using secRMMDevicePortal;

namespace deviceinfo
{
    class deviceinfo
    {
        enum ExitCode
        {
            Success = 0,
            Error = -1
        }

        static int Main(string[] args)
        {
            ExitCode ret_val = ExitCode.Success;
            string device = "127.0.0.1:10080";
            secRMMDevicePortalServer serverConnection = new secRMMDevicePortalServer();
            string response = String.Empty;

            bool securityPinRequired = serverConnection.IsSecurityPinRequired(device);
            // With redirected output there is no prompt, so a PIN-protected portal yields an
            // error.
            if (securityPinRequired && !Console.IsOutputRedirected)
            {
                response = ConnectToDevice(device, serverConnection);
                // An empty response from ConnectToDevice counts as a successful connection, so
                // properties are fetched. A non-empty response is the pairing's error: it is
                // printed and the flag stays set.
                if (String.IsNullOrEmpty(response))
                {
                    securityPinRequired = false;
                }
                else
                {
                    Console.WriteLine(response);
                }
            }

            if (!securityPinRequired)
            {
                response = serverConnection.GetMachineProperties();
                if (!String.IsNullOrEmpty(response))
                {
                    string[] outputs = response.Split(new char[] { '\n' });
                    foreach (string strOutput in outputs)
                    {
                        // Splitting only on '\n' leaves a trailing '\r' from CRLF lines; TrimEnd
                        // removes it along with other trailing whitespace.
                        Console.WriteLine(strOutput.TrimEnd());
                    }
                }
            }
            else
            {
                // The PIN was not asked for, or the pairing failed (its error is printed above).
                ret_val = ExitCode.Error;
                if (String.IsNullOrEmpty(response))
                {
                    Console.WriteLine("Error: " + device + " requires a security PIN, which is asked for only in a console.");
                }
            }
            
            return (int)ret_val;
        }
       
        private static string ConnectToDevice(string stringHost_in, secRMMDevicePortalServer secRMMDevicePortalServer_in)
        {
            string connectionResponse = String.Empty;
            Console.WriteLine("Please enter the security PIN for " + stringHost_in);
            string securityPIN = Console.ReadLine();
            // ReadLine returns null at end of input; this turns it into an empty PIN.
            securityPIN = (securityPIN ?? String.Empty).Trim();
            if (!String.IsNullOrEmpty(securityPIN))
            {
                Console.WriteLine("Remember this computer?(Y/N)");
                // The match is case-insensitive, so "y" or " Y " remembers the computer; any other
                // answer, or end of input, does not.
                bool rememberThisComputer = (String.Compare((Console.ReadLine() ?? String.Empty).Trim(), "Y", true) == 0);

                connectionResponse = secRMMDevicePortalServer_in.ConnectToDevice(
                        stringHost_in,
                        securityPIN,
                        rememberThisComputer);
            }
            return connectionResponse;
        }
    }
}
