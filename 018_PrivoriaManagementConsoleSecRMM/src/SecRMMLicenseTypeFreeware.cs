using System;
using System.Management;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Privoria.ManagementConsole.SecRMM
{
    /// <summary>
    /// Holds the freeware license details. Features are restricted only for the vendors named in
    /// m_ArrayOfVendors.
    /// </summary>
    public class SecRMMLicenseTypeFreeware
    {
        public enum m_enumLicenseFreewareMode
        {
            /// <summary>
            /// NotFreeware is the default mode until a freeware line is parsed.
            /// </summary>
            NotFreeware = -1,
            PrivoriaTechnologies = 0,
            Pelsalio,
            GarvaVia,
            Unknown
        };
        private const string m_stringFreeWareKeyword = "FREEWARE";
        // Vendors that have their own freeware license
        private static readonly string[] m_ArrayOfVendors = { "PELSALIO", "GARVAVIA" };
        private const string m_stringVendorPelsalio = "PELSALIO";
        private const string m_stringVendorGarvaVia = "GARVAVIA"; 

        private m_enumLicenseFreewareMode m_LicenseFreewareMode = m_enumLicenseFreewareMode.NotFreeware;

        public m_enumLicenseFreewareMode LicenseFreewareMode
        {
            get
            {
                return m_LicenseFreewareMode;
            }

            private set { }
        }
                
        private bool m_boolLicenseTypeFreeware;
        public bool boolLicenseTypeFreeware
        {
            get
            {
                return m_boolLicenseTypeFreeware;
            }

            set
            {
                m_boolLicenseTypeFreeware = value;
            }
        }

        private string m_stringLicenseTypeFreewareVendorName;
        public string LicenseTypeFreewareVendorName
        {
            get
            {
                return m_stringLicenseTypeFreewareVendorName;
            }

            set
            {
                m_stringLicenseTypeFreewareVendorName = value;
            }
        }
        
        // By Default, we will assume TRIAL MODE
        private bool m_boolLicenseTypeFreewareTrialToggleState = true;
        public bool boolLicenseTypeFreewareTrialToggleState
        {
            get
            {
                return m_boolLicenseTypeFreewareTrialToggleState;
            }

            set
            {
                m_boolLicenseTypeFreewareTrialToggleState = value;
            }
        }

        /// <summary>
        /// An ordinal, case-sensitive comparison against the uppercase vendor names. A null name,
        /// or the "Privoria" name set by the parser, never matches.
        /// </summary>
        public bool boolIsVendorFreeware
        {
            get
            {
                bool boolMatchResult = false;
                for (int iVendorIndex = 0; iVendorIndex < m_ArrayOfVendors.Length; iVendorIndex++)
                {
                    if (LicenseTypeFreewareVendorName == m_ArrayOfVendors[iVendorIndex])
                    {
                        boolMatchResult = true;
                        break;
                    }
                }

                return boolMatchResult;
            }

            // The setter is empty, so assignments to this property have no effect.
            set { }
        } // public bool boolIsVendorFreeware


        // if Vendor is a freeware vendor, returns the trial toggle state
        public bool boolIsVendorFreewareAndInLiteMode
        {
            get
            {
                bool boolMatchResult = false;
                for (int iVendorIndex = 0; iVendorIndex < m_ArrayOfVendors.Length; iVendorIndex++)
                {
                    if (LicenseTypeFreewareVendorName == m_ArrayOfVendors[iVendorIndex])
                    {
                        boolMatchResult = boolLicenseTypeFreewareTrialToggleState;
                        break;
                    }
                }

                return boolMatchResult;
            }

            set { }
        } // public bool boolIsVendorFreewareAndInLiteMode

        // Methods - Non-static
        public bool ParseFreewareLicenseLine(string stringLine_in)
        {
            int stringIndex;
            bool boolMatchFound = false;

            string qryFreewareLic = "secRMM freeware license is from ";

            stringIndex = stringLine_in.IndexOf(qryFreewareLic);
            if (stringIndex != -1)
            {
                string res = stringLine_in.Substring(stringIndex + qryFreewareLic.Length).Trim();
                // "Privoria Technologies" is checked first. The vendor name stored for it is not
                // in m_ArrayOfVendors, so that license never restricts features. On UNKNOWN, or on
                // text that matches none of the names, the vendor name keeps its previous value.
                if (res.IndexOf("Privoria Technologies", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseFreewareMode = m_enumLicenseFreewareMode.PrivoriaTechnologies;
                    LicenseTypeFreewareVendorName = "Privoria";
                }
                else if (res.IndexOf(m_stringVendorPelsalio, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseFreewareMode = m_enumLicenseFreewareMode.Pelsalio;
                    LicenseTypeFreewareVendorName = m_stringVendorPelsalio;
                }
                else if (res.IndexOf("GarvaVia", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseFreewareMode = m_enumLicenseFreewareMode.GarvaVia;
                    LicenseTypeFreewareVendorName = m_stringVendorGarvaVia;
                }
                else if (res.IndexOf("UNKNOWN", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseFreewareMode = m_enumLicenseFreewareMode.Unknown;
                }

                boolMatchFound = true;
            }

            return boolMatchFound;
        }

        //  Returning true from this method means that the secRMM driver is not fully enabled - not useful to add devices to the
        //  device control list. Return false if secRMM is fully enabled to protect devices from our secRMM FREEWARE
        public bool ProcessLicenseTypeFreeware(string stringLicenseType_in)
        {
            bool boolSecRMMDriverDisabled = false;
            if (!string.IsNullOrEmpty(stringLicenseType_in))
            {
                // The vendor name is taken as the raw text after the keyword, untrimmed and in its
                // original case. For example, "!FREEWAREPELSALIO" stores "PELSALIO" and sets the
                // toggle to false. A keyword in the middle keeps its trailing text, so "FREEWARE
                // GARVAVIA" stores " GARVAVIA", which boolIsVendorFreeware does not match.
                int keywordIndex = stringLicenseType_in.IndexOf(m_stringFreeWareKeyword, StringComparison.CurrentCultureIgnoreCase);
                if (keywordIndex != -1)
                {
                    boolLicenseTypeFreeware = true;
                    if (!stringLicenseType_in.EndsWith(m_stringFreeWareKeyword, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Store Vendor name : the text following the FREEWARE keyword
                        LicenseTypeFreewareVendorName = stringLicenseType_in.Substring(keywordIndex + (m_stringFreeWareKeyword.Length));
                    }

                    // This is where we will know if we are going to be in TRIAL or FREEWARE mode
                    if (stringLicenseType_in[0] == '!')
                    {
                        boolLicenseTypeFreewareTrialToggleState = false;
                    }
                    else
                    {
                        boolLicenseTypeFreewareTrialToggleState = true;
                    }
                }

                if (m_boolLicenseTypeFreeware && m_boolLicenseTypeFreewareTrialToggleState)
                {
                    boolSecRMMDriverDisabled = true;
                }
                else
                {
                    boolSecRMMDriverDisabled = false;
                }
            }
            else
            {
                // String is either empty or null
                TurnOffSecRMMLicenseTypeFreeware();
            }

            return boolSecRMMDriverDisabled;
        }

        public void TurnOffSecRMMLicenseTypeFreeware()
        {
        }

        public string GetInternalIdForFreewareMode()
        {
            string stringFreewareModeName = null;

            // Returns null for any vendor other than the two listed, including a Privoria license.
            if (LicenseTypeFreewareVendorName == m_stringVendorPelsalio)
            {
                stringFreewareModeName = "VEN_PELSALIO";
            }
            else if (LicenseTypeFreewareVendorName == m_stringVendorGarvaVia)
            {
                stringFreewareModeName = "VEN_DL";
            }

            return stringFreewareModeName;
        }

    } // public class SecRMMLicenseTypeFreeware
}
