// Stand-in for the Azure services that secRMMMDMIntune (012) and secRMMGetAzureVC (011) call, which
// these machines cannot reach: the Azure AD sign-in (token endpoint: client secret, client
// certificate assertion, user password with the user realm lookup), Microsoft Graph (devices and
// their open extensions, Intune managed devices, users), Azure AD Graph's service endpoints, the
// Intune NAC service, the Verified ID request service and the page that gives a scan's result.
// It is an HTTP proxy on 127.0.0.1 that forwards nothing: the programs reach it through
// http_proxy/https_proxy; a CONNECT is answered here with TLS, using a certificate for the asked
// host signed by a CA made at start, which the run trusts (cert-sync --user into its HOME).
// Usage: mono AzureStandIn.exe <data.json> <ca.pem to write> [port]   prints "port N" when ready.
// Data (JSON): "apps" [{tenant, appId, secret, user, password, certificate (base64 DER)}],
// "devices" [{id, displayName, operatingSystem, operatingSystemVersion, extensions [{extensionName, ...}]}],
// "managedDevices" [Intune device objects], "users" [{id, displayName, userPrincipalName}],
// "wallet" {givenName, familyName}. Devices whose complianceState is "noncompliant" are on the NAC list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Mono.Security.X509.Extensions;

namespace AzureStandIn
{
    class Request
    {
        public string Method, Host, Path, Body = "";
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly object Lock = new object();
        static Dictionary<string, object> Data;
        static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();      // token -> resource
        static readonly Dictionary<string, string> ScanRequests = new Dictionary<string, string>(); // state -> request kind
        static readonly Dictionary<string, X509Certificate2> HostCertificates = new Dictionary<string, X509Certificate2>();
        static readonly RSA CaKey = new RSACryptoServiceProvider(2048), HostKey = new RSACryptoServiceProvider(2048);
        const string CaName = "CN=Azure stand-in CA";

        // The APIs and the resource ids (uri form, application id form) their tokens must be for.
        const string Graph = "https://graph.microsoft.com|00000003-0000-0000-c000-000000000000";
        const string AadGraph = "https://graph.windows.net|00000002-0000-0000-c000-000000000000";
        const string Intune = "https://api.manage.microsoft.com|0000000a-0000-0000-c000-000000000000";
        const string VerifiedId = "https://verifiedid.did.msidentity.com|3db474b9-6a0c-4840-96ac-1fceb342124f";

        static void Main(string[] args)
        {
            Data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]));
            byte[] ca = MakeCertificate(CaName, null, CaKey);
            File.WriteAllText(args[1], "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(ca, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 0);
            listener.Start();
            Console.WriteLine("port " + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static byte[] MakeCertificate(string subject, string host, RSA key)
        {
            var builder = new Mono.Security.X509.X509CertificateBuilder(3);
            byte[] serial = Guid.NewGuid().ToByteArray();
            serial[0] &= 0x7f;
            builder.SerialNumber = serial;
            builder.IssuerName = CaName;
            builder.SubjectName = subject;
            builder.NotBefore = DateTime.UtcNow.AddDays(-1);
            builder.NotAfter = DateTime.UtcNow.AddDays(30);
            builder.SubjectPublicKey = key;
            builder.Hash = "SHA256";
            if (host == null) builder.Extensions.Add(new BasicConstraintsExtension { CertificateAuthority = true });
            else builder.Extensions.Add(new SubjectAltNameExtension(null, new[] { host }, null, null));
            return builder.Sign(CaKey);
        }

        static X509Certificate2 HostCertificate(string host)
        {
            lock (Lock)
            {
                if (!HostCertificates.ContainsKey(host))
                {
                    var pfx = new Mono.Security.X509.PKCS12 { Password = "x" };
                    pfx.AddCertificate(new Mono.Security.X509.X509Certificate(MakeCertificate("CN=" + host, host, HostKey)));
                    pfx.AddPkcs8ShroudedKeyBag(HostKey);
                    HostCertificates[host] = new X509Certificate2(pfx.GetBytes(), "x");
                }
                return HostCertificates[host];
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    Request request = ReadRequest(stream);
                    if (request != null && request.Method == "CONNECT")
                    {
                        string host = request.Path.Split(':')[0];
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        SslStream ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(HostCertificate(host), false, SslProtocols.Tls12, false);
                        stream = ssl;
                        request = ReadRequest(stream);
                        if (request != null) request.Host = host;
                    }
                    while (request != null)
                    {
                        int status;
                        string body;
                        lock (Lock) body = Handle(request, out status);
                        Write(stream, String.Format("HTTP/1.1 {0} {1}\r\nContent-Type: application/json\r\nContent-Length: {2}\r\n\r\n{3}",
                            status, (HttpStatusCode)status, Encoding.UTF8.GetByteCount(body), body));
                        string host = request.Host;
                        request = ReadRequest(stream);
                        if (request != null && request.Host == null) request.Host = host;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("AzureStandIn: " + e.Message);
                }
            }
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        // Reads one request (request line, headers, Content-Length body); null at the end of the connection.
        static Request ReadRequest(Stream stream)
        {
            var head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 3] != '\n')
            {
                int b = stream.ReadByte();
                if (b < 0) return null;
                head.Add((byte)b);
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            var request = new Request { Method = first[0], Path = first[1] };
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (request.Path.StartsWith("http://") || request.Path.StartsWith("https://"))
            {
                Uri uri = new Uri(request.Path);
                request.Host = uri.Host;
                request.Path = uri.PathAndQuery;
            }
            int question = request.Path.IndexOf('?');
            if (question >= 0 && request.Method != "CONNECT")
            {
                request.Query = ParseForm(request.Path.Substring(question + 1));
                request.Path = request.Path.Substring(0, question);
            }
            string value;
            if (request.Headers.TryGetValue("Expect", out value) && value.ToLower().Contains("100-continue"))
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            // The body is read only through Content-Length. A body sent with chunked
            // Transfer-Encoding is not read and is taken as the start of the next request, unlike
            // a real HTTP server, which decodes chunks.
            if (request.Headers.TryGetValue("Content-Length", out value))
            {
                byte[] body = new byte[int.Parse(value)];
                for (int read = 0, n; read < body.Length; read += n)
                    if ((n = stream.Read(body, read, body.Length - read)) <= 0) return null;
                request.Body = Encoding.UTF8.GetString(body);
            }
            return request;
        }

        static Dictionary<string, string> ParseForm(string text)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in text.Split('&').Where(p => p.Length > 0))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                form[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return form;
        }

        static IEnumerable<Dictionary<string, object>> List(string name)
        {
            object list;
            return Data.TryGetValue(name, out list) && list is ArrayList ? ((ArrayList)list).Cast<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        static string Get(Dictionary<string, object> item, string name)
        {
            object value;
            return item != null && item.TryGetValue(name, out value) && value != null ? value.ToString() : null;
        }

        static bool Same(string a, string b)
        {
            return a != null && b != null && String.Equals(a.TrimEnd('/'), b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        static string Error(out int status, int code, string error, string message)
        {
            status = code;
            return Json.Serialize(new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", error }, { "message", message } } } });
        }

        static string Handle(Request request, out int status)
        {
            status = 200;
            string[] parts = request.Path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (request.Path.EndsWith("/oauth2/token")) return Token(parts[0], ParseForm(request.Body), out status);
            if (parts.Length == 3 && Same(parts[1], "UserRealm")) return UserRealm(parts[2]);
            if (request.Path.EndsWith("ScanResults.aspx")) return ScanResult(request.Query.ContainsKey("stateId") ? request.Query["stateId"] : null, out status);

            string api = request.Path.Contains("/verifiablecredentials/") ? VerifiedId
                       : request.Path.Contains("/servicePrincipalsByAppId/") ? AadGraph
                       : request.Path.StartsWith("/nac/") ? Intune : Graph;
            // A token stays valid for as long as the process runs, because its expires_on is never
            // checked; the real Azure AD token is rejected by the APIs once it has expired.
            string authorization, resource = null;
            if (!request.Headers.TryGetValue("Authorization", out authorization) || !authorization.StartsWith("Bearer ")
                || !Tokens.TryGetValue(authorization.Substring(7).Trim(), out resource) || !api.Split('|').Any(id => Same(id, resource)))
                return Error(out status, 401, "InvalidAuthenticationToken", "Access token is empty or not valid for this API.");

            if (api == VerifiedId) return CreateRequest(request, parts.Last(), out status);
            if (api == AadGraph)
                return Json.Serialize(new Dictionary<string, object> { { "value", new[] { new Dictionary<string, object> {
                    { "serviceName", "NACAPIService" }, { "capability", "NACAPIService" }, { "resourceId", Intune.Split('|')[0] + "/" },
                    { "uri", "https://" + request.Host + "/nac/NACAPIService" } } } } });
            if (api == Intune && request.Path.EndsWith("/services"))
                return Json.Serialize(new Dictionary<string, object> { { "redirectUrl", "" }, { "maxBatchResultCount", "100" },
                    { "deviceApiEndpointAddress", "/NACAPIService/devices" }, { "complianceApiEndpointAddress", "/NACAPIService/noncompliantdevices" } });
            if (api == Intune && request.Method == "POST" && request.Path.EndsWith("/noncompliantdevices"))
                return Json.Serialize(new Dictionary<string, object> { { "continuationToken", "" }, { "devices",
                    List("managedDevices").Where(d => Get(d, "complianceState") == "noncompliant").Select(d => new Dictionary<string, object> {
                        { "azureDeviceId", Get(d, "azureADDeviceId") ?? Get(d, "azureActiveDirectoryDeviceId") }, { "complianceState", "noncompliant" },
                        { "serialNumber", Get(d, "serialNumber") }, { "isManaged", "true" } }).ToArray() } });

            // Microsoft Graph
            if (request.Method == "GET" && request.Path == "/v1.0/devices")
                return Collection(List("devices").Select(d => d.Where(kv => kv.Key != "extensions").ToDictionary(kv => kv.Key, kv => kv.Value)));
            if (parts.Length >= 4 && parts[0] == "v1.0" && parts[1] == "devices" && parts[3] == "extensions")
                return Extension(request, parts[2], parts.Length > 4 ? parts[4] : null, out status);
            if (request.Method == "GET" && (request.Path == "/beta/me/managedDevices" || request.Path == "/v1.0/deviceManagement/managedDevices"))
            {
                string filter;
                // Only a filter of the form serialNumber eq '...' is applied. Any other $filter is
                // ignored and every managed device is returned, whereas Microsoft Graph applies or
                // rejects the filter it is given.
                Match match = Regex.Match(request.Query.TryGetValue("$filter", out filter) ? filter : "", @"serialNumber eq '([^']*)'");
                return Collection(List("managedDevices").Where(d => !match.Success || Same(Get(d, "serialNumber"), match.Groups[1].Value)));
            }
            if (request.Method == "GET" && parts.Length == 3 && parts[0] == "v1.0" && parts[1] == "users")
            {
                var user = List("users").FirstOrDefault(u => Same(Get(u, "id"), parts[2]) || Same(Get(u, "userPrincipalName"), parts[2]));
                return user != null ? Json.Serialize(user) : Error(out status, 404, "Request_ResourceNotFound", "Resource '" + parts[2] + "' does not exist.");
            }
            return Error(out status, 400, "BadRequest", "Unsupported request " + request.Method + " " + request.Path);
        }

        static string Collection(IEnumerable<Dictionary<string, object>> items)
        {
            return Json.Serialize(new Dictionary<string, object> { { "value", items.ToArray() } });
        }

        // GET, POST and DELETE of a device's open extensions, kept in the device's "extensions" list.
        static string Extension(Request request, string deviceId, string name, out int status)
        {
            status = 200;
            var device = List("devices").FirstOrDefault(d => Same(Get(d, "id"), deviceId));
            if (device == null) return Error(out status, 404, "Request_ResourceNotFound", "Resource '" + deviceId + "' does not exist.");
            if (!device.ContainsKey("extensions")) device["extensions"] = new ArrayList();
            var extensions = (ArrayList)device["extensions"];
            if (request.Method == "POST")
            {
                // The body's @odata.type is not checked. Microsoft Graph requires
                // microsoft.graph.openTypeExtension when an open extension is created.
                var extension = Json.Deserialize<Dictionary<string, object>>(request.Body);
                name = Get(extension, "extensionName");
                if (name == null) return Error(out status, 400, "BadRequest", "extensionName is missing.");
                if (extensions.Cast<Dictionary<string, object>>().Any(e => Same(Get(e, "extensionName"), name)))
                    return Error(out status, 409, "NameAlreadyExists", "An extension with this name already exists.");
                extension["id"] = name;
                extensions.Add(extension);
                status = 201;
                return Json.Serialize(extension);
            }
            var found = extensions.Cast<Dictionary<string, object>>().FirstOrDefault(e => Same(Get(e, "extensionName"), name));
            if (found == null) return Error(out status, 404, "Request_ResourceNotFound", "Extension '" + name + "' does not exist.");
            if (request.Method == "DELETE")
            {
                extensions.Remove(found);
                status = 204;
                return "";
            }
            return Json.Serialize(found);
        }

        static string UserRealm(string user)
        {
            bool known = List("apps").Any(a => Same(Get(a, "user"), user));
            return Json.Serialize(new Dictionary<string, object> { { "ver", "1.0" }, { "account_type", known ? "Managed" : "Unknown" },
                { "domain_name", user.Substring(user.IndexOf('@') + 1) }, { "cloud_instance_name", "microsoftonline.com" },
                { "cloud_audience_urn", "urn:federation:MicrosoftOnline" } });
        }

        // The token endpoint: checks the client's secret, certificate assertion or user password and
        // gives a token for one of the known resources.
        static string Token(string tenant, Dictionary<string, string> form, out int status)
        {
            status = 400;
            Func<string, string> field = name => form.ContainsKey(name) ? form[name] : null;
            var app = List("apps").FirstOrDefault(a => Same(Get(a, "tenant"), tenant) && Same(Get(a, "appId"), field("client_id")));
            bool valid = false;
            if (app != null && field("grant_type") == "client_credentials")
                valid = field("client_secret") != null ? field("client_secret") == Get(app, "secret") : ValidAssertion(app, field("client_assertion"));
            else if (app != null && field("grant_type") == "password")
                valid = Same(field("username"), Get(app, "user")) && field("password") == Get(app, "password");
            if (!valid)
                return Json.Serialize(new Dictionary<string, object> { { "error", "invalid_client" },
                    { "error_description", "AADSTS7000215: The application, tenant or credentials given are not valid." } });
            string resource = field("resource");
            if (!new[] { Graph, AadGraph, Intune, VerifiedId }.Any(api => api.Split('|').Any(id => Same(id, resource))))
                return Json.Serialize(new Dictionary<string, object> { { "error", "invalid_resource" },
                    { "error_description", "AADSTS500011: The resource " + resource + " was not found in the tenant." } });
            // The token is an opaque random string, not a JWT. Azure AD access tokens are JWTs
            // whose claims a client can decode, and decoding this one fails.
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Tokens[token] = resource;
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            status = 200;
            return Json.Serialize(new Dictionary<string, object> { { "token_type", "Bearer" }, { "expires_in", 3599 }, { "ext_expires_in", 3599 },
                { "expires_on", now + 3599 }, { "not_before", now }, { "resource", resource }, { "access_token", token } });
        }

        static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }

        // A client assertion is valid when the app's certificate signed it and it names the app.
        static bool ValidAssertion(Dictionary<string, object> app, string assertion)
        {
            try
            {
                // Only the issuer and the signature are checked. The audience, expiry, not-before,
                // subject and the certificate thumbprint in the header are not checked, all of
                // which Azure AD verifies in a client assertion.
                string[] jwt = assertion.Split('.');
                var claims = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FromBase64Url(jwt[1])));
                var certificate = new X509Certificate2(Convert.FromBase64String(Get(app, "certificate")));
                var key = (RSACryptoServiceProvider)certificate.PublicKey.Key;
                return Same(Get(claims, "iss"), Get(app, "appId"))
                    && key.VerifyData(Encoding.ASCII.GetBytes(jwt[0] + "." + jwt[1]), "SHA256", FromBase64Url(jwt[2]));
            }
            catch (Exception)
            {
                return false;
            }
        }

        // createPresentationRequest / createIssuanceRequest: remembers the request's state and answers
        // with a request id and a QR code image (a pattern drawn from the request id).
        static string CreateRequest(Request request, string kind, out int status)
        {
            var body = Json.Deserialize<Dictionary<string, object>>(request.Body);
            var callback = body.ContainsKey("callback") ? body["callback"] as Dictionary<string, object> : null;
            if (Get(body, "authority") == null || Get(callback, "state") == null || Get(callback, "url") == null)
                return Error(out status, 400, "badRequest", "authority, callback.url and callback.state are required.");
            if (kind == "createIssuanceRequest" && (Get(body, "manifest") == null || Get(body, "type") == null))
                return Error(out status, 400, "badRequest", "type and manifest are required.");
            // The callback url is never called. The real Verified ID service posts the request's
            // progress to callback.url, while here the result is only given by the scan-result
            // page for the same state.
            ScanRequests[Get(callback, "state")] = kind;
            byte[] id = Guid.NewGuid().ToByteArray();
            string png;
            using (var bitmap = new Bitmap(21, 21))
            using (var memory = new MemoryStream())
            {
                for (int x = 0; x < 21; x++)
                    for (int y = 0; y < 21; y++)
                        bitmap.SetPixel(x, y, ((id[(x * 21 + y) / 8 % 16] >> ((x + y) % 8)) & 1) == 1 ? Color.Black : Color.White);
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                png = Convert.ToBase64String(memory.ToArray());
            }
            status = 201;
            string requestId = new Guid(id).ToString();
            return Json.Serialize(new Dictionary<string, object> { { "requestId", requestId },
                { "url", "openid-vc://?request_uri=https://" + request.Host + "/v1.0/verifiablecredentials/request/" + requestId },
                { "expiry", (long)(DateTime.UtcNow.AddMinutes(5) - new DateTime(1970, 1, 1)).TotalSeconds },
                { "qrCode", "data:image/png;base64," + png } });
        }

        // The scan-result page: the result the wallet in the data gave for the request with this state.
        static string ScanResult(string state, out int status)
        {
            status = 200;
            string kind;
            if (state == null || !ScanRequests.TryGetValue(state, out kind)) return Error(out status, 404, "notFound", "No request with this state.");
            object wallet;
            var claims = Data.TryGetValue("wallet", out wallet) ? (Dictionary<string, object>)wallet : new Dictionary<string, object>();
            if (kind == "createIssuanceRequest")
                return Json.Serialize(new Dictionary<string, object> { { "requestStatus", "issuance_successful" }, { "state", state } });
            return Json.Serialize(new Dictionary<string, object> { { "requestStatus", "presentation_verified" }, { "state", state },
                { "verifiedCredentialsData", new[] { new Dictionary<string, object> { { "claims", claims } } } } });
        }
    }
}
