using TelbeRia.Models;

namespace TelbeRia.Events;

public class ApoInfoEventArgs(ApoInfo apoInfo) : EventArgs
{
    public ApoInfo ApoInfo { get; } = apoInfo;
}
