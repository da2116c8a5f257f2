using Xunit;
using System.Globalization;
using ElraBex.Helper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Net10.Tests.Part004;

[Collection("StandIn")]
public class LoggingTests
{
    /// <summary>The host's logging writes the daily file (keeping seven) and the event log entry.</summary>
    [Fact]
    public void LogsGoToTheRotatingDailyFileAndTheEventLog()
    {
        using var home = new StandInFolder();
        home.Set("Logging__RotatingFile__RootPath", home.PathOf("logs"));
        // Eight old files plus today's make nine. Keeping seven deletes the days 01 and 02, so day
        // 03 sorts first.
        for (var day = 1; day <= 8; day++)
        {
            home.Write("old", "logs", $"{LogHelper.AssemblyName}-200001{day:00}.log");
        }

        try
        {
            HostHelper.Initialize((context, services) =>
                services.AddLogging(builder => LogHelper.CustomizeLogging(builder, context, LogLevel.Information)));
            LogHelper.Logger.LogInformation("hello {Who}", "file");
            // Debug is below the Information level, so it must not reach the file.
            LogHelper.Logger.LogDebug("below the level");
            LogHelper.ToEventViewer("an entry");
        }
        finally
        {
            LogHelper.UseMockLogger();
        }

        var today = $"{LogHelper.AssemblyName}-{DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log";
        var log = home.Read("logs", today);
        Assert.Contains("hello file", log);
        Assert.DoesNotContain("below the level", log);
        var files = Directory.GetFiles(home.PathOf("logs")).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(7, files.Count);
        Assert.Equal($"{LogHelper.AssemblyName}-20000103.log", files[0]);
        Assert.Contains("Information .NET Runtime 1000: an entry", home.Read("eventlog", "Application.log"));
    }
}
