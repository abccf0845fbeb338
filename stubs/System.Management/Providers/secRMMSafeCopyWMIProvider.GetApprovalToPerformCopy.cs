// Part of the WMI stand-in: the SafeCopy provider's GetApprovalToPerformCopy request (the copies follow the SID,
// each "~file <path>" or "~directory <path>"), relayed to the approver as GetApprovalToLaunchSafeCopy is.
namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        static string Request_GetApprovalToPerformCopy(string[] fields, ProviderCall call)
        {
            return RelayToApprover(fields, call);
        }
    }
}
