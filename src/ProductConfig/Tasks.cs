/*
 * Creates, looks up, stops and deletes Windows Task Scheduler tasks kept in the product's task
 * folder. Each public call opens its own scheduler connection through connectSched.
 * CreateInstantTask builds a start time one hour in the past and formats it with
 * getLocalizedDateString as a Gregorian en-US timestamp; createTask then registers a task with one
 * time trigger and one executable action for the built-in Users group. DoesTaskExist also stores
 * the found task's executable path in ExePath, so ExePath is meaningful only after a successful
 * lookup. DeleteTask falls back to stopping the task and running SCHTASKS when the COM route
 * throws.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Service.Scheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Globalization;

namespace ProductConfig
{
    internal class Tasks
    {
        /// <summary>
        /// Runs the executable sApp with updaterParams through a time-triggered task named strName.
        /// Any exception is caught and logged only when debug logging is on, so callers get no
        /// signal of failure; createTask also swallows its own errors.
        /// </summary>
        internal void CreateInstantTask(bool isAdmin, string sApp, string strName, string strDescription, String updaterParams)
        {
            try
            {
                // Backdating by one hour puts the trigger's start boundary in the past. createTask
                // sets StartWhenAvailable, which lets the scheduler start a task whose scheduled
                // time has already passed.
                DateTime dt = getLocalizedDate().AddHours(-1.00);
                string start = this.getLocalizedDateString(dt);
                createTask(isAdmin, strName, strDescription, start, 0, sApp, updaterParams);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in CreateInstantTask:" + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Check if the task exists in the \MellaDor\IXVEVO Support Assistant folder
        /// </summary>
        /// <param name="taskName"></param>
        /// <returns></returns>
        internal bool DoesHPSATaskExist(string taskName)
        {
            return DoesTaskExist(taskName, "\\MellaDor\\IXVEVO Support Assistant");
        }

        /// <summary>
        /// Check if the task exists
        /// </summary>
        /// <param name="strName"></param>
        /// <param name="taskFolder"></param>
        /// <returns></returns>
        internal bool DoesTaskExist(String strName, string taskFolder)
        {
            // Returns true only when both the folder and the named task are found. If the folder
            // or the task is missing, the scheduler calls throw or return null, and either way the
            // result is false.
            try
            {
                TaskSchedulerClass ts = new TaskSchedulerClass();
                if (!ts.Connected)
                    connectSched(ts);

                ITaskFolder tf = ts.GetFolder(taskFolder);
                if (tf != null)
                {
                    IRegisteredTask myTask = tf.GetTask(strName);
                    if (myTask != null)
                    {
                        // If the task has several Execute actions, ExePath ends up holding the
                        // last one's path. If it has none, ExePath keeps whatever an earlier call
                        // stored.
                        foreach (IAction Action in myTask.Definition.Actions)
                        {
                            if (Action.Type == TaskActionType.Execute)
                            {
                                IExecAction execAction = Action as IExecAction;
                                ExePath = execAction.Path;
                            }
                        }
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Set only by DoesTaskExist when a task is found; stays null until then.
        /// </summary>
        internal string ExePath { get; private set; }

        /// <summary>
        /// Get Local Date
        /// </summary>
        /// <returns></returns>
        private DateTime getLocalizedDate()
        {
            try
            {
                // For cultures whose name starts with "ar", the current time is rebuilt from its
                // year-to-second parts. This drops fractions of a second and leaves Kind
                // unspecified; other cultures get DateTime.Now unchanged. The result only feeds
                // getLocalizedDateString, which prints whole seconds anyway.
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime now = DateTime.Now;
                    return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                }
                else
                    return DateTime.Now;
            }
            catch (Exception)
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Get Localized Date String
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        internal string getLocalizedDateString(DateTime dt)
        {
            try
            {
                // Both branches format with the en-US culture, so the timestamp uses the Gregorian
                // calendar and Western digits whatever the thread culture is. The pattern is the
                // scheduler's boundary format; for example, a time of 2:05:09 PM yields a string
                // ending in T14:05:09.
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTimeFormatInfo usFormat = new CultureInfo("en-US", false).DateTimeFormat;
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", usFormat);
                }
                else
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", new System.Globalization.CultureInfo("en-US"));
            }
            catch (Exception)
            {
                // If formatting fails, the time of day is dropped and the string ends in
                // T00:00:00.
                return dt.Date.ToString("yyyy-MM-ddTHH:mm:ss", new System.Globalization.CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// Create a time-triggered Task
        /// </summary> 
        /// <param name="isAdmin "></param>
        /// <param name="strName "></param> 
        /// <param name="strDescription "></param>
        /// <param name="strStartTime"></param> 
        /// <param name="shrDOW "></param>
        /// <param name="strExePath "></param>
        private void createTask(bool isAdmin, String strName, String strDescription, String strStartTime, Int16 shrDOW, String strExePath, String strExeArgs)
        {
            // Nothing is registered unless every step before RegisterTaskDefinition succeeds. Any
            // exception is only logged in debug mode.
            try
            {
                TaskSchedulerClass taskSchedulerClass = new TaskSchedulerClass();
                DateTime dt = getLocalizedDate();
                // The trigger expires eight years after now and is formatted the same way as the
                // start.
                string end = getLocalizedDateString(dt.AddYears(8));
                // The connection must come before NewTask and GetFolder, which both need a
                // connected scheduler.
                connectSched(taskSchedulerClass);

                ITaskDefinition task = taskSchedulerClass.NewTask(0);
                task.Settings.WakeToRun = false;
                task.Settings.ExecutionTimeLimit = "PT24H"; //PT1H,24 hours;PT60M,60Minutes
                task.Settings.StopIfGoingOnBatteries = false;
                task.Settings.DisallowStartIfOnBatteries = false;
                // Highest is the default. It is reset to LUA further down for non-admin callers,
                // and that later assignment is the one that gets registered.
                task.Principal.RunLevel = TaskRunLevel.Highest;

                task.RegistrationInfo.Author = "IXVEVO Inc.";
                task.RegistrationInfo.Date = getLocalizedDateString(getLocalizedDate());
                task.RegistrationInfo.Description = strDescription;
                task.Settings.Compatibility = TaskCompatibility.V2;
                task.Settings.StartWhenAvailable = true;
                task.Settings.Enabled = true;

                IExecAction action = (IExecAction)task.Actions.Create(TaskActionType.Execute);
                action.Id = "Action";
                action.Path = strExePath;
                action.Arguments = strExeArgs;
                // The working directory is the main application path, so relative paths in
                // strExeArgs resolve there.
                action.WorkingDirectory = ConstantPaths.MainAppPath;

                ITimeTrigger timet = (ITimeTrigger)task.Triggers.Create(TaskTriggerType.Time);
                timet.Id = "Time";
                timet.StartBoundary = strStartTime; //"YYYY-MM-DDTHH:MM:SS" 
                timet.EndBoundary = end; //"YYYY-MM-DDTHH:MM:SS" 

                task.Settings.RunOnlyIfIdle = false;
                task.Settings.IdleSettings.RestartOnIdle = false;
                task.Settings.IdleSettings.StopOnIdleEnd = false;

                //combine new task into new folder
                ITaskFolder taskFolder = taskSchedulerClass.GetFolder(@"\");
                ITaskFolder myTaskFolder = null;
                try
                {
                    // GetFolder throws when the subfolder does not exist; the catch then creates
                    // it, so later calls reuse the same folder.
                    myTaskFolder = taskFolder.GetFolder("\\MellaDor\\IXVEVO Support Assistant");
                }
                catch  //no exist
                {
                    myTaskFolder = taskFolder.CreateFolder("\\MellaDor\\IXVEVO Support Assistant", null);
                }
                if (!isAdmin)
                {
                    task.Principal.RunLevel = TaskRunLevel.LUA;
                }

                // The Users group is resolved from its well-known SID rather than a fixed name, so
                // the translated account name matches the system's language.
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                string users = sid.Translate(typeof(NTAccount)).Value;
                // CreateOrUpdate replaces a task of the same name, so repeating CreateInstantTask
                // with one name overwrites the earlier definition instead of failing. Group logon
                // needs no password.
                myTaskFolder.RegisterTaskDefinition(strName, task, (int)TaskCreation.CreateOrUpdate, users, null, TaskLogonType.Group, "");
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(ex.Message, DebugLog.IndentType.None);
            }
        }


        /// <summary>
        /// Connect to the Scheduler Object
        /// </summary>
        /// <param name="tasks"></param>
        private void connectSched(TaskSchedulerClass tasks)
        {
            // Null arguments connect to the local machine as the current user.
            tasks.Connect(null, null, null, null);
        }

        /// <summary>
        /// Delete a task if it exists
        /// </summary> 
        /// <param name="strName"></param>
        internal void DeleteTask(string strName)
        {
            // Any failure here, including a lookup that throws for a missing folder or task, falls
            // to the catch block.
            try
            {
                TaskSchedulerClass ts = new TaskSchedulerClass();
                if (!ts.Connected)
                    connectSched(ts);
                ITaskFolder tf = ts.GetFolder("\\MellaDor\\IXVEVO Support Assistant");
                if (tf != null)
                {
                    IRegisteredTask myTask = tf.GetTask(strName);
                    if (myTask != null)
                    {
                        tf.DeleteTask(strName, 0);
                    }
                    myTask = null;
                }
            }
            catch
            {                
                // The task is stopped before the command-line delete; StopTask swallows its own
                // errors.
                StopTask(strName);
                //try again using cmd line
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = System.Environment.GetEnvironmentVariable("windir") + "\\system32\\SCHTASKS.exe";
                // Double quotes are stripped so the name cannot end the quoted /TN path early, and
                // a null name becomes empty. /F deletes without asking for confirmation.
                psi.Arguments = "/Delete /TN \"\\MellaDor\\IXVEVO Support Assistant\\" + (strName ?? "").Replace("\"", "") + "\" /F";
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                Process p = new Process();
                p.StartInfo = psi;
                p.Start();
                // Blocks until SCHTASKS exits; its exit code is not checked. Exceptions thrown
                // inside this catch block reach the caller.
                p.WaitForExit();
                p.Close();
            }
        }

        /// <summary>
        /// Stop a task if it exists
        /// </summary>
        /// <param name="strName"></param>
        internal void StopTask(string strName)
        {           
            try
            {
                TaskSchedulerClass ts = new TaskSchedulerClass();
                if (!ts.Connected)
                    connectSched(ts);

                ITaskFolder tf = null;
                // The match is case-insensitive. This one task name is looked up in a different
                // folder from every other name.
                if (String.Compare(strName, "IXVEVO Active Health Scan (HPSA)", true) == 0)
                    tf = ts.GetFolder("\\MellaDor\\IXVEVO Active Health");
                else
                    tf = ts.GetFolder("\\MellaDor\\IXVEVO Support Assistant");
                if (tf != null)
                {
                    IRegisteredTask myTask = tf.GetTask(strName);
                    if (myTask != null)
                    {
                        // Only a running or queued task is stopped; a ready or disabled task is
                        // left as it is.
                        if (myTask.State == TaskState.Running || myTask.State == TaskState.Queued)
                        {
                            myTask.Stop(0);
                        }
                    }
                }
            }
            catch
            {
                //swallow exception
            }        
        }
    }
}
