using System;
using System.Runtime.InteropServices;

namespace ElraBex.JackRetask;
/// <summary>
/// KSPROPERTY structure used when accessing KSPROPERTY_UNIVERSALAUDIOJACK_XXX properties.
/// </summary>
public struct KSPROPERTY
{
    public Guid Set;
    public int Id;
    public int Flags;

    public KSPROPERTY(Guid set, int id, int flags)
    {
        Set = set;
        Id = id;
        Flags = flags;
    }

    public byte[] ToByteArray()
    {
        // The layout is the 16-byte GUID, then a 4-byte Id, then 4-byte Flags, 24 bytes in total.
        var setBytes = Set.ToByteArray();
        // BitConverter uses the machine byte order, which is little-endian on Windows.
        var idBytes = BitConverter.GetBytes(Id);
        var flagsBytes = BitConverter.GetBytes(Flags);
        var returnArray = new byte[setBytes.Length + idBytes.Length + flagsBytes.Length];
        setBytes.CopyTo(returnArray, 0);
        idBytes.CopyTo(returnArray, setBytes.Length);
        flagsBytes.CopyTo(returnArray, setBytes.Length + idBytes.Length);
        return returnArray;
    }
}

/// <summary>
/// Union used with the KSPROPERTY_UNIVERSALAUDIOJACK_XXX properties
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct ParamsUnion
{
    /// <summary>
    /// Both fields overlap at offset 0, so writing one of them changes the value read through the
    /// other.
    /// </summary>
    [FieldOffset(0)]
    public SUPPORTED_AUDIO_JACK_TYPES AudioJackRetaskSupportBitMap;
    [FieldOffset(0)]
    public eAudioJackType AudioJackType;

    public ParamsUnion(eAudioJackType type)
    {
        // The struct constructor has to assign every field, so the bitmap is set first and then
        // overwritten by the jack type.
        AudioJackRetaskSupportBitMap = SUPPORTED_AUDIO_JACK_TYPES.Undefined;
        AudioJackType = type;
    }

    public byte[] ToByteArray()
    {
        var jackTypeInt32 = BitConverter.GetBytes((int)AudioJackType);
        // Only the first four bytes carry the jack type, and the rest stay zero to fill the fixed
        // 8-byte size.
        var returnArray = new byte[8]; //Always 8 bytes for the union
        jackTypeInt32.CopyTo(returnArray, 0);
        return returnArray;
    }
}

/// <summary>
/// Combined KSPROPERTY and properties parameters. Used to
/// submit new jack type.
/// </summary>
public struct KSPROPERTY_UNIVERSALAUDIOJACK
{
    public KSPROPERTY KsProp;
    public ParamsUnion Params;

    /// <summary>
    /// Use this constructor for getting current audio jack type configuration
    /// </summary>
    /// <param name="unused"></param>
    public KSPROPERTY_UNIVERSALAUDIOJACK(int unused)
    {
        var KSPROP_SDCAEXT_UNIVERSALAUDIOJACK = Guid.Parse("F215121A-95AA-4E50-9504-697E55E583AB");
        KsProp = new KSPROPERTY(KSPROP_SDCAEXT_UNIVERSALAUDIOJACK, 1,
            (int)KsPropertyType.KSPROPERTY_TYPE_BASIC_SUPPORT);
        Params = new ParamsUnion();
    }

    /// <summary>
    /// Use this constructor for setting jack type
    /// </summary>
    /// <param name="type">Jack type to set</param>
    public KSPROPERTY_UNIVERSALAUDIOJACK(eAudioJackType type)
    {
        var KSPROP_SDCAEXT_UNIVERSALAUDIOJACK = Guid.Parse("F215121A-95AA-4E50-9504-697E55E583AB");
        KsProp = new KSPROPERTY(KSPROP_SDCAEXT_UNIVERSALAUDIOJACK, 1,
            (int)KsPropertyType.KSPROPERTY_TYPE_SET);
        Params = new ParamsUnion(type);
    }

    public byte[] ToByteArray()
    {
        var kspropertyBytes = KsProp.ToByteArray();
        var paramsUnionBytes = Params.ToByteArray();
        var returnArray = new byte[kspropertyBytes.Length + paramsUnionBytes.Length];
        kspropertyBytes.CopyTo(returnArray, 0);
        paramsUnionBytes.CopyTo(returnArray, kspropertyBytes.Length);
        return returnArray;
    }
}
