namespace TelbeRia.Helper
{
    /*This factory class enables us to inject the necessary dependency for DefaultDeviceManagerTests.SetAsDefaultDevice
     */
    public interface IPolicyConfigClientFactory
    {
        CoreAudioApi.IPolicyConfigClient NewClient();
    }
}
