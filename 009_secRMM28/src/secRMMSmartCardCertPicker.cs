/*
 * Exposes a COM-creatable class that shows the user the certificates from the current user's
 * personal "MY" store whose serial numbers appear in a '~'-separated input string, and returns the
 * serial number of the chosen one. SetDebugLevel only turns tracing on. The picker method opens
 * the store, filters its certificates by serial number and shows the standard Windows selection
 * dialog. Every failure, including one where nothing is picked, comes back as a string starting
 * with "EjectDevice: ".
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Linq;

namespace secRMM28
{
    [ComVisible(true)]
    [Guid("ADB97EBE-4F0F-4520-8F20-13BFE00C0CC4")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("secRMM28.secRMMSmartCardCertPicker")]
    public class secRMMSmartCardCertPicker : IsecRMMSmartCardCertPicker
    {
        private const string m_conststringMyCertificateStore = "MY";
        private const string m_conststringCNPrefix = "CN=";

        /// <summary>
        /// Set by SetDebugLevel and used to gate every Trace call.
        /// </summary>
        private bool m_boolDebug;
        /// <summary>
        /// Set only when the store opens; the matching and dialog step runs only while this is
        /// true.
        /// </summary>
        private bool m_boolMyCertificateStoreIsOpened;
        /// <summary>
        /// Any non-null value here turns the return value into "EjectDevice: " plus this text.
        /// </summary>
        private string m_stringErrorMessage;

        /// <summary>
        /// Any nonzero level enables tracing, and a later call with 0 does not turn it off again.
        /// </summary>
        public void SetDebugLevel(UInt64 ULONGDebugLevel_in)
        {
            if (ULONGDebugLevel_in != 0) {
                m_boolDebug = true;
            }
        }
        public string CallX509Certificate2UISelectFromCollection(string stringCertificateSerialNumbers_in)
        {
            // Stays empty unless the user picks a certificate and no error message is set.
            string stringCertificateSerialNumberToReturn = "";
            try {
                Trace.WriteLineIf(m_boolDebug, "secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, enter.");
                // For example, "0A1B~2C3D" splits into two entries, and an empty input gives one
                // empty entry; a null input throws here and ends up in the outer catch.
                string[] l_ArrayOfCertificateSerialNumbers = stringCertificateSerialNumbers_in.Split(new char[] { '~' });

                if (m_boolDebug) {
                    //don't do this crap unless doing real debugging
                    for (int i = 0; i <= l_ArrayOfCertificateSerialNumbers.Length - 1; i++)
                    {
                        Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, l_ArrayOfCertificateSerialNumbers[{0}]={1}.", i, l_ArrayOfCertificateSerialNumbers[i]));
                    }
                }

                // Copies the split entries into a list, keeping their order and any duplicates.
                var l_ListOfCertificateSerialNumbers = l_ArrayOfCertificateSerialNumbers.OfType<string>().ToList();

                X509Store l_X509StoreMy = null;
                try {
                    l_X509StoreMy = new X509Store(m_conststringMyCertificateStore, StoreLocation.CurrentUser);
                    // OpenExistingOnly makes Open throw when the store does not exist rather than
                    // creating it; that exception is caught below.
                    l_X509StoreMy.Open(OpenFlags.OpenExistingOnly);
                    m_boolMyCertificateStoreIsOpened = true;
                    Trace.WriteLineIf(m_boolDebug, "secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, certificate store MY successfully opened.");
                }
                catch (Exception l_Exception) {
                    //if this happens it is most likely the "MY" store does not exist, because you have to issue a Personal Certificate.
                    m_stringErrorMessage = l_Exception.Message;
                    Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, ERROR: could not open store {0}: {1}", m_conststringMyCertificateStore, m_stringErrorMessage));
                }

                if (m_boolMyCertificateStoreIsOpened) {
                    var l_X509Certificate2CollectionInCertificateDisplay = l_X509StoreMy.Certificates;
                    var l_X509Certificate2CollectionFromCertificateSubjects = new X509Certificate2Collection();
                    // Output order follows the input order, and a serial number listed twice adds
                    // its certificate twice.
                    foreach (string l_stringCertificateSerialNumber in l_ListOfCertificateSerialNumbers)
                    {
                        Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, Processing {0}", l_stringCertificateSerialNumber));
                        foreach (X509Certificate l_X509Certificate in l_X509Certificate2CollectionInCertificateDisplay) {
                            var l_stringCertificateSerialNumberFromSecRMMStore = l_X509Certificate.GetSerialNumberString();
                            //the above returns a string with all caps.
                            Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, Checking against {0}", l_X509Certificate.Subject));
                            // The case-insensitive compare lets lowercase input such as "0a1b"
                            // match the store's uppercase "0A1B".
                            if (l_stringCertificateSerialNumber.Equals(l_stringCertificateSerialNumberFromSecRMMStore, StringComparison.InvariantCultureIgnoreCase))
                            {
                                l_X509Certificate2CollectionFromCertificateSubjects.Add(l_X509Certificate);
                                Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, Matched, adding {0}", l_X509Certificate.Subject));
                            }
                        }
                    }
                    Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, There are {0} certificates in the collection.", l_X509Certificate2CollectionFromCertificateSubjects.Count));

                    // The dialog is skipped when nothing matched, and an error message is recorded
                    // instead.
                    if (l_X509Certificate2CollectionFromCertificateSubjects.Count != 0) {
                        Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, calling X509Certificate2UI.SelectFromCollection now.", new object[] { }));
                        // SingleSelection limits the returned collection to at most one
                        // certificate, and an empty result means the dialog was closed without a
                        // choice.
                        var l_X509Certificate2CollectionFromUI = X509Certificate2UI.SelectFromCollection(l_X509Certificate2CollectionFromCertificateSubjects, "Select Certificate for Removable Storage Access", "Select a certificate from the following list", X509SelectionFlag.SingleSelection);
                        //as long as the caller is using SingleSelection, it will be 0 or 1
                        if (l_X509Certificate2CollectionFromUI.Count != 0) {
                            // The selected serial number is returned in the same uppercase form
                            // read from the store.
                            stringCertificateSerialNumberToReturn = l_X509Certificate2CollectionFromUI[0].GetSerialNumberString();
                            Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, User selected {0}", stringCertificateSerialNumberToReturn));
                        } else {
                            Trace.WriteLineIf(m_boolDebug, string.Format("secRMMSmartCardCertPicker::CallX509Certificate2UISelectFromCollection, ERROR: l_X509Certificate2CollectionFromUI.Count == 0.", new object[] { }));
                            m_stringErrorMessage = "User did not select a certificate.";
                        }
                    } else {
                        m_stringErrorMessage = "No certificates matched from the certificate store " + m_conststringMyCertificateStore;
                    }
                }
            }
            catch (Exception l_Exception) {
                // Catches anything thrown above, such as a null input or a dialog failure, so that
                // the COM caller gets a string instead of an exception.
                m_stringErrorMessage = l_Exception.Message;
            }

            // With the message "User did not select a certificate." the method returns
            // "EjectDevice: User did not select a certificate.", and this replaces any serial
            // number found earlier.
            if (m_stringErrorMessage != null)
            {
                //USE EXISTING ERROR HANDLER!
                stringCertificateSerialNumberToReturn = "EjectDevice" + ": " + m_stringErrorMessage;
            }

            return stringCertificateSerialNumberToReturn;
        }
    }
}
