/*
 * Defines the dual COM interface through which callers set a debug flag and ask the user to pick
 * one certificate from a '~'-separated list.
 */
using System;
using System.Runtime.InteropServices;

namespace secRMM28
{
    [ComVisible(true)]
    [Guid("D9AE1FA2-8123-4596-856D-7C25B4EB12B7")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IsecRMMSmartCardCertPicker
    {
        void SetDebugLevel
        (
            UInt64 ULONGDebugLevel_in
        );

        string CallX509Certificate2UISelectFromCollection
        (
            string stringCertificateSubjects_in
        );
    }
}
