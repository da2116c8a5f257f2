/*
 * Describes a left and right tuning for an effect type and signal processing mode, where each
 * channel is an id plus a three-part version. The constructor accepts both channels or neither,
 * and gives a missing version an empty one. Equality and hashing use only the channel ids and
 * versions. TuningVersion parses and prints versions as three hexadecimal parts joined by dots.
 */
using ElraBex.Helper;
using ElraBex.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using TelbeRia.Enums;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace TelbeRia.Models;

public class Tuning
{
    /// <summary>
    /// The FX type.
    /// </summary>
    public FxType FxType { get; set; }
    public AudioSignalProcessingMode AspMode { get; set; }
    public TuningChannel? LeftChannel { get; set; }
    public TuningChannel? RightChannel { get; set; }

    /// <summary>
    /// False after the parameterless constructor, or when both ids passed in are null.
    /// </summary>
    public bool IsValid => LeftChannel != null && RightChannel != null;
    public RegistryOptions RegOptions { set; get; }
    public string RegPath { get; set; } = string.Empty;
    public string? BinPath { set; get; }

    public Tuning()
    {
    }

    public Tuning(string? leftId, string? rightId, TuningVersion? leftVersion, TuningVersion? rightVersion, FxType fxType, AudioSignalProcessingMode aspMode)
    {
        if (leftId != null)
        {
            // A null version becomes an empty TuningVersion whose ToString is "N/A".
            LeftChannel = new TuningChannel(leftId, leftVersion ??= new TuningVersion());
        }
        if (rightId != null)
        {
            RightChannel = new TuningChannel(rightId, rightVersion ??= new TuningVersion());
        }

        // Exactly one channel present throws. Both absent is allowed and gives an invalid tuning.
        if ((LeftChannel == null) ^ (RightChannel == null))
        {
            throw new InvalidOperationException("Illegal tuning! You cannot specify just a left or just a right tuning.");
        }

        FxType = fxType;
        AspMode = aspMode;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not Tuning t)
        {
            return false;
        }

        // Versions compare by value through TuningVersion.Equals. Two tunings that differ only in
        // FxType, AspMode or the registry and bin fields are equal.
        return Equals(LeftChannel?.Id, t.LeftChannel?.Id) &&
               Equals(RightChannel?.Id, t.RightChannel?.Id) &&
               Equals(LeftChannel?.Version, t.LeftChannel?.Version) &&
               Equals(RightChannel?.Version, t.RightChannel?.Version);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(LeftChannel?.Id, RightChannel?.Id, LeftChannel?.Version, RightChannel?.Version);
    }
}

public class TuningChannel
{
    public string Id { get; set; }
    public TuningVersion Version { get; set; }

    public TuningChannel(string id, TuningVersion version)
    {
        Id = id;
        Version = version;
    }
}

public class TuningVersion
{
    public uint? ProductId { get; set; }
    public uint? ComponentId { get; set; }
    public uint? SnapshotId { get; set; }

    /// <summary>
    /// Parses a version from the format "0xA.0xB.0xC"
    /// </summary>
    /// <param name="versionString"></param>
    public TuningVersion(string versionString)
    {
        (ProductId, ComponentId, SnapshotId) = VersionStringToIds(versionString);
    }

    public TuningVersion(uint productId, uint componentId, uint snapshotId)
    {
        ProductId = productId;
        ComponentId = componentId;
        SnapshotId = snapshotId;
    }

    public TuningVersion()
    {
    }

    public override string ToString()
    {
        // If any part is null the result is "N/A". Otherwise each part is printed as eight
        // uppercase hex digits, so 1, 26, 255 gives "0x00000001.0x0000001A.0x000000FF".
        if ((ProductId == null) || (ComponentId == null) || (SnapshotId == null))
        {
            return "N/A";
        }
        return $"0x{ProductId:X8}.0x{ComponentId:X8}.0x{SnapshotId:X8}";
    }

    public override bool Equals(object? obj)
    {
        if (obj is not TuningVersion v)
        {
            return false;
        }

        return ProductId == v.ProductId && ComponentId == v.ComponentId && SnapshotId == v.SnapshotId;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ProductId, ComponentId, SnapshotId);
    }

    /// <summary>
    /// Any count of dot-separated parts other than three is logged and gives three nulls.
    /// Convert.ToUInt32 with base 16 accepts an optional 0x prefix, so "0x1A.2.ff" gives 26, 2 and
    /// 255, and ToString output parses back to the same values. A part that is not valid hex throws
    /// FormatException, and one above 32 bits throws OverflowException.
    /// </summary>
    private static (uint? productId, uint? componentId, uint? snapshotId) VersionStringToIds(string versionString)
    {
        var parts = versionString.Split(".");
        if (parts.Length != 3)
        {
            LogHelper.Logger.LogWarning("Version string should be of the form '0xA.0xB.0xC', found: {ver}", versionString);
            return (null, null, null);
        }

        uint productId = Convert.ToUInt32(parts[0], 16);
        uint componentId = Convert.ToUInt32(parts[1], 16);
        uint snapshotId = Convert.ToUInt32(parts[2], 16);

        return (productId, componentId, snapshotId);
    }
}
