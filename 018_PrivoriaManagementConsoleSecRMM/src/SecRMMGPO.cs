/*
 * Reads and writes secRMM settings in an XML file kept inside a Group Policy object's folder,
 * serving as the GPO source for the base class. The GPO folder comes lazily from
 * GPOEditorDllWrapper. The file path and the XPath to the Reg elements are derived from that
 * folder and from the computer-or-user scope, and all three values are cached on first use.
 * GetSecRMMProperties reloads the whole file into the shared sorted dictionary and pads it with
 * FillInMissingProperties, while GetSecRMMProperty re-reads the file for one id. SetSecRMMProperty
 * loads or builds the document, updates or inserts one Reg element, saves it and notifies the GPO
 * editor. The cached values depend on m_enumComputerOrUser, so the scope must be settled before
 * any of these members runs.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace Privoria.ManagementConsole.SecRMM
{
    /// <summary>
    /// Each property method opens the file again. Nothing read from the XML survives between calls
    /// except m_OrderedDictionaryOfProperties, and only GetSecRMMProperties refills it.
    /// </summary>
    class SecRMMGPO : SecRMMPropertiesBaseDataSource
    {

        private const string g_TEXTGPOFileName = @"\\secRMMGPO.xml";

        /// <summary>
        /// stringXPath joins these pieces into /Applications/Application/Properties/Computer/Reg or
        /// .../User/Reg. g_TEXTXPath1, minus its leading slash, also names the root element of a
        /// new file. 5C and 5D are the id and value attribute names on each Reg element.
        /// </summary>
        private const string g_TEXTXPath1 = "/Applications";
        private const string g_TEXTXPath2 = "Application";
        private const string g_TEXTXPath3 = "Properties";
        private const string g_TEXTXPath4A = "Computer";
        private const string g_TEXTXPath4B = "User";
        private const string g_TEXTXPath5A = "Reg";
        private const string g_TEXTXPath5B = "Reg[@id='";
        private const string g_TEXTXPath5C = "id";
        private const string g_TEXTXPath5D = "value";
        private const string g_TEXTXPathSeparator = "/";

        /// <summary>
        /// Caches that the properties below fill on first read; null means not yet computed.
        /// </summary>
        private string m_stringGpoFileSystemPath;
        private string m_stringGpoSecRMMFileName;
        private string m_stringXPath;

        private string stringGpoFileSystemPath
        {
            get
            {
                // The wrapper is asked only once, so this object does not see a later change of
                // the GPO being edited.
                if (m_stringGpoFileSystemPath == null)
                {
                    GPOEditorDllWrapper objGPODLLWrapper = new GPOEditorDllWrapper();
                    stringGpoFileSystemPath = objGPODLLWrapper.GetGpoFileSystemPath();
                }
                return m_stringGpoFileSystemPath;
            }
            set
            {
                m_stringGpoFileSystemPath = value;
            }
        }

        private string stringGpoSecRMMFileName
        {
            get
            {
                if (m_stringGpoSecRMMFileName == null)
                {
                    string stringBasePath = null;
                    // For user scope the GPO folder must end in \Machine. Trimming 7 characters
                    // keeps the backslash, and appending User turns ...\Machine into ...\User. Any
                    // other ending leaves stringBasePath null.
                    if (m_enumComputerOrUser == enumComputerOrUser.User)
                    {
                        if (stringGpoFileSystemPath.EndsWith("\\Machine", StringComparison.CurrentCultureIgnoreCase))
                        {
                            stringBasePath = stringGpoFileSystemPath.Substring(0, stringGpoFileSystemPath.Length - 7);
                            stringBasePath += g_TEXTXPath4B;
                        }
                    }
                    else
                    {
                        // Computer scope, and also UNINITIALIZED, uses the GPO folder as returned.
                        stringBasePath = stringGpoFileSystemPath;
                    }
                    // Directory.Exists is false for null or for a missing folder. In that case an
                    // unmatched user path, or a User folder not yet created, falls back to the GPO
                    // folder itself.
                    if (System.IO.Directory.Exists(stringBasePath))
                    {
                        stringGpoSecRMMFileName = stringBasePath + g_TEXTGPOFileName;
                    }
                    else
                    {
                        stringGpoSecRMMFileName = stringGpoFileSystemPath + g_TEXTGPOFileName;
                    }
                }
                return m_stringGpoSecRMMFileName;
            }
            set
            {
                m_stringGpoSecRMMFileName = value;
            }
        }

        private string stringXPath
        {
            get
            {
                // Built once from the field, not the base property, so UNINITIALIZED yields the
                // Computer path just as Computer does.
                if (m_stringXPath == null)
                {
                    m_stringXPath = g_TEXTXPath1;
                    m_stringXPath += g_TEXTXPathSeparator;
                    m_stringXPath += g_TEXTXPath2;
                    m_stringXPath += g_TEXTXPathSeparator;
                    m_stringXPath += g_TEXTXPath3;
                    m_stringXPath += g_TEXTXPathSeparator;
                    if (m_enumComputerOrUser == enumComputerOrUser.User)
                    {
                        m_stringXPath += g_TEXTXPath4B;
                    }
                    else
                    {
                        m_stringXPath += g_TEXTXPath4A;
                    }
                    m_stringXPath += g_TEXTXPathSeparator;
                    m_stringXPath += g_TEXTXPath5A;
                }
                return m_stringXPath;
            }
            set
            {
                m_stringXPath = value;
            }
        }

        /// <summary>
        /// Marking the source as GPO makes the base UserOrComputerSecuritySetting ask the GPO
        /// editor for the scope instead of defaulting to Computer.
        /// </summary>
        public SecRMMGPO()
        {
            m_enumDataSource = enumDataSource.GPO;
        }
        /// <summary>
        /// Returns the Reg entries read plus the placeholders FillInMissingProperties added. For
        /// example, a file with two valid Reg entries, one of them AllowedUsers, gives 2 from the
        /// loop and 23 from the fill, so 25.
        /// </summary>
        public override uint GetSecRMMProperties()
        {
            uint uintReturn = 0;
            // The dictionary is replaced before the file is checked, so a missing or unreadable
            // file leaves only placeholder entries.
            m_OrderedDictionaryOfProperties =
                new System.Collections.Generic.SortedDictionary<string, string>();

            if (File.Exists(stringGpoSecRMMFileName))
            {
                XmlDocument objXMLDocCurrentSecRMMGPO = new XmlDocument();
                // A null resolver keeps the loader from fetching external resources the file
                // refers to.
                objXMLDocCurrentSecRMMGPO.XmlResolver = null;
                bool boolLoadedXMLDocument = false;
                try
                {
                    objXMLDocCurrentSecRMMGPO.Load(stringGpoSecRMMFileName);
                    boolLoadedXMLDocument = true;
                }
                catch (Exception) { }
                // A parse failure is swallowed and treated like a missing file.
                if (boolLoadedXMLDocument)
                {
                    XmlNodeList objXmlNodeListSecRMMSettings = objXMLDocCurrentSecRMMGPO.SelectNodes(stringXPath);
                    foreach (XmlNode objXmlNodeSecRMMSetting in objXmlNodeListSecRMMSettings)
                    {
                        // Nodes are skipped and not counted if they have no id, an id that trims
                        // to empty, or no value attribute.
                        XmlAttribute objXmlAttributeSecRMMSettingId = objXmlNodeSecRMMSetting.Attributes[g_TEXTXPath5C];
                        if (objXmlAttributeSecRMMSettingId != null)
                        {
                            string stringSecRMMPropertyName = objXmlAttributeSecRMMSettingId.InnerText.Trim();
                            if (stringSecRMMPropertyName.Length != 0)
                            {
                                XmlAttribute objXmlAttributeSecRMMSettingValue = objXmlNodeSecRMMSetting.Attributes[g_TEXTXPath5D];
                                if (objXmlAttributeSecRMMSettingValue != null)
                                {
                                    string stringSecRMMPropertyValue = objXmlAttributeSecRMMSettingValue.InnerText.Trim();
                                    // Ids must be unique after trimming. Add throws
                                    // ArgumentException on a repeated key, and nothing here
                                    // catches it.
                                    m_OrderedDictionaryOfProperties.Add(stringSecRMMPropertyName, stringSecRMMPropertyValue);
                                    uintReturn++;
                                }
                            }
                        }
                    }

                }
            }
            // Runs whether or not the file was read, so every known setting name ends up in the
            // dictionary.
            uintReturn += FillInMissingProperties();
            return uintReturn;
        }

        /// <summary>
        /// Reads one setting straight from the file rather than the dictionary, so it reflects
        /// saves made since the last GetSecRMMProperties. Returns null when the file is missing or
        /// unparsable, when no Reg has that id, or when the Reg lacks a value attribute.
        /// </summary>
        public override string GetSecRMMProperty(string stringPropertyName_in)
        {
            string stringReturn = null;
            if (File.Exists(stringGpoSecRMMFileName))
            {
                XmlDocument objXMLDocCurrentSecRMMGPO = new XmlDocument();
                objXMLDocCurrentSecRMMGPO.XmlResolver = null;
                bool boolLoadedXMLDocument = false;
                try
                {
                    objXMLDocCurrentSecRMMGPO.Load(stringGpoSecRMMFileName);
                    boolLoadedXMLDocument = true;
                }
                catch (Exception) { }
                if (boolLoadedXMLDocument)
                {
                    // Adds an id predicate to the cached path; SNMP in computer scope gives
                    // /Applications/Application/Properties/Computer/Reg[@id='SNMP']. The requested
                    // name must match the stored id exactly, with no trimming.
                    string stringXPath;
                    stringXPath = this.stringXPath;
                    stringXPath += "[@";
                    stringXPath += g_TEXTXPath5C;
                    stringXPath += "='";
                    stringXPath += stringPropertyName_in;
                    stringXPath += "']";
                    XmlNode objXmlNodeSecRMMSetting = objXMLDocCurrentSecRMMGPO.SelectSingleNode(stringXPath);
                    if (objXmlNodeSecRMMSetting != null)
                    {
                        XmlAttribute objXmlAttributeSecRMMSettingValue = objXmlNodeSecRMMSetting.Attributes[g_TEXTXPath5D];
                        if (objXmlAttributeSecRMMSettingValue != null)
                        {
                            stringReturn = objXmlAttributeSecRMMSettingValue.Value.Trim();
                        }
                    }
                }
            }
            return stringReturn;
        }
        /// <summary>
        /// Writes one setting and returns 0 on every path. If an existing file fails to load, a
        /// message box is shown and nothing is written. Otherwise the file is saved even when the
        /// element could not be placed. Save is outside any try, so a write error reaches the
        /// caller.
        /// </summary>
        public override uint SetSecRMMProperty(string stringSecRMMPropertyName_in, string stringSecRMMPropertyValue_in)
        {
            uint uintReturn = 0;
            bool boolGotSecRMMGPO = false;
            XmlDocument objXMLDocCurrentSecRMMGPO = new XmlDocument();
            objXMLDocCurrentSecRMMGPO.XmlResolver = null;
            string stringSecRMMPropertyValue;

            stringSecRMMPropertyValue = stringSecRMMPropertyValue_in;
            // Null becomes an empty value and anything else is trimmed, matching how the readers
            // trim values.
            if (stringSecRMMPropertyValue == null)
            {
                stringSecRMMPropertyValue = "";
            }
            else
            {
                stringSecRMMPropertyValue = stringSecRMMPropertyValue.Trim();
            }
            // An existing file that fails to parse is never overwritten: boolGotSecRMMGPO stays
            // false and the method ends at the message box.
            if (File.Exists(stringGpoSecRMMFileName))
            {
                try
                {
                    objXMLDocCurrentSecRMMGPO.Load(stringGpoSecRMMFileName);
                    boolGotSecRMMGPO = true;
                }
                catch (Exception) { }
            }
            else
            {
                // Crate the XML file for the GPO to hold the secRMM settings (minimal if need be)
                XmlDeclaration objXmlDeclaration = objXMLDocCurrentSecRMMGPO.CreateXmlDeclaration("1.0", null, null);
                // Substring(1) drops the leading slash so the root is named Applications. Only one
                // of the Computer and User elements is attached, chosen by scope.
                XmlElement objXmlElementApplications = objXMLDocCurrentSecRMMGPO.CreateElement(g_TEXTXPath1.Substring(1));
                XmlElement objXmlElementApplication = objXMLDocCurrentSecRMMGPO.CreateElement(g_TEXTXPath2);
                XmlElement objXmlElementProperties = objXMLDocCurrentSecRMMGPO.CreateElement(g_TEXTXPath3);
                XmlElement objXmlElementAppliedTo = objXMLDocCurrentSecRMMGPO.CreateElement(g_TEXTXPath4A);
                XmlElement objXmlElementGPOIsUserSpecific = objXMLDocCurrentSecRMMGPO.CreateElement(g_TEXTXPath4B);

                objXMLDocCurrentSecRMMGPO.AppendChild(objXmlDeclaration);
                objXMLDocCurrentSecRMMGPO.AppendChild(objXmlElementApplications);
                objXmlElementApplications.AppendChild(objXmlElementApplication);
                objXmlElementApplication.AppendChild(objXmlElementProperties);
                if (m_enumComputerOrUser == enumComputerOrUser.User)
                {
                    objXmlElementProperties.AppendChild(objXmlElementGPOIsUserSpecific);
                }
                else
                {
                    objXmlElementProperties.AppendChild(objXmlElementAppliedTo);
                }
                boolGotSecRMMGPO = true;
            }
            if (boolGotSecRMMGPO)
            {
                string stringXPath;
                XmlNode objXmlNodeSecRMMProperty;
                // Same id-predicate path as GetSecRMMProperty. In a freshly built document it
                // matches nothing, so the insert branch runs.
                stringXPath = stringXPath = stringXPath = this.stringXPath + "[@" + g_TEXTXPath5C + "='" + stringSecRMMPropertyName_in + "']"; 
                objXmlNodeSecRMMProperty = objXMLDocCurrentSecRMMGPO.SelectSingleNode(stringXPath);
                // An existing element keeps its place and its other attributes; only its value is
                // replaced or added.
                if (objXmlNodeSecRMMProperty != null)
                {
                    XmlAttribute objXmlAttributeSecRMMSettingValue = objXmlNodeSecRMMProperty.Attributes[g_TEXTXPath5D];
                    if (objXmlAttributeSecRMMSettingValue != null)
                    {
                        objXmlAttributeSecRMMSettingValue.InnerText = stringSecRMMPropertyValue;
                    }
                    else
                    {
                        ((XmlElement)objXmlNodeSecRMMProperty).SetAttribute(g_TEXTXPath5D, stringSecRMMPropertyValue);
                    }
                }
                else
                {
                    // XML file for this setting does not currently exist - add it
                    XmlElement objXmlElementSecRMMSetting = objXMLDocCurrentSecRMMGPO.CreateElement(g_TEXTXPath5A);
                    objXmlElementSecRMMSetting.SetAttribute(g_TEXTXPath5C, stringSecRMMPropertyName_in);
                    objXmlElementSecRMMSetting.SetAttribute(g_TEXTXPath5D, stringSecRMMPropertyValue);
                    // Now find the current parent for this setting so I can add it
                    // Since the subnode did not exist, the current node is the user/computer node
                    int intPos = stringXPath.LastIndexOf(g_TEXTXPathSeparator);
                    // Cutting at the last slash turns .../Computer/Reg[@id='X'] into .../Computer.
                    if (intPos > 0)
                    {
                        stringXPath = stringXPath.Substring(0, intPos);
                        objXmlNodeSecRMMProperty = objXMLDocCurrentSecRMMGPO.SelectSingleNode(stringXPath);
                        if (objXmlNodeSecRMMProperty != null)
                        {
                            // This is the best case scenario
                            // The SecRMMXML file for the GPO exists and has the user/computer node in the file
                            objXmlNodeSecRMMProperty.AppendChild(objXmlElementSecRMMSetting);
                        }
                        else
                        {
                            // The SecRMMXML file for the GPO does not have the user or computer node
                            // Need to add that add the setting
                            string stringGPOUserOrComputer = null;
                            // Same scope choice as stringXPath, so UNINITIALIZED creates a
                            // Computer element.
                            if (m_enumComputerOrUser == enumComputerOrUser.User)
                            {
                                stringGPOUserOrComputer = g_TEXTXPath4B;
                            }
                            else
                            {
                                stringGPOUserOrComputer = g_TEXTXPath4A;
                            }
                            XmlElement objXmlElementGPOUserOrComputer = objXMLDocCurrentSecRMMGPO.CreateElement(stringGPOUserOrComputer);
                            // xml file for GPO exists, but not the property
                            intPos = stringXPath.LastIndexOf(g_TEXTXPathSeparator);
                            // Cutting once more gives .../Properties, and the new scope element is
                            // appended there with the setting inside it. If Properties is missing
                            // too, the setting is not added but the file is still saved.
                            if (intPos > 0)
                            {
                                stringXPath = stringXPath.Substring(0, intPos);
                                objXmlNodeSecRMMProperty = objXMLDocCurrentSecRMMGPO.SelectSingleNode(stringXPath);
                                if (objXmlNodeSecRMMProperty != null)
                                {
                                    objXmlElementGPOUserOrComputer.AppendChild(objXmlElementSecRMMSetting);
                                    objXmlNodeSecRMMProperty.AppendChild(objXmlElementGPOUserOrComputer);
                                }
                            }
                        }
                    }
                }
                // Writes to the cached path, creating the file if it was built in memory, provided
                // its folder exists.
                objXMLDocCurrentSecRMMGPO.Save(stringGpoSecRMMFileName);

                try
                {
                    // Notify GPO Editor that an update was made
                    GPOEditorDllWrapper objGPODLLWrapper = new GPOEditorDllWrapper();
                    // Only Computer scope counts as machine for the editor. Notification errors
                    // are ignored because the file is already saved.
                    bool boolMachine = (m_enumComputerOrUser == enumComputerOrUser.Computer);
                    bool boolUpdateGPO = true;
                    objGPODLLWrapper.CallGPOPolicyChanged2(boolMachine, boolUpdateGPO);
                }
                catch (Exception) {}

            }
            else
            {
                MessageBox.Show("Could not retrieve or create the GPO XML\nSecRMMGPO.SetSecRMMProperty");
            }
            return uintReturn;
        }

        /// <summary>
        /// No trap is sent from the GPO editor; the user is told so, and null is returned as in the
        /// base class.
        /// </summary>
        public override string TestSNMPTrap(string stringTestSNMPTrapText_in)
        {
            MessageBox.Show("Sending a SNMP test trap in the GPO\neditor is not supported.");
            return null;
        }
    }
}
