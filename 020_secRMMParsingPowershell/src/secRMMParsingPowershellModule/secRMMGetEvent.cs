/*
 * Wraps secRMMEventBaseClass.CreateEventRecord so that a failure while building one event yields
 * null instead of an exception. The cmdlet calls ProcessEventRecord once per input record.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Management;

namespace secRMMParsingPowershellModule
{
    // Mundane class for converting raw data to secRMMEvent class
    public class secRMMGetEvent
    {
        /// <summary>
        /// Exceptions from record creation do not escape, so callers must expect a null result.
        /// </summary>
        public secRMMParsing.secRMMEventInterface ProcessEventRecord(long longId_in, DateTime DateTimeCreated_in, String stringMachineName_in, String stringMessage_in)
        {
            // Build secRMMEvent Object known by specific event.
            secRMMParsing.secRMMEventBaseClass objectEventRecordRaw = null;
            try
            {
                // Any exception here leaves objectEventRecordRaw null, and that null is what the
                // cmdlet writes to the pipeline.
                objectEventRecordRaw = secRMMParsing.secRMMEventBaseClass.CreateEventRecord(longId_in, DateTimeCreated_in, stringMachineName_in, stringMessage_in);
            }
            catch (Exception objectException)
            {
                String stringMessage = "ProcessEventRecord: Exception" + '\n' + objectException.Message + "\nEvent ID: " + longId_in.ToString() + ", Date: " + DateTimeCreated_in.ToString() + ", Computer: " +stringMachineName_in;
                stringMessage += (objectException.Message == "Object reference not set to an instance of an object.") ? "\nCheck that secRMM is installed on " + stringMachineName_in + "." : "";
            }
            return (objectEventRecordRaw);
        }
    }
}
