// Stand-in for the undocumented Windows IPolicyConfig COM interface (CPolicyConfigClient), as the
// CoreAudioApi wrappers expose it: SetDefaultEndpoint makes an endpoint of
// $STANDIN_HOME/audio/endpoints.json the default for a role, which raises OnDefaultDeviceChanged.
using NAudio.CoreAudioApi;

namespace CoreAudioApi
{
    public interface IPolicyConfigClient
    {
        int SetDefaultEndpoint(string devID, Role eRole);
    }

    public class PolicyConfigClient : IPolicyConfigClient
    {
        /// <summary>Returns S_OK, or E_NOTFOUND when no endpoint has that id.</summary>
        public int SetDefaultEndpoint(string devID, Role eRole)
        {
            try
            {
                NAudio.StandIn.AudioState.SetDefault(devID, eRole);
                return 0;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                return e.HResult;
            }
        }
    }
}
