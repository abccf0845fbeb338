// Stand-in for a device's portal REST server (the device these machines lack), for 010 secRMMDevicePortal and
// the tools on it (002, 006, 007, 015): HTTP on 127.0.0.1:10080, HTTPS on 127.0.0.1:10443. Its answers come from
// the device data file (JSON: request path -> reply object; "/api/wifi/networks" holds one reply per interface
// GUID); installs and uninstalls change the package list in memory. With --pin the portal asks for that PIN.
// Usage: mono DevicePortal.exe <device.json> <certificate.pfx, no password> [--pin <PIN>]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace DevicePortal
{
    class Program
    {
        const string PackagesPath = "/api/app/packagemanager/packages";
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static readonly HashSet<string> sessions = new HashSet<string>();
        static readonly object gate = new object();
        static Dictionary<string, object> device;
        static X509Certificate2 certificate;
        static string pin;
        static List<object> packages;

        static void Main(string[] args)
        {
            device = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
            Dictionary<string, object> packageList = (Dictionary<string, object>)device[PackagesPath];
            packageList["InstalledPackages"] = packages = new List<object>(((IEnumerable)packageList["InstalledPackages"]).Cast<object>());
            certificate = new X509Certificate2(args[1], "");
            int i = Array.IndexOf(args, "--pin");
            if (i > 0) pin = args[i + 1];
            TcpListener http = new TcpListener(IPAddress.Loopback, 10080), https = new TcpListener(IPAddress.Loopback, 10443);
            foreach (TcpListener listener in new[] { http, https })
            {
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
            }
            new Thread(() => Accept(https, true)) { IsBackground = true }.Start();
            Console.WriteLine("DevicePortal listening on http://127.0.0.1:10080 and https://127.0.0.1:10443" + (pin != null ? " (PIN required)" : ""));
            Accept(http, false);
        }

        static void Accept(TcpListener listener, bool tls)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client, tls));
            }
        }

        static void Serve(TcpClient client, bool tls)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (tls)
                    {
                        SslStream ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                        stream = ssl;
                    }
                    string[] requestLine = ReadLine(stream).Split(' ');
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
                        headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
                    string value;
                    byte[] body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
                    for (int read = 0; read < body.Length; )
                    {
                        int n = stream.Read(body, read, body.Length - read);
                        if (n <= 0) throw new IOException("request body cut short");
                        read += n;
                    }
                    List<string> setCookies = new List<string>();
                    string contentType = "application/json";
                    string status;
                    string reply;
                    lock (gate)
                        status = Handle(requestLine[0], requestLine[1], headers, body, setCookies, ref contentType, out reply);
                    Console.WriteLine("{0} {1}://127.0.0.1:{2}{3} -> {4}", requestLine[0], tls ? "https" : "http", tls ? 10443 : 10080, requestLine[1], status);
                    byte[] replyBytes = Encoding.UTF8.GetBytes(reply);
                    StringBuilder head = new StringBuilder("HTTP/1.1 " + status + "\r\n");
                    head.Append("Content-Type: " + contentType + "\r\nContent-Length: " + replyBytes.Length + "\r\nConnection: close\r\n");
                    foreach (string cookie in setCookies) head.Append("Set-Cookie: " + cookie + "\r\n");
                    head.Append("\r\n");
                    byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(replyBytes, 0, replyBytes.Length);
                    stream.Flush();
                    stream.Close();
                }
                catch (Exception exception)
                {
                    Console.WriteLine("DevicePortal: " + exception.Message);
                }
            }
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0) throw new IOException("connection closed");
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        static string Handle(string method, string target, Dictionary<string, string> headers, byte[] body, List<string> setCookies, ref string contentType, out string reply)
        {
            string path = target.Split('?')[0];
            var query = HttpUtility.ParseQueryString(target.Contains("?") ? target.Substring(target.IndexOf('?') + 1) : "");
            bool paired = pin == null || sessions.Contains(Cookie(headers, "WMID") ?? "");
            reply = "";
            if (path == "/" && method == "GET")
            {
                contentType = "text/html";
                reply = paired ? "<html><body>Device Portal</body></html>"
                    : "<html><body><p>Enter the 6 character PIN shown into the box below.</p><input id=\"pin\"/></body></html>";
                return "200 OK";
            }
            if (path == "/api/authorize/pair" && method == "POST")
            {
                if (query["persistent"] != "0" && query["persistent"] != "1") return "400 Bad Request";
                if (pin == null || query["pin"] != pin) return "401 Unauthorized";
                string wmid = Guid.NewGuid().ToString("N");
                sessions.Add(wmid);
                setCookies.Add("WMID=" + wmid + "; Path=/");
                setCookies.Add("CSRF-Token=" + Guid.NewGuid().ToString("N") + "; Path=/");
                return "200 OK";
            }
            // Once paired, requests are let through on the WMID cookie alone. The CSRF-Token
            // cookie set at pairing is never compared with an X-CSRF-Token header. The real
            // portal, by contrast, rejects POST and DELETE requests that lack the matching header.
            if (!paired) return "401 Unauthorized";
            if (path == "/api/app/packagemanager/package" && method == "POST")
                return Install(query["package"], headers, body, out reply);
            if (path == "/api/app/packagemanager/package" && method == "DELETE")
            {
                object found = packages.Find(p => (string)((Dictionary<string, object>)p)["PackageFullName"] == query["package"]);
                if (found == null)
                {
                    reply = json.Serialize(new { Reason = "Package " + query["package"] + " is not installed." });
                    return "404 Not Found";
                }
                packages.Remove(found);
                Console.WriteLine("DevicePortal: uninstalled " + query["package"]);
                return "200 OK";
            }
            object answer;
            if (method != "GET" || !device.TryGetValue(path, out answer)) return "404 Not Found";
            if (path == "/api/wifi/networks")
            {
                Dictionary<string, object> byInterface = (Dictionary<string, object>)answer;
                if (query["interface"] == null || !byInterface.TryGetValue(query["interface"], out answer)) return "404 Not Found";
            }
            reply = json.Serialize(answer);
            return "200 OK";
        }

        // Adds the package named by the uploaded file (<Name>_<Major.Minor.Build.Revision>_..., extension dropped).
        static string Install(string fileName, Dictionary<string, string> headers, byte[] body, out string reply)
        {
            byte[] file = FilePart(headers, body);
            if (string.IsNullOrEmpty(fileName) || file == null)
            {
                reply = json.Serialize(new { Reason = "No package file was received." });
                return "400 Bad Request";
            }
            string fullName = Path.GetFileNameWithoutExtension(fileName);
            string[] nameParts = fullName.Split('_');
            Version version;
            if (nameParts.Length < 2 || !Version.TryParse(nameParts[1], out version)) version = new Version(1, 0, 0, 0);
            packages.RemoveAll(p => (string)((Dictionary<string, object>)p)["PackageFullName"] == fullName);
            // An install here only adds an entry to the in-memory package list, so it appears in
            // the next GET of the packages path. The uploaded file is hashed and logged but never
            // unpacked or deployed, and the 200 reply comes back at once.
            packages.Add(new Dictionary<string, object> {
                { "Name", nameParts[0] }, { "PackageFullName", fullName }, { "CanUninstall", true },
                { "Version", new Dictionary<string, object> { { "Major", version.Major }, { "Minor", version.Minor },
                    { "Build", Math.Max(version.Build, 0) }, { "Revision", Math.Max(version.Revision, 0) } } } });
            string sha256;
            using (SHA256 hash = SHA256.Create()) sha256 = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            Console.WriteLine("DevicePortal: installed {0} from {1}: {2} bytes, sha256 {3}", fullName, fileName, file.Length, sha256);
            reply = json.Serialize(new { Reason = "Package " + fileName + " installed." });
            return "200 OK";
        }

        // The content of the first part of a multipart/form-data body, or null.
        static byte[] FilePart(Dictionary<string, string> headers, byte[] body)
        {
            string type;
            if (!headers.TryGetValue("Content-Type", out type) || !type.Contains("boundary=")) return null;
            string boundary = "--" + type.Substring(type.IndexOf("boundary=") + 9).Split(';')[0].Trim('"', ' ');
            string text = Encoding.GetEncoding(28591).GetString(body);
            int start = text.IndexOf(boundary);
            int content = start < 0 ? -1 : text.IndexOf("\r\n\r\n", start);
            int end = content < 0 ? -1 : text.IndexOf("\r\n" + boundary, content);
            if (end < 0) return null;
            byte[] file = new byte[end - content - 4];
            Array.Copy(body, content + 4, file, 0, file.Length);
            return file;
        }

        static string Cookie(Dictionary<string, string> headers, string name)
        {
            string cookies;
            if (!headers.TryGetValue("Cookie", out cookies)) return null;
            foreach (string pair in cookies.Split(';'))
            {
                string[] nameValue = pair.Trim().Split(new[] { '=' }, 2);
                if (nameValue.Length == 2 && nameValue[0] == name) return nameValue[1];
            }
            return null;
        }
    }
}
