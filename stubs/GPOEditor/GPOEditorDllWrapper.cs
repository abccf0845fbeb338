// Stand-in for the Group Policy editor's interface (GPOEditorDllWrapper) that the 018 snap-in calls. The GPO it
// edits is the folder named by SECRMM_GPO_PATH; SECRMM_GPO_SIDE says which side is open (Computer or User).
// Each change notice is recorded as a line in GPOPolicyChanged.log in that folder.
using System;
using System.IO;

namespace Privoria.ManagementConsole.SecRMM
{
    public class GPOEditorDllWrapper
    {
        // 0 when no side is set, 1 Computer, 2 User (the numbering of enumComputerOrUser).
        public int GetComputerOrUserSecuritySettings2()
        {
            string side = Environment.GetEnvironmentVariable("SECRMM_GPO_SIDE") ?? "";
            return side.Equals("Computer", StringComparison.OrdinalIgnoreCase) ? 1
                 : side.Equals("User", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
        }

        public string GetGpoFileSystemPath()
        {
            return Environment.GetEnvironmentVariable("SECRMM_GPO_PATH");
        }

        public void CallGPOPolicyChanged2(bool boolMachine_in, bool boolUpdate_in)
        {
            File.AppendAllText(Path.Combine(GetGpoFileSystemPath(), "GPOPolicyChanged.log"),
                "machine=" + boolMachine_in + " update=" + boolUpdate_in + Environment.NewLine);
        }
    }
}
