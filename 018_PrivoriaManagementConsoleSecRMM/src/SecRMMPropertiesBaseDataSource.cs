/*
 * Base for the secRMM settings sources; it holds the source kind, the computer-or-user scope and a
 * sorted name-to-value dictionary. Its four virtual members return 0 or null and are replaced by
 * each source. SecRMMGPO's GetSecRMMProperties refills the dictionary and then calls
 * FillInMissingProperties so every known name is present. The license helpers read LicenseType
 * from the dictionary and write changes both to it and through the subclass's SetSecRMMProperty,
 * so the dictionary must be loaded first.
 */
using System;
using System.Windows.Forms;

namespace Privoria.ManagementConsole.SecRMM
{

 
    public class SecRMMPropertiesBaseDataSource
    {
        /// <summary>
        /// Set by the subclass constructor, as SecRMMGPO does; it decides which branch
        /// UserOrComputerSecuritySetting takes.
        /// </summary>
        protected enumDataSource m_enumDataSource;
        /// <summary>
        /// Stays UNINITIALIZED until the property below or a subclass assigns it. SecRMMGPO reads
        /// this field directly, so if the property has not run, UNINITIALIZED is treated there as
        /// Computer.
        /// </summary>
        protected enumComputerOrUser m_enumComputerOrUser;
        /// <summary>
        /// Null until a subclass loads it or one of the helpers below creates it empty.
        /// </summary>
        protected System.Collections.Generic.SortedDictionary<string,string> m_OrderedDictionaryOfProperties;

        public enum enumDataSource { UNINITIALIZED, WMI, GPO, SCCM };
        public enum enumComputerOrUser { UNINITIALIZED, Computer, User };

        public enumDataSource DataSource
        {
            get
            {
                return m_enumDataSource;
            }
            private set {}
        }
        /// <summary>
        /// Resolved lazily. A GPO source casts the editor's returned number onto this enum's order
        /// (1 Computer, 2 User); other sources default to Computer. If the wrapper throws, the
        /// field stays UNINITIALIZED and the next read tries again.
        /// </summary>
        public enumComputerOrUser UserOrComputerSecuritySetting
        {
            get
            {
                if (m_enumComputerOrUser == enumComputerOrUser.UNINITIALIZED)
                {
                    try
                    {
                        switch (DataSource)
                        {
                            case enumDataSource.GPO:
                                GPOEditorDllWrapper objGPODLLWrapper = new GPOEditorDllWrapper();
                                m_enumComputerOrUser = (enumComputerOrUser)objGPODLLWrapper.GetComputerOrUserSecuritySettings2();
                                break;
                            default:
                                m_enumComputerOrUser = enumComputerOrUser.Computer;
                                break;
                        }
                    }
                    catch (Exception) { }
               }
               return m_enumComputerOrUser;
           }
           set
           {
               m_enumComputerOrUser = value;
           }
        }
        /// <summary>
        /// Neutral defaults: no entries, no value, status 0 and no trap reply.
        /// </summary>
        public virtual uint GetSecRMMProperties() { return 0; }
        public virtual string GetSecRMMProperty(string stringPropertyName_in) { return null; }
        public virtual uint SetSecRMMProperty(string stringSecRMMPropertyName_in, string stringSecRMMPropertyValue_in) { return 0; }
        public virtual string TestSNMPTrap(string stringTestSNMPTrapText_in) { return null; }

        public System.Collections.Generic.SortedDictionary<string, string> OrderedDictionaryOfProperties
        { get { return m_OrderedDictionaryOfProperties; } }

        /// <summary>
        /// Adds an empty value for each of 24 known names that is missing and returns how many it
        /// added. The count drops by one if the retired AllowRMSFilesOnly was present and removed.
        /// An empty dictionary gives 24; one holding only AllowRMSFilesOnly gives 24 - 1 = 23. Only
        /// the in-memory dictionary changes.
        /// </summary>
        protected uint FillInMissingProperties()
        {
            uint uintReturn = 0;
            // Creating the dictionary here lets the method run before any load.
            if (m_OrderedDictionaryOfProperties == null)
            {
                m_OrderedDictionaryOfProperties =
                    new System.Collections.Generic.SortedDictionary<string, string>();
            }
            if (!m_OrderedDictionaryOfProperties.ContainsKey("MonitorCDROMAndDVD"))
            {
                m_OrderedDictionaryOfProperties.Add("MonitorCDROMAndDVD", "");
                uintReturn++;
            }
            if (!m_OrderedDictionaryOfProperties.ContainsKey("BlockCDROMAndDVDWrites"))
            {
                m_OrderedDictionaryOfProperties.Add("BlockCDROMAndDVDWrites", "");
                uintReturn++;
            }  
            if (!m_OrderedDictionaryOfProperties.ContainsKey("BlockProgramsOnDevice"))
            {
                m_OrderedDictionaryOfProperties.Add("BlockProgramsOnDevice", "");
                uintReturn++;
            }  
            if (!m_OrderedDictionaryOfProperties.ContainsKey("BlockOfficeMacrosOnDevice"))
            {
                m_OrderedDictionaryOfProperties.Add("BlockOfficeMacrosOnDevice", "");
                uintReturn++;
            }  
            if (!m_OrderedDictionaryOfProperties.ContainsKey("MonitorFloppyDrive"))
            {
                m_OrderedDictionaryOfProperties.Add("MonitorFloppyDrive", "");
                uintReturn++;
            }     
            if (!m_OrderedDictionaryOfProperties.ContainsKey("LogWriteDetails"))
            {
                m_OrderedDictionaryOfProperties.Add("LogWriteDetails", "");
                uintReturn++;
            }    
            if (!m_OrderedDictionaryOfProperties.ContainsKey("LogSecurityEventsAsFailures"))
            {
                m_OrderedDictionaryOfProperties.Add("LogSecurityEventsAsFailures", "");
                uintReturn++;
            }  
            if (!m_OrderedDictionaryOfProperties.ContainsKey("AllowedUsers"))
            {
                m_OrderedDictionaryOfProperties.Add("AllowedUsers", "");
                uintReturn++;
            }   
            if (!m_OrderedDictionaryOfProperties.ContainsKey("AllowedPrograms"))
            {
                m_OrderedDictionaryOfProperties.Add("AllowedPrograms", "");
                uintReturn++;
            }    
            if (!m_OrderedDictionaryOfProperties.ContainsKey("AllowedSerialNumbers"))
            {
                m_OrderedDictionaryOfProperties.Add("AllowedSerialNumbers", "");
                uintReturn++;
            }   
           if (!m_OrderedDictionaryOfProperties.ContainsKey("AllowedDirectories"))
            {
                m_OrderedDictionaryOfProperties.Add("AllowedDirectories", "");
                uintReturn++;
            }   
            if (!m_OrderedDictionaryOfProperties.ContainsKey("AllowedFileExtensions"))
            {
                m_OrderedDictionaryOfProperties.Add("AllowedFileExtensions", "");
                uintReturn++;
            }     
           if (!m_OrderedDictionaryOfProperties.ContainsKey("FailWriteIfSourceFileUnknown"))
            {
                m_OrderedDictionaryOfProperties.Add("FailWriteIfSourceFileUnknown", "");
                uintReturn++;
            }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("SCCMConnection"))
           {
               m_OrderedDictionaryOfProperties.Add("SCCMConnection", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("SNMP"))
           {
               m_OrderedDictionaryOfProperties.Add("SNMP", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("PreApproveSafeCopy"))
           {
               m_OrderedDictionaryOfProperties.Add("PreApproveSafeCopy", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("RequireSmartPhoneLogin"))
           {
               m_OrderedDictionaryOfProperties.Add("RequireSmartPhoneLogin", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("AllowedInternalIds"))
           {
               m_OrderedDictionaryOfProperties.Add("AllowedInternalIds", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("AllowBitLockerOnly"))
           {
               m_OrderedDictionaryOfProperties.Add("AllowBitLockerOnly", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("ScanDevice"))
           {
               m_OrderedDictionaryOfProperties.Add("ScanDevice", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("EnableRMS"))
           {
               m_OrderedDictionaryOfProperties.Add("EnableRMS", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("HashAlgorithm"))
           {
               m_OrderedDictionaryOfProperties.Add("HashAlgorithm", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("SendEmail"))
           {
               m_OrderedDictionaryOfProperties.Add("SendEmail", "");
               uintReturn++;
           }

           if (!m_OrderedDictionaryOfProperties.ContainsKey("Syslog"))
           {
               m_OrderedDictionaryOfProperties.Add("Syslog", "");
               uintReturn++;
           }


           // Unlike the two removals below, this one lowers the returned count.
           if (m_OrderedDictionaryOfProperties.ContainsKey("AllowRMSFilesOnly"))
           {
               m_OrderedDictionaryOfProperties.Remove("AllowRMSFilesOnly");
               uintReturn--;
           }

           // Old DebugSecRMM setting now replaced by SNMP configuration
           // and also needs to remain in the XML file so secRMMService knows
           // where to generate logs
           if (m_OrderedDictionaryOfProperties.ContainsKey("DebugSecRMM"))
           {
               m_OrderedDictionaryOfProperties.Remove("DebugSecRMM");
           }

           // Old SlowComputer setting now replaced by adding optional preapproved
           // serial numbers called Transport Identifiers
           if (m_OrderedDictionaryOfProperties.ContainsKey("SlowComputer"))
           {
               m_OrderedDictionaryOfProperties.Remove("SlowComputer");
           }
           
           
            return uintReturn;
        }

        /// <summary>
        /// Returns the trimmed LicenseType, or null when absent. FillInMissingProperties never adds
        /// this name, so it exists only if the source supplied it.
        /// </summary>
        public string GetLicenseTypeProperty()
        {
            string stringLicenseType = null;
            if (m_OrderedDictionaryOfProperties == null)
            {
                m_OrderedDictionaryOfProperties =
                    new System.Collections.Generic.SortedDictionary<string, string>();
            }
            if (m_OrderedDictionaryOfProperties.ContainsKey("LicenseType"))
            {
                stringLicenseType = m_OrderedDictionaryOfProperties["LicenseType"].Trim();
            }
            return stringLicenseType;
        }

        /// <summary>
        /// Stores the ids and returns true only when both AllowedInternalIds and
        /// AllowedSerialNumbers are null or empty. The indexer lookups throw unless both keys
        /// exist, as they do after FillInMissingProperties.
        /// </summary>
        public bool ProcessLicenseTypeFreeware(string stringAllowedInternalIds_in)
        {
            bool boolReturn = false;
            if (!string.IsNullOrEmpty(stringAllowedInternalIds_in))
            {
                string stringExistingAllowedTransportIdentifiers = m_OrderedDictionaryOfProperties["AllowedInternalIds"];
                string stringExistingAllowedSerialNumbers = m_OrderedDictionaryOfProperties["AllowedSerialNumbers"];
                if ((string.IsNullOrEmpty(stringExistingAllowedTransportIdentifiers)) &&
                    (string.IsNullOrEmpty(stringExistingAllowedSerialNumbers)))
                {
                    // Updated in the dictionary and written through the subclass so the view and
                    // the source stay in step.
                    m_OrderedDictionaryOfProperties["AllowedInternalIds"] = stringAllowedInternalIds_in;
                    SetSecRMMProperty("AllowedInternalIds", stringAllowedInternalIds_in);
                    boolReturn = true;
                }
               
            }
            return boolReturn;
        }

        /// <summary>
        /// Flips a leading '!' on LicenseType. If '!' is present the user must confirm, and Yes
        /// turns !X into X and returns true. Otherwise X becomes !X at once and false is returned.
        /// No, or an absent LicenseType, changes nothing.
        /// </summary>
        public bool ToggleLicenseTypeFreeware()
        {
            bool boolReturn = false;
            if (m_OrderedDictionaryOfProperties == null)
            {
                m_OrderedDictionaryOfProperties =
                    new System.Collections.Generic.SortedDictionary<string, string>();
            }
            if (m_OrderedDictionaryOfProperties.ContainsKey("LicenseType"))
            {
                string stringLicenseType = m_OrderedDictionaryOfProperties["LicenseType"].Trim();
                // Starting at Yes lets the add-'!' direction save without a prompt.
                DialogResult objDialogResult = DialogResult.Yes;
                if (stringLicenseType[0] == '!')
                {
                     objDialogResult = MessageBox.Show((IWin32Window)null,
                        "Changing to 'Freeware Mode' is going to clear\nthe properties that are not available in Freeware Mode.\n\nAre you sure you want to continue to go into Freeware Mode?",
                        "secRMM Trial Mode Toggle", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                     if (objDialogResult == DialogResult.Yes)
                     {
                         boolReturn = true;
                         stringLicenseType = stringLicenseType.Substring(1);
                     }
                }
                else
                {
                    stringLicenseType = "!" + stringLicenseType;
                }

                if (objDialogResult == DialogResult.Yes)
                {
                    m_OrderedDictionaryOfProperties["LicenseType"] = stringLicenseType;
                    SetSecRMMProperty("LicenseType", stringLicenseType);
                }
            }
            return boolReturn;
        }
    }
}
