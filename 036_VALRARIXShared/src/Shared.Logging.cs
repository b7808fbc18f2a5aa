using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BobsMethods;

namespace VALRARIX
{
    public static partial class Shared
    {
        #region Level enums

        // Every level enum maps onto one scale, read by LoggingNote: 1 error, 2 important
        // (program start and end, warnings), 3 normal, 4 debug.

        /// <summary>010/Cloud.cs</summary>
        public enum DebugLevel : byte { ERROR = 1, WARN = 2, INFO = 3, DEBUG = 4 }

        /// <summary>010/CloudForm.cs (the same notes are 1, 2, 3 in 010/TestListForm.cs)</summary>
        public enum LoggingLevel : byte { Unexpected = 1, Expected = 2, High = 3 }

        /// <summary>016 LORVEMEX</summary>
        public enum LogLevels : byte { Error = 1, Info = 2, ProgramStartStop = 2 }

        /// <summary>019 VALRARIXUpdate</summary>
        public enum NoteLogType : byte { WARNING = 2, INFORMATION = 2, DEBUG = 4 }

        /// <summary>023 EvlaLor</summary>
        public enum NotableTypeEnum : byte { ERROR = 1, BEGINNING = 2, NORMAL = 3, DEBUG = 4 }

        /// <summary>031 Renmera sidebar</summary>
        public enum LogLevelEnum : byte { Info = 2, Debug = 4 }

        #endregion

        #region Where notes go

        private static string _ProgramName, _DataFolder, _LoggingDataFolder;

        /// <summary>
        /// Names this program's log files; by default the running executable's name.
        /// </summary>
        public static string ProgramName
        {
            get => _ProgramName ?? DefaultProgramName;
            set => _ProgramName = value;
        }

        private static string DefaultProgramName => Path.GetFileNameWithoutExtension(CurrentLocation);

        public static string DataFolder
        {
            get => _DataFolder ?? BASE_DATA_FOLDER;
            set => _DataFolder = value;
        }

        public static string LoggingDataFolder
        {
            get => _LoggingDataFolder ?? LOGGING_DATA_FOLDER;
            set => _LoggingDataFolder = value;
        }

        /// <summary>
        /// False stops writing log files (setup sets it before it deletes the data folders).
        /// </summary>
        public static bool AllowFileLogging { get; set; } = true;

        private static readonly object LoggersLock = new object();
        private static BasicLogger NoteLogger, FileNoteLogger;
        private static int FlushPending;
        private static readonly System.Threading.Timer FlushTimer = new System.Threading.Timer(FlushFromTimer);
        private const int FLUSH_DELAY = 1000;

        /// <summary>
        /// LoggingNote's file: ln&lt;date&gt;_&lt;program&gt;_&lt;user&gt;.txt in LoggingDataFolder
        /// (010 clears old "ln*.txt" files).
        /// </summary>
        private static string NoteLogPath =>
            Path.Combine(LoggingDataFolder, $"ln{DateTime.Now:yyyyMMdd}_{ProgramName}_{Environment.UserName}.txt");

        /// <summary>
        /// FileNote's file: &lt;program&gt;_&lt;user&gt;_note.txt (010 clears old "*note.txt" files).
        /// </summary>
        private static string FileNoteLogPath =>
            Path.Combine(LoggingDataFolder, $"{ProgramName}_{Environment.UserName}_note.txt");

        private static void AddToLog(ref BasicLogger logger, string path, string note)
        {
            if (!AllowFileLogging)
                return;
            lock (LoggersLock)
            {
                if (logger == null || logger.FilePath != path)
                {
                    logger?.FlushNotes();
                    logger = new BasicLogger(path);
                }
                logger.AddNote(note);
            }
            if (Interlocked.Exchange(ref FlushPending, 1) == 0)
                FlushTimer.Change(FLUSH_DELAY, Timeout.Infinite);
        }

        private static void FlushFromTimer(object state)
        {
            Interlocked.Exchange(ref FlushPending, 0);
            try
            {
                FlushLogger();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Writes the notes kept so far to their files (notes are also written a second after
        /// they are made).
        /// </summary>
        public static void FlushLogger()
        {
            lock (LoggersLock)
            {
                if (!AllowFileLogging)
                    return;
                NoteLogger?.FlushNotes();
                FileNoteLogger?.FlushNotes();
            }
        }

        private static string Format(string format, object[] args) =>
            args == null || args.Length == 0 ? format : string.Format(format, args);

        private static string LevelName(byte level)
        {
            switch (level)
            {
                case 1: return "ERROR";
                case 2: return "IMPORTANT";
                case 3: return "NORMAL";
                case 4: return "DEBUG";
                default: return level.ToString();
            }
        }

        #endregion

        #region Notes

        /// <param name="level">1 error, 2 important, 3 normal, 4 debug.</param>
        /// <param name="format">Used as is when no args are given (it may hold braces).</param>
        public static void LoggingNote(byte level, string format, params object[] args) =>
            AddToLog(ref NoteLogger, NoteLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fffffff} {LevelName(level)} [{Thread.CurrentThread.ManagedThreadId}] {Format(format, args)}");

        /// <param name="allowUpload">Always false at the callers: the note stays in the local log.</param>
        public static void LoggingNote(byte level, bool allowUpload, string format, params object[] args) =>
            LoggingNote(level, format, args);

        /// <summary>
        /// The forms with a level enum (DebugLevel, LoggingLevel, ELogLevel, Sql.Logging …); each
        /// enum's value is its level.
        /// </summary>
        public static void LoggingNote(Enum level, string format, params object[] args) =>
            LoggingNote(Convert.ToByte(level), format, args);

        public static void LoggingNote(Enum level, bool allowUpload, string format, params object[] args) =>
            LoggingNote(Convert.ToByte(level), format, args);

        /// <summary>
        /// Free-form text (JSON, exception dumps) to this program's note file.
        /// </summary>
        public static void FileNote(string format, params object[] args) =>
            AddToLog(ref FileNoteLogger, FileNoteLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fffffff} [{Thread.CurrentThread.ManagedThreadId}]{Environment.NewLine}{Format(format, args)}");

        #endregion

        #region Reports

        /// <summary>
        /// Records an error in the log at once, and queues it for VALRARIX when allowUpload.
        /// </summary>
        /// <param name="exitProgram">The error ends the program: a message loop on this thread is
        /// asked to end (the program then runs its own exit code), otherwise the process exits with
        /// code 1.</param>
        /// <param name="allowUpload">Whether the report may be sent to VALRARIX (see
        /// SynchroniseErrorReporting).</param>
        public static void ReportError(Exception ex, bool exitProgram = false, string message = "", bool allowUpload = true)
        {
            string report = string.Format("{0}{1}{2}{3}", exitProgram ? "Fatal error" : "Error", string.IsNullOrEmpty(message) ? string.Empty : ": " + message, Environment.NewLine, ex);
            LoggingNote(1, report);
            FlushLogger();
            if (allowUpload)
                QueueReport(report);
            if (exitProgram)
            {
                if (Application.MessageLoop)
                    Application.Exit();
                else
                    Environment.Exit(1);
            }
        }

        public static void ReportMessage(string message, bool allowUpload)
        {
            LoggingNote(1, "Reported: {0}", message);
            FlushLogger();
            if (allowUpload)
                QueueReport(message);
        }

        private static string ErrorReportFolder => Path.Combine(DataFolder, "ErrorReports");
        private static readonly object ErrorReportLock = new object();

        /// <summary>
        /// Keeps the report in this program's data folder and starts sending the queue.
        /// </summary>
        private static void QueueReport(string report)
        {
            string content = string.Format("Program: {0} {1}{7}Computer: {2}{7}User: {3}{7}Key owner: {4}{7}Time (UTC): {5:yyyy-MM-dd HH:mm:ss}{7}{7}{6}{7}",
                ProgramName, CurrentVersion, Misc.bin2hex(ComputerID), Environment.UserName, KeyOwner, DateTime.UtcNow, report, Environment.NewLine);
            Directory.CreateDirectory(ErrorReportFolder);
            File.WriteAllText(Path.Combine(ErrorReportFolder, string.Format("{0:yyyyMMdd-HHmmss-fffffff}_{1}.txt", DateTime.UtcNow, ProgramName)), content);
            Task.Run((Action)SynchroniseErrorReporting);
        }

        /// <summary>
        /// Sends the queued error reports to the cloud (cloud/ReportError.php) and forgets those
        /// sent; the rest wait for the next call. Nothing is sent while no cloud is set.
        /// </summary>
        public static void SynchroniseErrorReporting()
        {
            string server = CloudSql.CloudSqlMisc.CloudServer;
            if (server == null)
                return;
            lock (ErrorReportLock)
            {
                if (!Directory.Exists(ErrorReportFolder))
                    return;
                try
                {
                    foreach (string file in Directory.GetFiles(ErrorReportFolder, "*.txt").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        using (var client = new WebClient { Encoding = Encoding.UTF8 })
                            client.UploadString(server + "cloud/ReportError.php", File.ReadAllText(file));
                        File.Delete(file);
                    }
                }
                catch (WebException ex)
                {
                    LoggingNote(2, "Error reports stay queued: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// For ContinueWith: reports the task's exception if it failed.
        /// </summary>
        public static void ReportOnErrorResult(Task task)
        {
            if (task.IsFaulted)
                ReportError(task.Exception, false, string.Empty, true);
        }

        /// <summary>
        /// As ReportOnErrorResult, for failures that are not offered for upload.
        /// </summary>
        public static void ReportOnErrorResultQuietly(Task task)
        {
            if (task.IsFaulted)
                ReportError(task.Exception, false, string.Empty, false);
        }

        #endregion
    }
}
