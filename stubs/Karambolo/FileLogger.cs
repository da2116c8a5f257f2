// Stand-in for the Karambolo.Extensions.Logging.File package, which NuGet does not serve here: a
// small file logger with only the members ElraBex calls. It really writes: each entry goes to
// RootPath/Path, where "<date>" in Path becomes the entry's date (DateFormat, default yyyyMMdd),
// so a new file starts every day; a processor subclass may act when a file is opened.
using System.Globalization;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Options;

namespace Karambolo.Extensions.Logging.File;

public interface ILogFileSettings
{
    string? Path { get; }
    LogLevel? MinLevel { get; }
    string? DateFormat { get; }
}

public interface IFileLoggerSettings
{
    string? RootPath { get; }
    ILogFileSettings[]? Files { get; }
}

public class LogFileOptions : ILogFileSettings
{
    public LogFileOptions()
    {
    }

    public LogFileOptions(LogFileOptions other)
    {
        Path = other.Path;
        MinLevel = other.MinLevel;
        DateFormat = other.DateFormat;
    }

    public string? Path { get; set; }
    public LogLevel? MinLevel { get; set; }
    public string? DateFormat { get; set; }
}

public class FileLoggerOptions : IFileLoggerSettings
{
    public FileLoggerOptions()
    {
    }

    public FileLoggerOptions(FileLoggerOptions other)
    {
        RootPath = other.RootPath;
        Files = other.Files?.Select(file => new LogFileOptions(file)).ToArray();
    }

    public string? RootPath { get; set; }
    public LogFileOptions[]? Files { get; set; }
    ILogFileSettings[]? IFileLoggerSettings.Files => Files;
}

public class FileLoggerContext
{
    public static FileLoggerContext Default { get; } = new();

    public virtual DateTimeOffset GetTimestamp() => DateTimeOffset.Now;
}

public record FileLogEntry(string Text, DateTimeOffset Timestamp);

public interface IFileLoggerProcessor : IDisposable
{
    void Enqueue(FileLogEntry entry, ILogFileSettings fileSettings, IFileLoggerSettings settings);
}

public class FileLoggerProcessor(FileLoggerContext context) : IFileLoggerProcessor
{
    private readonly Dictionary<ILogFileSettings, (string Path, StreamWriter Writer)> _writers = new();

    public FileLoggerContext Context { get; } = context;

    protected virtual string GetFilePath(ILogFileSettings fileSettings, IFileLoggerSettings settings, FileLogEntry entry)
    {
        var date = entry.Timestamp.ToString(fileSettings.DateFormat ?? "yyyyMMdd", CultureInfo.InvariantCulture);
        return System.IO.Path.Combine(settings.RootPath ?? AppContext.BaseDirectory, fileSettings.Path!.Replace("<date>", date));
    }

    /// <summary>Called before a log file is opened for appending.</summary>
    protected virtual void OnFileOpening(string filePath, ILogFileSettings fileSettings, IFileLoggerSettings settings)
    {
    }

    /// <summary>
    /// This writes synchronously under a lock, whereas Karambolo's processor queues entries and
    /// writes them on a background task.
    /// </summary>
    public void Enqueue(FileLogEntry entry, ILogFileSettings fileSettings, IFileLoggerSettings settings)
    {
        lock (_writers)
        {
            var path = GetFilePath(fileSettings, settings, entry);
            if (!_writers.TryGetValue(fileSettings, out var current) || current.Path != path)
            {
                current.Writer?.Dispose();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                OnFileOpening(path, fileSettings, settings);
                var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                current = (path, new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
                _writers[fileSettings] = current;
            }

            current.Writer.Write(entry.Text);
        }
    }

    public void Dispose()
    {
        lock (_writers)
        {
            foreach (var (_, writer) in _writers.Values)
            {
                writer.Dispose();
            }

            _writers.Clear();
        }
    }
}

public class FileLoggerProvider(FileLoggerContext? context, IOptionsMonitor<FileLoggerOptions> options, string optionsName)
    : ILoggerProvider
{
    private IFileLoggerProcessor? _processor;

    protected FileLoggerContext Context { get; } = context ?? FileLoggerContext.Default;

    protected virtual IFileLoggerProcessor CreateProcessor(IFileLoggerSettings settings) => new FileLoggerProcessor(Context);

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    private void Write(string categoryName, LogLevel logLevel, EventId eventId, string message, Exception? exception)
    {
        IFileLoggerSettings settings = options.Get(optionsName);
        var timestamp = Context.GetTimestamp();
        var text = new StringBuilder()
            .Append(timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(' ').Append(logLevel).Append(' ').Append(categoryName).Append('[').Append(eventId.Id).Append("]: ")
            .AppendLine(message);
        if (exception != null)
        {
            text.AppendLine(exception.ToString());
        }

        var processor = LazyInitializer.EnsureInitialized(ref _processor, () => CreateProcessor(settings));
        foreach (var file in settings.Files ?? [])
        {
            if (file.Path != null && logLevel >= (file.MinLevel ?? LogLevel.Trace))
            {
                processor.Enqueue(new FileLogEntry(text.ToString(), timestamp), file, settings);
            }
        }
    }

    public void Dispose() => _processor?.Dispose();

    private sealed class FileLogger(FileLoggerProvider provider, string categoryName) : ILogger
    {
        /// <summary>
        /// Scopes are never recorded here, whereas Karambolo can write them when IncludeScopes is
        /// set.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                provider.Write(categoryName, logLevel, eventId, formatter(state, exception), exception);
            }
        }
    }
}

public static class FileLoggerFactoryExtensions
{
    /// <summary>
    /// Adds TProvider with its options bound from the "Logging:&lt;provider alias&gt;" configuration
    /// section; configure runs after that binding.
    /// </summary>
    public static ILoggingBuilder AddFile<TProvider, TOptions>(this ILoggingBuilder builder,
        FileLoggerContext? context = null, Action<TOptions>? configure = null, string? optionsName = null)
        where TProvider : FileLoggerProvider
        where TOptions : FileLoggerOptions
    {
        optionsName ??= Options.DefaultName;
        builder.AddConfiguration();
        LoggerProviderOptions.RegisterProviderOptions<TOptions, TProvider>(builder.Services);
        if (configure != null)
        {
            builder.Services.Configure(optionsName, configure);
        }

        builder.Services.AddSingleton<ILoggerProvider>(services =>
            ActivatorUtilities.CreateInstance<TProvider>(services, context ?? FileLoggerContext.Default, optionsName));
        return builder;
    }
}
