/*
 * COM-visible entry point that hands each event record to secRMMEventBaseClass.CreateEventRecord
 * and returns the resulting event object. If creation throws, the exception is caught, a
 * diagnostic text with the event id, date and computer name is assembled, and null is returned.
 */
using System;
using System.Runtime.InteropServices;

namespace secRMMParsing
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this class only through the dispatch
    /// interface IsecRMMParsing.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ProgId("secRMMParsing.dll")]
    [Guid("172802D8-6A7C-46AC-903D-F0F6329283FC")]
    public class secRMMParsing : IsecRMMParsing
    {
        [ComVisible(true)]
        public secRMMEventInterface
            ProcessEventRecord(long longId_in,
                                [MarshalAs(UnmanagedType.Struct)]
                               System.DateTime DateTimeCreated_in,
                               string stringMachineName_in,
                               string stringMessage_in)
        {
            // This stays null when CreateEventRecord throws, so callers must check for a null
            // result.
            secRMMEventBaseClass secRMMEventRecord = null;
            try
            {
                secRMMEventRecord = secRMMEventBaseClass.CreateEventRecord(
                    longId_in, DateTimeCreated_in, stringMachineName_in, stringMessage_in);
            }
            catch (Exception e)
            {
                string stringOutput = "ProcessEventRecord: Exception" 
                    + "\n" + e.Message + "\nEvent ID: " + longId_in.ToString()
                    + ", Date: " + DateTimeCreated_in.ToString() + ", Computer: " +  stringMachineName_in;
                if (e.Message == "Object reference not set to an instance of an object.")
                {
                    stringOutput += "\n";
                    stringOutput += "Check that secRMM is installed on " + stringMachineName_in + ".";
                }
            }
            return secRMMEventRecord;
        }

    }
}
