/*
 * Plugs a file logger provider, registered under the RotatingFile alias, into the host's logging,
 * with options types that add a MaxFiles limit at the provider level and for each file.
 * AddLoggingToHost fills any setting that configuration leaves null, and the options copy
 * constructors carry MaxFiles and the derived file list over when options are cloned.
 */
using System.IO;
using System.Linq;
using ElraBex.Helper;
using Karambolo.Extensions.Logging.File;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElraBex.Logging;

[ProviderAlias("RotatingFile")]
public class RotatingFileLoggerProvider : FileLoggerProvider
{
    public RotatingFileLoggerProvider(
        FileLoggerContext context,
        IOptionsMonitor<RotatingFileLoggerOptions> options,
        string optionsName)
        : base(context, options, optionsName)
    {
    }

    protected override IFileLoggerProcessor CreateProcessor(IFileLoggerSettings settings)
    {
        // The settings passed in are not used here; the processor is built from the shared context
        // alone.
        return new RotatingFileLoggerProcessor(Context);
    }

    private const int DEFAULT_MAX_FILES = 7;

    /// <summary>
    /// Adds the daily rotating log file, &lt;AssemblyName&gt;-&lt;yyyyMMdd&gt;.log under the Logs folder of the
    /// local app data path, keeping the last seven. The "Logging:RotatingFile" configuration section
    /// (RootPath, MaxFiles, Files) overrides these defaults.
    /// </summary>
    public static void AddLoggingToHost(ILoggingBuilder builder, HostBuilderContext hostContext, LogLevel defaultLogLevel)
    {
        builder.SetMinimumLevel(defaultLogLevel);
        builder.AddFile<RotatingFileLoggerProvider, RotatingFileLoggerOptions>(configure: options =>
        {
            options.RootPath ??= Path.Combine(LocalSettingsService.GetLocalAppDataPath(), "Logs");
            options.MaxFiles ??= DEFAULT_MAX_FILES;
            // Only applied when configuration gives no file list; the path keeps the literal
            // <date> token.
            options.Files ??= [new RotatingLogFileOptions { Path = LogHelper.AssemblyName + "-<date>.log" }];
            foreach (var file in options.Files)
            {
                // Files from configuration keep their own level; only those without one get the
                // default.
                file.MinLevel ??= defaultLogLevel;
            }
        });
    }
}

public class RotatingLogFileOptions : LogFileOptions
{
    public RotatingLogFileOptions()
    {
    }

    public RotatingLogFileOptions(RotatingLogFileOptions other)
        : base(other)
    {
        MaxFiles = other.MaxFiles;
    }

    public int? MaxFiles { get; set; }
}

public class RotatingFileLoggerOptions : FileLoggerOptions, IFileLoggerSettings
{
    public RotatingFileLoggerOptions()
    {
    }

    public RotatingFileLoggerOptions(RotatingFileLoggerOptions other)
        : base(other)
    {
        MaxFiles = other.MaxFiles;

        // The base copy's file list is cleared so the files live only in the hiding Files property
        // below, each one cloned with its MaxFiles.
        base.Files = null;
        if (other.Files is not null)
        {
            Files = other.Files.Select(file => new RotatingLogFileOptions(file)).ToArray();
        }
    }

    public new RotatingLogFileOptions[] Files { get; set; }
    /// <summary>
    /// Exposes the derived array through the interface, so the library sees the
    /// RotatingLogFileOptions entries.
    /// </summary>
    ILogFileSettings[] IFileLoggerSettings.Files => Files;

    public int? MaxFiles { get; set; }
}
