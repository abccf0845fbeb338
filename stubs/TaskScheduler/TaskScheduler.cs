// Stand-in for the Windows Task Scheduler service as reached through the TaskScheduler package
// (Microsoft.Win32.TaskScheduler), which Mono cannot run. Tasks are kept as files: a folder is a
// directory and a registered task is <root>/<folder>/<task>.xml holding its definition. The root is
// the directory named by the environment variable TASK_SCHEDULER_ROOT (default: LocalApplicationData/TaskScheduler).
// Only the members AddSecRMMScheduledTask (001) and RemoveSecRMMScheduledTask (016) call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    /// <summary>
    /// Only CreateOrUpdate is declared, with the library's value 6; the library's other creation
    /// flags, such as Create and Update, are missing.
    /// </summary>
    public enum TaskCreation { CreateOrUpdate = 6 }
    /// <summary>
    /// Only ServiceAccount is declared, with the library's value 5.
    /// </summary>
    public enum TaskLogonType { ServiceAccount = 5 }
    public enum TaskRunLevel { LUA, Highest }
    public enum TaskInstancesPolicy { Parallel, Queue, IgnoreNew, StopExisting }

    public class NotV1SupportedException : Exception { }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; }

        public TaskService()
        {
            string root = Environment.GetEnvironmentVariable("TASK_SCHEDULER_ROOT");
            if (String.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
            Directory.CreateDirectory(root);
            RootFolder = new TaskFolder(root);
        }

        public TaskDefinition NewTask() => new TaskDefinition();

        // Null when the folder does not exist.
        public TaskFolder GetFolder(string folderName) => RootFolder.SubFolders[folderName];

        /// <summary>
        /// Does nothing, where the library's TaskService releases its connection to the service.
        /// </summary>
        public void Dispose() { }
    }

    public class TaskFolderCollection
    {
        readonly string m_path;
        internal TaskFolderCollection(string path) { m_path = path; }

        public TaskFolder this[string name]
        {
            get
            {
                string path = Path.Combine(m_path, name.Trim('\\', '/'));
                return Directory.Exists(path) ? new TaskFolder(path) : null;
            }
        }
    }

    public class TaskFolder
    {
        readonly string m_path;
        internal TaskFolder(string path) { m_path = path; }

        public TaskFolderCollection SubFolders => new TaskFolderCollection(m_path);

        public List<Task> Tasks => GetTasks();

        public List<Task> GetTasks() =>
            Directory.GetFiles(m_path, "*.xml").Select(f => new Task(Path.GetFileNameWithoutExtension(f))).ToList();

        public TaskFolder CreateFolder(string subFolderName)
        {
            string path = Path.Combine(m_path, subFolderName);
            if (Directory.Exists(path))
                throw new IOException("Cannot create a file when that file already exists: " + subFolderName);
            return new TaskFolder(Directory.CreateDirectory(path).FullName);
        }

        // Like the service, refuses to delete a folder that still holds tasks or folders.
        public void DeleteFolder(string subFolderName)
        {
            string path = Path.Combine(m_path, subFolderName);
            if (!Directory.Exists(path))
                throw new FileNotFoundException("The system cannot find the file specified.", subFolderName);
            Directory.Delete(path);
        }

        public void DeleteTask(string name)
        {
            string file = Path.Combine(m_path, name + ".xml");
            if (!File.Exists(file))
                throw new FileNotFoundException("The system cannot find the file specified.", name);
            File.Delete(file);
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId,
            string password = null, TaskLogonType logonType = TaskLogonType.ServiceAccount, string sddl = null)
        {
            // createType and password are not used: the file is always written, replacing any task
            // of the same name.
            XElement task = Write("Task", definition);
            task.Element("Principal").Add(new XElement("UserId", userId), new XElement("LogonType", logonType));
            if (sddl != null)
                task.Add(new XElement("Sddl", sddl));
            // The file holds the public properties as Write lays them out, with no namespace, not
            // the service's own task XML schema.
            task.Save(Path.Combine(m_path, path + ".xml"));
            return new Task(path);
        }

        // Writes an object's public properties as elements: values as text, dictionaries as
        // <Value name="…">, lists as one element per item named by its type, other objects nested.
        static XElement Write(string name, object o)
        {
            var e = new XElement(name);
            foreach (var p in o.GetType().GetProperties())
            {
                object v = p.GetValue(o);
                if (v == null)
                    continue;
                if (v is IDictionary<string, string> d)
                    e.Add(new XElement(p.Name, d.Select(kv => new XElement("Value", new XAttribute("name", kv.Key), kv.Value))));
                else if (v is IList l)
                    e.Add(new XElement(p.Name, l.Cast<object>().Select(i => Write(i.GetType().Name, i))));
                else if (v is string || v.GetType().IsValueType)
                    e.Add(new XElement(p.Name, v));
                else
                    e.Add(Write(p.Name, v));
            }
            return e;
        }
    }

    public class Task
    {
        /// <summary>
        /// Holds only the name, unlike the library's Task, which also gives its definition and
        /// state and can be run.
        /// </summary>
        public string Name { get; }
        internal Task(string name) { Name = name; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<Action> Actions { get; } = new List<Action>();
    }

    public class RegistrationInfo
    {
        public DateTime? Date { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public string Documentation { get; set; }
        public string SecurityDescriptorSddlForm { get; set; }
    }

    public class TaskSettings
    {
        public bool Enabled { get; set; } = true;
        public bool AllowDemandStart { get; set; } = true;
        public TimeSpan ExecutionTimeLimit { get; set; } = TimeSpan.FromDays(3);
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StopIfGoingOnBatteries { get; set; } = true;
        public bool WakeToRun { get; set; }
        public TaskInstancesPolicy MultipleInstances { get; set; } = TaskInstancesPolicy.IgnoreNew;
        public IdleSettings IdleSettings { get; } = new IdleSettings();
    }

    public class IdleSettings
    {
        public bool StopOnIdleEnd { get; set; } = true;
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public abstract class Trigger
    {
        public bool Enabled { get; set; } = true;
    }

    public class BootTrigger : Trigger { }

    public class EventTrigger : Trigger
    {
        public string Subscription { get; set; }
        public Dictionary<string, string> ValueQueries { get; } = new Dictionary<string, string>();
    }

    public abstract class Action { }

    public class ExecAction : Action
    {
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }
    }
}
