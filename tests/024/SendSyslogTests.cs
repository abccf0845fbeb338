/*
 * Calls secRMMSendSyslog.SendSyslog against loopback listeners on OS-chosen ports and checks what
 * arrives: a UDP datagram, a TCP stream, and nothing at all for an empty server name. The helper
 * passes the port as text and always passes "1024" as the fourth argument.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests.P024
{
    public class SendSyslogTests
    {
        static bool Send(string server, string protocol, int port, string level, string text) =>
            new secRMMSendSyslog.secRMMSendSyslog().SendSyslog(server, protocol, port.ToString(), "1024", level, text);

        [Fact]
        public void Udp_SendsDatagramWithLevelPriorityAndText()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 5000;
                Assert.True(Send("127.0.0.1", "UDP", ((IPEndPoint)udp.Client.LocalEndPoint).Port, "Error", "hello"));
                var from = new IPEndPoint(IPAddress.Any, 0);
                string msg = Encoding.UTF8.GetString(udp.Receive(ref from));
                // The priority is facility times eight plus severity, so user facility 1 with
                // Error 3 gives <11>; the 1 after it is the syslog version.
                Assert.StartsWith("<11>1 ", msg);   // facility user (1) * 8 + Error (3)
                Assert.Contains("secRMM", msg);
                Assert.Contains("hello", msg);
            }
        }

        [Fact]
        public void Tcp_SendsWithLevelPriority_AndFailsWithoutListener()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(Send("127.0.0.1", "tcp", port, "Warning", "disk full"));
            using (var client = accept.Result)
            {
                client.ReceiveTimeout = 5000;
                var buf = new byte[4096];
                int n, total = 0;
                var stream = client.GetStream();
                while ((n = stream.Read(buf, total, buf.Length - total)) > 0) total += n;
                string msg = Encoding.UTF8.GetString(buf, 0, total);
                // With octet counting, each frame starts with its length and a space, so the
                // priority is searched for with a leading space.
                Assert.Contains(" <12>1 ", msg);   // octet-counted frame, Warning (4)
                Assert.Contains("disk full", msg);
            }
            listener.Stop();
            // After Stop, nothing accepts on that port, so the TCP send must report failure.
            Assert.False(Send("127.0.0.1", "TCP", port, "Warning", "nobody listens"));
        }

        [Fact]
        public void EmptyServer_ReturnsFalseAndSendsNothing()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 500;
                Assert.False(Send("", "UDP", ((IPEndPoint)udp.Client.LocalEndPoint).Port, "Error", "x"));
                var from = new IPEndPoint(IPAddress.Any, 0);
                // With the 500 ms timeout, Receive throws SocketException when no datagram
                // arrived, which shows that nothing was sent.
                Assert.Throws<SocketException>(() => udp.Receive(ref from));
            }
        }
    }
}
