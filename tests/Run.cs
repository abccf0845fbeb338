// Test helper: finds the repository and runs a built program under Mono as a process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Run
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Apps.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static string Exe(string folder, string name) =>
            Path.Combine(Root, folder, "bin", "Debug", "net48", name);

        // The window thread as Program.Main's Application.Run has it: a BackgroundWorker started on it reports back to
        // it. Mono's WinForms context, which each new control puts in place, posts to the thread of the process's first
        // control, which may be another test's window thread; this context posts to the thread that made it.
        public static void WindowsFormsThread()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new WindowThreadContext());
        }

        sealed class WindowThreadContext : SynchronizationContext
        {
            readonly Control control = new Control();
            public WindowThreadContext() { control.CreateControl(); }
            public override void Post(SendOrPostCallback d, object state) => control.BeginInvoke(d, state);
            public override void Send(SendOrPostCallback d, object state) => control.Invoke(d, state);
            public override SynchronizationContext CreateCopy() => this;
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "t" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Runs "mono exe args" and returns (exit code, stdout + stderr).
        public static (int Code, string Output) Mono(string exe, string args, IDictionary<string, string> env = null, string stdin = null, int timeoutMs = 120000, bool utf16 = false)
        {
            var psi = new ProcessStartInfo("mono", "--debug \"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = true, WorkingDirectory = Path.GetDirectoryName(exe)
            };
            if (utf16) psi.StandardOutputEncoding = System.Text.Encoding.Unicode;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(exe); }
                return (p.ExitCode, output + err.Result);
            }
        }
    }
}
