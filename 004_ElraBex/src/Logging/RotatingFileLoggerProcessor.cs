using System.IO;
using System.Linq;
using Karambolo.Extensions.Logging.File;

namespace ElraBex.Logging;

/// <summary>
/// Before a new daily file is opened, the oldest files of the same name pattern ("&lt;date&gt;" as a
/// wildcard) are deleted so that, with the new one, at most MaxFiles remain. MaxFiles comes from
/// the file entry, else from the logger options; unset means no limit.
/// </summary>
public class RotatingFileLoggerProcessor(FileLoggerContext context) : FileLoggerProcessor(context)
{
    protected override void OnFileOpening(string filePath, ILogFileSettings fileSettings, IFileLoggerSettings settings)
    {
        var maxFiles = (fileSettings as RotatingLogFileOptions)?.MaxFiles ?? (settings as RotatingFileLoggerOptions)?.MaxFiles;
        var directory = Path.GetDirectoryName(filePath);
        if (maxFiles is not > 0 || directory == null || File.Exists(filePath))
        {
            return;
        }

        var pattern = Path.GetFileName(fileSettings.Path!).Replace("<date>", "*");
        // Dates are written in a sortable format, so name order is age order.
        var oldFiles = Directory.GetFiles(directory, pattern).Order().ToList();
        foreach (var oldFile in oldFiles.Take(oldFiles.Count - (maxFiles.Value - 1)))
        {
            File.Delete(oldFile);
        }
    }
}
