using System;
using System.Collections.Generic;
using System.IO;

namespace PrivaLor.Utility
{
    /// <summary>
    /// Log writing for the service. Logs go to %ProgramData%\RallaNex\Logs, the folder the notifier
    /// writes its own lines to, one file per day.
    /// </summary>
    public static partial class Util
    {
        private static readonly object logLock = new object();

        public static string LogFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) ?? "", "RallaNex", "Logs"); }
        }

        /// <summary>
        /// Appends one line to "ZalriNex yyyy-MM-dd.txt", the same daily file the notifier appends to.
        /// </summary>
        public static void WriteLog(string str)
        {
            WriteLog(Path.Combine(LogFolder, "ZalriNex " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), new List<string>() { str }, true);
        }

        /// <summary>
        /// Writes the lines to the file, appending or replacing it. The folder is created when
        /// missing; a file that cannot be written is skipped silently, as a log must never stop the
        /// service.
        /// </summary>
        public static void WriteLog(string fileName, List<string> vs, bool append)
        {
            lock (logLock)
            {
                try
                {
                    var parent = Directory.GetParent(fileName);
                    if (Directory.Exists(parent.FullName) == false)
                    {
                        Directory.CreateDirectory(parent.FullName);
                    }

                    using (var w = new StreamWriter(fileName, append))
                    {
                        foreach (var x in vs)
                        {
                            w.WriteLine(x);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The recovery monitor keeps its own daily file beside the service log.
        /// </summary>
        public static void WriteRecoverMonitorLog(string str)
        {
            WriteLog(Path.Combine(LogFolder, "RecoverMonitor " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), new List<string>() { str }, true);
        }

        /// <summary>
        /// Deletes the .txt logs in the folder last written more than 30 days ago.
        /// </summary>
        public static void DeleteOldLogs(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }

                foreach (var file in new DirectoryInfo(folder).GetFiles("*.txt"))
                {
                    if (file.LastWriteTime < DateTime.Now.AddDays(-30))
                    {
                        file.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Delete old logs failed: " + e.Message);
            }
        }
    }
}
