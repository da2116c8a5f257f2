/*
 * Builds, starts and exposes the application's generic host, from which LogHelper resolves its
 * logger. Initialize can run again; it disposes the previous host and drops the cached logger so
 * logging then comes from the new host. After start it logs the app name, OS version, build info
 * and UI culture, followed by the loaded feature toggles.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;

namespace ElraBex.Helper;

public static class HostHelper
{
    private static IHost _appHost;

    /// <summary>
    /// Throws until Initialize has run.
    /// </summary>
    public static IHost AppHost =>
        _appHost ?? throw new InvalidOperationException("App Host must be initialized in App.xaml.cs");

    public static void Initialize(Action<HostBuilderContext, IServiceCollection> configureServicesDelegate, string contentRoot = null)
    {
        _appHost?.Dispose();
        // Must come before the logging below, since LogHelper.Logger would otherwise keep a logger
        // from the disposed host.
        LogHelper.DisposeLogger();
        var builder = Host.CreateDefaultBuilder();
        if (contentRoot != null)
        {
            builder.UseContentRoot(contentRoot);
        }

        _appHost = builder
                     .ConfigureServices(configureServicesDelegate)
                     .Build();

        // Blocks until hosted services have started; LogHelper.Logger and
        // DebugHelper.GetInternalBuildInfo, which logs, both need _appHost set first.
        AppHost.StartAsync().Wait();

        var appName = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).FullName;
        var osVersion =  Environment.OSVersion.VersionString;
        var buildInfo = DebugHelper.GetInternalBuildInfo() ?? "N/A";
        LogHelper.Logger.LogCritical("Initializing {FullName}, OSVersion={OsVersion}, BuildInfo={BuildInfo}, Lang={Lang}", 
            appName,
            osVersion,
            buildInfo,
            System.Globalization.CultureInfo.CurrentUICulture.Name);

        FeatureToggles.LogFeatureToggles(LogHelper.Logger);
    }

    /// <summary>
    /// Throws when T isn't registered, whereas GetOptionalService returns null.
    /// </summary>
    public static T GetService<T>() => AppHost.Services.GetRequiredService<T>();
    public static T GetOptionalService<T>() => AppHost.Services.GetService<T>();
}
