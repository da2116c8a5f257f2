namespace ElraBex.Models
{
    /// <summary>
    /// Windows' EndpointFormFactor values (PKEY_AudioEndpoint_FormFactor), so a property value can be
    /// cast straight to it. AnalogNetwork is Windows' RemoteNetworkDevice, Unknown its UnknownFormFactor.
    /// </summary>
    public enum EndpointFormFactor
    {
        AnalogNetwork = 0,
        Speakers = 1,
        LineLevel = 2,
        Headphones = 3,
        Microphone = 4,
        Headset = 5,
        Handset = 6,
        UnknownDigitalPassthrough = 7,
        SPDIF = 8,
        DigitalAudioDisplayDevice = 9,
        Unknown = 10
    }
}
