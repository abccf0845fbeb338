/*
 * Implements the Get-secRMMEventData cmdlet, which turns event data into objects from
 * secRMMGetEvent.ProcessEventRecord and writes them to the pipeline. BeginProcessing registers an
 * assembly resolver, sets up logging and creates the shared secRMMGetEvent. ProcessRecord runs for
 * each pipeline input and handles one of three parameter sets: the SCCM switch fetches events
 * through secRMMGetEventFromSCCM, EventLogRecordObject reads EventLogRecord objects, and
 * EventLogRecordProperty takes parallel arrays of Id, TimeCreated, MachineName and Message.
 * EndProcessing drops the shared object and ends logging. The resolver loads
 * secRMMSCCMRemoteConnect from a folder under an install directory read from the registry.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Diagnostics.Eventing.Reader;
using System.Reflection;
using Microsoft.Win32;

using secRMMParsingPowershell;
using secRMMParsingPowershell.SCCM;
using secRMMParsing;


#region "Documentation"
// Other Relevant Links:
// http://msdn.microsoft.com/en-us/library/dd878270
// http://msdn.microsoft.com/en-us/library/system.diagnostics.eventing.reader.aspx
#endregion "Documentation"
namespace secRMMParsingPowershellModule
{
    /// <summary>
    /// DefaultParameterSetName picks EventLogRecordObject when PowerShell cannot tell the sets
    /// apart from the supplied parameters.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "secRMMEventData", DefaultParameterSetName="EventLogRecordObject")]
    [OutputType(typeof(secRMMEventInterface))]
    public class GetSecRMMEventData : Cmdlet
    {
        #region Powershell Cmdlet Input Parameters

        private EventLogRecord[] m_EventLogRecords;

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true, ParameterSetName = "EventLogRecordObject")]
        [ValidateNotNullOrEmpty()]public EventLogRecord[] EventLogRecords
        {
            get { return m_EventLogRecords; }
            set { m_EventLogRecords = value; }
        }

        private int[] m_Id;

        /// <summary>
        /// Id is the only mandatory member of the property set. The optional arrays are read at
        /// Id's positions, so each one that is supplied must be at least as long as Id.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName=true, ValueFromPipeline=true, Mandatory = true, ParameterSetName = "EventLogRecordProperty")]
        public int[] Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        private System.DateTime[] m_TimeCreated;

        [Parameter(ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, ParameterSetName = "EventLogRecordProperty")]
        public System.DateTime[] TimeCreated
        {
            get { return m_TimeCreated; }
            set { m_TimeCreated = value; }
        }


        private System.String[] m_MachineName;

        [Parameter(ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, ParameterSetName = "EventLogRecordProperty")]
        public String[] MachineName
        {
            get { return m_MachineName; }
            set { m_MachineName = value; }
        }

        private System.String[] m_Message;

        [Parameter(ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, ParameterSetName = "EventLogRecordProperty")]
        public String[] Message
        {
            get { return m_Message; }
            set { m_Message = value; }
        }

        private Boolean m_boolUseSCCM;
        /// <summary>
        /// A switch in its own parameter set; when it is present, ProcessRecord takes the SCCM
        /// branch ahead of the other two.
        /// </summary>
        [Parameter(ParameterSetName = "SCCM")]
        public SwitchParameter SCCM
        {
            get { return m_boolUseSCCM; }
            set { m_boolUseSCCM = value; }
        }

        #endregion Powershell Cmdlet Input Parameters

        #region Powershell Cmdlet methods

        private secRMMGetEvent m_secRMMGetEvent;
        private bool m_boolSetResolveEventHandler;

        protected override void BeginProcessing()
        {
            // Create ResolveEventHandler for setting probe path where dlls (e.g., secRMMSCCMRemoteConnect) are located.
            if (!m_boolSetResolveEventHandler)
            {
                // Registered before ProcessRecord runs, so when the runtime cannot find
                // secRMMSCCMRemoteConnect by normal probing it asks ResolveEventHandler.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEventHandler);
                m_boolSetResolveEventHandler = true;
            }

            // Logging is set up before the first Log call; until Setup finds the debug flag on,
            // Log writes nothing.
            secRMMLogging.Setup();
            secRMMLogging.Log("cmdlet, BeginProcessing");
            base.BeginProcessing();

            m_secRMMGetEvent = new secRMMGetEvent();
        }

        protected override void EndProcessing()
        {
            secRMMLogging.Log("cmdlet, EndProcessing");
            // secRMMLogging is static, so Terminate clears its state for the whole process, and
            // later Log calls do nothing.
            m_secRMMGetEvent = null;
            secRMMLogging.Terminate();
            base.EndProcessing();
        }

        protected override void ProcessRecord()
        {
            Boolean boolProcessedInput = false;
            secRMMEventInterface objectEventRecordRaw = null;

            // Process SCCM ParameterSet
            if (m_boolUseSCCM)
            {
                secRMMLogging.Log("cmdlet, ProcessRecord: SCCM Parameterset");
                secRMMGetEventFromSCCM objectEventsSCCM = new secRMMGetEventFromSCCM();

                // The fetch receives the shared m_secRMMGetEvent, and the returned array is
                // written to the pipeline one object at a time.
                secRMMEventInterface[] arrayEvents = objectEventsSCCM.GetSecRMMEventDataFromSCCM(m_secRMMGetEvent);
                secRMMLogging.Log("cmdlet, ProcessRecord: record count: " + arrayEvents.Length);
                foreach (secRMMEventInterface objectEventTemp in arrayEvents)
                {
                    WriteObject(objectEventTemp);
                }
                boolProcessedInput = true;
            }
            // Process EventLogRecord ParameterSet
            else if (m_EventLogRecords != null)
            {
                secRMMLogging.Log("cmdlet, ProcessRecord: EventLogRecord Parameterset");
                foreach (EventLogRecord objectEventLogRecord in m_EventLogRecords)
                {
                    // A record without TimeCreated is stamped with the current local time.
                    // FormatDescription supplies the rendered message text that the parser reads.
                    objectEventRecordRaw = m_secRMMGetEvent.ProcessEventRecord(objectEventLogRecord.Id, objectEventLogRecord.TimeCreated.HasValue ? objectEventLogRecord.TimeCreated.Value : DateTime.Now, objectEventLogRecord.MachineName, objectEventLogRecord.FormatDescription());
                    WriteObject(objectEventRecordRaw);
                }
                boolProcessedInput = true;
            }
            // Process EventLogRecordProperty ParameterSet
            else
            {
                secRMMLogging.Log("cmdlet, ProcessRecord: EventLogRecordProperty Parameterset");
                int intIndex = 0;
                foreach (int intId in this.Id)
                {
                    long longId = (long)intId;
                    // Each optional array is read at the same index as Id, e.g. the third Id pairs
                    // with TimeCreated[2]. A missing array yields null, and a null time falls back
                    // to DateTime.Now.
                    System.DateTime? DateTimeCreated = this.TimeCreated != null ? this.TimeCreated[intIndex] : (System.DateTime?)null;
                    String stringMachineName = this.MachineName != null ? this.MachineName[intIndex] : null;
                    String stringMessage = this.Message != null ? this.Message[intIndex] : null;
                    objectEventRecordRaw = m_secRMMGetEvent.ProcessEventRecord(longId, DateTimeCreated.HasValue ? DateTimeCreated.Value : System.DateTime.Now, stringMachineName, stringMessage);
                    WriteObject(objectEventRecordRaw);
                    ++intIndex;
                }
                boolProcessedInput = true;
            }

            if (!boolProcessedInput)
            {
                secRMMLogging.Log("cmdlet, ProcessRecord: ERROR Unknown Parameterset");
            }
        }
        #endregion Powershell Cmdlet methods

        #region Powershell Cmdlet helper methods

        /// <summary>
        /// Event handler for setting specific probe path so secRMMSCCMRemoteConnect.dll
        /// can be found.
        /// </summary>
        public static Assembly ResolveEventHandler(object sender, ResolveEventArgs ResolveEventArgs_in)
        {
            Assembly objectAssembly = null;
            // Keeps only the simple name, e.g. "secRMMSCCMRemoteConnect, Culture=neutral,
            // PublicKeyToken=null" becomes "secRMMSCCMRemoteConnect".
            String stringAssemblyName = ResolveEventArgs_in.Name.Split(',')[0];
            String[] arrayStringAssemblyNames = new String[] {"secRMMSCCMRemoteConnect"};
            secRMMLogging.Log("cmdlet, ResolveEventHandler " + stringAssemblyName);

            // Only this one name is handled; for any other request null is returned and the
            // runtime reports its usual load failure.
            if (stringAssemblyName.Equals(arrayStringAssemblyNames[0], StringComparison.CurrentCultureIgnoreCase))
            {
                // The registry value is joined without adding a separator, so it must already end
                // with one. If the lookup returned null, the result is the relative path
                // AdminUtils\SCCM\.
                String stringDllPath = GetDllFullPath() + @"AdminUtils\SCCM\";
                if(System.IO.Directory.Exists(stringDllPath))
                {
                    string stringDllFullPath = stringDllPath + stringAssemblyName + ".dll";
                    try
                    {
                        secRMMLogging.Log("cmdlet, ResolveEventHandler LoadFile " + stringDllFullPath);
                        // A load failure is swallowed and null is returned, so the runtime fails
                        // the load as it would without the handler.
                        objectAssembly = Assembly.LoadFile(stringDllFullPath);
                    }
                    catch (Exception)
                    {
                        // ignore errors and continue with search
                    }
                }
            }
            return (objectAssembly);
        }

        static String GetDllFullPath()
        {
            String stringDllFullPath = null;
            if (stringDllFullPath == null)
            {
                try
                {
                    // Get install directory of mmc secRMM snapin.
                    const string MMC_SNAPIN_64_REG_PATH = @"SOFTWARE\Microsoft\MMC\SnapIns\FX:{4bbd4ebc-d808-4efc-b0a6-83c62e4ac931}";
                    const string INSTALL_DIR_64_INSTALL_DIR_KEY = @"ApplicationBase";
                    // An empty machine name makes OpenRemoteBaseKey open the local
                    // HKEY_LOCAL_MACHINE. Any failure, such as OpenSubKey returning null for a
                    // missing key, ends in the catch, and the method returns null.
                    RegistryKey objectRegistryKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "");
                    objectRegistryKey = objectRegistryKey.OpenSubKey(MMC_SNAPIN_64_REG_PATH);
                    stringDllFullPath = (String)(objectRegistryKey.GetValue(INSTALL_DIR_64_INSTALL_DIR_KEY));
                }
                catch (Exception)
                {
                    // ignore errors and continue with search
                }
            }

            return (stringDllFullPath);
        }

        #endregion Powershell Cmdlet helper methods
    }
}
