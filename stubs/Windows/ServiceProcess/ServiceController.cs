// Stand-in for System.ServiceProcess.ServiceController (Windows services). A service exists when
// $STANDIN_HOME/services/<name> exists; the file holds its status (Running, Stopped, ...). Start and Stop
// pass through StartPending / StopPending (150 ms) as the service control manager does, and append
// "start" / "stop" lines to $STANDIN_HOME/services/<name>.log.
using StandIn;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
}

public class ServiceController : IDisposable
{
    private ServiceControllerStatus? _status;

    public ServiceController(string name) => ServiceName = name;

    public string ServiceName { get; }

    private string StatePath => StandInHome.PathOf("services", ServiceName);

    /// <summary>Read once and kept until Refresh, like the real class.</summary>
    public ServiceControllerStatus Status => _status ??= Read();

    public bool CanStop => Status is ServiceControllerStatus.Running or ServiceControllerStatus.Paused;

    private ServiceControllerStatus Read() =>
        StandInHome.ReadText(StatePath) is { } text
            ? Enum.Parse<ServiceControllerStatus>(text, true)
            : throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");

    public void Refresh() => _status = null;

    public void Start()
    {
        if (Read() != ServiceControllerStatus.Stopped)
        {
            throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'. An instance of the service is already running.");
        }
        Move(ServiceControllerStatus.StartPending, ServiceControllerStatus.Running, "start");
    }

    public void Stop()
    {
        if (Read() is not (ServiceControllerStatus.Running or ServiceControllerStatus.Paused))
        {
            throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'. The service has not been started.");
        }
        Move(ServiceControllerStatus.StopPending, ServiceControllerStatus.Stopped, "stop");
    }

    private void Move(ServiceControllerStatus pending, ServiceControllerStatus done, string action)
    {
        var path = StatePath;
        StandInHome.WriteAllTextAtomic(path, pending.ToString());
        File.AppendAllText(path + ".log", action + Environment.NewLine);
        _ = Task.Delay(150).ContinueWith(_ => StandInHome.WriteAllTextAtomic(path, done.ToString()));
    }

    public void Dispose() { }
}
