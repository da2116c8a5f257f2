/*
 * Collects Windows setup logs and recent installer logs into csinst-logs.zip in the current
 * working directory. RunInternal copies the two SetupAPI logs from the INF folder under
 * %SYSTEMROOT% into a scratch folder. For each of two name patterns, CopyLogs adds up to 20
 * matching files from the temp path. The scratch folder is then archived as a whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MitaRix.Util
{
    class ZipLogsCommand : CommandBase
    {
        public override string Name
        {
            get
            {
                return "Zip Logs";
            }
        }

        public override string Description
        {
            get
            {
                return @" /zip-logs

    Outputs an csinst-logs.zip package with the relevant logs of latest installations.";
            }
        }

        internal ZipLogsCommand(string[] args) : base(args)
        {
        }

        public override bool RunInternal()
        {
            // A random folder name keeps repeated runs from colliding. The folder is removed once
            // the zip is written.
            string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + "-csinst");
            DirectoryInfo logsDir = Directory.CreateDirectory(tempDir);

            //Windows setup api logs
            string devLog = Path.Combine(Environment.ExpandEnvironmentVariables("%SYSTEMROOT%"), "INF", "setupapi.dev.log");
            string setupLog = Path.Combine(Environment.ExpandEnvironmentVariables("%SYSTEMROOT%"), "INF", "setupapi.setup.log");
            // File.Copy throws when either log is missing, and the exception ends the run before
            // any zip is created.
            File.Copy(devLog, Path.Combine(tempDir, Path.GetFileName(devLog)));
            File.Copy(setupLog, Path.Combine(tempDir, Path.GetFileName(setupLog)));

            //Copy csinst logs
            CopyLogs("Brinovel_High_Definition_Audio_Driver*.log", logsDir);
            CopyLogs("*-csutil.log", logsDir);

            //create zip file
            if (File.Exists("csinst-logs.zip"))
            {
                File.Delete("csinst-logs.zip");
            }
            // Without the includeBaseDirectory flag, the copied logs sit at the root of the
            // archive.
            System.IO.Compression.ZipFile.CreateFromDirectory(logsDir.FullName, "csinst-logs.zip");
            logsDir.Delete(true);

            return true;
        }

        private void CopyLogs(string pattern, DirectoryInfo dir)
        {
            string[] files = Directory.GetFiles(Path.GetTempPath(), pattern);
            // With max at 20 and 30 matching files, indexes 29 down to 10 are copied and the first
            // ten are skipped.
            int max = 20;
            int current = 0;
            // Walks backwards through the list, assuming the later names are the newer logs, and
            // copies at most max files.
            for (int i = files.Count() - 1; i >= 0; i--)
            {
                if (current == max)
                {
                    break;
                }
                File.Copy(files[i], Path.Combine(dir.FullName, Path.GetFileName(files[i])));
                current++;
            }
        }

        public override List<string> GetSupportedCommands()
        {
            return new List<string> { "/zip-logs", "/zl" };
        }
    }
}
