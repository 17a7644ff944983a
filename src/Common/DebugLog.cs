using System;
using System.Diagnostics;
using System.IO;

namespace IXVEVO.SSF.Common
{
    /// <summary>
    /// Writes debug messages to a log file in the temp folder when the SSF_DEBUG setting is on
    /// </summary>
    public static class DebugLog
    {
        /// <summary>
        /// Until Init is called the log is named after the running process, e.g.
        /// "SolutionFinder.log" in the temp folder.
        /// </summary>
        private static string _logFile = Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().ProcessName + ".log");

        /// <summary>
        /// Gets a value indicating whether the environment variable SSF_DEBUG is true
        /// </summary>
        public static bool IsDebug
        {
            // The compare ignores case, so "True" and "TRUE" count too. An unset variable gives
            // null, which never equals "true", so debugging is off.
            get { return string.Compare(Environment.GetEnvironmentVariable("SSF_DEBUG"), "true", true) == 0; }
        }

        /// <summary>
        /// Names the log file after the given name
        /// </summary>
        /// <param name="name">The <see cref="string"/></param>
        public static void Init(string name)
        {
            _logFile = Path.Combine(Path.GetTempPath(), name + ".log");
        }

        /// <summary>
        /// Appends one time-stamped line to the log file
        /// </summary>
        /// <param name="message">The <see cref="string"/></param>
        public static void LogDebugMessage(string message)
        {
            // Any failure to write, such as a locked file or a missing folder right, is swallowed,
            // so logging never makes the caller fail.
            try
            {
                File.AppendAllText(_logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
