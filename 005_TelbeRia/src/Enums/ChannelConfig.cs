/*
 * Defines four channel choices and an extension that turns each one into a string looked up from
 * resources.
 */
using System.Text;
using ElraBex.Helper;

namespace TelbeRia.Enums;

public enum ChannelConfig
{
    Stereo,
    Left,
    Right,
    None
}

public static class ChannelConfigExtensions
{
    /// <summary>
    /// Each named value maps to a fixed resource key. An undefined cast value falls back to
    /// ToString, which gives its number.
    /// </summary>
    public static string ToFriendlyString(this ChannelConfig channel) =>
        channel switch
        {
            ChannelConfig.None => ResourceHelper.GetString("ChannelNone"),
            ChannelConfig.Stereo => ResourceHelper.GetString("ChannelStereo"),
            ChannelConfig.Left => ResourceHelper.GetString("ChannelLeft"),
            ChannelConfig.Right => ResourceHelper.GetString("ChannelRight"),
            _ => channel.ToString()
        };
}
