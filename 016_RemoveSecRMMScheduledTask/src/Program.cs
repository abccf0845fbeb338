/*
 * Removes up to six named scheduled tasks from the Task Scheduler. It looks for them first in a
 * subfolder of the root and falls back to the root folder when that subfolder cannot be obtained.
 * Each deletion is tried on its own, a missing task is skipped, and the subfolder is deleted
 * afterwards only if it holds no tasks. Errors are swallowed throughout, so the program ends
 * quietly without writing anything.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using System.IO;

namespace RemoveSecRMMScheduledTask
{
    class Program
    {
        static void Main(string[] args)
        {
            // The folder name and the first task name are the same string, so this value and the
            // next one must change together if either name changes.
            string secRMMTaskFolderName = "secRMM";
            string secRMMTaskName = "secRMM";
            string secRMMSccmTaskName = "secRMMSCCMEvents";
            string secRMMSccmUserConfigurationTaskName = "secRMMSCCMUserConfiguration";
            string secRMMRdpTaskName = "secRMMRDP";
            string secRMMEmailTaskName = "secRMMEmailEvents";
            string secRMMSyslogTaskName = "secRMMSyslogEvents";

            // Any exception not handled further in, such as a failure to connect to the service or
            // an unexpected error from a delete, lands in the outer catch and ends the run.
            // Deletions after the failing one and the folder cleanup are then skipped.
            try
            {
                // The service object is disposed when this block ends, after the folder cleanup
                // has run.
                using (TaskService ts = new TaskService())
                {
                    // Records whether the root fallback below was taken, so the final step never
                    // tries to delete the root folder.
                    bool secRMMTaskFolderIsRootFolder = false;

                    TaskFolder secRMMTaskFolder = null;
                    try
                    {
                        // Any exception from this lookup leaves the variable null, which triggers
                        // the root fallback.
                        secRMMTaskFolder = ts.RootFolder.SubFolders[secRMMTaskFolderName];
                    }
                    catch (Exception)
                    {
                        // task folder not found - silently proceed
                    }

                    if (secRMMTaskFolder == null)
                    {
                        // With the subfolder unavailable, the tasks are looked for directly under
                        // the root instead.
                        secRMMTaskFolder = ts.RootFolder;
                        secRMMTaskFolderIsRootFolder = true;
                    }

                    // remove task
                    if (secRMMTaskFolder != null)
                    {
                        // Each task gets its own try, so a FileNotFoundException for one missing
                        // task does not stop the others. Any other exception type still escapes to
                        // the outer catch.
                        try
                        {
                            secRMMTaskFolder.DeleteTask(secRMMTaskName);
                        }
                        catch (FileNotFoundException)
                        {
                            // not found - probably was not installed - continue
                        }
                        try
                        {
                            secRMMTaskFolder.DeleteTask(secRMMSccmTaskName);
                        }
                        catch (FileNotFoundException)
                        {
                            // not found - probably was not installed - continue
                        }
                        try
                        {
                            secRMMTaskFolder.DeleteTask(secRMMSccmUserConfigurationTaskName);
                        }
                        catch (FileNotFoundException)
                        {
                            // not found - probably was not installed - continue
                        }
                        try
                        {
                            secRMMTaskFolder.DeleteTask(secRMMRdpTaskName);
                        }
                        catch (FileNotFoundException)
                        {
                            // not found - probably was not installed - continue
                        }
                        try
                        {
                            secRMMTaskFolder.DeleteTask(secRMMEmailTaskName);
                        }
                        catch (FileNotFoundException)
                        {
                            // not found - probably was not installed - continue
                        }
                        try
                        {
                            secRMMTaskFolder.DeleteTask(secRMMSyslogTaskName);
                        }
                        catch (FileNotFoundException)
                        {
                            // not found - probably was not installed - continue
                        }

                        if (!secRMMTaskFolderIsRootFolder)
                        {
                            // remove task folder, if empty
                            try
                            {
                                // This check runs after all six deletions, so only leftover tasks
                                // count, and any such task keeps the folder in place.
                                if (secRMMTaskFolder.Tasks.Count == 0)
                                {
                                    ts.RootFolder.DeleteFolder(secRMMTaskFolderName);
                                }
                            }
                            catch (FileNotFoundException)
                            {
                                // not found - continue
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // fail silently
            }
        }
    }
}
