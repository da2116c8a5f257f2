/*
 * Supplies the application's shared logger, created from the host's logger factory under the entry
 * assembly's name, and the provider setup used when the host is built. It also offers a timer
 * that, once switched on, logs the process's private working set every 30 seconds, a direct write
 * to the Windows event log, and a no-op logger for running without a host.
 */
using ElraBex.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ElraBex.Helper;

public static class LogHelper
{
    public static string AssemblyName { get; } =
        Assembly.GetEntryAssembly()?.GetName().Name ?? "Unknown Assembly";

    private static ILogger _logger;

    /// <summary>
    /// Created on first use and then cached; reading it before HostHelper.Initialize throws from
    /// AppHost.
    /// </summary>
    public static ILogger Logger => _logger ??= HostHelper.AppHost.Services.GetRequiredService<ILoggerFactory>()
        .CreateLogger(AssemblyName);

    public static void DisposeLogger() => _logger = null;

    /// <summary>
    /// Starts disabled, as a new Timer does, and only runs once ToggleMemoryLogging turns it on.
    /// </summary>
    private static Timer MemoryLoggingTimer { get; } = CreateMemoryTimer();

    private static Timer CreateMemoryTimer()
    {
        var memoryLogTimer = new Timer
        {
            Interval = 30 * 1000
        };

        memoryLogTimer.Elapsed += MemoryLoggingTimerOnElapsed;
        memoryLogTimer.AutoReset = true;
        return memoryLogTimer;
    }

    public static void ToggleMemoryLogging()
    {
        var wasRunning = MemoryLoggingTimer.Enabled;
        Logger.LogInformation("Turning {Timer} memory logging", wasRunning ? "off" : "on");
        MemoryLoggingTimer.Enabled = !wasRunning;
    }

    private static void MemoryLoggingTimerOnElapsed(object sender, ElapsedEventArgs e)
    {
        const double mb = 1024 * 1024;
        // Runs on a thread-pool thread at each tick and opens a fresh counter for this process's
        // instance; RawValue is in bytes, so 157286400 is logged as 150 MB.
        using var memoryCounter = new PerformanceCounter(
            "Process",
            "Working Set - Private",
            Process.GetCurrentProcess().ProcessName);
        Logger.LogInformation("Memory used: {Memory} MB", memoryCounter.RawValue / mb);
    }

    public static void ToEventViewer(string message)
    {
        // Writes an informational entry with event ID 1000 under the ".NET Runtime" source.
        EventLog.WriteEntry(".NET Runtime", message, EventLogEntryType.Information, 1000);
    }

    public static void UseMockLogger()
    {
        // Replaces the cached logger so Logger no longer needs a host; HostHelper.Initialize
        // clears it again.
        _logger = new MockLogger();
    }

    public static void CustomizeLogging(ILoggingBuilder builder,
        HostBuilderContext hostContext,
        LogLevel defaultLogLevel)
    {
        // Removes the default providers first so only console, debug and the rotating file logger
        // receive output.
        builder.ClearProviders();
        builder.AddConsole();
        builder.AddDebug();
        RotatingFileLoggerProvider.AddLoggingToHost(builder, hostContext, defaultLogLevel);
    }

    private sealed class MockLogger : ILogger
    {
        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter)
        {
        }

        /// <summary>
        /// Reports every level as enabled, while Log discards everything.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }
    }
}
