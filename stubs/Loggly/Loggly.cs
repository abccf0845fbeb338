// Replacement for the Loggly .NET logging library (not served here), written from what 024 secRMMSendSyslog calls:
// the configuration singleton, a client that formats one syslog message (RFC 5424) from an event and sends it
// to the configured host and port over UDP, TCP or TLS.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Loggly.Config;
using Loggly.Transports.Syslog;

namespace Loggly.Transports.Syslog
{
    public enum Level { Emergency = 0, Alert = 1, Critical = 2, Error = 3, Warning = 4, Notice = 5, Informational = 6, Debug = 7 }

    public class SyslogHeader
    {
        public Level Level { get; set; } = Level.Informational;
    }
}

namespace Loggly.Config
{
    /// <summary>
    /// Only the syslog transports exist in this stub. Loggly's own LogTransport also has Https,
    /// which is its default, so here every event goes out as syslog, over UDP unless set otherwise.
    /// </summary>
    public enum LogTransport { SyslogUdp, SyslogTcp, SyslogSecure }

    public interface ITransportConfiguration
    {
        string EndpointHostname { get; set; }
        int EndpointPort { get; set; }
        LogTransport LogTransport { get; set; }
    }

    public interface ILogglyConfig
    {
        string CustomerToken { get; set; }
        string ApplicationName { get; set; }
        ITransportConfiguration Transport { get; }
    }

    public class TransportConfiguration : ITransportConfiguration
    {
        public string EndpointHostname { get; set; }
        public int EndpointPort { get; set; } = 514;
        public LogTransport LogTransport { get; set; } = LogTransport.SyslogUdp;
    }

    public class LogglyConfig : ILogglyConfig
    {
        public static ILogglyConfig Instance { get; } = new LogglyConfig();
        public string CustomerToken { get; set; }
        public string ApplicationName { get; set; }
        public ITransportConfiguration Transport { get; } = new TransportConfiguration();
    }
}

namespace Loggly
{
    public enum ResponseCode { Unknown, Success, AssumedSuccess, Error }

    public class LogResponse
    {
        public ResponseCode Code { get; set; }
        public string Message { get; set; }
    }

    // The event's fields; ToRawString gives them as one JSON object, the body of the syslog message.
    public class EventData : Dictionary<string, object>
    {
        public string ToRawString()
        {
            var sb = new StringBuilder("{");
            foreach (var kv in this)
            {
                if (sb.Length > 1) sb.Append(',');
                sb.Append(Quote(kv.Key)).Append(':').Append(Quote(Convert.ToString(kv.Value)));
            }
            return sb.Append('}').ToString();
        }

        static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }

    public class LogglyEvent
    {
        public SyslogHeader Syslog { get; } = new SyslogHeader();
        public EventData Data { get; } = new EventData();
    }

    public interface ILogglyClient
    {
        Task<LogResponse> Log(LogglyEvent logglyEvent);
    }

    public class LogglyClient : ILogglyClient
    {
        const int FacilityUser = 1;

        public async Task<LogResponse> Log(LogglyEvent logglyEvent)
        {
            // CustomerToken is never read, so the message carries "-" where Loggly's own client
            // puts a structured-data element holding the customer token.
            ILogglyConfig config = LogglyConfig.Instance;
            ITransportConfiguration transport = config.Transport;
            // <PRI>1 TIMESTAMP HOST APP-NAME PROCID MSGID STRUCTURED-DATA MSG
            string message = string.Format("<{0}>1 {1} {2} {3} {4} - - {5}",
                FacilityUser * 8 + (int)logglyEvent.Syslog.Level, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                Environment.MachineName, string.IsNullOrEmpty(config.ApplicationName) ? "-" : config.ApplicationName,
                Process.GetCurrentProcess().Id, logglyEvent.Data.ToRawString());
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            try
            {
                if (transport.LogTransport == LogTransport.SyslogUdp)
                {
                    using (var udp = new UdpClient())
                        await udp.SendAsync(bytes, bytes.Length, transport.EndpointHostname, transport.EndpointPort);
                    return new LogResponse { Code = ResponseCode.AssumedSuccess };
                }
                using (var tcp = new TcpClient())
                {
                    await tcp.ConnectAsync(transport.EndpointHostname, transport.EndpointPort);
                    Stream stream = tcp.GetStream();
                    if (transport.LogTransport == LogTransport.SyslogSecure)
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsClientAsync(transport.EndpointHostname);
                        stream = ssl;
                    }
                    // Octet counting framing (RFC 6587 / RFC 5425): "<length> <message>".
                    byte[] frame = Encoding.UTF8.GetBytes(bytes.Length + " " + message);
                    await stream.WriteAsync(frame, 0, frame.Length);
                    await stream.FlushAsync();
                    stream.Dispose();
                }
                return new LogResponse { Code = ResponseCode.Success };
            }
            catch (Exception e)
            {
                return new LogResponse { Code = ResponseCode.Error, Message = e.Message };
            }
        }
    }
}
