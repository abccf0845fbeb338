/*
 * Checks CryptographyDllWrapper's encrypt and decrypt round trip, and drives the secRMMSendEmail
 * COM method through ComHost under Mono against a single-session SMTP server on loopback. The
 * server runs on a pool task and returns what it saw: the recipients, the AUTH LOGIN password and
 * the message data. The test compares these with the arguments given to ComHost, including the
 * password after the component has decrypted it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CryptographyDll;
using Xunit;

namespace Tests.P023
{
    public class CryptographyDllTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            var wrapper = new CryptographyDllWrapper();
            // Non-ASCII letters and a euro sign check that the round trip keeps characters beyond
            // ASCII.
            string plain = "pässwörd€ 123";
            string cipher = wrapper.Encrypt(plain);
            Assert.NotNull(cipher);
            Assert.NotEqual(plain, cipher);
            // The cipher text must be plain ASCII, so it can travel as a command-line argument or
            // a stored text value.
            Assert.True(cipher.All(c => c < 128));
            Assert.Equal(plain, wrapper.Decrypt(cipher));
            // Decrypt must return null for null input instead of throwing.
            Assert.Null(wrapper.Decrypt(null));
        }

        /// <summary>
        /// Quotes every argument and passes ComHost the DLL path, its file name, the method name
        /// SendEmail and then the mail fields, with recipients separated by a semicolon. The
        /// trimmed output compares as "True" or "False".
        /// </summary>
        static string SendEmail(string port, string encryptedPassword) =>
            Run.Mono(Run.Exe("stubs/ComHost", "ComHost.exe"), string.Join(" ", new[] {
                Run.Exe("023_CryptographyDll", "secRMMSendEmail.dll"), "secRMMSendEmail.dll", "SendEmail",
                "a@x.test;b@y.test", "sender@z.test", "Report", "<p>Hello from the test</p>",
                "127.0.0.1", port, "mailuser", encryptedPassword, "false" }.Select(a => "\"" + a + "\""))).Output.Trim();

        [Fact]
        public async Task SendEmailDeliversToEveryRecipientWithTheDecryptedPassword()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint once
            // Start has bound it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Serve blocks in AcceptTcpClient, so it must already be running on another task
                // before the client process starts.
                var session = Task.Run(() => Serve(listener));
                string output = SendEmail(((IPEndPoint)listener.LocalEndpoint).Port.ToString(), new CryptographyDllWrapper().Encrypt("Pa55 word!"));
                // Waits at most ten seconds for the session; if the delay finishes first, the test
                // fails instead of hanging.
                Assert.Same(session, await Task.WhenAny(session, Task.Delay(10000)));
                var seen = await session;
                Assert.Equal("True", output);
                // The two semicolon-separated recipients must arrive as separate RCPT TO commands,
                // in order.
                Assert.Equal(new[] { "<a@x.test>", "<b@y.test>" }, seen.Rcpt);
                // The server sees the plain password, so the component decrypted its argument
                // before authenticating.
                Assert.Equal("Pa55 word!", seen.Password);
                Assert.Contains("<p>Hello from the test</p>", seen.Data);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void SendEmailWithAPortThatIsNoNumberReturnsFalse()
        {
            // A port text that is not a number makes SendEmail return False; no listener is
            // involved.
            Assert.Equal("False", SendEmail("smtp", "00"));
        }

        // One SMTP session, as a server on loopback sees it: recipients, the AUTH LOGIN password, the data.
        static (List<string> Rcpt, string Password, string Data) Serve(TcpListener listener)
        {
            var rcpt = new List<string>();
            string password = null;
            var data = new StringBuilder();
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 localhost");
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    // Commands are matched case-insensitively, while line keeps its original case
                    // for addresses and credentials.
                    string cmd = line.ToUpperInvariant();
                    // AUTH LOGIN is advertised in a multi-line EHLO reply, so the client goes on
                    // to authenticate.
                    if (cmd.StartsWith("EHLO")) writer.Write("250-localhost\r\n250 AUTH LOGIN\r\n");
                    else if (cmd.StartsWith("AUTH LOGIN"))
                    {
                        // AUTH LOGIN with the user name on the same line splits into three parts.
                        // Otherwise the server prompts for the user name, then reads and discards
                        // it.
                        if (line.Split(' ').Length < 3) { writer.WriteLine("334 VXNlcm5hbWU6"); reader.ReadLine(); }
                        writer.WriteLine("334 UGFzc3dvcmQ6");
                        // The next line is the base64 of the password's UTF-8 bytes.
                        password = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadLine()));
                        writer.WriteLine("235 ok");
                    }
                    else if (cmd.StartsWith("RCPT TO:")) { rcpt.Add(line.Substring(8).Trim()); writer.WriteLine("250 ok"); }
                    else if (cmd == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        // Collects data lines until the lone "." end marker or the end of the
                        // stream. Lines are stored as received, without undoing any dot-stuffing.
                        for (string d; (d = reader.ReadLine()) != null && d != ".";) data.AppendLine(d);
                        writer.WriteLine("250 ok");
                    }
                    else if (cmd == "QUIT") { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 ok");
                }
            }
            return (rcpt, password, data.ToString());
        }
    }
}
