// Test helper: starts the DevicePortal stand-in (stubs/DevicePortal) on 127.0.0.1:10080 and :10443 with
// tests/010/device.json and a self-signed certificate made here; runs a portal tool with TMPDIR (where the
// library keeps its cookie file) in a fresh folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Owns the running portal process and its working folder Dir. The constructor blocks until the
    /// process writes its first output line, and Dispose kills the process and deletes Dir, so each
    /// instance belongs in a using block.
    /// </summary>
    public sealed class DevicePortalStandIn : IDisposable
    {
        public const string Host = "127.0.0.1:10080";
        /// <summary>
        /// This folder holds the key and certificate files and is the portal's working directory.
        /// It is also the TMPDIR given to every tool run.
        /// </summary>
        public readonly string Dir = Run.TempDir();
        readonly StringBuilder log = new StringBuilder();
        readonly Process process;

        /// <summary>
        /// A non-null pin is passed to the portal as --pin.
        /// </summary>
        public DevicePortalStandIn(string pin = null)
        {
            Shell("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 2 -keyout key.pem -out cert.pem");
            // Packs the key and certificate into cert.pfx with an empty password and SHA1/3DES
            // protection. The portal is then started with that file.
            Shell("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey key.pem -in cert.pem -out cert.pfx -passout pass:");
            string device = Path.Combine(Run.Root, "tests", "010", "device.json");
            var psi = new ProcessStartInfo("mono", "\"" + Run.Exe("stubs/DevicePortal", "DevicePortal.exe") + "\" \"" + device + "\" cert.pfx" + (pin == null ? "" : " --pin " + pin))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
            var ready = new ManualResetEventSlim();
            process = Process.Start(psi);
            // Any first stdout line sets ready. The handlers may run on other threads, so log is
            // only touched under its lock.
            process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); ready.Set(); };
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Waits up to 30 seconds. A timeout or an early exit throws with everything logged so
            // far.
            if (!ready.Wait(30000) || process.HasExited) throw new Exception("DevicePortal did not start: " + Log);
        }

        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>
        /// Each tool runs with TMPDIR set to Dir, so its temporary files stay in this instance's
        /// folder and are deleted on Dispose.
        /// </summary>
        public (int Code, string Output) Tool(string folder, string exe, string args) =>
            Run.Mono(Run.Exe(folder, exe), args, new Dictionary<string, string> { { "TMPDIR", Dir } });

        public string InstalledApps() => Tool("002_installedApps", "installedApps.exe", "").Output;

        void Shell(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = Dir };
            // Standard error is read to the end before waiting so that a full pipe cannot stall
            // openssl. The exit code is not checked.
            using (var p = Process.Start(psi)) { p.StandardError.ReadToEnd(); p.WaitForExit(); }
        }

        public void Dispose()
        {
            // Kill is skipped if the process already ended. WaitForExit makes sure the process is
            // gone before its working folder is deleted.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
