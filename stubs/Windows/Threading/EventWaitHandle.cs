// Stand-in for System.Threading.EventWaitHandle on a non-Windows build, where .NET has no named
// events: StandIns.props aliases EventWaitHandle to this type. An unnamed event lives in the
// process; a named one lives in $STANDIN_HOME/events, so other processes share it:
//   <sanitized name>.state   "1" set, "0" reset (editable by hand: writing 1 sets it)
//   <sanitized name>.holders/<pid>-<n>   one file per open handle; the event exists while a live
//   process holds one, and the first handle opened when none does creates it (createdNew).
// Waits poll the state every 20 ms; an AutoReset wait takes the signal under <name>.lock.
using System.Diagnostics;

namespace StandIn.Threading;

public class EventWaitHandle : IDisposable
{
    private static int _handleCount;
    private readonly EventResetMode _mode;
    private readonly string? _name;
    private readonly string? _holder;
    private bool _localState;

    public EventWaitHandle(bool initialState, EventResetMode mode) : this(initialState, mode, null, out _)
    {
    }

    public EventWaitHandle(bool initialState, EventResetMode mode, string? name) : this(initialState, mode, name, out _)
    {
    }

    public EventWaitHandle(bool initialState, EventResetMode mode, string? name, out bool createdNew)
    {
        _mode = mode;
        _name = string.IsNullOrEmpty(name) ? null : StandInHome.Sanitize(name);
        createdNew = true;
        if (_name == null)
        {
            _localState = initialState;
            return;
        }

        using (Lock())
        {
            var holders = StandInHome.PathOf("events", _name + ".holders");
            Directory.CreateDirectory(holders);
            createdNew = Directory.GetFiles(holders).Count(IsLiveHolder) == 0;
            _holder = Path.Combine(holders, $"{Environment.ProcessId}-{Interlocked.Increment(ref _handleCount)}");
            File.WriteAllText(_holder, "");
            if (createdNew)
            {
                WriteState(initialState);
            }
        }
    }

    private static bool IsLiveHolder(string file)
    {
        var pid = int.Parse(Path.GetFileName(file).Split('-')[0]);
        try
        {
            using var process = Process.GetProcessById(pid);
            if (!process.HasExited)
            {
                return true;
            }
        }
        catch (ArgumentException)
        {
        }

        File.Delete(file);
        return false;
    }

    private FileStream Lock()
    {
        var path = StandInHome.PathOf("events", _name + ".lock");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Thread.Sleep(5);
            }
        }
    }

    private string StatePath => StandInHome.PathOf("events", _name + ".state");

    private void WriteState(bool state) => StandInHome.WriteAllTextAtomic(StatePath, state ? "1" : "0");

    private bool ReadState() => StandInHome.ReadText(StatePath) == "1";

    public bool Set()
    {
        if (_name == null)
        {
            lock (this)
            {
                _localState = true;
            }

            return true;
        }

        using (Lock())
        {
            WriteState(true);
        }

        return true;
    }

    public bool Reset()
    {
        if (_name == null)
        {
            lock (this)
            {
                _localState = false;
            }

            return true;
        }

        using (Lock())
        {
            WriteState(false);
        }

        return true;
    }

    /// <summary>True when the event was (or became) set, consuming it for AutoReset.</summary>
    private bool TryTake()
    {
        if (_name == null)
        {
            lock (this)
            {
                var was = _localState;
                if (was && _mode == EventResetMode.AutoReset)
                {
                    _localState = false;
                }

                return was;
            }
        }

        if (_mode == EventResetMode.ManualReset)
        {
            return ReadState();
        }

        using (Lock())
        {
            if (!ReadState())
            {
                return false;
            }

            WriteState(false);
            return true;
        }
    }

    public bool WaitOne() => WaitOne(Timeout.Infinite);

    public bool WaitOne(TimeSpan timeout) => WaitOne((int)timeout.TotalMilliseconds);

    public bool WaitOne(int millisecondsTimeout)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!TryTake())
        {
            if (millisecondsTimeout != Timeout.Infinite && stopwatch.ElapsedMilliseconds >= millisecondsTimeout)
            {
                return false;
            }

            Thread.Sleep(20);
        }

        return true;
    }

    public void Close() => Dispose();

    public void Dispose()
    {
        if (_holder != null && File.Exists(_holder))
        {
            File.Delete(_holder);
        }

        GC.SuppressFinalize(this);
    }
}
