namespace ElteRen.Helper;

public class SingleInstanceMediator
{
	private readonly EventWaitHandle _singleInstanceHandle;
	private readonly string _handshakeName;

	/// <param name="appId">this can be used between versions to detect the expiring app</param>
	/// <param name="userName">may be a user name (to init per user) or null (for the current user)</param>
	public SingleInstanceMediator(string? appId = null, string? userName = null)
	{
		appId ??= DefaultAppId;
		string name = $"{appId}-{userName ?? Environment.UserName}";
		_handshakeName = $"ack-{name}";

		// One named event per appId and user. Whoever creates it first is the running instance.
		_singleInstanceHandle = new EventWaitHandle(false, EventResetMode.ManualReset, name, out bool createdNew);
		if (createdNew)
		{
			return; // No need to signal, we're the only instance
		}

		// Signal the existing instance, NOT ours (this has to take precendence over eventing)
		using var hs = new EventWaitHandle(false, EventResetMode.ManualReset, _handshakeName, out _);
		_singleInstanceHandle.Set();

		// Handle the OK echo (otherwise the event might stay set)
		if (hs.WaitOne(3000))
		{
			hs.Reset();
		}

		// Reset even without an ACK, so the event does not stay signalled for later launches.
		_singleInstanceHandle.Reset();
	}

	public Task<bool> WaitForSignalAsync(int timeoutMs = -1)
	{
		return Task.Run(() =>
		{
			bool signalled = _singleInstanceHandle.WaitOne(timeoutMs);
			if (!signalled)
			{
				return false;
			}

			using var hs = new EventWaitHandle(false, EventResetMode.ManualReset, _handshakeName, out _);
			hs.Set(); // ACK
			// The handle is gone after the first signal, so this method must not be called again
			// after it returns true.
			_singleInstanceHandle.Dispose(); // Relinquish
			return true;
		});
	}

	private static string DefaultAppId { get; } = "TELVEVEX-B8A247D2-4173-4B9D-A168-97AF3BE06288";
}
