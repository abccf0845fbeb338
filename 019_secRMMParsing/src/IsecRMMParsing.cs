/*
 * Declares the dispatch-only COM contract that turns one event record (id, creation time, machine
 * name, message text) into a parsed event object.
 */
using System;
using System.Runtime.InteropServices;

namespace secRMMParsing
{
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IsecRMMParsing
	{
        secRMMEventInterface ProcessEventRecord(long longId_in,
                                [MarshalAs(UnmanagedType.Struct)]
                               System.DateTime DateTimeCreated_in,
                               string stringMachineName_in,
                               string stringMessage_in);
	}
}
