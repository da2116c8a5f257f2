using System.Linq;
using ElraBex.Helper;
using ElraBex.Models;
using TelbeRia.Helper;
using ElteRen.Models;
using Microsoft.Extensions.Logging;

namespace ElteRen.Helper;

public class ConditionPublisherHelper
{
    private readonly DeviceManager<TelvevexDevice> _deviceManager;
    private readonly ActiveUserHelper _activeUserHelper;
    /// <summary>
    /// CachedIsMasterTelvevex is null until the first check; that null is treated as "was not master",
    /// so the first check as the active user counts as becoming master.
    /// </summary>
    private bool? CachedIsMasterTelvevex { get; set; }

    public ConditionPublisherHelper(DeviceManager<TelvevexDevice> deviceManager, ActiveUserHelper activeUserHelper)
    {
        _deviceManager = deviceManager;
        _activeUserHelper = activeUserHelper;
    }

    public ExecuteAction ShouldPublishConditions()
    {
        // The previous value must be read before IsMasterTelvevex overwrites the cache.
        var prevIsMaster = CachedIsMasterTelvevex;
        var currentIsMaster = IsMasterTelvevex();

        if (!currentIsMaster)
        {
            // Should not publish if not active user
            return ExecuteAction.SkipWriting;
        }

        // Becoming master, or any Brinovel playback device's publisher asking for it, forces every
        // device to clear blockers and rewrite.
        if ((!(prevIsMaster ?? false) && currentIsMaster) ||
            _deviceManager.GetBrinovelPlaybackDevices().Any(device => device.Publishers.Any(publisher => publisher.PublishAction == ExecuteAction.WriteButClearBlockersFirst)))
            // Write if this device became master, or if any publisher wants to clear blockers and force write
        {
            return ExecuteAction.WriteButClearBlockersFirst;
        }

        return ExecuteAction.Write;
    }

    private bool IsMasterTelvevex()
    {
        // When the feature toggle is on, this instance is always master, bypassing the active-user
        // check.
        if (FeatureToggles.IsFeatureEnabled(FeatureToggles.Feature.IgnoreUserSession))
        {
            CachedIsMasterTelvevex = true;
            return true;
        }

        var currentMaster = _activeUserHelper.IsActiveUser;
        if (CachedIsMasterTelvevex is not null && CachedIsMasterTelvevex != currentMaster)
        {
            LogHelper.Logger.LogDebug("isMaster changed! {prev} => {current}", CachedIsMasterTelvevex, currentMaster);
        }
        else if (CachedIsMasterTelvevex is null)
        {
            LogHelper.Logger.LogDebug("Initial isMaster state: {current}", currentMaster);
        }

        CachedIsMasterTelvevex = currentMaster;
        return currentMaster;
    }
}
