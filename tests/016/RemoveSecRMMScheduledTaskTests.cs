/*
 * Runs the RemoveSecRMMScheduledTask program against a task store folder passed through
 * TASK_SCHEDULER_ROOT, after AddSecRMMScheduledTaskTests.Add has filled it, and checks the exit
 * code and what is left in the folder.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class RemoveSecRMMScheduledTaskTests
    {
        static int Remove(string store) =>
            Run.Mono(Run.Exe("016_RemoveSecRMMScheduledTask", "RemoveSecRMMScheduledTask.exe"), "",
                new Dictionary<string, string> { ["TASK_SCHEDULER_ROOT"] = store }).Code;

        [Fact]
        public void RemovesTheTasksAndTheEmptyFolderAndRerunsQuietly()
        {
            string store = Run.TempDir();
            AddSecRMMScheduledTaskTests.Add(store, AddSecRMMScheduledTaskTests.ActionDir(true));
            Assert.Equal(0, Remove(store));
            Assert.Empty(Directory.GetFileSystemEntries(store));
            // A second run over an already empty store must still exit with 0.
            Assert.Equal(0, Remove(store));
            Assert.Empty(Directory.GetFileSystemEntries(store));
        }

        [Fact]
        public void KeepsTheFolderWhileAnotherTaskIsInIt()
        {
            string store = Run.TempDir();
            AddSecRMMScheduledTaskTests.Add(store, AddSecRMMScheduledTaskTests.ActionDir(true));
            File.WriteAllText(Path.Combine(store, "secRMM", "other.xml"), "<Task />");
            Assert.Equal(0, Remove(store));
            // other.xml is the only file left, so the secRMM folder is kept because it is not
            // empty.
            Assert.Equal(new[] { Path.Combine(store, "secRMM", "other.xml") }, Directory.GetFiles(store, "*", SearchOption.AllDirectories));
        }
    }
}
