// Stand-in for the Windows Task Scheduler (the TaskScheduler package's Microsoft.Win32.TaskScheduler.dll,
// whose TaskService needs Windows). Same assembly name and version, only the members the program calls
// (TordaVel.Utils.TaskScheduler.Scheduler, TordaVel.Scheduling.ScanScheduler). A registered task is kept
// in a JSON file that can be read back: $TASKSCHEDULER_STATE if set, else $STANDIN_STATE/tasks.json,
// else tasks.json beside this dll. Each task: Name, Path, Arguments, Description, RunLevel and its one
// trigger (Type TimeTrigger / DailyTrigger / WeeklyTrigger / LogonTrigger, StartBoundary as
// yyyy-MM-ddTHH:mm:ss, Enabled, DaysInterval, DaysOfWeek (the flags, Sunday = 1), WeeksInterval, Delay).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, AllDays = 127
    }

    public enum TaskRunLevel { LUA = 0, Highest = 1 }

    public enum TaskCreation { ValidateOnly = 1, Create = 2, Update = 4, CreateOrUpdate = 6, Disable = 8, DontAddPrincipalAce = 16, IgnoreRegistrationTriggers = 32 }

    public enum TaskLogonType { None = 0, Password = 1, S4U = 2, InteractiveToken = 3, Group = 4, ServiceAccount = 5, InteractiveTokenOrPassword = 6 }

    public abstract class Trigger : IDisposable
    {
        public bool Enabled { get; set; } = true;
        public DateTime StartBoundary { get; set; } = DateTime.MinValue;
        public void Dispose() { }
    }

    public sealed class TimeTrigger : Trigger
    {
        public TimeTrigger() { }
    }

    public sealed class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1) { DaysInterval = daysInterval; }
        public short DaysInterval { get; set; }
    }

    public sealed class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek = DaysOfTheWeek.Sunday, short weeksInterval = 1)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }
        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }
    }

    public sealed class LogonTrigger : Trigger
    {
        public LogonTrigger() { }
        public TimeSpan Delay { get; set; }
    }

    public abstract class Action : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class ExecAction : Action
    {
        public ExecAction() { }
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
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

    public sealed class ActionCollection
    {
        internal readonly List<Action> Items = new List<Action>();
        public TAction Add<TAction>(TAction action) where TAction : Action
        {
            Items.Add(action);
            return action;
        }
    }

    public sealed class TaskRegistrationInfo
    {
        public string Description { get; set; }
    }

    public sealed class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public sealed class TaskDefinition : IDisposable
    {
        internal TaskDefinition() { }
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TriggerCollection Triggers { get; } = new TriggerCollection();
        public ActionCollection Actions { get; } = new ActionCollection();
        public void Dispose() { }
    }

    public class Task : IDisposable
    {
        internal Task(string name) { Name = name; }
        public string Name { get; private set; }
        public void Dispose() { }
    }

    public sealed class TaskFolder : IDisposable
    {
        internal TaskFolder() { }

        /// <summary>Keeps the task in the state file; like Windows, Create refuses a name already there.</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
        {
            // The userId, password, logonType and sddl arguments are ignored, and the task is
            // written only to the JSON state file, never to Windows. The library's TaskFolder
            // passes these arguments to the Task Scheduler service. Flags other than Create and
            // Update, such as ValidateOnly or Disable, have no effect here.
            List<TaskRecord> tasks = TaskStore.Load();
            // Names are matched with case-sensitive ordinal comparison here, while Windows treats
            // task names without regard to case, so "Scan" and "scan" become two records.
            int existing = tasks.FindIndex(t => t.Name == path);
            if (existing >= 0 && (createType & TaskCreation.Update) == 0)
                throw new IOException("Cannot create a file when that file already exists. (task " + path + ")");
            if (existing < 0 && (createType & TaskCreation.Create) == 0)
                throw new FileNotFoundException("The system cannot find the file specified. (task " + path + ")");
            // The library accepts several triggers and actions per task; here any count other than
            // exactly one throws.
            if (definition.Triggers.Items.Count != 1 || definition.Actions.Items.Count != 1)
                throw new NotSupportedException("This stand-in keeps one trigger and one action per task.");
            // Any action other than ExecAction fails this cast with InvalidCastException, while
            // the library also registers other action types.
            ExecAction action = (ExecAction)definition.Actions.Items[0];
            Trigger trigger = definition.Triggers.Items[0];
            TaskRecord record = new TaskRecord
            {
                Name = path,
                Path = action.Path,
                Arguments = action.Arguments,
                Description = definition.RegistrationInfo.Description,
                RunLevel = definition.Principal.RunLevel.ToString(),
                Trigger = new TriggerRecord
                {
                    Type = trigger.GetType().Name,
                    Enabled = trigger.Enabled,
                    StartBoundary = trigger.StartBoundary == DateTime.MinValue ? null : trigger.StartBoundary.ToString("yyyy-MM-ddTHH:mm:ss")
                }
            };
            if (trigger is DailyTrigger daily)
                record.Trigger.DaysInterval = daily.DaysInterval;
            if (trigger is WeeklyTrigger weekly)
            {
                record.Trigger.DaysOfWeek = (short)weekly.DaysOfWeek;
                record.Trigger.WeeksInterval = weekly.WeeksInterval;
            }
            if (trigger is LogonTrigger logon)
                record.Trigger.Delay = logon.Delay.ToString();
            if (existing >= 0)
                tasks[existing] = record;
            else
                tasks.Add(record);
            TaskStore.Save(tasks);
            return new Task(path);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            List<TaskRecord> tasks = TaskStore.Load();
            if (tasks.RemoveAll(t => t.Name == name) == 0)
            {
                if (exceptionOnNotExists)
                    throw new FileNotFoundException("The system cannot find the file specified. (task " + name + ")");
                return;
            }
            TaskStore.Save(tasks);
        }

        public void Dispose() { }
    }

    public class TaskService : IDisposable
    {
        public TaskService() { }
        public TaskFolder RootFolder { get; } = new TaskFolder();
        public TaskDefinition NewTask() { return new TaskDefinition(); }
        public void Dispose() { }
    }

    [DataContract]
    internal class TaskRecord
    {
        [DataMember(Order = 0)] public string Name;
        [DataMember(Order = 1)] public string Path;
        [DataMember(Order = 2)] public string Arguments;
        [DataMember(Order = 3)] public string Description;
        [DataMember(Order = 4)] public string RunLevel;
        [DataMember(Order = 5)] public TriggerRecord Trigger;
    }

    [DataContract]
    internal class TriggerRecord
    {
        [DataMember(Order = 0)] public string Type;
        [DataMember(Order = 1)] public bool Enabled;
        [DataMember(Order = 2, EmitDefaultValue = false)] public string StartBoundary;
        [DataMember(Order = 3, EmitDefaultValue = false)] public short DaysInterval;
        [DataMember(Order = 4, EmitDefaultValue = false)] public short DaysOfWeek;
        [DataMember(Order = 5, EmitDefaultValue = false)] public short WeeksInterval;
        [DataMember(Order = 6, EmitDefaultValue = false)] public string Delay;
    }

    internal static class TaskStore
    {
        static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(List<TaskRecord>));

        static string FilePath()
        {
            string path = Environment.GetEnvironmentVariable("TASKSCHEDULER_STATE");
            if (!string.IsNullOrEmpty(path))
                return path;
            string state = Environment.GetEnvironmentVariable("STANDIN_STATE");
            string folder = !string.IsNullOrEmpty(state) ? state : System.IO.Path.GetDirectoryName(typeof(TaskStore).Assembly.Location);
            return System.IO.Path.Combine(folder, "tasks.json");
        }

        internal static List<TaskRecord> Load()
        {
            string path = FilePath();
            if (!File.Exists(path))
                return new List<TaskRecord>();
            using (FileStream stream = File.OpenRead(path))
                return (List<TaskRecord>)Serializer.ReadObject(stream);
        }

        internal static void Save(List<TaskRecord> tasks)
        {
            string path = FilePath();
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            using (FileStream stream = File.Create(path))
                Serializer.WriteObject(stream, tasks);
        }
    }
}
