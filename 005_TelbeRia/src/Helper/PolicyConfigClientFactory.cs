/*
 * Creates a fresh PolicyConfigClient on each NewClient call, behind IPolicyConfigClientFactory.
 */
using CoreAudioApi;

namespace TelbeRia.Helper;

public class PolicyConfigClientFactory : IPolicyConfigClientFactory
{
    public IPolicyConfigClient NewClient() => new PolicyConfigClient();
}
