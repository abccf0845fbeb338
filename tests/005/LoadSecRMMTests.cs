/*
 * Runs the loader with WMI_REPOSITORY pointing at a temporary folder and reads the one line it
 * writes to LoadSecRMM.log beside the executable.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.LoadSecRMM
{
    public class LoadSecRMMTests
    {
        static readonly string Exe = Run.Exe("005_LoadSecRMM", "LoadSecRMM.exe");
        static readonly string LogFile = Path.Combine(Path.GetDirectoryName(Exe), "LoadSecRMM.log");

        static string RunWith(string repository, string args)
        {
            // The log is deleted first so that Single sees only this run's line. A missing log or
            // a second line makes the test fail.
            File.Delete(LogFile);
            Run.Mono(Exe, args, new Dictionary<string, string> { ["WMI_REPOSITORY"] = repository });
            return File.ReadAllLines(LogFile).Single();
        }

        [Fact]
        public void PutsTheProviderInstanceAndLogsTheArguments()
        {
            string repo = Run.TempDir();
            Directory.CreateDirectory(Path.Combine(repo, "root", "CIMV2", "secRMM"));
            // The line ends with each argument after a comma and space, so "a b" gives ", a, b".
            // The provider class file must then hold exactly one Instance.
            Assert.EndsWith(", a, b", RunWith(repo, "a b"));
            string classFile = Path.Combine(repo, "root", "CIMV2", "secRMM", "secRMMWMIProvider.xml");
            Assert.Single(System.Xml.Linq.XDocument.Load(classFile).Root.Elements("Instance"));
        }

        [Fact]
        public void WithoutTheNamespaceTheLineEndsWithTheWmiError()
        {
            // A fresh folder has no root/CIMV2/secRMM namespace, so the line ends with the WMI
            // error text instead of the arguments.
            Assert.EndsWith(", x, Invalid namespace ", RunWith(Run.TempDir(), "x"));
        }
    }
}
