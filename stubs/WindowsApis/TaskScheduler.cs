// Stand-in for the TaskScheduler NuGet package (Microsoft.Win32.TaskScheduler) off Windows, where the
// real package needs COM. Registered tasks are kept as Task Scheduler 2.0 XML files under
// %windir%\System32\Tasks\<folder>\<name>, as Windows does. Only the members this program uses exist.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using IOPath = System.IO.Path;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel { LUA, Highest }

    public enum TaskInstancesPolicy { Parallel, Queue, IgnoreNew, StopExisting }

    public sealed class TaskService
    {
        public static TaskService Instance { get; } = new TaskService();

        public TaskFolder RootFolder => new TaskFolder("\\");

        public TaskDefinition NewTask() => new TaskDefinition();

        public Task FindTask(string name, bool searchAllFolders = true)
        {
            string root = TaskFolder.ToDirectory("\\");
            string file = !Directory.Exists(root) ? null : Directory
                .EnumerateFiles(root, "*", searchAllFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .FirstOrDefault(f => string.Equals(IOPath.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
            return file == null ? null : new Task(file, file.Substring(root.Length).Replace(IOPath.DirectorySeparatorChar, '\\'));
        }

        public TaskFolder GetFolder(string folderName)
        {
            var folder = new TaskFolder(folderName);
            return Directory.Exists(TaskFolder.ToDirectory(folder.Path)) ? folder : null;
        }
    }

    public sealed class TaskFolder
    {
        internal TaskFolder(string path)
        {
            Path = "\\" + string.Join("\\", Split(path));
        }

        public string Path { get; }

        /// <summary>
        /// sddlForm is ignored here, whereas the real library applies it as the new folder's
        /// security descriptor.
        /// </summary>
        public TaskFolder CreateFolder(string subFolderName, string sddlForm = null, bool exceptionOnExists = true)
        {
            var folder = new TaskFolder(Path + "\\" + subFolderName);
            string dir = ToDirectory(folder.Path);
            if (exceptionOnExists && Directory.Exists(dir))
            {
                throw new IOException("Cannot create a file when that file already exists. (" + folder.Path + ")");
            }
            Directory.CreateDirectory(dir);
            return folder;
        }

        /// <summary>
        /// Only writes the XML file; unlike the real Task Scheduler, nothing checks the definition,
        /// and its actions are never run at logon.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            string taskPath = Path.TrimEnd('\\') + "\\" + string.Join("\\", Split(path));
            string file = ToDirectory(taskPath);
            Directory.CreateDirectory(IOPath.GetDirectoryName(file));
            File.WriteAllText(file, definition.XmlText, Encoding.Unicode);
            return new Task(file, taskPath);
        }

        private static string[] Split(string path) => (path ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

        // Maps a Task Scheduler path such as "\Evritra\Vantage" to its directory under %windir%\System32\Tasks.
        internal static string ToDirectory(string path)
        {
            string windir = Environment.ExpandEnvironmentVariables("%windir%").Replace('\\', IOPath.DirectorySeparatorChar);
            return IOPath.Combine(new[] { windir, "System32", "Tasks" }.Concat(Split(path)).ToArray());
        }
    }

    public sealed class Task
    {
        private readonly string file;

        internal Task(string file, string path)
        {
            this.file = file;
            Path = path;
        }

        public string Name => IOPath.GetFileName(file);

        public string Path { get; }

        public string Xml => File.ReadAllText(file);
    }

    public sealed class TaskDefinition : IDisposable
    {
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public TriggerCollection Triggers { get; } = new TriggerCollection();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();
        public ActionCollection Actions { get; } = new ActionCollection();

        /// <summary>
        /// Unlike the real XmlText, which comes from Task Scheduler in full and can also be set,
        /// this is built by hand from the few members kept here, with version fixed at 1.2.
        /// </summary>
        public string XmlText
        {
            get
            {
                TaskSettings s = Settings;
                var task = new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                    new XElement(Ns + "RegistrationInfo",
                        E("Date", RegistrationInfo.Date.ToString("s")),
                        E("Author", RegistrationInfo.Author),
                        E("URI", RegistrationInfo.URI)),
                    new XElement(Ns + "Triggers", Triggers.Items.Select(t => t.ToXml())),
                    new XElement(Ns + "Principals",
                        new XElement(Ns + "Principal", Principal.Id == null ? null : new XAttribute("id", Principal.Id),
                            E("UserId", Principal.UserId),
                            E("RunLevel", Principal.RunLevel == TaskRunLevel.Highest ? "HighestAvailable" : "LeastPrivilege"))),
                    new XElement(Ns + "Settings",
                        E("MultipleInstancesPolicy", s.MultipleInstances),
                        E("DisallowStartIfOnBatteries", s.DisallowStartIfOnBatteries),
                        E("StopIfGoingOnBatteries", s.StopIfGoingOnBatteries),
                        E("AllowHardTerminate", s.AllowHardTerminate),
                        E("StartWhenAvailable", s.StartWhenAvailable),
                        E("RunOnlyIfNetworkAvailable", s.RunOnlyIfNetworkAvailable),
                        new XElement(Ns + "IdleSettings",
                            E("StopOnIdleEnd", s.IdleSettings.StopOnIdleEnd),
                            E("RestartOnIdle", s.IdleSettings.RestartOnIdle)),
                        E("Enabled", s.Enabled),
                        E("Hidden", s.Hidden),
                        E("RunOnlyIfIdle", s.RunOnlyIfIdle),
                        E("DisallowStartOnRemoteAppSession", s.DisallowStartOnRemoteAppSession),
                        E("UseUnifiedSchedulingEngine", s.UseUnifiedSchedulingEngine),
                        E("WakeToRun", s.WakeToRun),
                        E("ExecutionTimeLimit", s.ExecutionTimeLimit),
                        E("Priority", PriorityNumber(s.Priority))),
                    new XElement(Ns + "Actions", Actions.Context == null ? null : new XAttribute("Context", Actions.Context),
                        Actions.Items.Select(a => a.ToXml())));
                return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" + Environment.NewLine + task;
            }
        }

        // Booleans lower-case, durations as xs:duration, empty strings left out.
        internal static XElement E(string name, object value)
        {
            string text = value is bool b ? (b ? "true" : "false") : value is TimeSpan t ? XmlConvert.ToString(t) : value?.ToString();
            return string.IsNullOrEmpty(text) ? null : new XElement(Ns + name, text);
        }

        // Task Scheduler priorities run 0 (real-time) to 10 (idle); 7 is the default.
        private static int PriorityNumber(ProcessPriorityClass priority) => priority switch
        {
            ProcessPriorityClass.RealTime => 0,
            ProcessPriorityClass.High => 1,
            ProcessPriorityClass.AboveNormal => 3,
            ProcessPriorityClass.BelowNormal => 8,
            ProcessPriorityClass.Idle => 10,
            _ => 7,
        };

        public void Dispose()
        {
        }
    }

    public sealed class TaskRegistrationInfo
    {
        public DateTime Date { get; set; }
        public string Author { get; set; }
        public string URI { get; set; }
    }

    public sealed class TaskPrincipal
    {
        public string Id { get; set; } = "Author";
        public string UserId { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public sealed class TaskSettings
    {
        public TaskInstancesPolicy MultipleInstances { get; set; } = TaskInstancesPolicy.IgnoreNew;
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StopIfGoingOnBatteries { get; set; } = true;
        public bool AllowHardTerminate { get; set; } = true;
        public bool StartWhenAvailable { get; set; }
        public bool RunOnlyIfNetworkAvailable { get; set; }
        public IdleSettings IdleSettings { get; } = new IdleSettings();
        public bool Enabled { get; set; } = true;
        public bool Hidden { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public bool DisallowStartOnRemoteAppSession { get; set; }
        public bool UseUnifiedSchedulingEngine { get; set; }
        public bool WakeToRun { get; set; }
        public TimeSpan ExecutionTimeLimit { get; set; } = TimeSpan.FromDays(3);
        public ProcessPriorityClass Priority { get; set; } = ProcessPriorityClass.Normal;
    }

    public sealed class IdleSettings
    {
        public bool StopOnIdleEnd { get; set; } = true;
        public bool RestartOnIdle { get; set; }
    }

    public sealed class TriggerCollection
    {
        internal readonly List<Trigger> Items = new List<Trigger>();

        public TTrigger Add<TTrigger>(TTrigger unboundTrigger) where TTrigger : Trigger
        {
            Items.Add(unboundTrigger);
            return unboundTrigger;
        }
    }

    public abstract class Trigger
    {
        public bool Enabled { get; set; } = true;

        internal abstract XElement ToXml();
    }

    public sealed class LogonTrigger : Trigger
    {
        public TimeSpan Delay { get; set; }

        /// <summary>
        /// Only Enabled and Delay are written; the real LogonTrigger's other settings, such as
        /// UserId, do not exist here.
        /// </summary>
        internal override XElement ToXml() => new XElement(TaskDefinition.Ns + "LogonTrigger",
            TaskDefinition.E("Enabled", Enabled), Delay == TimeSpan.Zero ? null : TaskDefinition.E("Delay", Delay));
    }

    public sealed class ActionCollection
    {
        internal readonly List<Action> Items = new List<Action>();

        public string Context { get; set; }

        public TAction Add<TAction>(TAction action) where TAction : Action
        {
            Items.Add(action);
            return action;
        }
    }

    public abstract class Action
    {
        internal abstract XElement ToXml();
    }

    public sealed class ExecAction : Action
    {
        public ExecAction(string path = null, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        internal override XElement ToXml() => new XElement(TaskDefinition.Ns + "Exec",
            TaskDefinition.E("Command", Path), TaskDefinition.E("Arguments", Arguments), TaskDefinition.E("WorkingDirectory", WorkingDirectory));
    }
}
