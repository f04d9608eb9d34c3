using System;
using System.Globalization;
using System.IO;

namespace OutlookGoogleCalendarSync.Helpers
{
    /// <summary>Appends lines to the add-in's log file.</summary>
    internal static class SyncLog
    {
        private static readonly object Gate = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        /// <summary>
        /// Never throws: it is called from catch blocks and timer callbacks, where a failure to
        /// log must not end the run or the process.
        /// </summary>
        private static void Write(string level, string message)
        {
            try
            {
                lock (Gate)
                {
                    AppPaths.Ensure();
                    File.AppendAllText(AppPaths.LogFile,
                                       DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                                       " " + level + " " + message + Environment.NewLine);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
