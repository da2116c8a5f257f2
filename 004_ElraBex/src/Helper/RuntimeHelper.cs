using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ElraBex.Helper;

public static class RuntimeHelper
{
    public static void ExecuteActionIfCondition(bool condition, Action action)
    {
        if (condition)
        {
            action();
        }
    }

    /// <summary>
    /// True while a process with this id is running.
    /// </summary>
    public static bool IsPidValid(long pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// UI threads are single-threaded apartments; worker and pool threads are not.
    /// </summary>
    public static bool IsUiThread()
    {
        return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
    }

    /// <summary>
    /// Runs the action up to maxAttempts times. Each failure but the last calls onError with the
    /// zero-based attempt and waits delay; the last one calls onFatal with the attempt count.
    /// </summary>
    public static void RetryOnException(Action action, Action<Exception, int> onError, Action<Exception, int> onFatal,
        int maxAttempts, TimeSpan delay)
    {
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception e) when (attempt < maxAttempts - 1)
            {
                onError(e, attempt);
                Thread.Sleep(delay);
            }
            catch (Exception e)
            {
                onFatal(e, maxAttempts);
            }
        }
    }

    /// <summary>
    /// Polls condition every sleepMs, calling onWait between polls, until it holds (true) or
    /// timeoutMs has passed (false).
    /// </summary>
    public static bool WaitForCondition(Func<bool> condition, Action<Stopwatch> onWait, int timeoutMs, int sleepMs)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            if (stopwatch.ElapsedMilliseconds >= timeoutMs)
            {
                return false;
            }

            onWait(stopwatch);
            Thread.Sleep(sleepMs);
        }

        return true;
    }

    /// <summary>
    /// Runs workingDirectory\exe with the arguments and returns what it wrote to standard output
    /// once it has exited.
    /// </summary>
    public static string GetStdOutFromExe(string workingDirectory, string exe, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(workingDirectory, exe))
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
