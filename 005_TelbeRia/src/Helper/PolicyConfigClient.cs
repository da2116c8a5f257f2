namespace CoreAudioApi;

/// <summary>
/// The policy-config client that PolicyConfigClientFactory hands out; no caller uses a member of it.
/// </summary>
public interface IPolicyConfigClient
{
}

public class PolicyConfigClient : IPolicyConfigClient
{
}
