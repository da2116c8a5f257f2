using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Sensors;
using ElraBex.Helper;

namespace ElteRen.Models;

/// <summary>
/// A snapshot of everything that can change audio tuning; two snapshots are compared to decide
/// whether anything really changed.
/// </summary>
public class Conditions
{
    public List<VoipAppModel> VoipApps { get; }
    public Contortion Contortion { get; }
    public SimpleOrientation Orientation { get; }
    
    public DisplayOrientation DisplayOrientation { get; }
    
    public Dictionary<string, double> PlaybackVolumeMap { get; }


    public Conditions(List<VoipAppModel> voipApps, Contortion contortion, SimpleOrientation orientation, DisplayOrientation displayOrientation, Dictionary<string, double> playbackVolumeMap)
    {
        VoipApps = voipApps;
        Contortion = contortion;
        Orientation = orientation;
        DisplayOrientation = displayOrientation;
        PlaybackVolumeMap = playbackVolumeMap;
    }

    /// <summary>
    /// VoipApps is compared in order, so the same apps in another order count as a change; the
    /// volume map is compared by content.
    /// </summary>
    public override bool Equals(object? obj) =>
        //
        // Compare everything. If there are changes in the playback volume, we need to handle them
        //
        obj is Conditions conditions && VoipApps.SequenceEqual(conditions.VoipApps) &&
        Equals(Contortion, conditions.Contortion) && Equals(Orientation, conditions.Orientation) &&
        Equals(DisplayOrientation, conditions.DisplayOrientation) &&
        DictionaryHelper.Equals(PlaybackVolumeMap, conditions.PlaybackVolumeMap);

    /// <summary>
    /// Lists and dictionaries hash by reference here, so equal snapshots may hash differently; use
    /// Equals, not hash lookups, to match them.
    /// </summary>
    public override int GetHashCode() =>
        //
        // I've put all values in here as I can see a situation where the state changes but remains the same
        // because we are ignoring, for example, changes in orientation
        //
        System.HashCode.Combine(VoipApps, Contortion, Orientation, DisplayOrientation, PlaybackVolumeMap);
}
