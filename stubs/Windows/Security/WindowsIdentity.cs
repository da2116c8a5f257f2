// Stand-in for System.Security.Principal.WindowsIdentity (Windows only) on a non-Windows build:
// StandIns.props aliases WindowsIdentity to this type. The current user is the process's user;
// its SID is S-1-5-21-0-0-0-<Unix user id>, the folder name under HKEY_USERS that the registry
// stand-in takes for HKEY_CURRENT_USER.
using System.Runtime.InteropServices;

namespace StandIn.Security;

public sealed class WindowsIdentity : IDisposable
{
    public static string CurrentSid { get; } = "S-1-5-21-0-0-0-" + GetEffectiveUserId();

    private WindowsIdentity()
    {
    }

    public string Name { get; } = Environment.UserDomainName + "\\" + Environment.UserName;

    public SecurityIdentifier? User { get; } = new(CurrentSid);

    public static WindowsIdentity GetCurrent() => new();

    public void Dispose()
    {
    }

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEffectiveUserId();
}

public sealed class SecurityIdentifier(string value)
{
    public string Value { get; } = value;

    public override string ToString() => Value;
}
