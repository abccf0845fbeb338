// Part of the WMI stand-in: the SafeCopy provider's approval relay, for GetApprovalToLaunchSafeCopy and (see
// secRMMSafeCopyWMIProvider.GetApprovalToPerformCopy.cs) GetApprovalToPerformCopy. The provider listens on
// 127.0.0.1:38865 until the approver program (021) connects and sends its name, passes the request on to it
// and waits for its answer "<lockdown 0|1><Approved.|Rejected.>~<require approval 0|1>"; SafeCopy's own Cancel
// connects the same way and answers "Cancelled.". Every message is encrypted with CryptographyDll. The reply is
// "Approver: <name>~Approval: <answer>"; the results are logged as 801 (asked), 802, 803 and 804 (cancelled).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        public const int ApprovalPort = 38865;

        static string Request_GetApprovalToLaunchSafeCopy(string[] fields, ProviderCall call)
        {
            return RelayToApprover(fields, call);
        }

        static string RelayToApprover(string[] fields, ProviderCall call)
        {
            var crypt = new CryptographyDll.CryptographyDllWrapper();
            string request = string.Join("~", fields);
            var listener = new TcpListener(IPAddress.Loopback, ApprovalPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            try
            {
                using (Socket socket = listener.AcceptSocket())
                {
                    string approver = ReceiveDecrypted(socket, crypt);
                    LogEvent(call, 801, "Approval requested from " + approver + ": " + request);
                    socket.Send(Encoding.UTF8.GetBytes(crypt.Encrypt(request)));
                    string answer = ReceiveDecrypted(socket, crypt);
                    uint id = answer == "Cancelled." ? 804u : answer.Contains("Approved.") ? 802u : 803u;
                    LogEvent(call, id, "Approver: " + approver + " Approval: " + answer);
                    return "Approver: " + approver + "~Approval: " + answer;
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        // One message (the peers send each in one piece); "" when the peer left.
        static string ReceiveDecrypted(Socket socket, CryptographyDll.CryptographyDllWrapper crypt)
        {
            byte[] buffer = new byte[1048576];
            int count;
            try { count = socket.Receive(buffer); }
            catch (SocketException) { count = 0; }
            return count == 0 ? "" : crypt.Decrypt(Encoding.UTF8.GetString(buffer, 0, count)) ?? "";
        }
    }
}
