/*
 * Static front for logging that forwards each call to a replaceable handler, FileLoggerHandler by
 * default. That handler appends timestamped lines under a lock and swallows any error, so a failed
 * write does not reach the caller.
 */
using System;
using System.IO;

namespace Star.LauncherCore
{
    public static class Logger
    {
        public static ILoggerHandler handler = new FileLoggerHandler();

        public static void Info(string str) { handler.Info(str); }
        public static void Warning(string str) { handler.Warning(str); }
        public static void Error(string str) { handler.Error(str); }
        public static void Exception(Exception ex) { handler.Exception(ex); }
    }

    /// <summary>
    /// 追加写入log/launcher.log
    /// </summary>
    public class FileLoggerHandler : ILoggerHandler
    {
        /// <summary>
        /// A relative folder, so the log is written to log/launcher.log under the current working
        /// directory.
        /// </summary>
        const string LOG_FOLDER = "log";
        readonly object m_lock = new object();

        public void Info(string str) { Write("Info", str); }
        public void Warning(string str) { Write("Warning", str); }
        public void Error(string str) { Write("Error", str); }
        public void Exception(Exception ex) { Write("Exception", ex?.ToString()); }

        void Write(string level, string str)
        {
            try
            {
                // The lock serializes writers inside this process, such as the download thread and
                // the caller of HandMessage.
                lock (m_lock)
                {
                    Directory.CreateDirectory(LOG_FOLDER);
                    File.AppendAllText(Path.Combine(LOG_FOLDER, "launcher.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}][{level}] {str}\n");
                }
            }
            catch
            {
            }
        }
    }
}
