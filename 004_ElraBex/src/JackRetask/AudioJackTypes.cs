namespace ElraBex.JackRetask;

/// <summary>
/// Jack type carried in the first four bytes of the KSPROPERTY_SDCAEXT_UNIVERSALAUDIOJACK union.
/// </summary>
public enum eAudioJackType
{
    Undefined = 0,
    Headphone = 1,
    Speaker = 2,
    LineOut = 3
}

/// <summary>
/// Support bitmap read through the same union: one bit per eAudioJackType, bit n for value n.
/// </summary>
[Flags]
public enum SUPPORTED_AUDIO_JACK_TYPES
{
    Undefined = 0,
    Headphone = 1 << (int)eAudioJackType.Headphone,
    Speaker = 1 << (int)eAudioJackType.Speaker,
    LineOut = 1 << (int)eAudioJackType.LineOut
}

/// <summary>
/// KSPROPERTY Flags values the jack requests pass; both getters pass BASIC_SUPPORT, which equals 1.
/// </summary>
public enum KsPropertyType
{
    KSPROPERTY_TYPE_BASIC_SUPPORT = 0x00000001,
    KSPROPERTY_TYPE_SET = 0x00000002
}
