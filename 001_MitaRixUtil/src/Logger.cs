/*
 * Writes timestamped INFO and ERROR lines to a log file when Program.ShouldLog is set, and to the
 * console unless Program.RunFromBundle is set. Both flags are read again on every call.
 */
using System;
using System.IO;

namespace MitaRix.Util
{
    public class Logger : IDisposable
    {
        StreamWriter sw;

        internal Logger(string path)
        {
            if (Program.ShouldLog)
            {
                // Without logging the writer stays null, so each later use of it is guarded by the
                // same flag.
                sw = File.CreateText(path);
            }
        }

        internal void Information(string text)
        {
            WriteLine("INFO: " + text);
        }

        internal void Error(string text)
        {
            WriteLine("ERROR: " + text);
        }

        private void WriteLine(string text)
        {
            // Local time to the millisecond, in brackets, comes before the level prefix.
            string line = DateTime.Now.ToString("[yyyy-MM-ddTHH:mm:ss.fff]") + " - " + text;

            if (Program.ShouldLog)
            {
                sw.WriteLine(line);
            }

            if (!Program.RunFromBundle)
            {
                Console.WriteLine(line);
            }
        }

        internal void Close()
        {
            if (Program.ShouldLog)
            {
                sw.Close();
            }
        }

        public void Dispose()
        {
            if (Program.ShouldLog)
            {
                sw.Dispose();
            }
        }
    }
}
