/*
 * Turns each call into a timestamped line carrying the caller's thread id and a category label,
 * and appends it through one shared StreamWriter whose state is all guarded by sLock. SelfHost
 * sets directory and base name and opens the first file; WriteLine checks day and size before
 * every line and reopens when needed; a one-second timer and a process-exit hook flush the writer.
 * GetRangeOfLogs works only from file names, parsing the stamp each file was opened with, to pick
 * the files that cover a time range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Process-wide file log. SelfHost opens "&lt;base&gt;_yyyyMMdd_HHmmss.log" in the given
    /// directory; a new file is started on each new day or once a file passes 10 MB, and
    /// LogRolloverEvent is raised after the switch. Lines are buffered and flushed every second
    /// and on Flush. Before SelfHost, lines go to the trace listeners only.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Line category. Callers use several spellings of some categories; those are aliases.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// Aliases take the value of the member they name, so the distinct values run from 0 to
            /// 13 and match the positions in sTypeLabels.
            /// </summary>
            Info,
            INFO = Info,
            Information = Info,
            Debug,
            DEBUG = Debug,
            Warning,
            WARNING = Warning,
            WARN = Warning,
            Error,
            ERROR = Error,
            ERR = Error,
            ErrorAlert,
            Critical,
            CRITICAL_FAULT_RECOVERY,
            Exception,
            Important,
            IMPORTANT = Important,
            DIAGNOSTIC,
            Initialization,
            /// <summary>
            /// Labelled STEP, at index 11.
            /// </summary>
            InformativeStepStatus,
            OPERATION,
            FILE,
        }

        // Indexed by the Type value.
        private static readonly string[] sTypeLabels =
        {
            "INFO", "DEBUG", "WARNING", "ERROR", "ERROR_ALERT", "CRITICAL", "CRITICAL_FAULT_RECOVERY",
            "EXCEPTION", "IMPORTANT", "DIAGNOSTIC", "INITIALIZATION", "STEP", "OPERATION", "FILE",
        };

        /// <summary>
        /// Checked against the underlying stream before each line, and text still in the writer's
        /// buffer is not counted, so a file ends somewhat past this size.
        /// </summary>
        private const long MAX_FILE_BYTES = 10 * 1024 * 1024;
        /// <summary>
        /// Second resolution: two files opened within the same second get the same name, and
        /// FileMode.Append continues the earlier one.
        /// </summary>
        private const string STAMP_FORMAT = "yyyyMMdd_HHmmss";

        private static readonly object sLock = new object();
        private static string sDirectory;
        private static string sFileBase;
        private static StreamWriter sWriter;
        /// <summary>
        /// Calendar day of the open file; a line stamped with any other day, earlier or later,
        /// starts a new file.
        /// </summary>
        private static DateTime sFileDate;
        private static Timer sFlushTimer;

        /// <summary>
        /// Raised on the writing thread, outside the log lock, after a new log file was started.
        /// </summary>
        public static event Action LogRolloverEvent;

        public static void SelfHost(string logDirectory)
        {
            // Base name is the entry assembly's name, or "Log" when GetEntryAssembly returns null.
            SelfHost(logDirectory, Assembly.GetEntryAssembly()?.GetName().Name ?? "Log");
        }

        public static void SelfHost(string logDirectory, string fileBase)
        {
            lock (sLock)
            {
                // Calling SelfHost again closes the current file first, then switches directory
                // and base name.
                CloseFile();
                Directory.CreateDirectory(logDirectory);
                sDirectory = logDirectory;
                sFileBase = fileBase;
                OpenFile(DateTime.Now);

                // Timer and exit hook are created once, so repeated SelfHost calls add no further
                // timers or handlers.
                if (sFlushTimer == null)
                {
                    // Kept in a static field so the timer stays referenced and keeps firing.
                    sFlushTimer = new Timer(_ => Flush(), null, 1000, 1000);
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Flush();
                }
            }
        }

        public static void Write(string message)
        {
            WriteLine(Type.Info, message);
        }

        public static void Write(string format, params object[] args)
        {
            WriteLine(Type.Info, Format(format, args));
        }

        public static void Write(Exception ex)
        {
            WriteLine(Type.Exception, ex?.ToString());
        }

        public static void Write(object value)
        {
            WriteLine(Type.Info, value?.ToString());
        }

        public static void Write(Type type, string message)
        {
            WriteLine(type, message);
        }

        public static void Write(Type type, string format, params object[] args)
        {
            WriteLine(type, Format(format, args));
        }

        public static void Flush()
        {
            lock (sLock)
            {
                try
                {
                    sWriter?.Flush();
                }
                catch (IOException)
                {
                    // A full or vanished disk must not take the caller down; the next write retries.
                }
            }
        }

        /// <summary>
        /// Log files of this log whose time span touches [startTime, endTime], oldest first. A file
        /// spans from the stamp in its name to the stamp of the next file. Null bounds are open.
        /// </summary>
        public static List<FileInfo> GetRangeOfLogs(DateTime? startTime, DateTime? endTime)
        {
            string directory;
            string fileBase;
            // Only the flush and the copy of the settings happen under the lock; the directory
            // scan runs without it.
            lock (sLock)
            {
                sWriter?.Flush();
                directory = sDirectory;
                fileBase = sFileBase;
            }

            var result = new List<FileInfo>();
            if (directory == null || !Directory.Exists(directory))
            {
                return result;
            }

            // Ordered by the stamp in each name, that is by the time each file was opened, not by
            // file system times.
            var files = new DirectoryInfo(directory).GetFiles(fileBase + "_*.log")
                .Select(f => new { File = f, Start = FileStart(f, fileBase) })
                .OrderBy(f => f.Start)
                .ToList();

            for (int i = 0; i < files.Count; i++)
            {
                // The newest file is open-ended. Example: files stamped 08:00, 12:00 and 18:00
                // with range 10:00 to 11:00: the 08:00 file ends at 12:00, which is not before
                // 10:00, and starts before 11:00, so it is taken; the other two start after 11:00
                // and are skipped.
                var fileEnd = i + 1 < files.Count ? files[i + 1].Start : DateTime.MaxValue;
                if ((endTime == null || files[i].Start <= endTime.Value) && (startTime == null || fileEnd >= startTime.Value))
                {
                    result.Add(files[i].File);
                }
            }
            return result;
        }

        private static void WriteLine(Type type, string message)
        {
            var now = DateTime.Now;
            int index = (int)type;
            // A value outside the table, such as a cast integer, is labelled with the enum's own
            // ToString.
            string label = index >= 0 && index < sTypeLabels.Length ? sTypeLabels[index] : type.ToString();
            // The line is built before taking the lock, so the lock covers only the file work.
            string line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{Thread.CurrentThread.ManagedThreadId}] {label}: {message}";

            bool rolledOver = false;
            lock (sLock)
            {
                // Whenever no file is open, as before SelfHost, the line goes only to the trace
                // listeners and no rollover is checked.
                if (sWriter == null)
                {
                    System.Diagnostics.Trace.WriteLine(line);
                    return;
                }

                try
                {
                    // Checked before writing, so the first line of a new day opens the new file
                    // rather than ending the old one.
                    if (now.Date != sFileDate || sWriter.BaseStream.Length > MAX_FILE_BYTES)
                    {
                        CloseFile();
                        OpenFile(now);
                        rolledOver = true;
                    }
                    sWriter.WriteLine(line);
                }
                catch (IOException ioe)
                {
                    // The line then misses the file and goes to trace together with the error
                    // text.
                    System.Diagnostics.Trace.WriteLine(line + Environment.NewLine + ioe.Message);
                }
            }

            // Raised after leaving the lock, so other threads' writes are not held up while
            // handlers run.
            if (rolledOver)
            {
                LogRolloverEvent?.Invoke();
            }
        }

        private static string Format(string format, object[] args)
        {
            try
            {
                // Without arguments the format is returned as is, so braces in a plain message are
                // kept.
                return args == null || args.Length == 0 ? format : string.Format(format, args);
            }
            catch (FormatException)
            {
                // Example: Format("x {1}", [5]) throws because index 1 is missing, so the result
                // is "x {1} 5".
                return format + " " + string.Join(", ", args);
            }
        }

        // Called under sLock.
        private static void OpenFile(DateTime now)
        {
            string path = Path.Combine(sDirectory, $"{sFileBase}_{now.ToString(STAMP_FORMAT, CultureInfo.InvariantCulture)}.log");
            // Append continues an existing file of the same name; the share flags let others read,
            // write, delete or rename it while it is open.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            sWriter = new StreamWriter(stream);
            sFileDate = now.Date;
        }

        // Called under sLock.
        private static void CloseFile()
        {
            if (sWriter != null)
            {
                try
                {
                    // Disposing flushes buffered lines; if that throws, those lines are lost but
                    // the writer is still dropped.
                    sWriter.Dispose();
                }
                catch (IOException)
                {
                }
                sWriter = null;
            }
        }

        private static DateTime FileStart(FileInfo file, string fileBase)
        {
            // Removing the base and its underscore leaves the stamp written in STAMP_FORMAT; a
            // name that does not parse falls back to the file's creation time.
            string stamp = Path.GetFileNameWithoutExtension(file.Name).Substring(fileBase.Length + 1);
            return DateTime.TryParseExact(stamp, STAMP_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                ? start
                : file.CreationTime;
        }
    }
}
