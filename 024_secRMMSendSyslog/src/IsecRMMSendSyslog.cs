/*
 * Declares the dispatch-only COM interface through which late-bound clients call SendSyslog,
 * passing every setting, including port and length, as strings.
 */
using System.Runtime.InteropServices;

namespace secRMMSendSyslog {
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IsecRMMSendSyslog {
        bool SendSyslog(string stringSyslog_Server_in, string stringSyslog_Protocol_in, string stringSyslog_Port_in, string stringSyslog_MaxLength_in, string stringSyslog_MessageLevel_in, string stringSyslog_MessageText_in);
    }
}
