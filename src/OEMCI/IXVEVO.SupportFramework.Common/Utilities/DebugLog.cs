using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// This is a static logger. Messages are buffered in m_Messages, and each change to the buffer
    /// starts a thread that appends the buffer to the log file. Nothing is logged unless m_IsDebug
    /// is true.
    /// </summary>
    public class DebugLog
    {

        /// <summary>
        /// To track which version of this DebugLog.cs is being used.
        /// </summary>
        private static readonly string version = "2.8";

        #region module level constants and variables and properties
        /// <summary>
        /// indicate whether it is debug mode or not
        /// </summary>
        private static bool m_IsDebug = false;

        /// <summary>
        /// Init opens this key writable if it can, otherwise read-only. It stays null when the key
        /// does not exist.
        /// </summary>
        private static Microsoft.Win32.RegistryKey m_DebugFlagRegkey = null;

        /// <summary>
        /// indicate whether the log file did not exist before the last flush
        /// </summary>
        private static bool m_IsNewLogFileCreated = false;

        /// <summary>
        /// the full name of the log file
        /// </summary>
        private static string m_logFileFullName;

        /// <summary>
        /// the folder of the log file
        /// </summary>
        private static string m_LogFolder = string.Empty;

        /// <summary>
        /// the indent of the log
        /// </summary>
        private static int m_IndentCount = 0;

        /// <summary>
        /// the whitespaces
        /// </summary>
        private static string m_IndentStr = string.Empty;

        /// <summary>
        /// represents whehter the lock has been entered or not
        /// </summary>
        private static volatile bool m_FlushEntered = false;

        /// <summary>
        /// the message strings to be logged
        /// </summary>
        private static ObservableCollection<string> m_Messages;

        /// <summary>
        /// This lock guards m_Messages and the indent state. Flush holds it for the whole time it
        /// writes the file.
        /// </summary>
        private static object MessageLock = new object();

        private static object FlushEnterLock = new object();

        /// <summary>
        /// The flag register key path in Host_Machine\HKEY_LOCAL_MACHINE.
        /// </summary>
        private static string m_DebugFlagRegKeyPath = string.Empty;

        public static string DebugFlagRegKeyPath
        {
            get { return DebugLog.m_DebugFlagRegKeyPath; }
            set { DebugLog.m_DebugFlagRegKeyPath = value; }
        }

        /// <summary>
        /// This is set only when InitializeLog runs with usePIDPrefix true. It is never cleared
        /// afterwards.
        /// </summary>
        private static string PIDPrefix = string.Empty;

        public static string LogFolder
        {
            get { return m_LogFolder; }
            set { m_LogFolder = value; }
        }

        public static string LogFile
        {
            get { return m_logFileFullName; }
        }

        public static bool IsNewLogFileCreated
        {
            get { return m_IsNewLogFileCreated; }
            set { m_IsNewLogFileCreated = value; }
        }

        public static bool IsDebug
        {
            get { return m_IsDebug; }
            // The value is kept in the "debug" registry value. The buffer is rebuilt only when the
            // key is open; otherwise only the in-memory flag changes.
            set
            {
                m_IsDebug = value;

                if (m_DebugFlagRegkey != null)
                {
                    try
                    {
                        // A write failure, such as on a read-only key, is ignored, and the
                        // in-memory flag keeps the new value.
                        m_DebugFlagRegkey.SetValue("debug", m_IsDebug.ToString());
                        m_DebugFlagRegkey.Flush();
                    }
                    catch (Exception)
                    {
                    }
                    // Passing false does not clear a PID prefix that was set earlier.
                    InitializeLog(false); // SA4SMB currently doesn't use PID pred string

                }
            }
        }

        /// <summary>
        /// Whether the Flush() method has been entered or not. When flush is in progress, this variable is true
        /// </summary>
        private static bool FlushEntered
        {
            get
            {
                lock (FlushEnterLock)
                {
                    return m_FlushEntered;
                }
            }
            set
            {
                lock (FlushEnterLock)
                {
                    m_FlushEntered = value;
                }
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// This method provides appending a message string to the end of previous message. There is no change in message indent property. 
        /// 
        /// Exception during this operation will be silenced.
        /// </summary>
        /// <param name="str">the string to append</param>
        public static void AppendSpeicalLineInLog(string str)
        {
            try
            {
                lock (MessageLock)
                {
                    // The string is added raw, with no timestamp or indent, and m_IsDebug is not
                    // checked first.
                    m_Messages.Add(str);
                }
            }
            catch (System.Exception exp)
            {
                try
                {
                    recordDebuglogExceptions("AppendSpeicalLineInLog", exp);
                }
                catch (System.Exception)
                {
                }
            }
        }
        private static void recordDebuglogExceptions(string context, System.Exception exp)
        {
            // The fallback file sits in m_LogFolder and each line is stamped "yyyyMMdd-HHmmss".
            // This call can throw, so every caller wraps it.
            File.AppendAllText(System.IO.Path.Combine(m_LogFolder, "DebugLogException.txt"), DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + " in " + context + ": " + exp.ToString() + "; m_LogFolder=" + m_LogFolder + Environment.NewLine);
        }

        /// <summary>
        /// This method provides appending a message string to the end of preceeding message. There is no change in message indent property. 
        /// 
        /// 
        /// If the preceedding message cannot be found, the given string will be added to the end of the collection. 
        /// 
        /// Exception during this operation will be silenced.
        /// </summary>
        /// <param name="str">the string to append</param>
        public static void AppendSpeicalPreLineInLog(string str)
        {
            try
            {
                lock (MessageLock)
                {

                    // The new string goes in before the last buffered line, so [A, B] becomes [A,
                    // str, B]. A line that has already been flushed is no longer in the buffer.
                    if (m_Messages.Count >= 1)
                        m_Messages.Insert(m_Messages.Count - 1, str);
                    else
                        m_Messages.Add(str + " (Failed to Append to the previous line)");
                }
            }
            catch (System.Exception exp)
            {
                try
                {
                    recordDebuglogExceptions("AppendSpeicalPreLineInLog", exp);
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Initialize with a given log file name, do not delete old log.
        /// Note: with this method, flag register key is in HKLM<br/>
        /// "HKLM\Software\MellaDor\HPSATest".
        /// Log is stored in<br/>
        /// (%ALLUSERSPROFILE%\MellaDor\IXVEVO Support Framework\Debug folder).
        /// </summary>
        public static void Init(string logFileName, bool clearLog)
        {
            Init(string.Empty, string.Empty, logFileName, clearLog, false);
        }

        /// <summary>
        /// Initialize flag register key path, log path and log name.
        /// </summary>
        public static void Init(string debugFlagRegKeyPath, string logFolder, string logFileName, bool clearLog)
        {
            Init(debugFlagRegKeyPath, logFolder, logFileName, clearLog, false);
        }

        /// <summary>
        /// Initialize with flag register key path by default {HK_LOCAL_MACHINE\Software\MellaDor\HPSATest},
        /// and log is stored in (%ALLUSERSPROFILE%\MellaDor\IXVEVO Support Framework\Debug) and windows service process
        /// will not inject [PID i.e. Process Id] in each log line which have conflict with CIA common contract log format
        /// </summary>
        public static void Init(string logFileName, bool clearLog = false, bool usePIDPrefix = false)
        {
            Init(string.Empty, string.Empty, logFileName, clearLog, usePIDPrefix);
        }

        /// <summary>
        /// Print entry and executing assembly names, product version
        /// </summary>
        /// <param name="entryAssemblyName"></param>
        public static void LogWithProductInfo(string entryAssemblyName,string executingAssemblyName,
            string productVersion,bool isBegin = true)
        {

            string content = isBegin ? "Begin" : "End";
            string concatStr = isBegin ? "" : Environment.NewLine;
            LogDebugMessage("=====" + " " + content + ':'
                    + " [Entry assembly: " + entryAssemblyName + "]; "
                    + "[Executing assembly: " + executingAssemblyName + ", Ver " + productVersion
                    + "] " + "====="
                    + concatStr);
        }

        /// <summary>
        /// Initialize flag register key path, log path, log name and clear log.
        /// </summary>
        public static void Init(string debugFlagRegKeyPath, string logFolder, string logFileName, bool clearLog = false, bool usePIDPrefix = false)
        {
            // An empty argument keeps the path from an earlier Init. The default is used only if
            // no path has been set yet.
            if (!string.IsNullOrEmpty(debugFlagRegKeyPath))
                m_DebugFlagRegKeyPath = debugFlagRegKeyPath;
            //if flag register key path is empty, use the current default value {Software\MellaDor\HPSATest}".
            if (m_DebugFlagRegKeyPath == string.Empty)
            {
                // The presence of syswow64\notepad.exe is taken as a 64-bit system, which puts
                // Wow6432Node right after "Software\".
                m_DebugFlagRegKeyPath = "Software\\" +
                                        (File.Exists(System.IO.Path.GetPathRoot(Environment.SystemDirectory) +
                                                     @"windows\syswow64\notepad.exe")
                                             ? @"Wow6432Node\"
                                             : string.Empty) +
                                        @"MellaDor\HPSATest";
            }
            debugFlagRegKeyPath = m_DebugFlagRegKeyPath;

            if (!string.IsNullOrEmpty(logFolder))
                m_LogFolder = logFolder;
            //if log folder is empty, use the default path.
            if (m_LogFolder == string.Empty)
            {
                m_LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"MellaDor\IXVEVO Support Framework\Debug");
            }
            logFolder = m_LogFolder;

            // Any key left open by an earlier Init is closed before the key is reopened.
            if (m_DebugFlagRegkey != null)
                m_DebugFlagRegkey.Close();
            m_DebugFlagRegkey = null;
            try
            {
                // The key is opened writable first so the IsDebug setter can save the flag. If
                // that throws, it is reopened read-only.
                m_DebugFlagRegkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(debugFlagRegKeyPath, true);
            }
            catch (Exception)
            {
                try
                {
                    m_DebugFlagRegkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(debugFlagRegKeyPath, false);
                }
                catch (Exception)
                {
                }
            }

            if (m_DebugFlagRegkey != null)
            {
                // The flag is stored as "True" or "False". A non-boolean string makes
                // Convert.ToBoolean throw out of Init.
                m_IsDebug = Convert.ToBoolean(m_DebugFlagRegkey.GetValue("debug", "False"));
            }

            // For example, logFileName "Service" becomes "<logFolder>\Service.log".
            m_logFileFullName = Path.Combine(logFolder, logFileName + ".log");

            if (m_IsDebug)
            {
                try
                {
                    //ve create the directory based on the flag register key.
                    if (!Directory.Exists(logFolder))
                    {
                        Directory.CreateDirectory(logFolder);
                    }
                }
                catch (Exception)
                {
                    // If the folder cannot be created, Init returns without calling InitializeLog,
                    // so the old buffer stays.
                    return;
                }
            }

            if (clearLog)
            {
                if (File.Exists(m_logFileFullName))
                {
                    try
                    {
                        File.Delete(m_logFileFullName);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // When clearLog is set, the old file is deleted if possible. A failed delete is
            // ignored, and logging then appends to the existing file.
            InitializeLog(usePIDPrefix);
        }

        private static void InitializeLog(bool usePIDPrefix = false)
        {
            if (m_IsDebug)
            {
                if (usePIDPrefix) PIDPrefix = " pid("
                    + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + ")";

                // The new buffer replaces the old one, and any unflushed messages in the old
                // buffer are dropped.
                m_Messages = new ObservableCollection<string>();

                //See whether operations as adding, removing, or clearing objects from the collection. will call _messages_CollectionChanged which will have the Flush thread.
                m_Messages.CollectionChanged += new NotifyCollectionChangedEventHandler(_messages_CollectionChanged);
                LogDebugMessage(null);
                // Flushing an empty buffer still creates the log file and sets
                // IsNewLogFileCreated.
                FlushNoWait();
                LogDebugMessage("============" + " DebugLog version: " + version + " " + "============");
            }
        }

        private static void _messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every Add and RemoveAt starts its own thread. Threads started during a flush return
            // at once because they do not wait.
            new Thread(new ThreadStart(FlushNoWait)).Start();
        }
        /// <summary>
        /// Defines the ThreadStart delegate which refers to the address of the FlushNoWait() method
        /// </summary>
        private static void FlushNoWait()
        {
            Flush(false);
        }

        /// <summary>
        /// Flush the current buffer to file and clear the buffer
        /// </summary>
        /// <param name="waitForFlush">when false, returns at once if another flush is in progress</param>
        public static void Flush(bool waitForFlush = true)
        {
            if (m_IsDebug)
            {
                #region block until lock released
                // if this is not reentry of this method, then process the flush
                if (FlushEntered)
                {
                    int waitedMs = 0;
                    if (waitForFlush)
                    {
                        // This waits in 5 ms steps for at most 5000 ms, which is 1000 steps. It
                        // pumps WinForms messages meanwhile so a UI thread keeps responding.
                        while (FlushEntered)
                        {
                            // sleep 5ms,
                            Thread.Sleep(5);
                            System.Windows.Forms.Application.DoEvents();
                            waitedMs += 5;

                            // if more than 5s, quit, and return. This is to ensure 
                            // the debugLog implementation won't be the bottleneck of caller's performance
                            if (waitedMs >= 5000)
                                break;
                        }
                    }
                    else
                        return;
                }
                #endregion
                // string is appended from here. 
                if (FlushEntered)
                    return;

                FlushEntered = true;
                bool exception = false;
                int count = 0;
                // There are up to 15 attempts, each failure followed by a 5 ms sleep. Only the
                // failure with count 14 is recorded to DebugLogException.txt.
                while (count < 15)
                {
                    try
                    {
                        lock (MessageLock)
                        {
                            // This is checked before StreamWriter opens the file in append mode,
                            // which creates a missing file.
                            m_IsNewLogFileCreated = !File.Exists(m_logFileFullName);
                            using (StreamWriter sw = new StreamWriter(m_logFileFullName, true))
                            {
                                int noOfLines = m_Messages.Count;
                                // The buffer is drained oldest first while MessageLock is held, so
                                // no message can be added in the middle of the write.
                                while (noOfLines > 0)
                                {
                                    string appendString = m_Messages[0];
                                    m_Messages.RemoveAt(0);
                                    sw.WriteLine(appendString);
                                    noOfLines = m_Messages.Count;

                                }
                                sw.Flush();
                                sw.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            exception = true;
                            System.Diagnostics.Debug.WriteLine(ex.ToString());
                            Thread.Sleep(5);
                            if (count == 14)
                                recordDebuglogExceptions("Flush", ex);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (!exception)
                    {
                        break;
                    }
                    count++;
                }
                // we must reset this flag regardless do we succeed or not; 
                // otherwise from this point on, we'll never log any message any more.
                // reset flush flag
                FlushEntered = false;
                // a message added before the flag was reset found the flush in progress: write it too
                if (!exception && m_Messages.Count > 0)
                    new Thread(new ThreadStart(FlushNoWait)).Start();
            }
        }

        /// <summary>
        /// This adds a full-control rule for BUILTIN\Users to the existing ACL of a file or a
        /// folder. It does nothing if the path does not exist, and errors are swallowed.
        /// </summary>
        public static void AddFileSecurity(string FileOrFolderName)
        {
            try
            {
                SecurityIdentifier builtinUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                FileSystemAccessRule _rule = new FileSystemAccessRule(builtinUsers, FileSystemRights.FullControl, AccessControlType.Allow);

                if (File.Exists(FileOrFolderName))
                {
                    FileSecurity _access = File.GetAccessControl(FileOrFolderName);
                    _access.AddAccessRule(_rule);
                    File.SetAccessControl(FileOrFolderName, _access);
                }
                else if (Directory.Exists(FileOrFolderName))
                {
                    DirectorySecurity _access = Directory.GetAccessControl(FileOrFolderName);
                    _access.AddAccessRule(_rule);
                    Directory.SetAccessControl(FileOrFolderName, _access);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each Indent or Outdent changes the indent by two spaces.
        /// </summary>
        public enum IndentType
        {
            None = 0,
            Indent = 1,
            Outdent = 2,
        }
        /// <summary>
        /// Add message string into internal buffer. The collection changed event handler flushes the buffer to file.
        /// </summary>
        /// <param name="logMessage">Long message string sometime.</param>
        public static void LogDebugMessage(string logMessage, IndentType indent = IndentType.None)
        {
            // While debug is off, messages are dropped rather than buffered.
            if (!m_IsDebug)
                return;

            lock (MessageLock)
            {
                if (indent == IndentType.Indent)
                {
                    // An Indent message prints at the current depth, and only later lines are
                    // indented. For example, Indent "A", then "B", then Outdent "C" prints A at 0
                    // spaces, B at 2 and C at 0.
                    m_IndentCount += 2;
                }
                else if (indent == IndentType.Outdent)
                {
                    // An Outdent applies before its own message is written, and the depth never
                    // goes below 0.
                    m_IndentCount -= 2;
                    if (m_IndentCount < 0)
                    {
                        m_IndentCount = 0;
                    }
                    m_IndentStr = m_IndentCount > 0 ? string.Empty.PadRight(m_IndentCount) : string.Empty;//made this line keep consistent with the while loop below
                }

                try
                {
                    // The line format is "<DateTime.Now><PIDPrefix>: <indent><message>" using the
                    // current culture, for example "... pid(1234): text". A null message adds
                    // nothing.
                    if (logMessage != null)
                        m_Messages.Add(System.DateTime.Now.ToString() + PIDPrefix + ':' + " " + m_IndentStr
                        + logMessage);
                }
                catch {}

                if (indent == IndentType.Indent)
                {
                    m_IndentStr = string.Empty.PadRight(m_IndentCount);//made this line keep consistent with the while loop below
                }
            }
        }
        #endregion


    }
}
