/*
 * Writes a PowerShell script that imports the built secRMMParsingPowershell module and calls
 * Get-secRMMEventData twice: once with named parameters and once with two objects piped in. It
 * then runs the script in pwsh and compares stdout line by line. Each event prints as its type
 * name followed by its relevant columns as CSV. An Id with no known event type must give null
 * without adding to $Error.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.ParsingPowershell
{
    public class GetSecRMMEventDataTests
    {
        // The module in the PowerShell host (.ci/run installs it in .tools): values as parameters and piped by property name.
        [Fact]
        public void CmdletTurnsMessagesIntoEventObjects()
        {
            string module = Path.Combine(Run.Root, "020_secRMMParsingPowershell", "bin", "Debug", "net48", "secRMMParsingPowershell.dll");
            string script = Path.Combine(Run.TempDir(), "t.ps1");
            File.WriteAllText(script, "Import-Module '" + module + "'\n" + @"
$m400 = ""secRMM: device online.`r`nDrive: E:, Volume: USBVOL, Desc: SanDisk, SerialNumber: 4C53, Model: Blade, InternalID: USBSTOR\DISK`r`nStatus: ok`r`nUser: CORP\alice, SID: S-1-5-21-9""
$t = [datetime]'2026-03-04T17:05:06'
filter Show { $_.GetType().Name + ' ' + $_.Output('OnlyRelevantColumns', 'csv') }
Get-secRMMEventData -Id 400 -TimeCreated $t -MachineName PC1 -Message $m400 | Show
[pscustomobject]@{ Id = 600; TimeCreated = $t; MachineName = 'PC2'; Message = 'licence expired' },
    [pscustomobject]@{ Id = 400; TimeCreated = $t; MachineName = 'PC3'; Message = $m400 } | Get-secRMMEventData | Show
$unknown = Get-secRMMEventData -Id 12345 -TimeCreated $t -MachineName PC1 -Message $m400
'unknown: ' + ($null -eq $unknown) + ', errors: ' + $Error.Count
");
            // pwsh comes from .tools under the repository root, and -NoProfile and -NonInteractive
            // keep profile scripts and prompts out of the compared output.
            var psi = new ProcessStartInfo(Path.Combine(Run.Root, ".tools", "pwsh"), "-NoProfile -NonInteractive -File \"" + script + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["POWERSHELL_TELEMETRY_OPTOUT"] = "1";
            // Removing WMI_REPOSITORY keeps any value set in this process out of the child's
            // environment.
            psi.EnvironmentVariables.Remove("WMI_REPOSITORY");
            // This is the expected CSV tail of the 400 event: the time in MM/dd/yyyy HH:mm:ss
            // form, then machine, user and SID, then the drive fields in the order the message
            // gives them.
            string online = ",03/04/2026 17:05:06,PC1,CORP\\alice,S-1-5-21-9,E:,USBVOL,SanDisk,4C53,Blade,USBSTOR\\DISK";
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd(), err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.Equal("", err);
                // The piped objects come out in input order: the 600 as a licensing event, then
                // the 400 as an online event with PC3 in place of PC1. TrimEnd drops the final
                // newline before the split.
                Assert.Equal(new[] {
                    "secRMMEventOnline ONLINE" + online,
                    "secRMMEventLicensing LICENSING,03/04/2026 17:05:06,PC2,licence expired",
                    "secRMMEventOnline ONLINE" + online.Replace("PC1", "PC3"),
                    "unknown: True, errors: 0" }, output.TrimEnd().Split('\n'));
            }
        }
    }
}
