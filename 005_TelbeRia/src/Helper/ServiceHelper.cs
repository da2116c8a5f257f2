/*
 * Stops, starts or restarts a Windows service through ServiceController, and after each request
 * polls the status with RuntimeHelper.WaitForCondition, passing a 10000 ms timeout and a 100 ms
 * sleep. RestartService chains StopService and StartService on one controller. Both wait results
 * are discarded, so neither method tells its caller whether the service reached the target state.
 */
using System.ServiceProcess;
using ElraBex.Helper;
using ElraBex.JackRetask;
using ElraBex.Models;
using TelbeRia.Interfaces;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace TelbeRia.Helper;

public static class ServiceHelper
{
    private static int SERVICE_TIMEOUT = 10000;
    private static int SLEEP_TIME = 100;

    public static void RestartService(string serviceName)
    {
        // The using declaration disposes the controller only after both the stop and the start
        // have run.
        using var sc = new ServiceController(serviceName);
        StopService(sc);
        StartService(sc);
    }
    
    public static void StartService(ServiceController sc)
    {
        sc.Start();
        LogHelper.Logger.LogInformation("Started {name}... previous state: {status}", sc.ServiceName, sc.Status);

        
        // The callback refreshes sc between checks, because ServiceController caches Status and
        // the condition would otherwise keep seeing the old value.
        _ = RuntimeHelper.WaitForCondition(() => sc.Status == ServiceControllerStatus.Running,
            sw =>
            {
                LogHelper.Logger.LogInformation("Waiting for {name} to start... {status}: {time}", sc.ServiceName,
                    sc.Status, sw.ElapsedMilliseconds);
                sc.Refresh();
            }, SERVICE_TIMEOUT, SLEEP_TIME);
    }

    public static void StopService(ServiceController sc)
    {
        //if cannot stop, don't stop
        if (!sc.CanStop)
        {
            return;
        }

        LogHelper.Logger.LogInformation("Attempting to stop: {name}", sc.ServiceName);
        sc.Stop();
        // Refreshing right after Stop lets the first condition check see the state after the stop
        // request instead of the cached one.
        sc.Refresh();

        _ = RuntimeHelper.WaitForCondition(() => sc.Status == ServiceControllerStatus.Stopped,
            sw =>
            {
                LogHelper.Logger.LogInformation("Waiting for {name} to stop... {status}: {time}", sc.ServiceName,
                    sc.Status, sw.ElapsedMilliseconds);
                sc.Refresh();
            }, SERVICE_TIMEOUT, SLEEP_TIME);
    }
}
