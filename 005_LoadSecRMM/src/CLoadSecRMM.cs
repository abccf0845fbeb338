/*
 * Creates and commits a new instance of the secRMMWMIProvider class in the local secRMM WMI
 * namespace, then optionally logs the run. Main joins its arguments, calls LoadSecRMM inside a try
 * block, and keeps only the exception message on failure. A line is appended to LoadSecRMM.log
 * beside the executable only when arguments were passed.
 */
using System;
using System.IO;
using System.Security;
using System.Management;
using Microsoft.Win32;


namespace LoadSecRMM
{
  class CLoadSecRMM
  {

    private static void LoadSecRMM()
    {

      //Connect to secRMM WMI Namespace
      string sSecRMMNamespace = @"\\.\root\CIMV2\secRMM";
      ConnectionOptions oConnOptions = new ConnectionOptions();
      ManagementScope oSecRMMMngmntScope = new ManagementScope(sSecRMMNamespace, oConnOptions);
      // Throws if the namespace cannot be reached; Main catches this and records the message.
      oSecRMMMngmntScope.Connect();

      //Connect to secRMM WMI class
      ManagementPath oManagementMgntPath = new ManagementPath("secRMMWMIProvider");
      ObjectGetOptions oMgtObjectGetOptions = new ObjectGetOptions();

      ManagementClass oSecRMMWMIClass;
      oSecRMMWMIClass = new ManagementClass(oSecRMMMngmntScope, oManagementMgntPath, oMgtObjectGetOptions);

      //Create instance of secRMM WMI class
      oSecRMMWMIClass.Get();

      ManagementObject oSecRMMWMIClass_Instance;
      oSecRMMWMIClass_Instance = oSecRMMWMIClass.CreateInstance();

      //Create options
      PutOptions oPuts = new PutOptions();
      
      //Commit the instance
      oSecRMMWMIClass_Instance.Put(oPuts);

      oSecRMMWMIClass_Instance.Dispose();
      oSecRMMWMIClass.Dispose();

    }

    private static void Main(string[] args)
    {
      string sArgs="";

      //Build arg string
      if (args.Length > 0) 
      {
        // Joins with comma separators, so arguments "a" and "b" give "a, b".
        for (int x=0; x<args.Length; x++) {  
          if (x > 0) {
            sArgs=sArgs + ", ";
          }
  	      sArgs=sArgs + args[x];
        }
      }
  
      string sException=null;
      try
      {   
        LoadSecRMM();
      }
      catch (Exception e)
      {
         // Failure is swallowed so logging still runs; the stack trace is discarded.
         sException = e.Message; 
      }

      //Log if args has values
      if (sArgs.Length > 0) 
      {
        using (StreamWriter outputFile = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "LoadSecRMM.log"))
        outputFile.WriteLine("{0}, {1}, {2}{3}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString(), sArgs, sException==null ? "" : ", " + sException);
      }

    }
  }
}
