/*
 * Contract that request classes implement: request settings and response as properties, and
 * CallServer, which returns the response as text.
 */
namespace secRMMDevicePortal
{
    internal interface secRMMDevicePortalServerInterface
    {
        string m_stringHTTPProtocol { get; set; }
        string m_stringRequestURI { get; set; }
        string m_stringHTTPMethod { get; set; }
        string[] m_stringArguments { get; set; }
        string m_stringServerResponse { get; set; }

        string CallServer();
    }
}
