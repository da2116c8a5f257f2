namespace TelbeRia.Interfaces;

public interface IGetAudioClient
{
    ICLAudioClient GetAudioClient();
}
