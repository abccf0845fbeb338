// Part of the WMI stand-in: the SafeCopy provider's WriteToSecRMMEventLog request. The product writes the text to
// the secRMM event log under the message id; here it is appended to StateFolder/EventLog.txt as
// "<id>: <text>" (the text's line breaks kept), one record after another.
using System.IO;

namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        static string Request_WriteToSecRMMEventLog(string[] fields, ProviderCall call)
        {
            string request = string.Join("~", fields);
            string text = request.Substring(request.IndexOf('\n') + 1);
            LogEvent(call, Convert.ToUInt32(call.Arg("uint32MessageId")), text);
            return "";
        }

        // Appends one event record; the provider's own requests log their results (801-804…) through it too.
        public static void LogEvent(ProviderCall call, uint messageId, string text)
        {
            string dir = StateFolder(call);
            if (dir == null) return;
            File.AppendAllText(Path.Combine(dir, "EventLog.txt"), messageId + ": " + text.TrimEnd() + Environment.NewLine);
        }
    }
}
