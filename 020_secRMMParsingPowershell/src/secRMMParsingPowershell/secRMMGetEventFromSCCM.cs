/*
 * Reads secRMM status messages from SCCM over WMI and turns each one into a secRMM event object.
 * One joined WQL query returns a row for each pair of status message and insertion string. The
 * rows are grouped into a nested Scripting.Dictionary keyed by RecordID, which holds the message
 * fields plus an inner dictionary of insertion strings keyed by their index. A second pass walks
 * each grouped record, joins its insertion strings into one message text and hands the fields to
 * the caller's ProcessEventRecord, collecting the results in an array sized to the number of
 * distinct records.
 */
using System;
using secRMMParsing;
using System.Collections.Generic;
using WbemScripting;
using System.Management.Automation;
using ScriptingDictionaryHelperNS;
using secRMMParsingPowershellModule;
using secRMMParsingPowershell.SCCM;
using secRMMSCCMRemoteConnect;

namespace secRMMParsingPowershell
{
    public class secRMMGetEventFromSCCM
    {
        /// <summary>
        /// Returns one event per distinct RecordID, and a query with no rows gives an empty array.
        /// The supplied secRMMGetEvent builds each event, so its ProcessEventRecord decides what
        /// object comes back.
        /// </summary>
        public secRMMEventInterface[] GetSecRMMEventDataFromSCCM(secRMMGetEvent secRMMGetEvent_in)
        {
            secRMMEventInterface[] secrmmevents_out = null;
            try
            {
                SWbemServices objWMIService = new secRMMSCCMRemoteConnect.secRMMSCCMRemoteConnect().Connect();

                Scripting.Dictionary csharpdictionarySccmRecord = new Scripting.Dictionary();

                // The join repeats the message columns for every insertion string, so a message
                // with three insertion strings arrives as three rows sharing one RecordID.
                string myquery = "SELECT b.Time, b.RecordID, b.MachineName, b.MessageID,        c.InsStrIndex, c.InsStrValue, c.RecordID FROM SMS_StatusMessage b JOIN SMS_StatMsgInsStrings c ON b.RecordID = c.RecordID WHERE b.Component = 'secRMM'";
                SWbemObjectSet myobjEnumerator = objWMIService.ExecQuery(myquery, "WQL", 16, null);
                foreach (object myobj in myobjEnumerator)
                {
                    // Both wrappers read the same joined row object, one for the status message
                    // columns and one for the insertion string columns.
                    secRMMSCCMStatusMessageWrapper smMessagesWrapper = new secRMMSCCMStatusMessageWrapper(myobj);
                    secRMMSCCMStatMsgInsStringsWrapper smInsStringsWrapper = new secRMMSCCMStatMsgInsStringsWrapper(myobj);
                    string recordId_string = Convert.ToString(smMessagesWrapper.UInt64RecordId);
                    string insStrIndex_string = Convert.ToString(smInsStringsWrapper.UInt32InsStrIndex);

                    // The first row for a RecordID creates its record entry, and later rows only
                    // add their insertion string. Scripting.Dictionary.Add throws on an existing
                    // key, so two rows with the same RecordID and index would end the method with
                    // an exception.
                    if (!csharpdictionarySccmRecord.Exists(recordId_string))
                    {
                        Scripting.Dictionary csharpdictionarySccmRecordSccmRecordInfo = new Scripting.Dictionary();
                        csharpdictionarySccmRecordSccmRecordInfo.Add("Time", smMessagesWrapper.DateTimeTime);
                        csharpdictionarySccmRecordSccmRecordInfo.Add("Computer", smMessagesWrapper.stringMachineName);
                        csharpdictionarySccmRecordSccmRecordInfo.Add("MessageID", smMessagesWrapper.UInt32MessageId);
                        csharpdictionarySccmRecordSccmRecordInfo.Add("RecordID", smMessagesWrapper.UInt64RecordId);

                        Scripting.Dictionary csharpdictionarySccmRecordSccmRecordInfoString = new Scripting.Dictionary();
                        csharpdictionarySccmRecordSccmRecordInfoString.Add(insStrIndex_string, smInsStringsWrapper.stringInsStrValue);
                        csharpdictionarySccmRecordSccmRecordInfo.Add("MessageText", csharpdictionarySccmRecordSccmRecordInfoString);
                        csharpdictionarySccmRecord.Add(recordId_string, csharpdictionarySccmRecordSccmRecordInfo);
                    }
                    else
                    {
                        ((Scripting.Dictionary)((Scripting.Dictionary)csharpdictionarySccmRecord.get_Item(recordId_string)).get_Item("MessageText")).Add(insStrIndex_string, smInsStringsWrapper.stringInsStrValue);
                    }
                }

                // Keys() comes back through COM as a dynamic array, so it is enumerated once just
                // to count the records before the output array is sized.
                dynamic keyRecordIdArray = csharpdictionarySccmRecord.Keys();
                int keyRecordIdArray_count = 0;
                foreach (string keyRecordId in keyRecordIdArray)
                {
                    keyRecordIdArray_count++;
                }

                secrmmevents_out = new secRMMEventInterface[keyRecordIdArray_count];
                keyRecordIdArray_count = 0;
                // Scripting.Dictionary keeps insertion order, so events come out in the order in
                // which the first row of each record arrived from the query.
                foreach (string keyRecordId in keyRecordIdArray)
                {
                    dynamic csharpdictionarySccmRecordSccmRecordInfoKeys = csharpdictionarySccmRecord.get_Item(keyRecordId).Keys();
                    long logwatch_messageid = 0;
                    DateTime logwatch_time = DateTime.MinValue;
                    string logwatch_computer = null;
                    string logwatch_messagetext = "";
                    foreach (string keyInfo in csharpdictionarySccmRecordSccmRecordInfoKeys)
                    {
                        if (keyInfo == "MessageText")
                        {
                            // Insertion strings are joined with no separator in the order their
                            // rows arrived, not sorted by index. For example, "A" at index 0
                            // followed by "B" at index 1 gives "AB".
                            dynamic csharpitems = ((Scripting.Dictionary)((Scripting.Dictionary)csharpdictionarySccmRecord.get_Item(keyRecordId)).get_Item(keyInfo)).Items();
                            foreach (string itemMessageText in csharpitems)
                            {
                                logwatch_messagetext += itemMessageText;
                            }
                        }
                        else if (keyInfo == "RecordID")
                        {
                            Convert.ToUInt64((string)((Scripting.Dictionary)csharpdictionarySccmRecord.get_Item(keyRecordId)).get_Item(keyInfo).ToString());
                        }
                        else if (keyInfo == "MessageID")
                        {
                            // MessageID is what ends up in logwatch_messageid and is passed as the
                            // first argument to ProcessEventRecord.
                            logwatch_messageid = (long)Convert.ToUInt64((string)((Scripting.Dictionary)csharpdictionarySccmRecord.get_Item(keyRecordId)).get_Item(keyInfo).ToString());
                        }
                        else if (keyInfo == "Time")
                        {
                            // Time was stored as the wrapper's DateTime value, so a direct cast
                            // recovers it.
                            logwatch_time = (DateTime)((Scripting.Dictionary)csharpdictionarySccmRecord.get_Item(keyRecordId)).get_Item(keyInfo);
                        }
                        else if (keyInfo == "Computer")
                        {
                            // The dynamic result of get_Item is assigned straight to the string,
                            // which takes the machine name stored for this record.
                            logwatch_computer = ((Scripting.Dictionary)csharpdictionarySccmRecord.get_Item(keyRecordId)).get_Item(keyInfo);
                        }
                    }
                    // The counter reused from the sizing pass now picks the output slot. Both
                    // passes enumerate the same keys, so it ends exactly at the array length.
                    secrmmevents_out[keyRecordIdArray_count++] = secRMMGetEvent_in.ProcessEventRecord(logwatch_messageid, logwatch_time, logwatch_computer, logwatch_messagetext);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return (secrmmevents_out);
        }
    }
}
