// Stand-in for the product's CD tools, one program under three names (the file name picks the tool); each works on the
// CD/DVD/Blu-ray drive described in the WMI repository (WMI_REPOSITORY, Win32_CDROMDrive.xml, see the System.Management
// stand-in's SafeCopy provider) and writes the <script>.ps1.out / .err files SafeCopy reads:
//   powershell.exe -File <folder>\GetCdInfo.ps1 <drive>   (on PATH) GetCdInfo.ps1.out in <folder>\OutputErrorDebugFiles
//   UnlockEncryptedCd.exe -stringVhdCompleteFilePath_in <vhd> -stringDriveLetterForVhd_in <letter>|-stringFolderNameForVhd_in <folder>
//       -stringOutputErrorDebugFilesFolder_in <folder>   asks for the password (SECRMM_CD_PASSWORD answers it when set,
//       "Cancel" pressing Cancel); Cancel exits -9 (Linux shows it as 247)
//   UnmountCd.exe -stringCdDriveLetter_in <drive> [-stringMountOrAccessPoint_in <mount>] -stringOutputErrorDebugFilesFolder_in <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Providers;
using System.Reflection;
using System.Windows.Forms;

static class CdTools
{
    static int Main(string[] args)
    {
        // Started by a path with backslashes (…net48\UserUtils\CdDvdBluray\UnmountCd.exe), Mono probes for the
        // stand-in's assemblies elsewhere: they are loaded from the tool's own folder.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location.Replace('\\', '/')), new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
        return Run(args);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int Run(string[] args)
    {
        var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var positional = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("-") && i + 1 < args.Length) named[args[i]] = args[++i].Trim('"');
            else positional.Add(args[i]);
        }
        string Arg(string name) => named.TryGetValue(name, out string v) ? v : null;
        string output = Arg("-stringOutputErrorDebugFilesFolder_in") ?? Arg("-OED");
        switch (Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant())
        {
            case "powershell":
                string script = Arg("-File") ?? "";
                if (!Path.GetFileName(script).Equals("GetCdInfo.ps1", StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("powershell stand-in: only GetCdInfo.ps1 runs here, not " + script);
                    return 1;
                }
                secRMMSafeCopyWMIProvider.WriteCdInfo(Arg("-stringCdDriveLetter_in") ?? Arg("-Dr") ?? positional[0],
                    Path.Combine(output ?? Path.Combine(Path.GetDirectoryName(script), "OutputErrorDebugFiles"), "GetCdInfo.ps1"));
                return 0;
            case "unlockencryptedcd":
                string prefix = Path.Combine(output, "UnlockEncryptedCd.ps1");
                File.Delete(prefix + ".out");
                File.Delete(prefix + ".err");
                string password = Environment.GetEnvironmentVariable("SECRMM_CD_PASSWORD") ?? AskPassword(Arg("-stringVhdCompleteFilePath_in"));
                if (password == null || password == "Cancel") return -9;
                secRMMSafeCopyWMIProvider.UnlockCd(password, Arg("-stringVhdCompleteFilePath_in"), Arg("-stringDriveLetterForVhd_in"), Arg("-stringFolderNameForVhd_in"), output);
                return 0;
            case "unmountcd":
                secRMMSafeCopyWMIProvider.UnmountCd(Arg("-stringCdDriveLetter_in"), Arg("-stringMountOrAccessPoint_in"), output);
                return 0;
        }
        return 1;
    }

    // The tool's password prompt; null on Cancel.
    static string AskPassword(string vhd)
    {
        var form = new Form { Text = "Unlock encrypted Cd", ClientSize = new System.Drawing.Size(320, 90), FormBorderStyle = FormBorderStyle.FixedDialog };
        var box = new TextBox { PasswordChar = '*', Bounds = new System.Drawing.Rectangle(10, 30, 300, 20) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new System.Drawing.Rectangle(150, 60, 75, 23) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new System.Drawing.Rectangle(235, 60, 75, 23) };
        form.Controls.AddRange(new Control[] { new Label { Text = "Password for " + vhd + ":", Bounds = new System.Drawing.Rectangle(10, 8, 300, 20) }, box, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog() == DialogResult.OK ? box.Text : null;
    }
}
