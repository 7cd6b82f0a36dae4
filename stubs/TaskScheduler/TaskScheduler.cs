// Stand-in for Windows' Task Scheduler (the taskschd.dll COM API that the IXVEVO.SupportFramework.Service.Scheduler
// interop wraps), which these machines lack. It holds only the members that ProductConfig's Tasks.cs calls.
// A registered task is kept in the registry under the Task Scheduler's own tree key
// (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\<folder>\<task>), one key a folder or
// task, with the task's exec action in the values Path, Arguments and WorkingDirectory, so that a later run finds it.
// As in the COM API, GetFolder and GetTask throw for a folder or task that does not exist.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.Service.Scheduler
{
    public enum TaskActionType { Execute = 0 }
    public enum TaskTriggerType { Time = 1 }
    public enum TaskRunLevel { LUA = 0, Highest = 1 }
    public enum TaskCompatibility { V2 = 2 }
    public enum TaskCreation { CreateOrUpdate = 6 }
    public enum TaskLogonType { Group = 4 }
    public enum TaskState { Unknown = 0, Disabled = 1, Queued = 2, Ready = 3, Running = 4 }

    public interface IAction
    {
        string Id { get; set; }
        TaskActionType Type { get; }
    }

    public interface IExecAction : IAction
    {
        string Path { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
    }

    public interface ITimeTrigger
    {
        string Id { get; set; }
        string StartBoundary { get; set; }
        string EndBoundary { get; set; }
    }

    public interface ITaskDefinition
    {
        TaskSettings Settings { get; }
        TaskPrincipal Principal { get; }
        RegistrationInfo RegistrationInfo { get; }
        ActionCollection Actions { get; }
        TriggerCollection Triggers { get; }
    }

    public interface IRegisteredTask
    {
        ITaskDefinition Definition { get; }
        TaskState State { get; }
        void Stop(int flags);
    }

    public interface ITaskFolder
    {
        ITaskFolder GetFolder(string path);
        ITaskFolder CreateFolder(string subFolderName, object sddl);
        IRegisteredTask GetTask(string path);
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl);
        void DeleteTask(string name, int flags);
    }

    public class IdleSettings
    {
        public bool RestartOnIdle { get; set; }
        public bool StopOnIdleEnd { get; set; }
    }

    public class TaskSettings
    {
        public bool WakeToRun { get; set; }
        public string ExecutionTimeLimit { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public TaskCompatibility Compatibility { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool Enabled { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public IdleSettings IdleSettings { get; } = new IdleSettings();
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class RegistrationInfo
    {
        public string Author { get; set; }
        public string Date { get; set; }
        public string Description { get; set; }
    }

    public class ExecAction : IExecAction
    {
        public string Id { get; set; }
        public TaskActionType Type { get { return TaskActionType.Execute; } }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public class TimeTrigger : ITimeTrigger
    {
        public string Id { get; set; }
        public string StartBoundary { get; set; }
        public string EndBoundary { get; set; }
    }

    public class ActionCollection : IEnumerable
    {
        private readonly List<IAction> actions = new List<IAction>();

        public IAction Create(TaskActionType type)
        {
            var action = new ExecAction();
            actions.Add(action);
            return action;
        }

        public IEnumerator GetEnumerator()
        {
            return actions.GetEnumerator();
        }
    }

    public class TriggerCollection
    {
        /// <summary>
        /// The trigger made here is kept nowhere, so a registered task saves no trigger, whereas
        /// the Task Scheduler stores the definition's triggers with the task.
        /// </summary>
        public object Create(TaskTriggerType type)
        {
            return new TimeTrigger();
        }
    }

    public class TaskDefinition : ITaskDefinition
    {
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public ActionCollection Actions { get; } = new ActionCollection();
        public TriggerCollection Triggers { get; } = new TriggerCollection();
    }

    public class RegisteredTask : IRegisteredTask
    {
        public ITaskDefinition Definition { get; internal set; }
        /// <summary>
        /// State is always Ready in this stub, whatever the task does; the Task Scheduler reports
        /// the task's actual state, such as Running or Disabled.
        /// </summary>
        public TaskState State { get { return TaskState.Ready; } }

        /// <summary>
        /// Stop does nothing here, unlike the Task Scheduler, which stops the running instances of
        /// the task.
        /// </summary>
        public void Stop(int flags)
        {
        }
    }

    public class TaskFolder : ITaskFolder
    {
        internal const string TreeKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree";
        private readonly string folderPath;

        internal TaskFolder(string path)
        {
            folderPath = path.Trim('\\');
        }

        private string KeyOf(string path)
        {
            string relative = path.Trim('\\');
            return TreeKey + (folderPath.Length > 0 ? "\\" + folderPath : "") + (relative.Length > 0 ? "\\" + relative : "");
        }

        private RegistryKey OpenExisting(string path, bool isTask)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyOf(path), true);
            if (key == null || (key.GetValue("Path") != null) != isTask)
            {
                if (key != null)
                    key.Close();
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return key;
        }

        public ITaskFolder GetFolder(string path)
        {
            OpenExisting(path, false).Close();
            return new TaskFolder(KeyOf(path).Substring(TreeKey.Length));
        }

        public ITaskFolder CreateFolder(string subFolderName, object sddl)
        {
            Registry.LocalMachine.CreateSubKey(KeyOf(subFolderName)).Close();
            return GetFolder(subFolderName);
        }

        public IRegisteredTask GetTask(string path)
        {
            using (RegistryKey key = OpenExisting(path, true))
            {
                var definition = new TaskDefinition();
                var action = (IExecAction)definition.Actions.Create(TaskActionType.Execute);
                action.Path = (string)key.GetValue("Path");
                action.Arguments = (string)key.GetValue("Arguments", "");
                action.WorkingDirectory = (string)key.GetValue("WorkingDirectory", "");
                return new RegisteredTask { Definition = definition };
            }
        }

        /// <summary>
        /// Only the exec action's Path, Arguments and WorkingDirectory are saved, the last action
        /// overwriting earlier ones; flags, user, password, logon type, security descriptor,
        /// settings, principal and registration info are ignored, while the Task Scheduler applies
        /// them.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyOf(path)))
            {
                foreach (IAction action in definition.Actions)
                {
                    var exec = (IExecAction)action;
                    key.SetValue("Path", exec.Path ?? "");
                    key.SetValue("Arguments", exec.Arguments ?? "");
                    key.SetValue("WorkingDirectory", exec.WorkingDirectory ?? "");
                }
            }
            return GetTask(path);
        }

        public void DeleteTask(string name, int flags)
        {
            OpenExisting(name, true).Close();
            Registry.LocalMachine.DeleteSubKeyTree(KeyOf(name));
        }
    }

    public class TaskSchedulerClass
    {
        public bool Connected { get; private set; }

        /// <summary>
        /// Connect ignores its arguments and never fails, unlike the Task Scheduler, which connects
        /// to the named computer with the given account.
        /// </summary>
        public void Connect(object serverName, object user, object domain, object password)
        {
            Connected = true;
        }

        public ITaskDefinition NewTask(int flags)
        {
            return new TaskDefinition();
        }

        public ITaskFolder GetFolder(string path)
        {
            Registry.LocalMachine.CreateSubKey(TaskFolder.TreeKey).Close();
            return new TaskFolder("").GetFolder(path);
        }
    }
}
