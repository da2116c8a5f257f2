/*
 * Holds a process-wide debug flag that UI can bind to through change notifications, and flips it
 * when Alt, Shift and Ctrl are all held while the SecretClicks feature toggle is on. It also reads
 * a build description from a build.txt file beside the executing assembly, caching it after the
 * first successful read.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Windows.System;

namespace ElraBex.Helper;

public sealed class DebugHelper : INotifyPropertyChanged
{
    private static string _buildInfo;
    private static DebugHelper _instance;

    /// <summary>
    /// Lazily creates the single shared instance on first read; ToggleDebugIfSecretKeysPressed
    /// changes the flag only through it.
    /// </summary>
    public static DebugHelper Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new DebugHelper();
            }

            return _instance;
        }
    }

    private bool _isDebug;

    public bool IsDebug
    {
        get => _isDebug;
        // Raises PropertyChanged on every set, even when the value is unchanged.
        set
        {
            _isDebug = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }


    public static void ToggleDebugIfSecretKeysPressed(VirtualKeyModifiers virtualKeyModifiers)
    {
        if (SecretKeysPressed(virtualKeyModifiers))
        {
            Instance.IsDebug = !Instance.IsDebug;
        }
    }

    /// <summary>
    /// Returns false whenever the SecretClicks toggle isn't "true"; otherwise it needs all three of
    /// Menu (Alt), Shift and Control, and it ignores any extra modifier such as Windows.
    /// </summary>
    public static bool SecretKeysPressed(VirtualKeyModifiers virtualKeyModifiers)
    {
        if (!FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.SecretClicks))
        {
            return false;
        }

        bool alt = (virtualKeyModifiers & VirtualKeyModifiers.Menu) != 0;
        bool shift = (virtualKeyModifiers & VirtualKeyModifiers.Shift) != 0;
        bool ctrl = (virtualKeyModifiers & VirtualKeyModifiers.Control) != 0;
        return alt && shift && ctrl;
    }

    /// <summary>
    /// Looks for build.txt in the folder of the executing assembly and returns its trimmed text, or
    /// null when the folder can't be resolved or the file is absent; each outcome is logged at
    /// debug level.
    /// </summary>
    private static string InitializeBuildInfo()
    {
        var exeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (exeLocation == null)
        {
            LogHelper.Logger.LogDebug("*** couldn't read exe location ***");
            return null;
        }

        LogHelper.Logger.LogDebug("*** exe location: {Name}", exeLocation);
        var buildFilePath = Path.Combine(exeLocation, "build.txt");
        if (!File.Exists(buildFilePath))
        {
            LogHelper.Logger.LogDebug("*** no build.txt found");
            return null;
        }

        var buildInfo = File.ReadAllText(buildFilePath).Trim();

        LogHelper.Logger.LogDebug("*** build.txt contents: {Contents}", buildInfo);
        return buildInfo;
    }

    public static string GetInternalBuildInfo()
    {
        // A null result isn't cached, because ??= assigns again while the field is null, so a
        // missing build.txt is looked for on every call.
        return _buildInfo ??= InitializeBuildInfo();
    }
}
