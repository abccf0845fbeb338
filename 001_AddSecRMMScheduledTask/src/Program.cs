/*
 * Registers up to six Windows Task Scheduler tasks for secRMM, each running a program or script
 * from an action directory. Main takes that directory from the first argument or from the running
 * executable's folder. It then finds or creates a "secRMM" task folder, falling back to the root
 * folder, and calls ProcessTask once per task with a fixed task number. ProcessTask resolves the
 * action file through GetAction, skips any name ContainsTask already finds in the folder, and
 * dispatches to the matching AddTask method. Each AddTask method builds a TaskDefinition with
 * triggers and an exec action and registers it to run as SYSTEM; when the root folder is used,
 * boolIsRootFolder drops the event triggers and some registration settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32.TaskScheduler;
using System.Collections;
using System.IO;
using System.Reflection;

namespace AddSecRMMScheduledTask
{
    /// <summary>
    /// Holds only static members; all state flows through parameters, and the TaskService created
    /// in Main is shared by every task registration.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Runs in a fixed order: resolve the action directory, get or create the task folder, then
        /// register tasks 1 to 6 one after another. A task whose action file is missing, or whose
        /// name already exists, is skipped without stopping the others.
        /// </summary>
        static void Main( string[] args )
        {
            // step 1a: create task folder for secRMM
            string stringTaskFolderForSecRMM = "secRMM";
            //
            // step 2: add secRMM validation task
            //

            // BEGIN: Task definition, action file, and task name information
            // Task 1 = secRMM
            string stringTaskName1 = "secRMM";
            // Ends up as a directory path with a trailing backslash; the SCCM and Syslog
            // subdirectory paths below are built by plain string concatenation and rely on that
            // backslash.
            string stringDirectoryOfActions = null;
            // A file path is also accepted as the first argument; for example
            // "C:\secRMM\LoadSecRMM.exe" becomes "C:\secRMM\" after the attribute check below.
            if (args.Length != 0)
                stringDirectoryOfActions = args[0];
            else
                stringDirectoryOfActions = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // GetDirectoryName can return null or empty, for example for a root path, so the
            // normalisation below runs only when there is a value to inspect.
            if (!String.IsNullOrEmpty(stringDirectoryOfActions))
            {
                // Check if the directory param is a directory or file
                if ((File.GetAttributes(stringDirectoryOfActions) & FileAttributes.Directory) != FileAttributes.Directory)
                {
                    // use the directory that contains the file
                    stringDirectoryOfActions = Path.GetDirectoryName(stringDirectoryOfActions);
                }

                // Make sure we end in a backslash
                if (!stringDirectoryOfActions.EndsWith("\\"))
                    stringDirectoryOfActions += "\\";
            }

            // Resolved against the top-level action directory; task 4 uses the same executable
            // from the same place.
            string stringActionName1 = "LoadSecRMM.exe";

            // Task 2 = secRMMSCCMEvents
            string stringTaskName2 = "secRMMSCCMEvents";

            // Resolved against the "SCCM\" subdirectory that Main builds, not against the
            // top-level action directory.
            string stringActionName2 = "secRMMSCCMInterface.vbs";

            // Task 3 = secRMMSCCMUserConfiguration
            string stringTaskName3 = "secRMMSCCMUserConfiguration";

            // Also resolved against the "SCCM\" subdirectory, so tasks 2 and 3 share one location.
            string stringActionName3 = "secRMMSCCMUserConfiguration.vbs";

            // Task 4 = secRMMRDP
            string stringTaskName4 = "secRMMRDP";

            // Same executable as task 1, but the RDP task attaches it to different triggers.
            string stringActionName4 = "LoadSecRMM.exe";

            // Task 5 = secRMMEmailEvents
            string stringTaskName5 = "secRMMEmailEvents";

            // Resolved against the top-level action directory, like tasks 1 and 4.
            string stringActionName5 = "secRMMSendEmail.cmd";

            // Task 6 = secRMMSyslogEvents
            string stringTaskName6 = "secRMMSyslogEvents";

            // Resolved against the "Syslog\" subdirectory that Main builds just before task 6 is
            // processed.
            string stringActionName6 = "secRMMSendSyslog.cmd";

            // END: Task definition, action file, and task name information

            if (stringDirectoryOfActions != null)
            {
                // Create TaskService instance
                using (TaskService ts = new TaskService())
                {
                    // Set to true only when both getting and creating the secRMM folder fail. It
                    // is passed to every AddTask method, where it turns off the event triggers and
                    // the registration date, security descriptor and demand-start settings.
                    bool boolIsRootFolder = false;

                    // have to check if secRMM folder already exists
                    TaskFolder TaskFolderForSecRMM = null;

                    // A failed lookup leaves TaskFolderForSecRMM null, which is the signal for the
                    // creation attempt that follows.
                    try
                    {
                        TaskFolderForSecRMM = ts.GetFolder(stringTaskFolderForSecRMM);
                    }
                    catch (System.Exception e)
                    {
                        // don't do anything except eat the GetFolder exception
                        // if we can't get the folder, we'll have to create it, see below
                    }
                    // Reached on a first install, or whenever the lookup failed for any other
                    // reason.
                    if (TaskFolderForSecRMM == null)
                    {
                        // try to create it
                        try
                        {
                            // Creates the folder directly under the root folder, so the folder
                            // path is just "secRMM".
                            TaskFolderForSecRMM = ts.RootFolder.CreateFolder(stringTaskFolderForSecRMM);
                        }
                        catch (System.Exception e)
                        {
                            // if we didn't get the folder, resort to root folder below
                        }
                    }
                    // Last resort: tasks are placed in the root folder and marked with
                    // boolIsRootFolder so the AddTask methods register a reduced definition there.
                    if (TaskFolderForSecRMM == null)
                    {
                        TaskFolderForSecRMM = ts.RootFolder;
                        boolIsRootFolder = true;
                    }
                    // The fallback above assigns the root folder, so this block is entered unless
                    // RootFolder itself yields null.
                    if (TaskFolderForSecRMM != null)
                    {
                        // step 2: add secRMM validation task
                        ProcessTask(TaskFolderForSecRMM, ts, stringTaskName1, stringDirectoryOfActions, stringActionName1, boolIsRootFolder, 1);
                        //
                        // BEGIN: secRMMSCCMHandler
                        //
                        string location = stringDirectoryOfActions;
                        // get SCCM directory
                        location += "SCCM\\";

                        // add secRMM SCCM Interface event trigger task
                        string locationForActions = location;
                        // add the secRMM SCCM Interface event trigger task 
                        ProcessTask(TaskFolderForSecRMM, ts, stringTaskName2, locationForActions, stringActionName2, boolIsRootFolder, 2);

                        // add the secRMM SCCM User Configuration event trigger task 
                        ProcessTask(TaskFolderForSecRMM, ts, stringTaskName3, locationForActions, stringActionName3, boolIsRootFolder, 3);

                        // add the secRMM RDP event trigger task 
                        ProcessTask(TaskFolderForSecRMM, ts, stringTaskName4, stringDirectoryOfActions, stringActionName4, boolIsRootFolder, 4);

                        // add the secRMM Email event trigger task 
                        ProcessTask(TaskFolderForSecRMM, ts, stringTaskName5, stringDirectoryOfActions, stringActionName5, boolIsRootFolder, 5);

                        // add the secRMM Syslog event trigger task 
                        locationForActions = stringDirectoryOfActions;
                        // For an action directory of "C:\secRMM\", task 6 looks for its script
                        // under "C:\secRMM\Syslog\".
                        locationForActions += "Syslog\\";
                        // Task 6 is processed last; the SCCM "location" built earlier is not
                        // reused here, because locationForActions is rebuilt from the top-level
                        // directory.
                        ProcessTask(TaskFolderForSecRMM, ts, stringTaskName6, locationForActions, stringActionName6, boolIsRootFolder, 6);

                        //
                        // END: secRMMSCCMHandler
                        //
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when both checks pass: GetAction must find the action file, and no task with
        /// the same name may already exist in the folder. An existing task is therefore left
        /// untouched, even though the AddTask methods register with CreateOrUpdate. The Boolean
        /// returned by AddTask is discarded, so a failed registration shows only as a console
        /// message.
        /// </summary>
        private static void ProcessTask( TaskFolder TaskFolderForSecRMM_in, TaskService TaskService_in, string stringTaskName_in, string stringDirectoryOfActions_in, string stringActionName_in, bool boolIsRootFolder_in, int intTaskNumber_in )
        {
            // Gives the full path of the action file, or null when the directory or the file is
            // missing. The AddTask methods receive this full path, not just the file name.
            string stringAction = GetAction(stringDirectoryOfActions_in, stringActionName_in);
            if (stringAction != null)
            {
                // if the task already exists, ignore it
                if (!ContainsTask(TaskFolderForSecRMM_in, stringTaskName_in))
                {
                    // The number picks which trigger and action layout is built; any value outside
                    // 1 to 6 matches no case and registers nothing.
                    switch (intTaskNumber_in)
                    {
                        case 1:
                            {
                                AddTask1(stringDirectoryOfActions_in, TaskService_in, TaskFolderForSecRMM_in, boolIsRootFolder_in, stringAction, stringTaskName_in);
                            }
                            break;

                        case 2:
                            {
                                AddTask2(stringDirectoryOfActions_in, TaskService_in, TaskFolderForSecRMM_in, boolIsRootFolder_in, stringAction, stringTaskName_in);
                            }
                            break;

                        case 3:
                            {
                                AddTask3(stringDirectoryOfActions_in, TaskService_in, TaskFolderForSecRMM_in, boolIsRootFolder_in, stringAction, stringTaskName_in);
                            }
                            break;

                        case 4:
                            {
                                AddTask4(stringDirectoryOfActions_in, TaskService_in, TaskFolderForSecRMM_in, boolIsRootFolder_in, stringAction, stringTaskName_in);
                            }
                            break;

                        case 5:
                            {
                                AddTask5(stringDirectoryOfActions_in, TaskService_in, TaskFolderForSecRMM_in, boolIsRootFolder_in, stringAction, stringTaskName_in);
                            }
                            break;

                        case 6:
                            {
                                AddTask6(stringDirectoryOfActions_in, TaskService_in, TaskFolderForSecRMM_in, boolIsRootFolder_in, stringAction, stringTaskName_in);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Joins the directory and file name into a full path and returns it only when the
        /// directory exists and the file exists at that path; otherwise it returns null. For
        /// example, "C:\secRMM\SCCM" and "secRMMSCCMInterface.vbs" give
        /// "C:\secRMM\SCCM\secRMMSCCMInterface.vbs" when that file exists.
        /// </summary>
        private static string GetAction( string stringDirectoryOfAction_in, string stringActionName_in )
        {
            string stringAction = null;

            if (Directory.Exists(stringDirectoryOfAction_in))
            {
                // A trailing forward slash is accepted as well, so a directory given with "/" is
                // not given an extra separator.
                if (!stringDirectoryOfAction_in.EndsWith("\\") && !stringDirectoryOfAction_in.EndsWith("/"))
                {
                    stringDirectoryOfAction_in += "\\";
                }

                stringAction = stringDirectoryOfAction_in;
                stringAction += stringActionName_in;

                // Guards against registering a task that points at a missing file; ProcessTask
                // treats the resulting null as "skip this task".
                if (!File.Exists(stringAction))
                    stringAction = null;
            }

            return stringAction;
        }

        /// <summary>
        /// Returns true when any task in the folder has exactly the given name. The == comparison
        /// is ordinal and case-sensitive, so "secrmm" would not match an existing "secRMM".
        /// </summary>
        private static bool ContainsTask(TaskFolder TaskFolder_in, string stringTaskName_in)
        {
            bool boolIsTaskInFolder = false;

            // The loop keeps going after a match; the result is the same, since the flag only ever
            // moves from false to true.
            foreach (Task checkTask in TaskFolder_in.GetTasks())
            {
                if (checkTask.Name == stringTaskName_in)
                {
                    boolIsTaskInFolder = true;
                }
            }

            return boolIsTaskInFolder;
        }

        /// <summary>
        /// Builds the boot-time task that runs the action executable with no arguments. In a named
        /// folder it also gets a wake-from-sleep event trigger; in the root folder only the boot
        /// trigger is added. It returns true when registration succeeds and false after printing
        /// the exception message.
        /// </summary>
        private static bool AddTask1(string stringDirectoryOfAction_in, TaskService TaskService_in, TaskFolder TaskFolder_in, bool boolIsRootFolder_in, string stringAction_in, string stringTaskName_in)
        {
            bool boolIsTaskAdded = false;

            // Create new TaskDefinition and assign properties
            TaskDefinition td = TaskService_in.NewTask();
            // The registration date, security descriptor and on-demand start are applied only
            // outside the root folder.
            if (!boolIsRootFolder_in)
            {
                try
                {
                    // Setting this property can raise NotV1SupportedException, so the date is
                    // wrapped and dropped when it is not supported; the rest of the definition
                    // still proceeds.
                    td.RegistrationInfo.Date = DateTime.Now;
                }
                catch (NotV1SupportedException ex)
                {
                    // these are boot type tasks which have to set at least v2
                    //    so ignore if they try to set a version < 2
                }
                // Uses the same descriptor string that is later passed to RegisterTaskDefinition.
                td.RegistrationInfo.SecurityDescriptorSddlForm = "D:(A;;FA;;;SY)(A;;FA;;;SY)";
                td.Settings.AllowDemandStart = true;
            }
            td.RegistrationInfo.Description = "secRMM Boot and Power check";
            td.RegistrationInfo.Author = "Privoria";
            td.RegistrationInfo.Documentation = "http://www.privoria.example";
            // TimeSpan(0, 2, 0) is hours, minutes, seconds, so each run is limited to 2 minutes.
            td.Settings.ExecutionTimeLimit = new TimeSpan(0, 2, 0);
            // These two battery settings let the task start and keep running on battery power.
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.WakeToRun = false;
            // Runs with the highest available privileges of the SYSTEM principal used at
            // registration.
            td.Principal.RunLevel = TaskRunLevel.Highest;

            // assign boot trigger
            td.Triggers.Add(new BootTrigger());

            if (!boolIsRootFolder_in)
            {
                // assign wakeup trigger
                EventTrigger eventTriggerWakeup = new EventTrigger();
                // Event subscription XML that fires on event ID 1 from the
                // Microsoft-Windows-Power-Troubleshooter provider in the System log.
                eventTriggerWakeup.Subscription = "<QueryList><Query Id='0'><Select Path='System'>*[System[Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and EventID=1]]</Select></Query></QueryList>";
                td.Triggers.Add(eventTriggerWakeup);
            }

            // No working directory is given, unlike tasks 2, 3, 5 and 6, which pass the action
            // directory.
            ExecAction actionExec = new ExecAction(stringAction_in, "");
            td.Actions.Add(actionExec);

            // Register the task in the folder
            try
            {
                // CreateOrUpdate replaces a same-named task if one appears between the
                // ContainsTask check and this call. It runs under the SYSTEM service account,
                // which needs no password, hence null.
                TaskFolder_in.RegisterTaskDefinition(
                    stringTaskName_in,	// Name of the task
                    td,		            // Task definition object to register
                    TaskCreation.CreateOrUpdate,
                    "SYSTEM",						// Username 
                    null,						// Password 
                    TaskLogonType.ServiceAccount,			// LogonType 
                    "D:(A;;FA;;;SY)(A;;FA;;;SY)"
                    );

                // Reached only if registration did not throw; it is the sole path to a true
                // result.
                boolIsTaskAdded = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access-denied failures are printed the same way as other exceptions; neither
                // kind is rethrown.
                Console.WriteLine(ex.Message);
            }
            catch (System.Exception ex)
            {
                // unknown exception
                Console.WriteLine(ex.Message);
            }

            return boolIsTaskAdded;
        }

        /// <summary>
        /// Builds the SCCM events task. It is triggered by secRMM log events, passes each event's
        /// ID and record ID to the script through cscript, and is registered disabled. The result
        /// is true only when registration succeeds.
        /// </summary>
        private static bool AddTask2(string stringDirectoryOfAction_in, TaskService TaskService_in, TaskFolder TaskFolder_in, bool boolIsRootFolder_in, string stringAction_in, string stringTaskName_in)
        {
            bool boolIsTaskAdded = false;

            // Create new TaskDefinition and assign properties
            TaskDefinition td = TaskService_in.NewTask();
            if (!boolIsRootFolder_in)
            {
                try
                {
                    td.RegistrationInfo.Date = DateTime.Now;
                }
                catch (NotV1SupportedException ex)
                {
                    // these are boot type tasks which have to set at least v2
                    //    so ignore if they try to set a version < 2
                }
                td.RegistrationInfo.SecurityDescriptorSddlForm = "D:(A;;FA;;;SY)(A;;FA;;;SY)";
                td.Settings.AllowDemandStart = true;
            }
            td.RegistrationInfo.Description = "Send secRMM events to SCCM for reporting.";
            td.RegistrationInfo.Author = "Privoria";
            td.RegistrationInfo.Documentation = "http://www.privoria.example";
            td.Settings.ExecutionTimeLimit = new TimeSpan(0, 2, 0);
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.WakeToRun = false;
            // Queue makes overlapping triggers run one after another rather than in parallel, so
            // each event in a burst still gets its own run.
            td.Settings.MultipleInstances = TaskInstancesPolicy.Queue;
            // The task is registered disabled and does not run until it is enabled in Task
            // Scheduler.
            td.Settings.Enabled = false;
            td.Principal.RunLevel = TaskRunLevel.Highest;

            if (!boolIsRootFolder_in)
            {
                // assign event trigger
                EventTrigger eventTriggerLastLogon = new EventTrigger();
                // Only the trigger is enabled here; the task as a whole stays disabled through
                // Settings.Enabled above.
                eventTriggerLastLogon.Enabled = true;
                string stringSubscriptionLastLogon = "";
                stringSubscriptionLastLogon += "<QueryList>";
                stringSubscriptionLastLogon += "<Query Id='0' Path='secRMM'>";
                // The XPath sits inside XML, so the comparison operators must stay escaped as &gt;
                // and &lt;; this selects every secRMM log event with an ID from 300 to 900
                // inclusive.
                stringSubscriptionLastLogon += "<Select Path='secRMM'>*[System[((EventID &gt;= 300 and EventID &lt;= 900))]]</Select>";
                stringSubscriptionLastLogon += "</Query>";
                stringSubscriptionLastLogon += "</QueryList>";
                eventTriggerLastLogon.Subscription = stringSubscriptionLastLogon;

                // Each ValueQueries entry maps a name to an XPath in the firing event; the name is
                // referenced as $(eventID) or $(eventRecordID) in the action arguments, and Task
                // Scheduler substitutes the extracted value at run time.
                eventTriggerLastLogon.ValueQueries.Add("eventID", "Event/System/EventID");
                eventTriggerLastLogon.ValueQueries.Add("eventRecordID", "Event/System/EventRecordID");

                td.Triggers.Add(eventTriggerLastLogon);
            }

            // Kept quoted, with %SystemRoot% left in the string rather than resolved by this
            // program.
            string stringAction = "\"%SystemRoot%\\System32\\cscript.exe\"";
            // For event 305 with record 1234, the arguments are: //B "<action
            // dir>\SCCM\secRMMSCCMInterface.vbs" 305 1234; //B runs cscript in batch mode. Outside
            // a named folder, no value queries exist to fill the placeholders.
            string stringArguments = " //B \"" + stringAction_in + "\" $(eventID) $(eventRecordID)";
            // The third argument sets the working directory to the action directory, so relative
            // paths in the script resolve from there.
            ExecAction actionExec = new ExecAction(stringAction, stringArguments, stringDirectoryOfAction_in);
            td.Actions.Add(actionExec);

            // Register the task in the folder
            try
            {
                TaskFolder_in.RegisterTaskDefinition(
                    stringTaskName_in,	// Name of the task
                    td,		            // Task definition object to register
                    TaskCreation.CreateOrUpdate,
                    "SYSTEM",						// Username 
                    null,						// Password 
                    TaskLogonType.ServiceAccount,			// LogonType 
                    "D:(A;;FA;;;SY)(A;;FA;;;SY)"
                    );

                boolIsTaskAdded = true;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return boolIsTaskAdded;
        }

        /// <summary>
        /// Builds the SCCM user-configuration task. It is triggered by Security log events and
        /// passes the event and user details to a script through cscript. It is registered disabled
        /// and returns true only when registration succeeds.
        /// </summary>
        private static bool AddTask3(string stringDirectoryOfAction_in, TaskService TaskService_in, TaskFolder TaskFolder_in, bool boolIsRootFolder_in, string stringAction_in, string stringTaskName_in)
        {
            bool boolIsTaskAdded = false;

            // Create new TaskDefinition and assign properties
            TaskDefinition td = TaskService_in.NewTask();
            if (!boolIsRootFolder_in)
            {
                try
                {
                    td.RegistrationInfo.Date = DateTime.Now;
                }
                catch (NotV1SupportedException ex)
                {
                    // these are boot type tasks which have to set at least v2
                    //    so ignore if they try to set a version < 2
                }
                td.RegistrationInfo.SecurityDescriptorSddlForm = "D:(A;;FA;;;SY)(A;;FA;;;SY)";
                td.Settings.AllowDemandStart = true;
            }
            td.RegistrationInfo.Description = "SCCM User Configuration Handler.";
            td.RegistrationInfo.Author = "Privoria";
            td.RegistrationInfo.Documentation = "http://www.privoria.example";
            td.Settings.ExecutionTimeLimit = new TimeSpan(0, 2, 0);
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.WakeToRun = false;
            td.Settings.MultipleInstances = TaskInstancesPolicy.Queue;
            td.Settings.Enabled = false;
            td.Principal.RunLevel = TaskRunLevel.Highest;

            if (!boolIsRootFolder_in)
            {
                // assign event trigger
                EventTrigger eventTriggerLastLogon = new EventTrigger();

                eventTriggerLastLogon.Enabled = true;
                string stringSubscriptionLastLogon = "";
                stringSubscriptionLastLogon += "<QueryList>";

                // One query with two Select elements. An event fires the trigger if it matches
                // either Select.
                stringSubscriptionLastLogon += "<Query Id='0' Path='Security'>";
                stringSubscriptionLastLogon += "<Select Path='Security'>";
                // Event ID filter for the first Select; the " and " that follows narrows it
                // further to events whose LogonType data is 2, 10 or 11.
                stringSubscriptionLastLogon += "*[System[(EventID = 4624 or EventID = 528)]]";
                stringSubscriptionLastLogon += " and ";
                stringSubscriptionLastLogon += "*[EventData[Data[@Name='LogonType'] and (Data='2' or Data='10' or Data='11')]]";

                stringSubscriptionLastLogon += "</Select>";

                stringSubscriptionLastLogon += "<Select Path='Security'>";
                // The second Select matches these IDs with no LogonType filter.
                stringSubscriptionLastLogon += "*[System[(EventID = 4647 or EventID = 538)]]";
                stringSubscriptionLastLogon += "</Select>";

                stringSubscriptionLastLogon += "</Query>";

                stringSubscriptionLastLogon += "</QueryList>";
                eventTriggerLastLogon.Subscription = stringSubscriptionLastLogon;

                eventTriggerLastLogon.ValueQueries.Add("eventID", "Event/System/EventID");
                eventTriggerLastLogon.ValueQueries.Add("eventRecordID", "Event/System/EventRecordID");
                // These three queries read named fields from the event's EventData section and
                // fill the $(TargetUserSid), $(TargetUserName) and $(TargetDomainName)
                // placeholders below.
                eventTriggerLastLogon.ValueQueries.Add("TargetUserSid", "Event/EventData/Data[@Name='TargetUserSid']");
                eventTriggerLastLogon.ValueQueries.Add("TargetUserName", "Event/EventData/Data[@Name='TargetUserName']");
                eventTriggerLastLogon.ValueQueries.Add("TargetDomainName", "Event/EventData/Data[@Name='TargetDomainName']");

                td.Triggers.Add(eventTriggerLastLogon);
            }

            string stringAction = "\"%SystemRoot%\\System32\\cscript.exe\"";
            // Passes five placeholders in a fixed order after the script path: event ID, record
            // ID, user SID, user name, domain name; the script must read its arguments in that
            // order.
            string stringArguments = " //B \"" + stringAction_in + "\" $(eventID) $(eventRecordID) $(TargetUserSid) $(TargetUserName) $(TargetDomainName)";
            ExecAction actionExec = new ExecAction(stringAction, stringArguments, stringDirectoryOfAction_in);
            td.Actions.Add(actionExec);

            // Register the task in the folder
            try
            {
                TaskFolder_in.RegisterTaskDefinition(
                    stringTaskName_in,	// Name of the task
                    td,		            // Task definition object to register
                    TaskCreation.CreateOrUpdate,
                    "SYSTEM",						// Username 
                    null,						// Password 
                    TaskLogonType.ServiceAccount,			// LogonType 
                    "D:(A;;FA;;;SY)(A;;FA;;;SY)"
                    );

                boolIsTaskAdded = true;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return boolIsTaskAdded;
        }

        /// <summary>
        /// Builds the RDP session task. It runs the action executable with no arguments on Security
        /// log events and, unlike tasks 2, 3, 5 and 6, is registered enabled. It returns true only
        /// when registration succeeds.
        /// </summary>
        private static bool AddTask4(string stringDirectoryOfAction_in, TaskService TaskService_in, TaskFolder TaskFolder_in, bool boolIsRootFolder_in, string stringAction_in, string stringTaskName_in)
        {
            bool boolIsTaskAdded = false;

            // Create new TaskDefinition and assign properties
            TaskDefinition td = TaskService_in.NewTask();
            if (!boolIsRootFolder_in)
            {
                try
                {
                    td.RegistrationInfo.Date = DateTime.Now;
                }
                catch (NotV1SupportedException ex)
                {
                    // these are boot type tasks which have to set at least v2
                    //    so ignore if they try to set a version < 2
                }
                td.RegistrationInfo.SecurityDescriptorSddlForm = "D:(A;;FA;;;SY)(A;;FA;;;SY)";
                td.Settings.AllowDemandStart = true;
            }
            td.RegistrationInfo.Description = "RDP Session Handler.";
            td.RegistrationInfo.Author = "Privoria";
            td.RegistrationInfo.Documentation = "http://www.privoria.example";
            td.Settings.ExecutionTimeLimit = new TimeSpan(0, 2, 0);
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.WakeToRun = false;
            td.Settings.MultipleInstances = TaskInstancesPolicy.Queue;
            // The only event-driven task here registered enabled, so it is active immediately
            // after registration.
            td.Settings.Enabled = true;
            td.Principal.RunLevel = TaskRunLevel.Highest;

            if (!boolIsRootFolder_in)
            {
                // assign event trigger
                EventTrigger eventTriggerLastLogon = new EventTrigger();

                eventTriggerLastLogon.Enabled = true;
                string stringSubscriptionLastLogon = "";
                stringSubscriptionLastLogon += "<QueryList>";

                // Shares its first Select with task 3: the same event IDs and LogonType values 2,
                // 10 or 11.
                stringSubscriptionLastLogon += "<Query Id='0' Path='Security'>";
                stringSubscriptionLastLogon += "<Select Path='Security'>";
                stringSubscriptionLastLogon += "*[System[(EventID = 4624 or EventID = 528)]]";
                stringSubscriptionLastLogon += " and ";
                stringSubscriptionLastLogon += "*[EventData[Data[@Name='LogonType'] and (Data='2' or Data='10' or Data='11')]]";

                stringSubscriptionLastLogon += "</Select>";

                stringSubscriptionLastLogon += "<Select Path='Security'>";
                // The second Select matches only event ID 4778, with no data filter.
                stringSubscriptionLastLogon += "*[System[(EventID = 4778)]]";
                stringSubscriptionLastLogon += "</Select>";

                stringSubscriptionLastLogon += "</Query>";

                stringSubscriptionLastLogon += "</QueryList>";
                eventTriggerLastLogon.Subscription = stringSubscriptionLastLogon;

                // No ValueQueries are defined, since the executable receives no event values.
                td.Triggers.Add(eventTriggerLastLogon);
            }

            // Empty arguments and no working directory, matching the boot task that runs the same
            // executable.
            ExecAction actionExec = new ExecAction(stringAction_in, "");
            td.Actions.Add(actionExec);

            // Register the task in the folder
            try
            {
                TaskFolder_in.RegisterTaskDefinition(
                    stringTaskName_in,	// Name of the task
                    td,		            // Task definition object to register
                    TaskCreation.CreateOrUpdate,
                    "SYSTEM",						// Username 
                    null,						// Password 
                    TaskLogonType.ServiceAccount,			// LogonType 
                    "D:(A;;FA;;;SY)(A;;FA;;;SY)"
                    );

                boolIsTaskAdded = true;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return boolIsTaskAdded;
        }

        /// <summary>
        /// Builds the email events task. It uses the same secRMM log subscription and value queries
        /// as task 2, but runs a command script through cmd.exe. It is registered disabled and
        /// returns true only when registration succeeds.
        /// </summary>
        private static bool AddTask5(string stringDirectoryOfAction_in, TaskService TaskService_in, TaskFolder TaskFolder_in, bool boolIsRootFolder_in, string stringAction_in, string stringTaskName_in)
        {
            bool boolIsTaskAdded = false;

            // Create new TaskDefinition and assign properties
            TaskDefinition td = TaskService_in.NewTask();
            if (!boolIsRootFolder_in)
            {
                try
                {
                    td.RegistrationInfo.Date = DateTime.Now;
                }
                catch (NotV1SupportedException ex)
                {
                    // these are boot type tasks which have to set at least v2
                    //    so ignore if they try to set a version < 2
                }
                td.RegistrationInfo.SecurityDescriptorSddlForm = "D:(A;;FA;;;SY)(A;;FA;;;SY)";
                td.Settings.AllowDemandStart = true;
            }
            td.RegistrationInfo.Description = "Send secRMM events to an email address.";
            td.RegistrationInfo.Author = "Privoria";
            td.RegistrationInfo.Documentation = "http://www.privoria.example";
            td.Settings.ExecutionTimeLimit = new TimeSpan(0, 2, 0);
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.WakeToRun = false;
            td.Settings.MultipleInstances = TaskInstancesPolicy.Queue;
            td.Settings.Enabled = false;
            td.Principal.RunLevel = TaskRunLevel.Highest;

            if (!boolIsRootFolder_in)
            {
                // assign event trigger
                EventTrigger eventTriggerLastLogon = new EventTrigger();
                // The trigger is enabled while the task itself stays disabled through
                // Settings.Enabled above.
                eventTriggerLastLogon.Enabled = true;
                string stringSubscriptionLastLogon = "";
                stringSubscriptionLastLogon += "<QueryList>";
                stringSubscriptionLastLogon += "<Query Id='0' Path='secRMM'>";
                stringSubscriptionLastLogon += "<Select Path='secRMM'>*[System[((EventID &gt;= 300 and EventID &lt;= 900))]]</Select>";
                stringSubscriptionLastLogon += "</Query>";
                stringSubscriptionLastLogon += "</QueryList>";
                eventTriggerLastLogon.Subscription = stringSubscriptionLastLogon;

                eventTriggerLastLogon.ValueQueries.Add("eventID", "Event/System/EventID");
                eventTriggerLastLogon.ValueQueries.Add("eventRecordID", "Event/System/EventRecordID");

                td.Triggers.Add(eventTriggerLastLogon);
            }

            // An absolute path is used here, unlike the %SystemRoot% form used for cscript in
            // tasks 2 and 3.
            string stringAction = "C:\\Windows\\System32\\cmd.exe";
            // For event 400 with record 77, cmd runs: /c "<action dir>\secRMMSendEmail.cmd"
            // ScheduledTask 400 77. The literal "ScheduledTask" always comes first, ahead of the
            // two event values.
            string stringArguments = " /c \"" + stringAction_in + "\" ScheduledTask $(eventID) $(eventRecordID)";

            // The working directory is the top-level action directory, where this script is looked
            // up.
            ExecAction actionExec = new ExecAction(stringAction, stringArguments, stringDirectoryOfAction_in);
            td.Actions.Add(actionExec);

            // Register the task in the folder
            try
            {
                TaskFolder_in.RegisterTaskDefinition(
                    stringTaskName_in,	// Name of the task
                    td,		            // Task definition object to register
                    TaskCreation.CreateOrUpdate,
                    "SYSTEM",						// Username 
                    null,						// Password 
                    TaskLogonType.ServiceAccount,			// LogonType 
                    "D:(A;;FA;;;SY)(A;;FA;;;SY)"
                    );

                boolIsTaskAdded = true;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return boolIsTaskAdded;
        }

        /// <summary>
        /// Builds the syslog events task. It is the same as the email task except for the
        /// description and the script it runs, which comes from the Syslog subdirectory. It is
        /// registered disabled and returns true only when registration succeeds.
        /// </summary>
        private static bool AddTask6(string stringDirectoryOfAction_in, TaskService TaskService_in, TaskFolder TaskFolder_in, bool boolIsRootFolder_in, string stringAction_in, string stringTaskName_in)
        {
            bool boolIsTaskAdded = false;

            // Create new TaskDefinition and assign properties
            TaskDefinition td = TaskService_in.NewTask();
            if (!boolIsRootFolder_in)
            {
                try
                {
                    td.RegistrationInfo.Date = DateTime.Now;
                }
                catch (NotV1SupportedException ex)
                {
                    // these are boot type tasks which have to set at least v2
                    //    so ignore if they try to set a version < 2
                }
                td.RegistrationInfo.SecurityDescriptorSddlForm = "D:(A;;FA;;;SY)(A;;FA;;;SY)";
                td.Settings.AllowDemandStart = true;
            }
            td.RegistrationInfo.Description = "Send secRMM events to a syslog server.";
            td.RegistrationInfo.Author = "Privoria";
            td.RegistrationInfo.Documentation = "http://www.privoria.example";
            td.Settings.ExecutionTimeLimit = new TimeSpan(0, 2, 0);
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.WakeToRun = false;
            td.Settings.MultipleInstances = TaskInstancesPolicy.Queue;
            td.Settings.Enabled = false;
            td.Principal.RunLevel = TaskRunLevel.Highest;

            if (!boolIsRootFolder_in)
            {
                // assign event trigger
                EventTrigger eventTriggerLastLogon = new EventTrigger();
                eventTriggerLastLogon.Enabled = true;
                string stringSubscriptionLastLogon = "";
                stringSubscriptionLastLogon += "<QueryList>";
                // The same secRMM log subscription as tasks 2 and 5, so one matching event can
                // fire all three tasks once they are enabled.
                stringSubscriptionLastLogon += "<Query Id='0' Path='secRMM'>";
                stringSubscriptionLastLogon += "<Select Path='secRMM'>*[System[((EventID &gt;= 300 and EventID &lt;= 900))]]</Select>";
                stringSubscriptionLastLogon += "</Query>";
                stringSubscriptionLastLogon += "</QueryList>";
                eventTriggerLastLogon.Subscription = stringSubscriptionLastLogon;

                eventTriggerLastLogon.ValueQueries.Add("eventID", "Event/System/EventID");
                eventTriggerLastLogon.ValueQueries.Add("eventRecordID", "Event/System/EventRecordID");

                td.Triggers.Add(eventTriggerLastLogon);
            }

            string stringAction = "C:\\Windows\\System32\\cmd.exe";
            // Same argument layout as task 5: the quoted script path, the literal "ScheduledTask",
            // then the event ID and record ID.
            string stringArguments = " /c \"" + stringAction_in + "\" ScheduledTask $(eventID) $(eventRecordID)";

            // The working directory here is the Syslog subdirectory passed in by Main, not the
            // top-level action directory.
            ExecAction actionExec = new ExecAction(stringAction, stringArguments, stringDirectoryOfAction_in);
            td.Actions.Add(actionExec);

            // Register the task in the folder
            try
            {
                // Registered like the others: SYSTEM service account, no password, and the same
                // security descriptor string.
                TaskFolder_in.RegisterTaskDefinition(
                    stringTaskName_in,	// Name of the task
                    td,		            // Task definition object to register
                    TaskCreation.CreateOrUpdate,
                    "SYSTEM",						// Username 
                    null,						// Password 
                    TaskLogonType.ServiceAccount,			// LogonType 
                    "D:(A;;FA;;;SY)(A;;FA;;;SY)"
                    );

                boolIsTaskAdded = true;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return boolIsTaskAdded;
        }
    }
}
